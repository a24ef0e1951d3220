/*
 * Adds an offline-message submenu to the ICQ menu and decides how two particular outgoing ICQ
 * packets are treated. Start subscribes once to the after-init-plugins event. That handler
 * unsubscribes itself, finds the ICQ client, hooks its outgoing-packet event and builds the menu.
 * Menu clicks either send the packets directly, setting a flag first, or switch between automatic
 * and manual mode, which is saved in config. The send hook compares fixed byte offsets of each
 * outgoing packet. A matching packet not flagged by this plugin gets its stream position moved and
 * the client's PSEQ decremented.
 */
using System;
using System.IO;
using System.Windows.Forms;

using mChat.Plugins.icq;
using mChat.Core;
using mChat.common;
namespace mChat.Plugins.OffMes
{
	public class OffMessPlugin : mChatPlugin
	{
        private GSMenuItem GetOM;
        private GSMenuItem AutoGet;
        private GSMenuItem ManualGet;
        private bool bQuest = false;
        private bool bReply = false;

        /// <summary>
        /// Read once at construction with a default of "True". The comparison is exact, so any
        /// other stored text means manual mode.
        /// </summary>
        private bool AutoRequest = (ConfigParser.Instance.ReadConfigValue("offmess_autorequest", "True") == "True");
        /// <summary>
        /// Keeps repeated Start calls from subscribing the handler more than once.
        /// </summary>
        private bool bNExist = true;
		private icqClient cl = null;
        public OffMessPlugin(){
		}
	
		public void Start() {
			if (bNExist){
				Global.NotifyQueue.OnAfterInitPlugins += new mChatEvent(Aht_onProtocolNotify);
				bNExist = false;
			}
		}
		
		public string Name() {
			return "Off-Mes manager © :D";
		}
		
		public void Stop(){
		}

        private void CreateOffMessMenu() {
            Menu.MenuItemCollection menu = null;
            // On the "MSP" device the submenu goes into the connect menu, and the toolbar is not
            // searched.
            if (Global.RunningDevice == "MSP")
            {
                Global.AddToConnectMenu("ICQ", CreateOffMessSubMenu());
                return;
            }
            foreach (ToolBarButton btn in Global.MainToolBar.Buttons)
            {
                gsToolBarButton mybtn = (gsToolBarButton)(object)btn;
                if (mybtn.ButtonType == mChatToolBarButtonType.MenuButton & mybtn.FunctionName == "ICQ")
                {
                    menu = mybtn.DropDownMenu.MenuItems;
                    // A separator goes in only when the ICQ dropdown holds exactly 14 items; with
                    // any other count the submenu is appended directly.
                    if (menu.Count == 14) {
                        GSMenuItem mnusep = new GSMenuItem();
                        mnusep.Text = "-";
                        mybtn.DropDownMenu.MenuItems.Add(mnusep);
                    }
                    mybtn.DropDownMenu.MenuItems.Add(CreateOffMessSubMenu());
                    break;
                }
            }
        }
        private GSMenuItem CreateOffMessSubMenu() {
            GSMenuItem OfMesMenu = new GSMenuItem();
            OfMesMenu.Text = ConfigParser.Instance.GetLangValue("[plug.OffMes]menu1");

            GetOM = new GSMenuItem();
            GetOM.Text = ConfigParser.Instance.GetLangValue("[plug.OffMes]item1");
            GetOM.Click += new EventHandler(GetOM_Click);
            OfMesMenu.MenuItems.Add(GetOM);

            GSMenuItem DelOM = new GSMenuItem();
            DelOM.Text = ConfigParser.Instance.GetLangValue("[plug.OffMes]item2");
            DelOM.Click += new EventHandler(DelOM_Click);
            OfMesMenu.MenuItems.Add(DelOM);

            GSMenuItem sep = new GSMenuItem();
            sep.Text = "-";
            OfMesMenu.MenuItems.Add(sep);

            AutoGet = new GSMenuItem();
            AutoGet.Text = ConfigParser.Instance.GetLangValue("[plug.OffMes]item3");
            AutoGet.Click += new EventHandler(AutoGet_Click);
            OfMesMenu.MenuItems.Add(AutoGet);

            ManualGet = new GSMenuItem();
            ManualGet.Text = ConfigParser.Instance.GetLangValue("[plug.OffMes]item4");
            ManualGet.Click += new EventHandler(ManualGet_Click);
            OfMesMenu.MenuItems.Add(ManualGet);

            // Sets the initial check marks from the saved mode. In automatic mode the manual Get
            // item is disabled.
            if (AutoRequest)
            {
                AutoGet.Checked = true;
                GetOM.Enabled = false;
            }
            else
                ManualGet.Checked = true;
            return OfMesMenu;
        }
        /// <summary>
        /// Writes a header of five 16-bit words: family, subtype, a zero word, a request id and the
        /// subtype again. Each call creates a new Random, so the id is in 0..254 because Next's
        /// upper bound is exclusive.
        /// </summary>
        private void SNACAppend(MemoryStream pck, ushort Family, ushort Subtype) {
            bindata.WriteWord(pck, Family);
            bindata.WriteWord(pck, Subtype);
            bindata.WriteWord(pck, 0x0);
            Random r = new Random();
            ushort reqID = Convert.ToUInt16(r.Next(255));
            bindata.WriteWord(pck, reqID);
            bindata.WriteWord(pck, Subtype);
        }
        private void GetOM_Click(object sender, EventArgs e){
            if (cl == null) return;
            MemoryStream pck = new MemoryStream(); pck = cl.CreateFLAP(0x02);
            SNACAppend(pck, 0x15, 0x02);
            bindata.WriteDWord(pck, 0x1000a);
            bindata.WriteWord(pck, 0x800);
            // Convert.ToInt32 throws if loginUIN is not a number that fits in an int.
            uint uin = (uint)Convert.ToInt32(cl.loginUIN);
            bindata.WriteRDWord(pck, uin);
            bindata.WriteWord(pck, 0x3c00);
            bindata.WriteWord(pck, 0x200);
            // Set before sending so the send hook lets this 0x3c request through instead of
            // altering it.
            bQuest = true;
            cl.PacketSend(pck);
        }
        private void DelOM_Click(object sender, EventArgs e)
        {
            if (cl == null) return;
            MemoryStream pck = new MemoryStream(); pck = cl.CreateFLAP(0x02);
            SNACAppend(pck, 0x15, 0x02);
            bindata.WriteDWord(pck, 0x1000a);
            bindata.WriteWord(pck, 0x800);
            uint uin = (uint)Convert.ToInt32(cl.loginUIN);
            bindata.WriteRDWord(pck, uin);
            bindata.WriteWord(pck, 0x3e00);
            bindata.WriteWord(pck, 0x200);
            // Lets the hook pass the 0x3e packet this click builds; the hook clears the flag on
            // the next packet it does not alter.
            bReply = true;
            cl.PacketSend(pck);
        }
        /// <summary>
        /// The mode handlers keep the field, both check marks, the Get item's enabled state and the
        /// stored config value in step.
        /// </summary>
        private void AutoGet_Click(object sender, EventArgs e) {
            AutoRequest = true;
            AutoGet.Checked = true;
            ManualGet.Checked = false;
            GetOM.Enabled = false;
            ConfigParser.Instance["offmess_autorequest"] = "True";
        }
        private void ManualGet_Click(object sender, EventArgs e) {
            AutoRequest = false;
            AutoGet.Checked = false;
            ManualGet.Checked = true;
            GetOM.Enabled = true;
            ConfigParser.Instance["offmess_autorequest"] = "False";
        }
	    private void Aht_onProtocolNotify(object eventdata){
            // A new delegate for the same target and method compares equal, so this removes the
            // subscription made in Start and the handler runs only once.
            Global.NotifyQueue.OnAfterInitPlugins -= new mChatEvent(Aht_onProtocolNotify);
            object o = Global.InstalledProtocols["ICQ"];
            // Without an installed ICQ protocol, no hook is added and no menu is created.
            if (o == null) return;
            cl = ((o as IcqPlugin).ic) as icqClient;
          
            cl.OnSendPacket += new mChatEvent(Aht_OnSendPacket);
            CreateOffMessMenu();
		}
        private void Aht_OnSendPacket(object eventdata)
        {
            // Only in manual mode are 0x3c packets checked. A packet that matches when bQuest is
            // unset is repositioned to offset 0x1e and PSEQ is decremented. Any packet that does
            // not match clears bQuest, and so does a matching one while bQuest is set.
            if (!AutoRequest) {
                if (!bQuest & (eventdata as MemoryStream).GetBuffer()[7] == 0x15 & (eventdata as MemoryStream).GetBuffer()[8] == 0x00 & (eventdata as MemoryStream).GetBuffer()[9] == 0x02 & (eventdata as MemoryStream).GetBuffer()[26] == 0x3c & (eventdata as MemoryStream).GetBuffer()[27] == 0)
                {
                    (eventdata as MemoryStream).Seek(0x1e, SeekOrigin.Begin);
                    cl.PSEQ -= 1;
                    return;
                }
                bQuest = false;
            }
            // This check runs in both modes. Its match also requires byte 6 to be zero. A matching
            // packet with bReply unset is altered the same way as above, and any other packet
            // clears bReply.
            if (!bReply & (eventdata as MemoryStream).GetBuffer()[6] == 0x00  & (eventdata as MemoryStream).GetBuffer()[7] == 0x15 & (eventdata as MemoryStream).GetBuffer()[8] == 0x00 & (eventdata as MemoryStream).GetBuffer()[9] == 0x02 & (eventdata as MemoryStream).GetBuffer()[26] == 0x3e & (eventdata as MemoryStream).GetBuffer()[27] == 0)
            {
                (eventdata as MemoryStream).Seek(0x1e, SeekOrigin.Begin);
                cl.PSEQ -= 1;
            }
            else
                bReply = false;
            
        }
	}
	
}
