/*
 * Adds an ICQ password-change screen to the host chat program. Start waits for the
 * plugins-initialised notification, after which Aht_onProtocolNotify takes the ICQ client and adds
 * a menu entry whose click builds a tab with old, new and repeated password boxes plus a shared
 * Cut/Copy/Paste context menu. The tab's button copies the boxes into fields, and StartChng
 * validates them, subscribes to incoming packets and sends a SNAC family 0x15 request carrying the
 * new password. Aht_OnIncomingPacket recognises the reply by fixed bytes, unsubscribes, and on
 * success stores the new password in the configuration and restarts the ICQ protocol plugin.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Drawing;

using mChat.Core;
using mChat.Plugins.icq;
using mChat.common;
using mChat.Interface;
using mChat.Controls;

namespace mChat.Plugins.PassChng
{
    public class PassChngPlugin : mChatPlugin
    {
        /// <summary>
        /// Shared by every AhtTextBox; rebuilt on each CreateSetParamsTab call and attached by a
        /// box when it gains focus.
        /// </summary>
        public static ContextMenu ContextMenuClipboardOperations;
       
        /// <summary>
        /// True until Start has subscribed once, so repeated Start calls do not add the handler
        /// again.
        /// </summary>
        private bool bNExist = true;
        /// <summary>
        /// True while a change request has been sent and its reply not yet matched; StartChng and
        /// Aht_OnIncomingPacket both use it to unhook the packet handler.
        /// </summary>
        private bool bInChng = false;

        MenuItem menupCut;
        MenuItem menupCopy;
        MenuItem menupPaste;
        MenuItem menupClear;
        MenuItem menuItem1;
        MenuItem menupSelectAll;
        /// <summary>
        /// Box that last gained or lost focus; the context-menu handlers read and edit it.
        /// </summary>
        public static AhtTextBox thisControl = null;

        /// <summary>
        /// ICQ client taken from the installed ICQ protocol plugin; null until Aht_onProtocolNotify
        /// finds one.
        /// </summary>
        icqClient cl = null;

        /// <summary>
        /// Values copied from the three boxes by button_StartChng and checked by StartChng;
        /// snewpass1 is also saved on success.
        /// </summary>
        private string soldpass;
        private string snewpass1;
        private string snewpass2;
        /// <summary>
        /// Maps "oldpass", "newpass" and "renewpass" to the boxes of the current tab for
        /// button_StartChng.
        /// </summary>
        Hashtable controls = new Hashtable();

        public PassChngPlugin()
        {
        }

     
        public void Start()
        {
            if (bNExist)
            {
                // The ICQ lookup and menu building wait for this notification; if ICQ is not
                // installed by then, no menu is added.
                Global.NotifyQueue.OnAfterInitPlugins += new mChatEvent(Aht_onProtocolNotify);
                bNExist = false;
            }
        }
        public string Name()
        {
            return "PassChng © :D";
        }
        public void Stop()
        {
        }
        private void CreatePassChngMenu()
        {

            Menu.MenuItemCollection menuSubscribe=null;
            // On the "MSP" device the submenu goes into the connect menu under ICQ instead of a
            // toolbar drop-down.
            if (Global.RunningDevice == "MSP")
            {
                Global.AddToConnectMenu("ICQ", CreatePassChngSubMenu());
                return;
            }
            foreach (ToolBarButton b in Global.MainToolBar.Buttons)
            {
                gsToolBarButton tbb = (gsToolBarButton)b;

                // Only ICQ protocol main-menu buttons receive the submenu, and every such button
                // gets one.
                if ((tbb.ButtonType == mChatToolBarButtonType.ProtocolMainMenu) && (tbb.FunctionName == "ICQ"))
                {
                    menuSubscribe =   b.DropDownMenu.MenuItems;
                
                   // A separator is added first only when the drop-down holds exactly 14 items.
                   if (menuSubscribe.Count == 14)
                   {
                       GSMenuItem delimiter_tt = new GSMenuItem();
                       delimiter_tt.Text = "-";
                       b.DropDownMenu.MenuItems.Add(delimiter_tt);
                   }

                    b.DropDownMenu.MenuItems.Add(CreatePassChngSubMenu());
                }
            }
        }
        private GSMenuItem CreatePassChngSubMenu()
        {
            GSMenuItem menu_PassChngTab = new GSMenuItem();
            // Texts come from language keys, so each label follows the configured language.
            menu_PassChngTab.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]menu1");
            GSMenuItem menu_PassChngUp;
            menu_PassChngUp = new GSMenuItem();
            menu_PassChngUp.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]item3");
            menu_PassChngUp.Click += new EventHandler(PassChngUp_Click);
            menu_PassChngTab.MenuItems.Add(menu_PassChngUp);
            return menu_PassChngTab;
        }



        /// <summary>
        /// Writes a SNAC header of five words: family, subtype, zero flags, then a request id made
        /// of a random word from 0 to 254 followed by the subtype again.
        /// </summary>
        private void SNACAppend(System.IO.MemoryStream pck,ushort Family,ushort Subtype)
        {
            bindata.WriteWord(pck, Family);		// Family
            bindata.WriteWord(pck, Subtype);		// Subtype
            bindata.WriteWord(pck, 0);			// Flags
            System.Random rnd = new Random();
            ushort Rnd = (ushort)rnd.Next(255);
            bindata.WriteWord(pck, Rnd);
            bindata.WriteWord(pck, Subtype);		// Subtype
        }
        public static void WriteString(System.IO.MemoryStream pck, string Value)
        {
            // Converts the string from UTF-16 to the configured codepage and writes only those
            // bytes, with no length prefix or terminator; StartChng writes both itself.
            byte[] bytes = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), System.Text.Encoding.Unicode.GetBytes(Value));
            pck.Write(bytes, 0, bytes.Length);
        }

        private void PassChngUp_Click(object sender, System.EventArgs e)
        {
            // Each click either shows the existing password tab or builds a new one.
            CreateSetParamsTab();
        }

       private void StartChng()
        {
            // Without an ICQ client a click does nothing, not even the validation messages.
            if (cl == null)
                return;

            // An earlier request whose reply never matched leaves its handler attached; removing
            // it here keeps a new request from having two handlers.
            if (bInChng)
            {
                cl.OnIncomingPacket -= new mChatEvent(Aht_OnIncomingPacket);
                bInChng = false;
            }

            // soldpass comes from the read-only box that CreateSetParamsTab fills with the stored
            // icq_password.
            if (soldpass != ConfigParser.Instance.ReadConfigValue("icq_password",""))
            {
                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]wrongoldpass"));
                return;
            }

            // New passwords must be 4 to 8 characters inclusive; 3 or 9 characters show the
            // wrongpass message.
            if ((snewpass1.Length < 4) | (snewpass1.Length > 8))
            {
            	MessageBox.Show( ConfigParser.Instance.GetLangValue("[plug.PassChng]wrongpass"));
                return;
            }
            
            if (snewpass1 != snewpass2)
            {
				MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]diffpass"));
                return;
            }

            // lenpass is the TLV data length: 2 (inner length) + 4 (UIN) + 4 + 2 (two constants) +
            // 2 (password length) + n (password) + 1 (zero byte) = 15 + n; a 6-character password
            // gives 21, an inner length of 19 and a password length of 7. The count assumes
            // WriteString emits one byte per character.
            ushort lenpass=(ushort)(15+snewpass1.Length);  
            System.IO.MemoryStream pck = new System.IO.MemoryStream();
            // The packet is built in the stream CreateFLAP(0x02) returns; SNACAppend and the
            // writes below append to it.
            pck = cl.CreateFLAP(0x02);

            SNACAppend(pck, 0x15, 0x2);
            // TLV type 1 follows, with lenpass as its length.
            bindata.WriteWord(pck, 0x1);
            bindata.WriteWord(pck, lenpass);
            bindata.WriteRWord(pck, (ushort)(lenpass-2));
            // Convert.ToInt32 throws for a non-numeric loginUIN; button_StartChng catches and logs
            // it, and nothing is sent.
            uint uin = (uint)Convert.ToInt32(cl.loginUIN);
            bindata.WriteRDWord(pck, uin);
            bindata.WriteDWord(pck, 0xd0070200);	
            bindata.WriteWord(pck, 0x2e04);	
            bindata.WriteRWord(pck, (ushort)(snewpass1.Length+1)); 
            WriteString(pck, snewpass1);
            // The zero byte ends the password and is counted in both length fields above.
            pck.WriteByte((byte)0x0); 
                  
            // Flag and handler are set before sending so a quick reply is still matched.
            bInChng = true;
            cl.OnIncomingPacket += new mChatEvent(Aht_OnIncomingPacket);
            cl.PacketSend(pck);

        }

      private void Aht_onProtocolNotify(object eventdata)
       {
           // The handler removes itself, so the lookup and menu building run only once.
           Global.NotifyQueue.OnAfterInitPlugins -= new mChatEvent(Aht_onProtocolNotify);
           object plugin = mChat.Core.Global.InstalledProtocols["ICQ"];

           // Without an ICQ protocol no client is stored and no menu is created.
           if (plugin == null)
               return;

           cl = (plugin as IcqPlugin).ic;
           CreatePassChngMenu();
       }

        private void Aht_OnIncomingPacket(object eventdata)
        {
            System.IO.MemoryStream pck = (System.IO.MemoryStream)eventdata;
            pck.Seek(0, System.IO.SeekOrigin.Begin);
			
            // The reply is recognised only by fixed byte values: positions 1–3 hold 0x15, 0x00,
            // 0x03 (the family number the request used), 10–11 hold 0x00, 0x01, and 20–25 hold
            // 0xda, 0x07, 0x02, 0x00, 0xaa, 0x00. Any other packet, or any packet after bInChng is
            // cleared, is ignored.
            if ((bInChng)&(pck.GetBuffer()[1] == 0x15)&(pck.GetBuffer()[2] == 0x00)&
                (pck.GetBuffer()[3] == 0x03) & (pck.GetBuffer()[10] == 0x00)&
                (pck.GetBuffer()[11] == 0x01) & (pck.GetBuffer()[20] == 0xda)&
                (pck.GetBuffer()[21] == 0x07) & (pck.GetBuffer()[22] == 0x02)&
                (pck.GetBuffer()[23] == 0x00) & (pck.GetBuffer()[24] == 0xaa)&
                (pck.GetBuffer()[25] == 0x00))	
			{
                // Clearing the flag and unhooking first means only the first matching reply is
                // handled.
                bInChng = false;
                if (cl == null) return;
                cl.OnIncomingPacket -=new mChatEvent(Aht_OnIncomingPacket);
			
				// Byte 26 equal to 0x0a counts as success; any other value shows Chngerror and
				// leaves the stored password unchanged.
				if (pck.GetBuffer()[26]!=0x0a)
					MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]Chngerror"));
				else
					{MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]Chngcomplete"));
					// Once stored, the new password is what a later StartChng compares the
					// old-password field against.
					ConfigParser.Instance["icq_password"] = snewpass1; 
					mChatProtocolPlugin ip = (mChatProtocolPlugin)Global.InstalledProtocols["ICQ"];
					if (ip!=null) ip.Start();
					}
	

				
			}
             
        }

        private void ContextMenuClipboardOperations_Popup(object sender, EventArgs e)
        {
            // Before any box has focus every item keeps its previous state.
            if (thisControl==null) return;
            // Copy needs a selection; Cut and Delete need a selection in an editable box.
            if (thisControl.SelectionLength > 0)
            {
                menupCopy.Enabled = true;
        	    if (!thisControl.ReadOnly)
                {
                	menupCut.Enabled = true;
                    menupClear.Enabled = true;
        	    }
                else
                {
                	menupCut.Enabled = false;
                	menupClear.Enabled = false;
                }
                
            }    
            else
            {
                menupCut.Enabled = false;
                menupCopy.Enabled = false;
                menupClear.Enabled = false;
            }

            // Select All is enabled whenever the box has any text, selected or not.
            if (thisControl.Text!="" )
            {
                menupSelectAll.Enabled = true;
            }
            else
            {
                menupSelectAll.Enabled = false;
            }

            
            // Paste is offered only for editable boxes while Unicode text is on the clipboard.
            if (thisControl.ReadOnly)
                 menupPaste.Enabled = false;
            else
            if (Clipboard.IsClipboardTextAvailable())
                     menupPaste.Enabled = true;
                 else 
                    menupPaste.Enabled = false;
	     }

        private void menuCut_Click(object sender, EventArgs e)
        {
            // Same steps as Ctrl+X in AhtTextBox: copy the selection, remove it, and put the caret
            // back at its start.
            int start = thisControl.SelectionStart;
            string ctrlcopy = thisControl.Text.Substring(thisControl.SelectionStart, thisControl.SelectionLength);
            Clipboard.SetClipboardText(ctrlcopy);
            // Delete text from original textbox
            thisControl.Text = thisControl.Text.Remove(thisControl.SelectionStart, thisControl.SelectionLength);
            thisControl.SelectionStart = start;
        }

        private void menuCopy_Click(object sender, System.EventArgs e)
        {
            int start = thisControl.SelectionStart;
            string ctrlcopy = thisControl.Text.Substring(thisControl.SelectionStart, thisControl.SelectionLength);
            Clipboard.SetClipboardText(ctrlcopy);
            thisControl.SelectionStart = start;

        }
        private void menuPaste_Click(object sender, EventArgs e)
        {
            // Replaces the selection with the clipboard text and places the caret after the
            // inserted text, as Ctrl+V does in AhtTextBox.
            string start = thisControl.Text;
            int startindex = thisControl.SelectionStart;
            string str = Clipboard.GetClipboardText();
            start = start.Remove(startindex, thisControl.SelectionLength);
            start = start.Insert(startindex, str);

            thisControl.Text = start;
            thisControl.SelectionStart = startindex + str.Length;
            

        }
        private void menuClear_Click(object sender, EventArgs e)
        {
            // Removes the selection without touching the clipboard, then restores the caret, which
            // the Text assignment resets.
            int start = thisControl.SelectionStart;
            thisControl.Text = thisControl.Text.Remove(thisControl.SelectionStart, thisControl.SelectionLength);
            thisControl.SelectionStart = start;

        }

        private void menuSelectAll_Click(object sender, EventArgs e)
        {
            thisControl.SelectAll();
        }


        /// <summary>
        /// The shared menu and its items are recreated on every call, before the tab search, so the
        /// menu fields always refer to the newest menu.
        /// </summary>
        private void CreateSetParamsTab()
        {  ContextMenuClipboardOperations = new ContextMenu();

            menuItem1 = new MenuItem();
            menupCut = new MenuItem();
            menupCopy = new MenuItem();
            menupPaste = new MenuItem();
            menupClear = new MenuItem();
            menupSelectAll = new MenuItem();

        
            // Initialize menuCut
            menupCut.Text = "Cut";
            menupCut.Click += new System.EventHandler(menuCut_Click);
            // Initialize menuCopy
            menupCopy.Text = "Copy";
            menupCopy.Click += new System.EventHandler(menuCopy_Click);
            // Initialize menuPaste
            menupPaste.Text = "Paste";
            menupPaste.Click += new System.EventHandler(menuPaste_Click);
            // Initialize menuClear
            menupClear.Text = "Delete";
            menupClear.Click += new System.EventHandler(menuClear_Click);
            menuItem1.Text = "-";
            // Initialize menuSelectAll
            menupSelectAll.Text = "Select All";
            menupSelectAll.Click += new System.EventHandler(menuSelectAll_Click);
            ContextMenuClipboardOperations.MenuItems.Add(menupCut);
            ContextMenuClipboardOperations.MenuItems.Add(menupCopy);
            ContextMenuClipboardOperations.MenuItems.Add(menupPaste);
            ContextMenuClipboardOperations.MenuItems.Add(menupClear);
            ContextMenuClipboardOperations.MenuItems.Add(menuItem1);
            ContextMenuClipboardOperations.MenuItems.Add(menupSelectAll);
            ContextMenuClipboardOperations.Popup += new EventHandler(ContextMenuClipboardOperations_Popup);


            gsForm f = (gsForm)Global.MainForm;

            // An existing tab is found by its Tag string; it is selected and no second tab is
            // built.
            for (int i = 0; i < f.tabControl.Count; i++)
            {
                object tag = f.tabControl.GetItem(i).Tag;
                if ((tag != null) && (tag.GetType() == typeof(string)))
                {
                    string tagstr = (string)tag;
                    if (tagstr == "Password-change tab")
                    {
                        if (f.tabControl.SelectedIndex != i)
                        {
                            f.tabControl.SelectedIndex = i;
                        }
                        return;
                    }

                }
            }

            fenlerenTabItem tab = f.tabControl.AddItem(ConfigParser.Instance.GetLangValue("[plug.PassChng]params_tab"), Color.LightSkyBlue);
            tab.Tag = "Password-change tab";
            // Clearing first keeps Hashtable.Add from throwing on duplicate keys when the tab is
            // built again.
            controls.Clear();

            // In VGA mode every control height is doubled.
            int vga_scale_factor = ConfigParser.Instance.settings_vgamode ? 2 : 1;
            int topPosition = 2;

            Label label_servinfo = new Label();
            tab.tabsheet.Controls.Add(label_servinfo);
            label_servinfo.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]oldpass");
            label_servinfo.Top = topPosition;
            label_servinfo.Left = 2;
            label_servinfo.Width = (tab.tabsheet.ClientRectangle.Width - 6);
            label_servinfo.Height = label_servinfo.Height * vga_scale_factor;
            topPosition += label_servinfo.Height;

            AhtTextBox oldpass = new AhtTextBox();
            tab.tabsheet.Controls.Add(oldpass);

            controls.Add("oldpass", oldpass);
            // The old-password box is filled with the stored icq_password, masked, and can be
            // neither edited nor focused.
            oldpass.ReadOnly = true;
            oldpass.Enabled = false;
            oldpass.PasswordChar = '*';
            oldpass.Text = ConfigParser.Instance.ReadConfigValue("icq_password", "");
            oldpass.Top = topPosition;
            // Boxes start at x = 102 and end 4 pixels before the right edge of the tab sheet;
            // labels run from x = 2 to 4 pixels before it.
            oldpass.Left = 102;
            oldpass.Width = (tab.tabsheet.ClientRectangle.Width - 106);
            oldpass.Height = oldpass.Height * vga_scale_factor;

            // Each label and box pair moves topPosition down by the label height, the box height
            // and a 2-pixel gap.
            topPosition += oldpass.Height + 2;



            label_servinfo = new Label();
            tab.tabsheet.Controls.Add(label_servinfo);
            label_servinfo.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]newpass");
            label_servinfo.Top = topPosition;
            label_servinfo.Left = 2;
            label_servinfo.Width = (tab.tabsheet.ClientRectangle.Width - 6);
            label_servinfo.Height = label_servinfo.Height * vga_scale_factor;
            topPosition += label_servinfo.Height;

            AhtTextBox newpass = new AhtTextBox();
            tab.tabsheet.Controls.Add(newpass);
            controls.Add("newpass", newpass);
            newpass.PasswordChar = '*';
            newpass.Top = topPosition;
            newpass.Left = 102;
            newpass.Width = (tab.tabsheet.ClientRectangle.Width - 106);
            newpass.Height = newpass.Height * vga_scale_factor;

            topPosition += newpass.Height + 2;



            label_servinfo = new Label();
            tab.tabsheet.Controls.Add(label_servinfo);
            label_servinfo.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]renewpass");
            label_servinfo.Top = topPosition;
            label_servinfo.Left = 2;
            label_servinfo.Width = (tab.tabsheet.ClientRectangle.Width - 6);
            label_servinfo.Height = label_servinfo.Height * vga_scale_factor;
            topPosition += label_servinfo.Height;

            AhtTextBox renewpass = new AhtTextBox();
            tab.tabsheet.Controls.Add(renewpass);
            controls.Add("renewpass", renewpass);
            renewpass.PasswordChar = '*';
            renewpass.Top = topPosition;
            renewpass.Left = 102;
            renewpass.Width = (tab.tabsheet.ClientRectangle.Width - 106);
            renewpass.Height = renewpass.Height * vga_scale_factor;

            // Adding twice the box height leaves one box height of space above the button.
            topPosition += (renewpass.Height) * 2;


            Button btn_FirstStart;
            int width = tab.tabsheet.ClientRectangle.Width;
            btn_FirstStart = new Button();
            tab.tabsheet.Controls.Add(btn_FirstStart);
            btn_FirstStart.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]item1");
            btn_FirstStart.Top = topPosition;
            btn_FirstStart.Left = 2;
            btn_FirstStart.Width = width - 4;
            btn_FirstStart.Height = btn_FirstStart.Height * vga_scale_factor;
            btn_FirstStart.Click += new EventHandler(button_StartChng);

            f.tabControl.SelectedIndex = f.tabControl.Count - 1;

        }

        private void button_StartChng(object sender, EventArgs args)
        {
            // Any exception in reading the boxes or building the request is only logged through
            // ALog; no message box appears.
            try
            {
                // Each box is cleared right after it is read, so the typed passwords do not stay
                // in the tab after the click.
                AhtTextBox ctrl = (AhtTextBox)controls["oldpass"];
                if (ctrl != null) soldpass = ctrl.Text;
                ctrl.Text = "";
                ctrl = (AhtTextBox)controls["newpass"];
                if (ctrl != null) snewpass1 = ctrl.Text;
                ctrl.Text = "";
                ctrl = (AhtTextBox)controls["renewpass"];
                if (ctrl != null) snewpass2 = ctrl.Text;
                ctrl.Text = "";

                StartChng();
            }
            catch (Exception e) { ConfigParser.Instance.ALog(e.Message); }
        }




    }
}
