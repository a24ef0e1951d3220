/*
 * Connects the chat client to a Jabber account through the ServerConnector held in jc, and passes
 * the client's shared notify queue events to it. Start does one-time setup (icons, status menu,
 * protocol registration) on its first call only, and subscribes to outgoing-message and
 * protocol-notify events on every call; Stop removes those handlers and drops the connection. The
 * settings pages build an account tab and, when jc lists services, a services tab; their controls
 * are kept in one table by key so that ReadConfig and the buttons can read them back. Registering
 * with a service takes two steps: a click asks for a form, the reply builds editable fields, and
 * an apply button sends the values. Server items are discovered once per online session, and this
 * resets when the status turns offline.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Collections.Generic;
using mChat.Core;
using mChat.Controls;


namespace mChat.Plugins.Jabber
{
	public class JabberPlugin: mChatProtocolPlugin, mChatConfigControlPlugin
	{
		public ServerConnector jc = new ServerConnector();
		/// <summary>
		/// Config key to control for the open settings pages; Hashtable.Add throws on a duplicate
		/// key, so StartConfig clears it before refilling it.
		/// </summary>
		private System.Collections.Hashtable controls = new System.Collections.Hashtable();
		/// <summary>
		/// Keeps the setup in Start to the first call, while the event subscriptions are made on
		/// every call.
		/// </summary>
		private bool _firstrun = true;
		/// <summary>
		/// Set when discovery has been requested for the current session and cleared when jc
		/// reports offline.
		/// </summary>
		private bool discovered = false;
		/// <summary>
		/// Running vertical offset while the services tab is laid out.
		/// </summary>
		private int top_agents = 0;
		private fenlerenTabItem services_tab = null;
		/// <summary>
		/// Null while the settings are closed, which tells a late registration form to be dropped.
		/// </summary>
		private fenlerenList services_list = null;
		/// <summary>
		/// Field name to TextBox for editable fields, or to the plain string of a "key" field, read
		/// by the apply button.
		/// </summary>
		private System.Collections.Hashtable services_data = new System.Collections.Hashtable();
		/// <summary>
		/// Registration form fields passed from the event thread to the builder running on the UI
		/// thread.
		/// </summary>
		private List<DoubleTextList> di = null;

		public JabberPlugin()
		{
			jc.owner = this;
			// After a completed registration this handler turns CreateAccount off.
			jc.OnRegistrationCompleted += new AJabberEvent(jc_OnRegistrationCompleted);
		}

		public void Start()
		{
			if (_firstrun)
			{
				// Icons are loaded before the menu because the toolbar button looks up the
				// ST_JABBER_OFFLINE image.
				LoadIcons();
				if (Global.ConnectMenu != null) CreateJabberMenu();

				Global.InstalledProtocols.Add("JABBER",this);
				// Sets up the group chat dialogs under the id "JABBERGC".
				new fenlerenGroupChatDialogCreator(GetProtocolID()+"GC");
				_firstrun = false;
			}
			// Calling Start twice without a Stop between them would attach each handler twice, so
			// each outgoing message would be sent twice.
			Global.NotifyQueue.OnOutgoingMessage+=new mChatEvent(NotifyQueue_OnOutgoingMessage);
			Global.NotifyQueue.OnProtocolNotify+=new mChatEvent(NotifyQueue_OnProtocolNotify);
		}

		public string Name()
		{
			return "Jabber protocol";
		}

		public void Stop()
		{
			// Removing a fresh delegate works because delegates compare equal by target and
			// method.
			Global.NotifyQueue.OnOutgoingMessage-=new mChatEvent(NotifyQueue_OnOutgoingMessage);
			Global.NotifyQueue.OnProtocolNotify-=new mChatEvent(NotifyQueue_OnProtocolNotify);
			jc.Interrupt();
		}

		public bool Connected()
		{
			return jc.Online;
		}

		public void Connect()
		{
			if (!jc.Online)
			{
				// SetOptions runs before every connect so that LoadRoster follows the current
				// setting.
				SetOptions();
                jc.Connect();
			}
		}

		public void SrvDisconnect(bool normal)
		{
			jc.Interrupt();
		}

		public void RequestInfo(ContactItem ci)
		{
			jc.InfoRequest(ci.ID);
		}

		public void RequestAuth(ContactItem ci, string reason)
		{
			jc.SubscribeRequest(ci.ID);
		}

		public void SendAuthReply(ContactItem ci,string reason, bool val)
		{
			jc.SubscribeAnswer(ci.ID, val);
		}

		
		public string GetProtocolID()
		{
			return "JABBER";
		}

		#region Config
	
		public void SaveContact(ContactItem ci)
		{
			// The group comes from the contact's "GroupName" option.
			jc.AddRosterItem(ci.ID, ci.DisplayName, ci.options["GroupName"]);
		}

		public void RemoveContact(ContactItem ci)
		{
			jc.DeleteRosterItem(ci.ID);
		}


		public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
		{
			controls.Clear();

			// Sizes double in VGA mode unless QVGA is forced, e.g. a label 100 wide becomes 200.
			int mult = (ConfigParser.Instance.settings_vgamode && !ConfigParser.Instance.settings_force_qvgamode) ? 2: 1;

			int top = 2;
			// jabber_username holds the account as user@domain: the user box shows the part
			// before '@', the server box the domain after it.
			string jid = ConfigParser.Instance.ReadConfigValue("jabber_username", "");
			// IndexOf returns -1 when there is no '@'; the whole value then goes to the user box
			// and the server box stays empty.
			int at = jid.IndexOf('@');
			fenlerenTabItem tbi = tabControl.AddItem(ConfigParser.Instance.GetLangValue("[plug.jabber]jabbertab"),Color.LightGray);
			// The tab's Tag points back to this plugin.
			tbi.Tag = this;

			Label lb;
			lb = new Label();
			tbi.tabsheet.Controls.Add(lb);
			lb.Left = 2;
			lb.Top = top;
			lb.Text = ConfigParser.Instance.GetLangValue("[plug.jabber]username");
			lb.Height *= mult;
			lb.Width = 100*mult;

			lb = new Label();
			tbi.tabsheet.Controls.Add(lb);
			lb.Height *= mult;
			// The second column starts just past the first, at 104 or 204.
			lb.Left = 100*mult+4;
			lb.Top = top;
			lb.Text = ConfigParser.Instance.GetLangValue("[plug.jabber]password");
			lb.Width = 100*mult;

			// The labels share one row, so top moves down once for the pair.
			top += lb.Height;

			TextBox tb;
			tb = new TextBox();
			tb.Height *= mult;
			tb.Left = 2;
			tb.Top = top;
			tb.Width = 100*mult;
			tb.Text = at >= 0 ? jid.Substring(0, at) : jid;
			tbi.tabsheet.Controls.Add(tb);
			controls.Add("jabber_username",tb);

			tb = new TextBox();
			tb.Height *= mult;
			tb.Left = 100*mult+4;
			tb.Top = top;
			tb.Width = 100*mult;
			tb.Text = ConfigParser.Instance.ReadConfigValue("jabber_userpass", "");
			tb.PasswordChar = '*';
			tbi.tabsheet.Controls.Add(tb);
			controls.Add("jabber_userpass",tb);

			top += tb.Height;

			CheckBox cb = new CheckBox();
			cb.Height *= mult;
			cb.Left = 2;
			cb.Top = top;
			cb.Width = tbi.tabsheet.ClientRectangle.Width-4;
			cb.Text = ConfigParser.Instance.GetLangValue("[plug.jabber]createaccount");
			// This box always opens unchecked, because ReadConfig copies it to jc and not to the
			// config.
			cb.Checked = false;
			tbi.tabsheet.Controls.Add(cb);
			controls.Add("jabber_createaccount", cb);

			top += cb.Height;

			lb = new Label();
			tbi.tabsheet.Controls.Add(lb);
			lb.Left = 2;
			lb.Top = top;
			lb.Text = ConfigParser.Instance.GetLangValue("[plug.jabber]serveradr");
			lb.Height *= mult;
			lb.Width = tbi.tabsheet.ClientRectangle.Width-4;

			top += lb.Height;

			tb = new TextBox();
			tb.Left = 2;
			tb.Top = top;
			tb.Width = tbi.tabsheet.ClientRectangle.Width-4;
			tb.Text = at >= 0 ? jid.Substring(at + 1) : "";
			tb.Height *= mult;
			controls.Add("jabber_servername", tb);
			tbi.tabsheet.Controls.Add(tb);

			top += tb.Height;

			lb = new Label();
			tbi.tabsheet.Controls.Add(lb);
			lb.Left = 2;
			lb.Top = top;
			lb.Text = ConfigParser.Instance.GetLangValue("[plug.jabber]connectserveradr");
			lb.Height *= mult;
			lb.Width = tbi.tabsheet.ClientRectangle.Width-4;

			top += lb.Height;

			tb = new TextBox();
			tb.Left = 2;
			tb.Top = top;
			tb.Width = tbi.tabsheet.ClientRectangle.Width-4;
			tb.Text = ConfigParser.Instance.ReadConfigValue("jabber_connectservername", "");
			controls.Add("jabber_connectservername", tb);
			tb.Height *= mult;
			tbi.tabsheet.Controls.Add(tb);

			top += tb.Height;

			cb = new CheckBox();
			cb.Height *= mult;
			cb.Left = 2;
			cb.Top = top;
			cb.Width = tbi.tabsheet.ClientRectangle.Width-4;
			cb.Text = ConfigParser.Instance.GetLangValue("[plug.jabber]disablesrvlist");
			// Any stored value other than "False" shows as checked.
			cb.Checked = ConfigParser.Instance.ReadConfigValue("jabber_disablesrvlist","False")=="False"?false:true;
			tbi.tabsheet.Controls.Add(cb);
			controls.Add("jabber_disablesrvlist", cb);

			top += cb.Height;

			// The services tab is added only when jc has services to list.
			CreateAgentsInterface(tabControl);
			// The plugin builds its own tab, so it adds no rows to the settings tree.
			return null;
		}

		public void ReadConfig()
		{
			TextBox tb = (TextBox)controls["jabber_username"];
			TextBox server = (TextBox)controls["jabber_servername"];
			ConfigParser.Instance["jabber_username"] = tb.Text + "@" + server.Text;
			tb = (TextBox)controls["jabber_userpass"];
			ConfigParser.Instance["jabber_userpass"] = tb.Text;
			tb = (TextBox)controls["jabber_connectservername"];
			ConfigParser.Instance["jabber_connectservername"] = tb.Text;
			CheckBox cb = (CheckBox)controls["jabber_createaccount"];
			// Applies to the next connect only, and is turned off again once registration
			// completes.
			jc.CreateAccount = cb.Checked;

			cb = (CheckBox)controls["jabber_disablesrvlist"];
			// bool.ToString gives "True" or "False", which matches the "False" comparisons in
			// StartConfig and SetOptions.
			ConfigParser.Instance["jabber_disablesrvlist"] = cb.Checked.ToString();

		}

		public void CloseConfig()
		{
			// With the list gone, a registration form that arrives later is ignored.
			services_list = null;
			controls.Clear();
		}

		#endregion

		private void CreateAgentsInterface(fenlerenTab tabControl)
		{
			// An empty jc.DTL means there is no services tab at all.
			if (jc.DTL.Count == 0) return;

			top_agents = 0;

			fenlerenTabItem tbi = tabControl.AddItem(ConfigParser.Instance.GetLangValue("[plug.jabber]jabbersrvtab"),Color.LightGray);
			services_tab = tbi;
			
			// Sizes double in VGA mode unless QVGA is forced, as in StartConfig.
			int multiplicator = (ConfigParser.Instance.settings_vgamode && !ConfigParser.Instance.settings_force_qvgamode) ? 2: 1;

			ComboBox cb = new ComboBox();
			cb.Left = 0;
			cb.Width = tbi.tabsheet.ClientRectangle.Width;
			cb.Top = 0;
			tbi.tabsheet.Controls.Add(cb);
			controls.Add("services_cb",cb);

			top_agents += cb.Height;

			int i;
			for (i=0;i<jc.DTL.Count;i++)
			{
				// The combo lists text1 of each entry; every service button sends the combo's
				// current text.
				cb.Items.Add(jc.DTL[i].text1);
			}

			// Buttons sit in two columns of half the tab width each.
			int length = tbi.tabsheet.ClientRectangle.Width/2;

			Button btn=new Button();
			btn.Top=top_agents;
			btn.Left=0;
			btn.Width=length;
			btn.Text =ConfigParser.Instance.GetLangValue("[plug.jabber]regservice");
			btn.Click+=new EventHandler(btn_Click);
			btn.Height *= multiplicator;
			tbi.tabsheet.Controls.Add(btn);

			btn=new Button();
			btn.Top=top_agents;
			btn.Left=length;
			btn.Width=length;
			btn.Height *= multiplicator;
			btn.Text =ConfigParser.Instance.GetLangValue("[plug.jabber]unregservice");
			btn.Click+=new EventHandler(btnUnregister_Click);
			tbi.tabsheet.Controls.Add(btn);

			top_agents += btn.Height;

			btn=new Button();
			btn.Top=top_agents;
			btn.Left=0;
			btn.Width=length;
			btn.Height *= multiplicator;
			btn.Text =ConfigParser.Instance.GetLangValue("[plug.jabber]srvlogon");
			btn.Click+=new EventHandler(btnLogin_Click);
			tbi.tabsheet.Controls.Add(btn);

			btn=new Button();
			btn.Top=top_agents;
			btn.Left=length;
			btn.Width=length;
			btn.Height *= multiplicator;
			btn.Text =ConfigParser.Instance.GetLangValue("[plug.jabber]srvlogoff");
			btn.Click+=new EventHandler(btnLogoff_Click);
			tbi.tabsheet.Controls.Add(btn);

			
			top_agents += btn.Height;

			// CloseConfig normally leaves this null; a list that is still there is detached and
			// disposed before its replacement.
			if (services_list != null)
			{
				tbi.tabsheet.Controls.Remove(services_list);
				services_list.Dispose();
			}

			services_list = new fenlerenList();
			services_list.Top = top_agents;
			services_list.Left = 0;
			services_list.Width = tbi.tabsheet.ClientRectangle.Width;
			// The list takes whatever height is left below the buttons.
			services_list.Height = tbi.tabsheet.ClientRectangle.Height-top_agents;

			tbi.tabsheet.Controls.Add(services_list);
			services_data.Clear();

		}

		private void btn_Click(object sender, EventArgs e)
		{
			// The handler is attached before the request is sent so the reply cannot arrive
			// unhandled. ReadServiceParam removes it, which makes it fire once per click.
			jc.OnServiceRegistrationForm += new AJabberEvent(ReadServiceParam);
			// The request is sent for whatever text the combo holds.
			ComboBox cb = (ComboBox)controls["services_cb"];
			jc.ServiceRegisterRequest(cb.Text);
		}

		private void ReadServiceParam(object Sender, object args)
		{
			jc.OnServiceRegistrationForm -= new AJabberEvent(ReadServiceParam);
			// DTL2 is read on the event's thread, before the Invoke.
			di = jc.DTL2;
			// Controls are built through Invoke so they are created on the main form's thread,
			// whatever thread raised the event. di carries the field list across.
			Global.MainForm.Invoke(new EventHandler(ReadServiceParam_CreateControls));
		}

		private void ReadServiceParam_CreateControls(Object sender, EventArgs args)
		{
			// A reply that comes after the settings were closed has no list to fill.
			if (services_list == null) return;
			// A form built by an earlier click goes with its list: the new form starts on an
			// empty list of the same place and size.
			fenlerenList old = services_list;
			services_list = new fenlerenList();
			// The new list takes the old one's place and size before the old one is removed and
			// disposed.
			services_list.Bounds = old.Bounds;
			old.Parent.Controls.Add(services_list);
			old.Parent.Controls.Remove(old);
			old.Dispose();

			services_data.Clear();

			fenlerenListItem li = null;
			// top is the y position inside the list's contents. Each field uses two rows: a label
			// row, then an empty row with a TextBox over it. With rows 20 high, the first field's
			// label sits at 0, its box at 20, and top ends at 40.
			int top = 0;

			int i;
			for (i=0;i<di.Count;i++)
			{
				DoubleTextList el = di[i];
				// "registered" is a marker and gets no field.
				if (el.text1 == "registered") continue;
				if (el.text1=="key") 
				{
					// The key is kept as a plain string, not shown, and sent back unchanged on
					// apply.
					services_data.Add(el.text1,el.text2);
					continue;
				}
				if (el.text1=="instructions")
				{
					// The instructions text is shown as a green row with no input.
					li = services_list.AddItem(el.text2,Color.LightGreen);
					top += li.Height;
					continue;
				}

				li = services_list.AddItem(el.text1,Color.LightGray);
				top += li.Height;
				li = services_list.AddItem("",Color.LightGray);

				TextBox tb = new TextBox();
				tb.Location=new Point(0,top);
				tb.Width = li.Width;
				tb.Height = li.Height-1;
				tb.Text = el.text2;
				top+=li.Height;
				
				services_list.Messages.contents.Controls.Add(tb);
				// Each field name may appear once here, because Hashtable.Add rejects a duplicate
				// key.
				services_data.Add(el.text1,tb);
			}

			// The apply button goes in one more empty row below the last field.
			li = services_list.AddItem("",Color.LightGray);
			Button tb2 = new Button();
			tb2.Location=new Point(0,top);
			tb2.Width = li.Width;
			tb2.Height = li.Height-1;
			tb2.Text = ConfigParser.Instance.GetLangValue("[plug.jabber]srvapply");
			top+=li.Height;
			services_list.Messages.contents.Controls.Add(tb2);
			tb2.Click+=new EventHandler(btRegisterApply_Click);
		}

		private void btRegisterApply_Click(object sender, EventArgs e)
		{
			List<DoubleTextList> ht = new List<DoubleTextList>();
			
			// Hashtable order is unspecified, so the fields may go out in a different order from
			// the form's.
			System.Collections.IDictionaryEnumerator ie = services_data.GetEnumerator();
			while (ie.MoveNext())
			{
				DoubleTextList field = new DoubleTextList();
				field.text1 = (string)ie.Key;
				// A string value is the hidden key; any other value is a field's TextBox.
				if (ie.Value.GetType()==typeof(string))
				{
					field.text2 = (string)ie.Value;
				} else
				{
					TextBox tb = (TextBox)ie.Value;
					field.text2 = tb.Text;
				}
				ht.Add(field);
			}

			// Clearing here means a second click on apply, without a new form, sends an empty
			// list.
			services_data.Clear();

			ComboBox cb = (ComboBox)controls["services_cb"];
			// Sent to the service currently named in the combo.
			jc.ServiceRegister(cb.Text,ht);

		}

		private void btnUnregister_Click(object sender, EventArgs e)
		{
			ComboBox cb = (ComboBox)controls["services_cb"];
			jc.ServiceUnRegister(cb.Text);
		}

		private void btnLogin_Click(object sender, EventArgs e)
		{
			ComboBox cb = (ComboBox)controls["services_cb"];
			jc.ServiceStart(cb.Text);
		}

		private void btnLogoff_Click(object sender, EventArgs e)
		{
			ComboBox cb = (ComboBox)controls["services_cb"];
			jc.ServiceStop(cb.Text);
		}


		private void CreateJabberMenu()
		{
			ContextMenu mm = new ContextMenu();
			// On MSP devices there is no toolbar button, and the status items go into ConnectMenu
			// under the keys JABBER0 to JABBER3; on other devices they form the split button's
			// drop-down.
			if (Global.RunningDevice!="MSP")
			{
				gsToolBarButton tobtn = new gsToolBarButton();
				tobtn.ButtonType = mChatToolBarButtonType.SplitButton;
				tobtn.SectionName="protocols";
				tobtn.FunctionName=GetProtocolID();
				tobtn.ImageIndex = Global.Images["ST_"+GetProtocolID()+"_OFFLINE"];
				tobtn.DropDownMenu = mm;

				Global.MainToolBar.Buttons.Insert(0,tobtn);
			}


			string[] mItems = new string[]{ConfigParser.Instance.GetLangValue("[ST]ONLINE"),
											  ConfigParser.Instance.GetLangValue("[ST]AWAY"),
											  ConfigParser.Instance.GetLangValue("[ST]DND"),
											  ConfigParser.Instance.GetLangValue("[ST]OFFLINE")};
			// Matches mItems by index: each label gets the status at the same position.
			mChatProtocolStatus[] mStatus = new mChatProtocolStatus[] {mChatProtocolStatus.Online,
																		  mChatProtocolStatus.Away,
																		  mChatProtocolStatus.DoNotDisturb,
																		  mChatProtocolStatus.Offline};

			int i=0;
			for (i=0;i<mItems.Length;i++)
			{
				GSMenuItem gmi =new GSMenuItem();
				gmi.Text = mItems[i];
				gmi.SCode = mStatus[i];
				gmi.Click+=new EventHandler(menuStatus_Click);
				if (Global.RunningDevice=="MSP")
				{
					Global.ConnectMenu.Add(GetProtocolID()+i.ToString(),gmi);
				} else
				{
					mm.MenuItems.Add(gmi);
				}
			}
		}

		private void LoadIcons()
		{
			try
			{
				// The icon folder follows VGA mode alone, without the QVGA check the layout code
				// uses.
				string dir = ConfigParser.Instance.settings_vgamode? "icons1":"icons";

				Icon Ic = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("mChat.Plugins.Jabber."+dir+".offline.Ico"));
				Global.Images.AddIcon(Ic,"ST_JABBER_OFFLINE");
                
				Ic= new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("mChat.Plugins.Jabber."+dir+".online.Ico"));
				Global.Images.AddIcon(Ic,"ST_JABBER_ONLINE");

				Ic= new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("mChat.Plugins.Jabber."+dir+".dnd.Ico"));
				Global.Images.AddIcon(Ic,"ST_JABBER_DND");

				Ic = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("mChat.Plugins.Jabber."+dir+".away.Ico"));
				Global.Images.AddIcon(Ic,"ST_JABBER_AWAY");
			} catch
			{
			}
		}

		private void menuStatus_Click(object sender, EventArgs e)
		{
			GSMenuItem menu = (GSMenuItem)sender;
			// Going offline drops the connection and posts the offline notice directly.
			if (menu.SCode==mChatProtocolStatus.Offline)
			{
				jc.Interrupt();
				mChatProtocolStatusMessage msg = new mChatProtocolStatusMessage();
				msg.status = mChatProtocolState.Notify;
				msg.data = mChatProtocolStatus.Offline;
				msg.protocol = "JABBER";
				Global.NotifyQueue.onProtocolNotify(msg);
				return;
			}
			// When offline, any other status only starts a connection, and the chosen status is
			// not sent here.
			if (!jc.Online) 
			{
				SetOptions();
				jc.Connect();
			} else
			{
				jc.SendStatus(menu.SCode);
			}
		}

		private void NotifyQueue_OnOutgoingMessage(object eventdata)
		{
			mChatMessage msg = (mChatMessage)eventdata;
			// Messages meant for other protocols are ignored.
			if (msg.tomsg.options["Proto"] != "JABBER") return;
			// Messages with SendStatus set are skipped.
			if (msg.SendStatus) return;
			jc.SendMessage(msg.tomsg,msg.msgtext,false);
		}

		/// <summary>
		/// Once the account is made, later logins log in instead of registering it again.
		/// </summary>
		private void jc_OnRegistrationCompleted(object Sender, object args)
		{
			jc.CreateAccount = false;
		}

		/// <summary>
		/// The settings jc reads when it connects: the server list is loaded unless
		/// jabber_disablesrvlist says otherwise (any value but "False").
		/// </summary>
		private void SetOptions()
		{
			jc.LoadRoster = ConfigParser.Instance.ReadConfigValue("jabber_disablesrvlist","False")=="False";
		}

		/// <summary>
		/// Once logged in (jc tells its first status), the server's items are discovered for the
		/// services tab.
		/// </summary>
		private void NotifyQueue_OnProtocolNotify(object eventdata)
		{
			mChatProtocolStatusMessage msg = (mChatProtocolStatusMessage)eventdata;
			// Only status changes of this protocol count.
			if (msg.protocol != GetProtocolID() || msg.status != mChatProtocolState.StatusChanged) return;
			if (msg.data == mChatProtocolStatus.Offline)
			{
				discovered = false;
				return;
			}
			if (discovered) return;
			discovered = true;
			// Discovery runs against jc.servername at most once per online session.
			jc.ServiceDiscovery(jc.servername);
		}
	}
}
