/*
 * Connects the ICQ client object ic to the application. Start copies stored settings into ic. On
 * its first call only, Start also builds the status menu, subscribes to the shared notify queue
 * and registers the plugin under "ICQ". The protocol methods pass straight through to ic.
 * StartConfig builds two settings tabs and keeps their input controls in the controls table under
 * string keys; ReadConfig reads those same keys back into ic and writes them to ConfigParser, so
 * StartConfig must run before ReadConfig. Menu clicks and queue events for ICQ contacts become
 * calls on ic.
 */
using System;
using mChat.Core;
using mChat.Controls;
using System.Windows.Forms;
using System.Drawing;

using mChat;

namespace mChat.Plugins.icq
{
	/// <summary>
	/// Summary description for IcqPlugin.
	/// </summary>
	public class IcqPlugin : mChatProtocolPlugin, mChatConfigControlPlugin
	{

        /// <summary>
        /// The single client every method here delegates to. It is created with the plugin, so its
        /// settings fields exist before Start fills them from the configuration.
        /// </summary>
        public icqClient ic = new icqClient();
		/// <summary>
		/// Maps a string key to the input control StartConfig made for it. ReadConfig looks the
		/// controls up by the same keys, so a key renamed in one method must be renamed in the
		/// other.
		/// </summary>
		private System.Collections.Hashtable controls = new System.Collections.Hashtable();

        /// <summary>
        /// Cleared at the end of the first Start. Later calls only reread settings, so menus, event
        /// handlers and the protocol registration are each set up once.
        /// </summary>
        private bool _first_init = true;

        // one font for the settings controls, however often the configuration is opened
        private Font configfont = new Font("Tahoma", 8, FontStyle.Regular);

        /// <summary>
        /// Does nothing; the client is configured in Start, not here.
        /// </summary>
        public IcqPlugin()
		{
			
		}

        public void Start()
        {

            // Each value falls back to the given default when the key is missing. Every stored
            // value is a string, so the conversions below depend on what was saved.
            ic.loginUIN = ConfigParser.Instance.ReadConfigValue("icq_uin", "");
            ic.loginPass = ConfigParser.Instance.ReadConfigValue("icq_password", "");
            ic.loginServer = ConfigParser.Instance.ReadConfigValue("icq_server", "login.icq.com");
            ic.loginPort = ConfigParser.Instance.ReadConfigValue("icq_serverport", "5190");
            // Convert.ToBoolean accepts only "True" or "False" (any case, trimmed) and throws
            // FormatException on any other text, so a corrupted value stops Start at this line.
            ic.settings_autoReconnect = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_autoreconnect", "False"));

            ic.settings_connectviaproxy = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_connectviaproxy", "False"));
            ic.settings_proxytype = ConfigParser.Instance.ReadConfigValue("icq_proxytype", "socks5");

            ic.settings_proxyaddress = ConfigParser.Instance.ReadConfigValue("icq_proxy_address", "");
            ic.settings_proxyport = ConfigParser.Instance.ReadConfigValue("icq_proxy_port", "");
            ic.settings_proxylogin = ConfigParser.Instance.ReadConfigValue("icq_proxy_login", "");
            ic.settings_proxypass = ConfigParser.Instance.ReadConfigValue("icq_proxy_password", "");

            ic.settings_disablesrvlist = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_disablesrvlist", "False"));
            ic.settings_SendKA = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_send_ka", "False"));
            // Convert.ToInt32 throws FormatException on non-numeric stored text. ReadConfig saves
            // only values that parsed, which keeps these two keys numeric when they were written
            // through the settings page.
            ic.settings_KA_interval = Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("icq_ka_interval", "30"));
            ic.settings_KA_Timeout = Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("icq_ka_timeout", "180"));
            ic.settings_use_utf8_if_possible = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_use_utf8_if_possible", "True"));
            ic.settings_public_utf8_property = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_public_utf8_property", "True"));

            if (_first_init)
            {
                // The menu is built only when the host provides a ConnectMenu. Without one, the
                // plugin still registers and handles queue events but offers no status menu.
                if (Global.ConnectMenu != null) CreateIcqMenu();
                // These subscriptions sit inside the first-init block because a second += would
                // make each handler run twice per event.
                Global.NotifyQueue.OnOutgoingMessage += new mChatEvent(NotifyQueue_OnOutgoingMessage);
                Global.NotifyQueue.OnAddContact += new mChatEvent(NotifyQueue_OnAddContact);
                Global.NotifyQueue.OnAfterInitPlugins += new mChatEvent(NotifyQueue_OnAfterInitPlugins);

                Global.InstalledProtocols.Add("ICQ", this);
                _first_init = false;
            }
        }

        /// <summary>
        /// Runs after all plugins are initialised and connects only when icq_autoconnect is exactly
        /// "True", the form ReadConfig writes.
        /// </summary>
        private void NotifyQueue_OnAfterInitPlugins(object eventdata)
        {
            if (ConfigParser.Instance.ReadConfigValue("icq_autoconnect", "False") == "True") ic.Connect();
        }

        public string Name()
		{
			return "Icq protocol (c) galrevo";
		}

		public void Stop()
		{
            // Passes true, the same flag the Offline menu item uses when it disconnects.
            ic.SrvDisconnect(true);
		}

        public bool Connected()
        {
            return ic.isOnline;
        }

        public void Connect()
        {
            // The guard keeps a second Connect call from starting another login while ic already
            // reports being online.
            if (!ic.isOnline)
            {
                ic.Connect();
            }            
        }

        /// <summary>
        /// This method and the ones below forward the contact or flag unchanged to ic and add no
        /// checks of their own.
        /// </summary>
        public void SrvDisconnect(bool normal)
        {
            ic.SrvDisconnect(normal);
        }

        public void RequestInfo(ContactItem ci)
        {
            ic.RequestInfo(ci);
        }

        public void RequestAuth(ContactItem ci, string reason)
        {
            ic.SendAuthRequest(ci, reason);
        }

        public void SendAuthReply(ContactItem ci, string reason, bool val)
        {
            ic.SendAuthReply(ci, reason, val);
        }


        /// <summary>
        /// This id is the key used at registration, the value matched against contact
        /// options["Proto"] and the prefix for toolbar images and MSP menu keys.
        /// </summary>
        public string GetProtocolID()
        {
            return "ICQ";
        }


        public void SaveContact(ContactItem ci)
        {
            ic.SaveContact(ci);
        }

        public void RemoveContact(ContactItem ci)
        {
            ic.RemoveContact(ci);
        }

		#region mChatConfigControlPlugin Members

		public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
		{

             // Hashtable.Add throws on a duplicate key, so the table is emptied before the page is
             // rebuilt each time the configuration opens.
             controls.Clear();

            // The factor is 2 only when VGA mode is on and QVGA is not forced; otherwise it is 1.
            // It doubles control heights and fixed column widths: with a factor of 2 a 100-pixel
            // column becomes 200 and the second column starts at 204.
            int vgamulti = (ConfigParser.Instance.settings_vgamode & (!ConfigParser.Instance.settings_force_qvgamode)) ? 2 : 1;

            // Running top position of the next row; each row adds the height of its tallest
            // control, so rows stack without overlapping.
            int curheight = 2;
            Label lname = null;
            TextBox tname = null;
            CheckBox cname = null;

            curheight = 2;

            fenlerenTabItem mtabitem = tabControl.AddItem(ConfigParser.Instance.GetLangValue("ICQ"), Color.LightGray);
            // Tags the first tab with the plugin, presumably so the tab can be matched back to it;
            // the second tab gets no tag.
            mtabitem.Tag = this;

            lname = new Label();
			lname.Font = configfont;
            mtabitem.tabsheet.Controls.Add(lname);
            lname.Left = 2;
            lname.Top = curheight;
            lname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]loginuin");
            lname.Height *= vgamulti;
            // Splits the tab into two halves. For a 240-pixel client width, the left column starts
            // at 2 and is 118 wide, and the right one starts at 122 and is 116 wide.
            lname.Width = mtabitem.tabsheet.ClientRectangle.Width / 2 - 2;

		    lname = new Label();
			lname.Font = configfont;
            mtabitem.tabsheet.Controls.Add(lname);
            lname.Left = mtabitem.tabsheet.ClientRectangle.Width / 2 + 2;
            lname.Top = curheight;
            lname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]loginpass");
            lname.Width = mtabitem.tabsheet.ClientRectangle.Width / 2 - 4;
            lname.Height *= vgamulti;
            // Only the second control of a row advances curheight, so both controls of the pair
            // share the same Top.
            curheight += lname.Height;


 			tname = new TextBox();
			tname.Font = configfont;
            tname.Left = 2;
            tname.Top = curheight;
            tname.Width = mtabitem.tabsheet.ClientRectangle.Width / 2 - 2;
            tname.Text = ic.loginUIN;
            tname.Height *= vgamulti;
            mtabitem.tabsheet.Controls.Add(tname);
            controls.Add("[plug.icq]loginuin", tname);

            tname = new TextBox();
			tname.Font = configfont;
            tname.Left = mtabitem.tabsheet.ClientRectangle.Width / 2 + 2;
            tname.Top = curheight;
            tname.Width = mtabitem.tabsheet.ClientRectangle.Width / 2 - 4;
            tname.Height *= vgamulti;
            mtabitem.tabsheet.Controls.Add(tname);
            tname.PasswordChar = '*';
            tname.Text = ic.loginPass;
            controls.Add("[plug.icq]loginpass", tname);
            curheight += tname.Height;

       
            cname = new CheckBox();
			cname.Font = configfont;
            cname.Height *= vgamulti;
            cname.Left = 2;
            cname.Top = curheight;
            cname.Width = mtabitem.tabsheet.ClientRectangle.Width - 4;
            cname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]autoconnect");
            // Auto-connect has no field on ic; its state is read from and written back to the
            // configuration directly.
            cname.Checked = (ConfigParser.Instance.ReadConfigValue("icq_autoconnect", "False") == "True");
            mtabitem.tabsheet.Controls.Add(cname);
            controls.Add("[plug.icq]autoconnect", cname);
            curheight += cname.Height;


            cname = new CheckBox();
			cname.Font = configfont;
            cname.Height *= vgamulti;
            cname.Left = 2;
            cname.Top = curheight;
            cname.Width = mtabitem.tabsheet.ClientRectangle.Width - 4;
            cname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]disablesrvlist");
            cname.Checked = ic.settings_disablesrvlist;
            mtabitem.tabsheet.Controls.Add(cname);
            controls.Add("[plug.icq]disablesrvlist", cname);
            curheight += cname.Height;


            cname = new CheckBox();
			cname.Font = configfont;
            cname.Height *= vgamulti;
            cname.Left = 2;
            cname.Top = curheight;
            cname.Width = mtabitem.tabsheet.ClientRectangle.Width - 4;
            cname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]sendka");
            cname.Checked = ic.settings_SendKA;
            mtabitem.tabsheet.Controls.Add(cname);
            controls.Add("[plug.icq]sendka", cname);
            curheight += cname.Height;

            lname = new Label();
			lname.Font = configfont;
            mtabitem.tabsheet.Controls.Add(lname);
            lname.Left = 2;
            lname.Top = curheight;
            lname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]ka_interval");
            lname.Height *= vgamulti;
            // The keep-alive fields use fixed 100-pixel columns scaled by the factor rather than
            // half the tab width.
            lname.Width = 100*vgamulti;

            lname = new Label();
			lname.Font = configfont;
            mtabitem.tabsheet.Controls.Add(lname);
            lname.Height *= vgamulti;
            lname.Left = 100 * vgamulti+4;
            lname.Top = curheight;
            lname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]ka_timeout");
            lname.Width = 100*vgamulti;
            curheight += lname.Height;

            tname = new TextBox();
			tname.Font = configfont;
            tname.Height *= vgamulti;
            tname.Left = 2;
            tname.Top = curheight;
            tname.Width = 100 * vgamulti;
            // Shown as text; ReadConfig converts it back with int.TryParse.
            tname.Text = ic.settings_KA_interval.ToString();
            mtabitem.tabsheet.Controls.Add(tname);
            controls.Add("[plug.icq]ka_interval", tname);
            tname = new TextBox();
			tname.Font = configfont;
            tname.Height *= vgamulti;
            tname.Left = 100 * vgamulti+4;
            tname.Top = curheight;
            tname.Width = 100 * vgamulti;
            tname.Text = ic.settings_KA_Timeout.ToString();
            mtabitem.tabsheet.Controls.Add(tname);
            controls.Add("[plug.icq]ka_timeout", tname);
            curheight += tname.Height;

            // ------------------

            curheight = 2;

            // A second tab for server and proxy fields; its controls share the same controls table
            // as the first tab.
            mtabitem = tabControl.AddItem("ICQ "+ConfigParser.Instance.GetLangValue("[stab]network"), Color.LightGray);

            lname = new Label();
			lname.Font = configfont;
			mtabitem.tabsheet.Controls.Add(lname);
            lname.Left = 2;
            lname.Top = curheight;
            lname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]loginserver");
            lname.Height *= vgamulti;
            lname.Width = 100 * vgamulti;

            lname = new Label();
			lname.Font = configfont;
			mtabitem.tabsheet.Controls.Add(lname);
            lname.Height *= vgamulti;
            lname.Left = 100 * vgamulti + 4;
            lname.Top = curheight;
            lname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]loginport");
            lname.Width = 100 * vgamulti;
            curheight += lname.Height;

            tname = new TextBox();
			tname.Font = configfont;
            tname.Height *= vgamulti;
            tname.Left = 2;
            tname.Top = curheight;
            tname.Width = 100 * vgamulti;
            tname.Text = ic.loginServer;
            mtabitem.tabsheet.Controls.Add(tname);
            controls.Add("[plug.icq]loginserver", tname);
            tname = new TextBox();
			tname.Font = configfont;
            tname.Height *= vgamulti;
            tname.Left = 100 * vgamulti + 4;
            tname.Top = curheight;
            tname.Width = 100 * vgamulti;
            tname.Text = ic.loginPort.ToString();
            mtabitem.tabsheet.Controls.Add(tname);
            controls.Add("[plug.icq]loginport", tname);
            curheight += tname.Height;


            cname = new CheckBox();
			cname.Font = configfont;
            cname.Height *= vgamulti;
            cname.Left = 2;
            cname.Top = curheight;
            // Leaves room at the right for the proxy-type box, 75 times the factor, plus a
            // 10-pixel gap. At width 240 and factor 1 the checkbox is 155 wide, and the box starts
            // at 159 and ends at 234.
            cname.Width = mtabitem.tabsheet.ClientRectangle.Width - (75*vgamulti+10);
            cname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]connectviaproxy");
            cname.Checked = ic.settings_connectviaproxy;
            mtabitem.tabsheet.Controls.Add(cname);
            controls.Add("[plug.icq]connectviaproxy", cname);

            ComboBox ptype = new ComboBox();
            ptype.Height *= vgamulti;
			ptype.Font = configfont;
            ptype.Left = cname.Left + cname.Width + 2 ;
            ptype.Top = curheight;
            ptype.Width = 75*vgamulti;
            ptype.Items.Add("http");
            ptype.Items.Add("socks5");
            // Setting Text to a value not among the two items still shows it. Whatever text is in
            // the box is saved, not only the listed choices.
            ptype.Text = ic.settings_proxytype;
            mtabitem.tabsheet.Controls.Add(ptype);
            // This key lacks the "[plug.icq]" prefix the other keys use; ReadConfig uses the same
            // bare key to find the box.
            controls.Add("settings_proxytype", ptype);

            // The checkbox and combo box share one row, so the checkbox height sets the step.
            curheight += cname.Height;


            lname = new Label();
			lname.Font = configfont;
            lname.Height *= vgamulti;
            mtabitem.tabsheet.Controls.Add(lname);
            lname.Left = 2;
            lname.Top = curheight;
            lname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]settings_proxy_address");
            lname.Width = 100 * vgamulti;

            lname = new Label();
			lname.Font = configfont;
            lname.Height *= vgamulti;
            mtabitem.tabsheet.Controls.Add(lname);
            lname.Left = 100 * vgamulti + 4;
            lname.Top = curheight;
            lname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]settings_proxy_port");
            lname.Width = 100 * vgamulti;
            curheight += lname.Height;

            tname = new TextBox();
			tname.Font = configfont;
            tname.Height *= vgamulti;
            tname.Left = 2;
            tname.Top = curheight;
            tname.Width = 100 * vgamulti;
            tname.Text = ic.settings_proxyaddress;
            mtabitem.tabsheet.Controls.Add(tname);
            controls.Add("[plug.icq]settings_proxy_address", tname);
            tname = new TextBox();
            tname.Height *= vgamulti;
            tname.Left = 100 * vgamulti + 4;
            tname.Top = curheight;
            tname.Width = 100 * vgamulti;
            tname.Text = ic.settings_proxyport;
            mtabitem.tabsheet.Controls.Add(tname);
            controls.Add("[plug.icq]settings_proxy_port", tname);
            curheight += tname.Height;

            lname = new Label();
			lname.Font = configfont;
            lname.Height *= vgamulti;
            mtabitem.tabsheet.Controls.Add(lname);
            lname.Left = 2;
            lname.Top = curheight;
            lname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]settings_proxy_login");
            lname.Width = 100 * vgamulti;

            lname = new Label();
			lname.Font = configfont;
            lname.Height *= vgamulti;
            mtabitem.tabsheet.Controls.Add(lname);
            lname.Left = 100 * vgamulti + 4;
            lname.Top = curheight;
            lname.Text = ConfigParser.Instance.GetLangValue("[plug.icq]settings_proxy_password");
            lname.Width = 100 * vgamulti;
            curheight += lname.Height;

            tname = new TextBox();
			tname.Font = configfont;
            tname.Height *= vgamulti;
            tname.Left = 2;
            tname.Top = curheight;
            tname.Width = 100 * vgamulti;
            tname.Text = ic.settings_proxylogin;
            mtabitem.tabsheet.Controls.Add(tname);
            controls.Add("[plug.icq]settings_proxy_login", tname);
            tname = new TextBox();
			tname.Font = configfont;
            tname.Height *= vgamulti;
            tname.Left = 100 * vgamulti + 4;
            tname.Top = curheight;
            tname.Width = 100 * vgamulti;
            tname.Text = ic.settings_proxypass;
            tname.PasswordChar = '*';
            mtabitem.tabsheet.Controls.Add(tname);
            controls.Add("[plug.icq]settings_proxy_password", tname);
            curheight += tname.Height;
            // both tabs are built here, so there are no rows for the settings tree
            return null;
        }

        /// <summary>
        /// Needs the controls StartConfig added in this session. A missing key returns null from
        /// the Hashtable, and the following .Text or .Checked then throws NullReferenceException.
        /// Values go into ic first and are then written from ic to the configuration.
        /// </summary>
        public void ReadConfig()
        {
            TextBox tname;
            CheckBox cname;

            tname = (TextBox)controls["[plug.icq]loginuin"];
            ic.loginUIN = tname.Text;
            tname = (TextBox)controls["[plug.icq]loginpass"];
            ic.loginPass = tname.Text;

            cname = (CheckBox)controls["[plug.icq]sendka"];
            ic.settings_SendKA = cname.Checked;

            cname = (CheckBox)controls["[plug.icq]autoconnect"];
            // Written straight to the configuration because the client has no field for
            // auto-connect; NotifyQueue_OnAfterInitPlugins reads it at the next start.
            ConfigParser.Instance["icq_autoconnect"] = (cname.Checked ? "True" : "False");
            tname = (TextBox)controls["[plug.icq]ka_interval"];
            // Non-numeric keep-alive text keeps the value the client has, so the other settings
            // are still read and saved.
            int ka;
            if (int.TryParse(tname.Text, out ka)) ic.settings_KA_interval = ka;
            tname = (TextBox)controls["[plug.icq]ka_timeout"];
            if (int.TryParse(tname.Text, out ka)) ic.settings_KA_Timeout = ka;

            cname = (CheckBox)controls["[plug.icq]disablesrvlist"];
            ic.settings_disablesrvlist = cname.Checked;



            ComboBox ptype = (ComboBox)controls["settings_proxytype"];
            // Takes the box text as is, so a typed value outside "http" and "socks5" is kept and
            // saved.
            ic.settings_proxytype = ptype.Text;


            tname = (TextBox)controls["[plug.icq]loginserver"];
            ic.loginServer = tname.Text;
            tname = (TextBox)controls["[plug.icq]loginport"];
            // The port stays a string here and in the configuration; no number check is made on
            // it.
            ic.loginPort = tname.Text;
            cname = (CheckBox)controls["[plug.icq]connectviaproxy"];
            ic.settings_connectviaproxy = cname.Checked;
            tname = (TextBox)controls["[plug.icq]settings_proxy_address"];
            ic.settings_proxyaddress = tname.Text;
            tname = (TextBox)controls["[plug.icq]settings_proxy_port"];
            ic.settings_proxyport = tname.Text;
            tname = (TextBox)controls["[plug.icq]settings_proxy_login"];
            ic.settings_proxylogin = tname.Text;
            tname = (TextBox)controls["[plug.icq]settings_proxy_password"];
            ic.settings_proxypass = tname.Text;

            // Saves from ic, not from the controls, so a keep-alive value that failed to parse is
            // saved as the value ic already held. icq_autoreconnect and the two UTF-8 keys are not
            // shown on the page and are not written here.
            ConfigParser.Instance["icq_uin"] = ic.loginUIN;
            ConfigParser.Instance["icq_password"] = ic.loginPass;
            ConfigParser.Instance["icq_server"] = ic.loginServer;
            ConfigParser.Instance["icq_serverport"] = ic.loginPort;
            ConfigParser.Instance["icq_connectviaproxy"] = ic.settings_connectviaproxy.ToString();
            ConfigParser.Instance["icq_proxytype"] = ic.settings_proxytype;
            ConfigParser.Instance["icq_proxy_address"] = ic.settings_proxyaddress;
            ConfigParser.Instance["icq_proxy_port"] = ic.settings_proxyport;
            ConfigParser.Instance["icq_proxy_login"] = ic.settings_proxylogin;
            ConfigParser.Instance["icq_proxy_password"] = ic.settings_proxypass;
            ConfigParser.Instance["icq_disablesrvlist"] = ic.settings_disablesrvlist.ToString();
            ConfigParser.Instance["icq_send_ka"] = ic.settings_SendKA.ToString();
            ConfigParser.Instance["icq_ka_interval"] = ic.settings_KA_interval.ToString();
            ConfigParser.Instance["icq_ka_timeout"] = ic.settings_KA_Timeout.ToString();

        }

        /// <summary>
        /// Nothing to release; the controls belong to the tab sheets they were added to.
        /// </summary>
        public void CloseConfig()
        {
        }

		#endregion


        #region Menu functions

        /// <summary>
        /// Builds one status item per entry and a privacy submenu. On a device named "MSP" the
        /// items go into Global.ConnectMenu under keys made from the protocol id and a running
        /// index. On other devices they go into a drop-down attached to a new toolbar button.
        /// </summary>
        private void CreateIcqMenu()
        {
            ContextMenu newmenu = new ContextMenu();

            if (Global.RunningDevice != "MSP")
            {
                gsToolBarButton menuConnect = new gsToolBarButton();
                menuConnect.ButtonType = mChatToolBarButtonType.DropDownButton;
                menuConnect.SectionName = "protocols";
                menuConnect.FunctionName = GetProtocolID();
                // The image key follows the pattern ST_<protocol>_OFFLINE, so the button starts
                // with the offline icon.
                menuConnect.ImageIndex = Global.Images["ST_" + GetProtocolID() + "_OFFLINE"];
                menuConnect.DropDownMenu = newmenu;

                // Inserting at index 0 puts the ICQ button first on the main toolbar.
                Global.MainToolBar.Buttons.Insert(0, menuConnect);
            }

            string[] desctext = {
                                    "[ST]ONLINE",
                                    "[ST]AWAY",
                                    "[ST]NA",
                                    "[ST]OCCUPIED",
                                    "[ST]DND",
                                    "[ST]INVISIBLE",
                                    "[ST]FREEFORCHAT",
                                    "[ST]EATING",
                                    "[ST]EVIL",
                                    "[ST]DEPRESSION",
                                    "[ST]HOUSE",
                                    "[ST]WORKING",
                                    "[ST]OFFLINE"
                                };
            // Translated once here so each menu item gets its localised text.
            string[] desctext2 = new string[desctext.Length];
            for (int i = 0; i < desctext.Length; i++)
            {
                desctext2[i] = ConfigParser.Instance.GetLangValue(desctext[i]);
            }

            // Parallel to desctext: position i pairs a label with a status, so both arrays must
            // keep the same length and order. For example, index 1 pairs "[ST]AWAY" with Away, and
            // the last pairs "[ST]OFFLINE" with Offline.
            mChatProtocolStatus[] acttext = {
                                                mChatProtocolStatus.Online,
                                                mChatProtocolStatus.Away,
                                                mChatProtocolStatus.NotAvailable,
                                                mChatProtocolStatus.Occupied,
                                                mChatProtocolStatus.DoNotDisturb,
                                                mChatProtocolStatus.Invisible,
                                                mChatProtocolStatus.FreeForChat,
                                                mChatProtocolStatus.AWAY_EAT,
                                                mChatProtocolStatus.AWAY_EVIL,
                                                mChatProtocolStatus.AWAY_DEPRES,
                                                mChatProtocolStatus.AWAY_HOME,
                                                mChatProtocolStatus.AWAY_WORK,
                                                mChatProtocolStatus.Offline
                                            };

            // On MSP this index forms the menu keys: the thirteen status items become "ICQ0" to
            // "ICQ12" and the privacy menu "ICQ13".
            int mslevel = 0;
            for (int i = 0; i < desctext2.Length; i++)
            {
                GSMenuItem mitem = new GSMenuItem();
                mitem.Text = desctext2[i];
                mitem.SCode = acttext[i];
                // All status items share one handler, which tells them apart by SCode.
                mitem.Click += new EventHandler(menuStatus_Click);

                if (Global.RunningDevice == "MSP")
                    Global.ConnectMenu.Add(GetProtocolID() + mslevel, mitem);
                else
                    newmenu.MenuItems.Add(mitem);
                mslevel++;
            }

            GSMenuItem privacymenu = new GSMenuItem();
            privacymenu.Text = ConfigParser.Instance.GetLangValue("[plug.icq]privacy");

            // The privacy parent follows the status items in both layouts, but its sub-items below
            // are always added to it, not to ConnectMenu.
            if (Global.RunningDevice == "MSP")
                Global.ConnectMenu.Add(GetProtocolID() + mslevel, privacymenu);
            else
                newmenu.MenuItems.Add(privacymenu);

            mslevel++;

            string[] privacytext = {
                                      ConfigParser.Instance.GetLangValue("[plug.icq]privacy1"),
                                      ConfigParser.Instance.GetLangValue("[plug.icq]privacy2"),
                                      ConfigParser.Instance.GetLangValue("[plug.icq]privacy3"),
                                      ConfigParser.Instance.GetLangValue("[plug.icq]privacy4"),
                                      ConfigParser.Instance.GetLangValue("[plug.icq]privacy5")
                                    };

            for (int i = 0; i < privacytext.Length; i++)
            {
                GSMenuItem mitem = new GSMenuItem();
                mitem.Text = privacytext[i];
                // Codes run from 1 to 5 in list order and are cast to icqPrivacyStatus on click,
                // so the order of privacytext decides which value each item sends.
                mitem.Code = i+1;
                mitem.Click += new EventHandler(menuPrivacyStatus_Click);
                privacymenu.MenuItems.Add(mitem);
                mslevel++;
            }


        }

        /// <summary>
        /// Casts the sender back to a menu item and sends its numeric code as a privacy status;
        /// only items from the privacy loop carry this handler.
        /// </summary>
        void menuPrivacyStatus_Click(object sender, EventArgs e)
        {
            GSMenuItem mitem = (GSMenuItem)sender;
            ic.SendPrivacyStatus((icqPrivacyStatus)mitem.Code);
        }

        private void menuStatus_Click(object sender, EventArgs e)
        {
            GSMenuItem mitem = (GSMenuItem)sender;
            // Choosing Offline always disconnects and posts a status change to Offline for "ICQ",
            // whether or not the client was online, so the UI resets even when no connection
            // existed.
            if (mitem.SCode == mChatProtocolStatus.Offline)
            {
                ic.SrvDisconnect(true);
                mChatProtocolStatusMessage data = new mChatProtocolStatusMessage();
                data.status = mChatProtocolState.StatusChanged;
                data.data = mChatProtocolStatus.Offline;
                data.protocol = "ICQ";

                Global.NotifyQueue.onProtocolNotify(data);
            }
            else if (!ic.isOnline)
            {
                // Connecting while offline cannot send a status at once. Any choice other than
                // Online is stored in settings_autostatus_set with settings_changestatus raised,
                // for the client to use.
                ic.Connect();
                if (mitem.SCode != mChatProtocolStatus.Online)
                {
                     ic.settings_autostatus_set = mitem.SCode;
                     ic.settings_changestatus = true;
                }
                else
                {
                     // Clears the flag, so a status stored by an earlier choice is not applied for
                     // an Online choice.
                     ic.settings_changestatus = false;
                }
            }
            else
            {
                // Already online, so the new status is sent straight away.
                ic.SendStatus(mitem.SCode);
            }

        }

        #endregion


        #region MessageQueue

        /// <summary>
        /// Every plugin gets each outgoing message, so this handler acts only on contacts whose
        /// options["Proto"] is "ICQ".
        /// </summary>
        private void NotifyQueue_OnOutgoingMessage(object eventdata)
        {
            mChatMessage mdata = (mChatMessage)eventdata;

            if (mdata.tomsg.options["Proto"] != "ICQ") return; //not me

            // Messages marked with SendStatus are skipped here and not sent as text.
            if (mdata.SendStatus) return;
            //status

            ic.SendMessage(mdata.tomsg.ID, mdata.msgtext, mdata.tomsg.ClientSupportUnicode & ic.settings_use_utf8_if_possible);
        }

        private void NotifyQueue_OnAddContact(object eventdata)
        {
            ContactItem mydata = (ContactItem)eventdata;

            // Only contacts tagged with this protocol's id are forwarded to the client; other
            // protocols handle their own.
            if (mydata.options["Proto"] == GetProtocolID()) //contact for me
            {
                // Passes only the contact's ID, not the whole item.
                ic.SendAddedcontact(mydata.ID);
            }
        }
        #endregion
    }
}
