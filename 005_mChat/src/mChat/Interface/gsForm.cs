/*
 * Runs the main window of a mobile chat client: a tab strip whose first tab holds the contact tree
 * and whose other tabs hold per-contact chats or plugin areas. Protocol and plugin events arrive
 * through Global.NotifyQueue, possibly on other threads. They are queued in eventdata under a lock
 * and drained on the UI thread by MessageHandler, which routes each one to the status, message,
 * notify or error handler. ReadSettings loads configuration into the opt_ fields and
 * SetSomeSettings applies them to the controls. FormStatus records which full-screen overlay (add,
 * rename, authorization text, smileys, settings, about) currently hides the tab strip;
 * NormalStatus or CloseSettings brings the tabs back. The menus are rebuilt each time they pop up,
 * from the current tab, the selected node and each protocol's connection state.
 */
using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

using mChat.Core;
using mChat.Controls;
using mChat.Controls.fenlerenView;

namespace mChat.Interface
{
	/// <summary>
	/// Main form built on fenlerenMainForm. Tab 0 is always the contact tree. A chat tab carries
	/// its ContactItem in Tag, and a plugin area created by CreateUserArea carries some other Tag
	/// or none.
	/// </summary>
	public class gsForm : fenlerenMainForm
	{
		/// <summary>
		/// Which screen the form is showing. Normal means the tab strip is visible. Most other
		/// values mean an overlay panel covers it and the OK/Cancel menu is active, and
		/// miOkCancel_Click dispatches on this value. Plugin makes CurrentContact return null.
		/// </summary>
		public enum fenlerenInterfaceStatus { Normal, AddContact, AddGroup, RenameContact, RenameGroup, About, Settings, Plugin, Smileys, AuthReq, AuthYES, AuthNO, SelectByImages }
		
		/// <summary>
		/// Static, so every instance draws the popup border with the same pen. The color is read
		/// from configuration once, when the class is first used.
		/// </summary>
		public static readonly Pen PopupConnect_Pen = new Pen(mChat.Core.ConfigParser.Instance.ReadColorValue("interface_color_PopupConnect_Pen", Color.Black));

		/// <summary>
		/// Padding in pixels on each side of the popup text. The same value is used as the popup's
		/// distance from the top edge.
		/// </summary>
		private const Int32 PopupConnectScale = 3;
		
		private MenuItem miMessage, miMenu, miOk, miCancel, miCopyID, miInfo, miAddContact, miAddGroup, miRenameContact, miRenameGroup, miMoveToGroup, miAddToServList, miRemContLocal, miRemContServer, miViewInInvis, miReqAuth;
		private MenuItem miAuthorize, miDenyAuth, miHideOffline, miShowGroups, mi2Column, miPlayMesSound, miPlayOnlinSnd, miVibroEnable, miOpts, miAbout, miPaste, miCopy, miSmiles;
		
		private Bitmap Images, ImageBackground;
		public fenlerenTab tabControl;
		public fenlerenViewTree twContactList;
		private mChat.CfgView.ConfigView cfview = null;
		private MainMenu MenuD = new MainMenu(), MenuOkCancel = new MainMenu();
		private MenuItem miContact = Utils.CreateMenuItem("[mi]contact", null);
		private MenuItem miFastOpts = Utils.CreateMenuItem("[mi]fastopts", null);
		private MenuItem miScreens = Utils.CreateMenuItem("[mi]screens", null);
		private MenuItem miEdit = Utils.CreateMenuItem("[mi]Edit", null);
		private ContactList cl = new ContactList();
		private TextBox cTextBox;
		private ComboBox proto;
		private SmilesGrid GridSmiles = new SmilesGrid();
		public Panel cPanel;
		private fenlerenInterfaceStatus FormStatus = fenlerenInterfaceStatus.Normal;
		private string nameText = "mChat MSP beta";
		/// <summary>
		/// Shared between the thread that raises a notification and the UI thread that handles it.
		/// Every access is inside lock(eventdata). Items are taken out one at a time in arrival
		/// order.
		/// </summary>
		private Queue eventdata = new Queue();
		/// <summary>
		/// IDs of contacts that sent an authorization message. ReceiveMessage adds an ID at most
		/// once, fAuthReply removes it, and miMenu_Popup uses it to tick the authorize and deny
		/// items.
		/// </summary>
		List<string> reqauth_ids = new List<string>();

		/// <summary>
		/// Set by the Activated and Deactivate handlers. ReceiveMessage reads it to ask for a
		/// balloon notification when the form is not in front.
		/// </summary>
		private Boolean _mchat_front_active = false;
		/// <summary>
		/// Set in gsForm_Closed before the plugins are stopped, so that NotifyRefreshList does not
		/// reload or save the contact list while the app is shutting down.
		/// </summary>
		private Boolean _mchat_stopping = false;
		
		//Popup status message
		private Timer PopupConnectTimer = new Timer();
		/// <summary>
		/// A single reusable control for short status popups. PopupConnectShow resizes and shows
		/// it, and PopupConnectTimer hides it again.
		/// </summary>
		private Control PopupControl = new Control();
		private System.Drawing.Brush PopupConnect_brush_text = new SolidBrush(mChat.Core.ConfigParser.Instance.ReadColorValue("interface_color_PopupConnect_Fore", Color.Black));
		private System.Drawing.Brush PopupConnect_brush_back = new SolidBrush(mChat.Core.ConfigParser.Instance.ReadColorValue("interface_color_PopupConnect_Back", Color.GreenYellow));
		
		//Protocol Classes
		private List<ProtocolMenu> protocol_menues = new List<ProtocolMenu>();
		
		//Options
		private Boolean _enable_config_cache = false;
		/// <summary>
		/// Loads every opt_ field and the config-cache flag from ConfigParser, using the defaults
		/// given here when a key is missing. It runs from the constructor and again from
		/// CloseSettings after a save, so the fields always reflect the saved configuration.
		/// </summary>
		private void ReadSettings()
		{
			_enable_config_cache	= mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_config_cache", false);
			opt_save_autoadded		= mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_save_autoadded", true);
			opt_SwitchToIncMsg		= mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_SwitchToIncMsg", false);
			
			opt_play_online_snd		= mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_sound_enable_online", false);
			opt_play_inc_snd		= mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_sound_enable_mess", false);
			opt_sounds_inc			= mChat.Core.ConfigParser.Instance.ReadConfigValue("interface_sound_mess", "in_msg.wav");
			opt_sounds_online		= mChat.Core.ConfigParser.Instance.ReadConfigValue("interface_sound_online", "on_lin.wav");
			opt_showtime			= mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_showtime", true);
			opt_logname 			= mChat.Core.ConfigParser.Instance.ReadConfigValue("interface_logname", "You");
			opt_show_clientico		= mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_show_clientico",true);
			opt_show_xstatus		= mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_show_xstatus",true);
			opt_show_xstatus_and_client = mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_show_xstatus_and_client",false);
			opt_override_status_by_xstatus = mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_override_status_by_xstatus",false);
			
			opt_HideOffline 		= mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_HideOffline",false);
			opt_DisableGroups 		= mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_disablegroups",false);
			opt_TwoColumns			= mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_TwoColumns",true);
			opt_showcounters		= mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_showcounters",false);
			opt_SharikEnable		= mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_SharikEnable",true);
			opt_Vibro_Enable		= mChat.Core.ConfigParser.Instance.ReadBoolValue("vibration_enabled", false);
			
			// Exact string match: when the disabled-plugins setting equals this one list, it is
			// replaced with a different fixed list. Any other value, even with the same names in
			// another order, is left as it is.
			if ( mChat.Core.ConfigParser.Instance.settings_disabledplugins == "mChat.Plugins.ScreenOff.dll mChat.Plugins.KeepAlive.dll mChat.Plugins.OnlyCLMessages.dll mChat.Plugins.Vibrate.dll")
				mChat.Core.ConfigParser.Instance.settings_disabledplugins = "mChat.Plugins.ScreenOff.dll mChat.Plugins.KeepAlive.dll mChat.Plugins.OnlyCLMessages.dll mChat.Plugins.MSN.dll mChat.Plugins.MMP.dll mChat.Plugins.Jabber.dll";
		}
		private Boolean opt_show_clientico;
		private Boolean opt_show_xstatus;
		private Boolean opt_show_xstatus_and_client;
		private Boolean opt_override_status_by_xstatus;
		
		private Boolean opt_HideOffline;
		private Boolean opt_DisableGroups;
		private Boolean opt_TwoColumns;
		private Boolean opt_showcounters;
		private Boolean opt_SharikEnable;

		private Boolean opt_SwitchToIncMsg;
		private Boolean opt_save_autoadded;
		
		private Boolean opt_play_inc_snd;
		private Boolean opt_play_online_snd;
		private String opt_sounds_inc;
		private String opt_sounds_online;
		private Boolean opt_Vibro_Enable;
		private String opt_logname;
		private Boolean opt_showtime;
		
		/// <summary>
		/// Applies the appearance settings to tabControl and twContactList, so it must run after
		/// InitializeComponent has created them. It also runs again after settings are saved. The
		/// contact-list background is first cleared, then set only if a picture file is found.
		/// </summary>
		private void SetSomeSettings()
		{
			// The tab background is stored as a color string and converted with ColorFromString;
			// the default "222,222,222" is a light gray.
			tabControl.BackColor = mChat.Core.Utils.ColorFromString(mChat.Core.ConfigParser.Instance.ReadConfigValue("interface_color_tab_back", "222,222,222"));
			tabControl.SelectedTabColor = mChat.Core.ConfigParser.Instance.ReadColorValue("interface_color_tab_selected", Color.White);
			tabControl.maxTabCaptionLength = mChat.Core.ConfigParser.Instance.ReadIntValue("interface_max_tabitem_caption_length", 8);
			twContactList.HideEmptyGroup = mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_hide_empty_groups", true);
			twContactList.templates[0].DefaultFont = new Font(twContactList.Font.Name, mChat.Core.ConfigParser.Instance.ReadIntValue("interface_CL_FontSize",8), FontStyle.Regular);
			twContactList.DefaultBackColor = mChat.Core.ConfigParser.Instance.ReadColorValue("interface_color_CL_background", Color.White);
			twContactList.templates[0].SetColors(mChat.Core.ConfigParser.Instance.ReadColorValue("interface_color_CL_Text", Color.Black), Color.Empty);
			//*** Устанавливаем Background для конт-листа.
			twContactList.Background = null;
			ImageBackground = null;
			String BackgroundCL_Pic = mChat.Core.ConfigParser.Instance.ReadConfigValue("interface_CL_back_pic", String.Empty);
			String BackgroundCL_Pic_FullPath = mChat.Core.ConfigParser.Instance.settings_apppath + BackgroundCL_Pic;
			// With no configured picture, a file name is built from the client size. For example,
			// a 240 by 320 client looks for "background.240.portrait.png", and a 320 by 240 client
			// looks for "background.320.landscape.png". A square client counts as landscape.
			if (BackgroundCL_Pic == String.Empty )
			{
				String image_path = "background." + this.ClientRectangle.Width.ToString();;
				if ( this.ClientRectangle.Width < this.ClientRectangle.Height)
					image_path += ".portrait.png";
				else
					image_path += ".landscape.png";
				if ( File.Exists(mChat.Core.ConfigParser.Instance.settings_apppath + image_path) )
					ImageBackground = new Bitmap(mChat.Core.ConfigParser.Instance.settings_apppath + image_path);
			}
			else
			{
				//*** Картинка фона для конт-листа указана в настройках
				if ( File.Exists(BackgroundCL_Pic_FullPath) )
				ImageBackground = new Bitmap(BackgroundCL_Pic_FullPath);
			}
			// ImageBackground stays set even when no picture was found (it is then null).
			// cPanel_Paint reuses it, so the overlay panels get the same background as the contact
			// list.
			if (ImageBackground != null)
				twContactList.Background = ImageBackground;
		}
		
		/// <summary>
		/// The start-up order matters. ReadSettings must run before InitializeComponent, because
		/// building the contact tree reads opt_TwoColumns and opt_HideOffline. SetSomeSettings must
		/// run after it, because it styles controls that InitializeComponent creates.
		/// </summary>
		public gsForm()
		{
			// When the running device is not "MSP", a message is shown and Close is called, but
			// the rest of the constructor still runs.
			if ( mChat.Core.Global.RunningDevice  != "MSP")
			{
				MessageBox.Show("Update\nmChat.Resources.dll");
				this.Close();
			}
			
			// Only the first line of smileys.config is read; it becomes ConfigParser's smileys
			// setting. When the file is absent, the setting keeps its previous value.
			String smileysconfig = mChat.Core.ConfigParser.Instance.settings_apppath + "smileys.config";
			if (File.Exists(smileysconfig))
			{
				FileStream file = new FileStream(smileysconfig, FileMode.Open, FileAccess.Read);
				StreamReader sr16 = new StreamReader(file);
				mChat.Core.ConfigParser.Instance.settings_smileys = sr16.ReadLine();
				sr16.Close();
				file.Close();
			}
			
			// The smiley grid is sized to the whole client area once, here. Later it is only
			// re-parented onto an overlay panel when needed.
			GridSmiles.Bounds = this.ClientRectangle;
			GridSmiles.KeyPress += new KeyPressEventHandler(this.SmilesKeyPress);
			GridSmiles.CalcSizes();
			// The popup timer starts disabled. Each PopupConnectShow turns it on, and the first
			// tick after 2500 ms turns it off and hides the popup.
			PopupConnectTimer.Enabled = false;
			PopupConnectTimer.Interval = 2500;
			PopupConnectTimer.Tick += new EventHandler(this.PopupConnectTimer_Tick);
			PopupControl.Parent = this; 
			PopupControl.TabStop = false;
			
			this.Text = nameText;
			
			//Register Default DialogCreator
			mChatDialogInfo diinfo = new mChatDialogInfo();
			// Registers OnNewDialogCreate under the key "default", so
			// RegisteredDialogs.CreateDialog can fall back to fenlerenDefaultDialog when the
			// configured view style is "default".
			diinfo.DialogCreator = new fenlerenDialogCreate(this.OnNewDialogCreate);
			mChat.Core.Global.RegisteredDialogs.Add("default",diinfo);
			
			// InitializeComponent requires treecontrol16.png and subscribes MessageHandler to the
			// notification queue. It builds the tabs and the contact tree, loads plugins and the
			// contacts database (clearing the contacts if loading throws), then builds the
			// protocol and main menus, and finally reopens the chats saved in SAVEDIALOGS_UINS.
			ReadSettings(); //начальные параметры из конфига
			InitializeComponent();
			SetSomeSettings();
		}
		//--------------------------------------------------

		private void InitializeComponent()
		{
			//*** Задаем нужные иконки - На всякий случай, вдруг кто ошибся
			if ( mChat.Core.ConfigParser.Instance["interface_status_ICQ_offset"] == null )
				mChat.Core.ConfigParser.Instance.ReadConfigValue("interface_status_ICQ_offset",	"16");
			if ( mChat.Core.ConfigParser.Instance["interface_status_JABBER_offset"] == null )
				mChat.Core.ConfigParser.Instance.ReadConfigValue("interface_status_JABBER_offset", "32");
			if ( mChat.Core.ConfigParser.Instance["interface_status_MMP_offset"] == null )
				mChat.Core.ConfigParser.Instance.ReadConfigValue("interface_status_MMP_offset", "112");
			if ( mChat.Core.ConfigParser.Instance["interface_status_MSN_offset"] == null )
				mChat.Core.ConfigParser.Instance.ReadConfigValue("interface_status_MSN_offset", "128");
			
			String path16 = String.Empty;
			path16 = mChat.Core.ConfigParser.Instance.settings_apppath + "treecontrol16.png";
			if (!File.Exists(path16))
			{
				MessageBox.Show(path16+"\nNot found");
				this.Close();
			}
			
			this.Images = new Bitmap(path16);
			
			//Notifyes
			mChat.Core.Global.NotifyQueue.OnContactChangeStatus		+= new mChatEvent(this.MessageHandler);
			mChat.Core.Global.NotifyQueue.OnNetworkError			+= new mChatEvent(this.MessageHandler);
			mChat.Core.Global.NotifyQueue.OnProtocolNotify			+= new mChatEvent(this.MessageHandler);
			mChat.Core.Global.NotifyQueue.OnReceiveMessage			+= new mChatEvent(this.MessageHandler);
			mChat.Core.Global.NotifyQueue.OnOutgoingMessage			+= new mChatEvent(this.MessageHandler);
			//events
			this.Activated	+= new EventHandler(this.gsForm_Activated);
			this.Deactivate	+= new EventHandler(this.gsForm_Deactivate);
			this.Closed		+= new EventHandler(this.gsForm_Closed);
			
			//Build Popup
			this.PopupControl.Visible	= false;
			this.PopupControl.Font		= new Font("Arial",8,FontStyle.Regular);
			this.PopupControl.Paint		+= new System.Windows.Forms.PaintEventHandler(this.PopupControl_Paint);
			this.PopupControl.Parent	= this;
			this.PopupControl.TabStop	= false;
			
			
			CreateInterface();
			mChat.Core.Global.Plugins.LoadPlugins();
			//*** Подгружаем Контакт-Лист
			try
			{
				if (mChat.Core.ConfigParser.Instance.settings_contactsdb == String.Empty)
					mChat.Core.Global.Contacts.Load(mChat.Core.ConfigParser.Instance.settings_apppath + "contacts.cdb");
				else
					mChat.Core.Global.Contacts.Load(mChat.Core.ConfigParser.Instance.settings_contactsdb);
			}
			catch(Exception )
			{
				mChat.Core.Global.Contacts.Clear();
			}
			
			mChat.Core.Global.Contacts.Load(this.twContactList, this.opt_HideOffline, true);
			//*** Создаем меню для протоколов
			CreateProtocolMenues();
			//*** Строим меню, выбираем первую закладку (Контакт-Лист) и устанавливаем фокус на контакт-лист
			BuildMenu();
			this.Menu = MenuD;
			FormStatus = fenlerenInterfaceStatus.Normal;
			twContactList.Visible = true;
			twContactList.ForceRefreshItems();
			twContactList.Focus();
			if(twContactList.Nodes.Count > 0)
				twContactList.SelectedNode = twContactList.Nodes[0];
			//*** После инициализации полностью, отправляем уведомление плагинам i-face
			mChat.Core.Global.NotifyQueue.onAfterInitPlugins("interface");
			//*** Открываем чаты, которые были последними до завершения работы
			if ( ConfigParser.Instance.ReadBoolValue("interface_Saves_opened_dialogs", true) )
			{
				String saved = ConfigParser.Instance["SAVEDIALOGS_UINS"];
				if ( saved == null )
					return ;
				if ( saved.Length > 0 )
				{
					String[] sdialog = saved.Split(';');
					for ( Int32 i = 0; i < sdialog.Length; i++ )
					{
						if ( sdialog[i].Length <= 0 )
							continue;
						ContactItem ci = Global.Contacts.Find(sdialog[i]);
						if ( ci != null )
							OpenMsgTab(ci, false);
					}
				}
			}
		}
		
		/// <summary>
		/// Deactivate and Activated keep _mchat_front_active in step with whether the form is in
		/// front.
		/// </summary>
		private void gsForm_Deactivate(Object sender, EventArgs e)
		{
			_mchat_front_active = false;
		}
		private void gsForm_Activated(Object sender, EventArgs e)
		{
			_mchat_front_active = true;
		}
		//Create Interface Methods Stat
		
		/// <summary>
		/// Main form interface 
		/// </summary>
		private void CreateInterface()
		{
			// tabControl fills the whole client area, and every tab page (contact list, chats,
			// plugin areas) is added to it.
			this.tabControl = new fenlerenTab();
			this.Controls.Add(tabControl);
			this.tabControl.Size = new Size(ClientRectangle.Width, ClientRectangle.Height);
			this.tabControl.Font = new Font("Arial", 8, FontStyle.Regular);
			
			// The tab icons come from the same image strip as the tree icons, in 16-pixel cells.
			// An ImageIndex means the same picture on a tab and on a tree node.
			this.tabControl.TabIcons = new fenlerenBitmap();
			this.tabControl.TabIcons.ImageData = Images;
			this.tabControl.TabIcons.ImageSize = (Int32) 16;
			
			// CreateCLScreen adds the first tab, so the contact list is always at index 0, which
			// the rest of the form relies on.
			CreateCLScreen();
			
			// The handler is attached after the first tab is added, so creating that tab does not
			// run tabControl_SelectedIndexChanged.
			tabControl.SelectedIndexChanged += new SelectedHandler(this.tabControl_SelectedIndexChanged);
		}
		#region Main Form Event / 2008.12.09
		/// <summary>
		/// Runs on every tab change. On a chat tab in Normal status it marks the contact as read,
		/// resets the node icon from the contact's status, copies that icon to the tab and puts
		/// focus in the input box. In any other status it only records plugin tabs and reports
		/// unexpected Tags.
		/// </summary>
		private void tabControl_SelectedIndexChanged(Object sender, EventArgs e)
		{
			// Stops the flashing that ReceiveMessage started for an unread message, as soon as the
			// tab is selected.
			tabControl.Selected.FlashEnable = false;
			if(FormStatus == fenlerenInterfaceStatus.Normal)
			{
				//Если переключаемся на закладку контакт-листа, то переведем фокус
				if(tabControl.SelectedIndex == 0)
				{
					twContactList.Focus();
				} else {
					//Переводим фокус на поле ввода
					// a plugin's own tab (its Tag is no contact) has nothing of a chat to update
					if(tabControl.Selected.Tag == null || tabControl.Selected.Tag.GetType() != typeof(ContactItem))
						return;
					// Clearing both Unread and ShowUnread is what lets ChangeContactStatus and
					// miMenu_Popup stop showing this contact as unread.
					ContactItem ci = (ContactItem) tabControl.Selected.Tag;
					ContactIFace ii = (ContactIFace) ci["interface"];
					ci.nsave["Unread"] = Boolean.FalseString;
					ci.nsave["ShowUnread"] = Boolean.FalseString;
					// Icon index is the contact's status value plus its base ImageIndex. For
					// example, base 16 and status value 2 give 18. The unread icon set by
					// ReceiveMessage is replaced here.
					ii.node.ImageIndex = ((Int32) ci.status) + ci.ImageIndex;
					if (ii != null)
					{
						if (ii.stb != null)
							ii.stb.Focus();
						tabControl.Selected.ImageIndex = ii.node.ImageIndex;
					}
				}
			}
			else
			{
				// Reached only when FormStatus is not Normal. A tab whose Tag is a MenuItem or a
				// MainMenu switches the form to Plugin status, which makes CurrentContact return
				// null.
				if(tabControl.Selected.Tag != null)
				{
					if(tabControl.Selected.Tag.GetType() == typeof(MenuItem))//Системная закладка                             !!!!!!!!!!!!!!!
					{
						FormStatus = fenlerenInterfaceStatus.Plugin;
						MessageBox.Show("MenuItem");
					}
					if(tabControl.Selected.Tag.GetType() == typeof(MainMenu))//Системная закладка                             !!!!!!!!!!!!!!!
					{
						FormStatus = fenlerenInterfaceStatus.Plugin;
						MessageBox.Show("MainMenu");
					}
				}
				else {
					MessageBox.Show("tabControl.Selected.Tag == null");
				}
			}
		}
		#endregion Main Form Event
		//End Create Interface Methods Stat
		//================================================================
		
		#region Protocol Methods

		private void CreateProtocolMenues()
		{
			// Rebuilt from scratch, so running it again after plugins change does not duplicate
			// entries.
			protocol_menues.Clear();
			
			// Only entries that are mChatProtocolPlugin instances get a submenu; other values in
			// InstalledProtocols are skipped.
			foreach (String key in mChat.Core.Global.InstalledProtocols.Keys)
			{
				mChat.Core.mChatProtocolPlugin current  = mChat.Core.Global.InstalledProtocols[key] as mChat.Core.mChatProtocolPlugin;
				if ( current != null)
				{
					ProtocolMenu temp	= new ProtocolMenu();
					temp.protocol		= current;
					temp.name			= current.GetProtocolID();
					temp.miName 		= new MenuItem();
					
					Int32  i = 0;
					String item_name	= String.Empty;
					Boolean item_found	= false;
					
					// Probes Global.ConnectMenu for keys made of the protocol ID and a number from
					// 0 to 31. For ID "X" these are "X0", "X1", up to "X31". Gaps are allowed, and
					// each key found with a MenuItem value is added under the protocol's item in
					// numeric order.
					while ( true )
					{
						item_name = temp.name + i.ToString() ;
						foreach(String conmenu_item_name in mChat.Core.Global.ConnectMenu.Keys)
						{
							if (item_name == conmenu_item_name)
							{
								item_found = true;
								break;
							}
						}
						if (item_found)
						{
							MenuItem tmi =  mChat.Core.Global.ConnectMenu[item_name] as MenuItem;
							if ( tmi == null )
								continue;
							temp.miName.MenuItems.Add(tmi);	
						}
						
						item_found = false;
						i++;
						// Stops after 32 probes, so a key numbered 32 or higher is never picked
						// up.
						if ( i == 32 )
							break;
					}
					
					
					
					// The order of protocol_menues follows the order of InstalledProtocols.Keys,
					// and BuildMenu adds the submenus in that order.
					protocol_menues.Add(temp);
				}
			}
		}
		
		#endregion Protocol Methods
		
		//Create Interface Methods Dyn
		#region Build Menues
		private void BuildMenu()
		{
			//contact menu
			miCopyID		= Utils.CreateMenuItem("[mi]info",		new EventHandler(miCopyID_Click));
			// Every menu item is created once here and reused. miMenu_Popup only moves these items
			// in and out of submenus and updates their Checked or Text.
			miInfo			= Utils.CreateMenuItem("[mi]info",		new EventHandler(this.miInfo_Click));
			miViewInInvis	= Utils.CreateMenuItem("[mi]ViewInInvis", new EventHandler(this.miViewInInvis_Click));
			miAddContact	= Utils.CreateMenuItem("[mi]AddContact", new EventHandler(this.miAddContact_Click));
			miAddGroup		= Utils.CreateMenuItem("[mi]AddGroup", new EventHandler(this.miAddGroup_Click));
			miRenameGroup	= Utils.CreateMenuItem("[mi]RenameGroup", new EventHandler(this.miRenameGroup_Click));
			miRenameContact	= Utils.CreateMenuItem("[mi]RenameContact", new EventHandler(this.miRenameContact_Click));
			miMoveToGroup	= Utils.CreateMenuItem("[mi]MoveToGroup", new EventHandler(this.miMoveToGroup_Click));
			miAddToServList = Utils.CreateMenuItem("[mi]add_to_serv", new EventHandler(this.miAddToServList_Click));
			miRemContLocal	= Utils.CreateMenuItem("[mi]RemContLocal", new EventHandler(this.miRemContLocal_Click));
			miRemContServer	= Utils.CreateMenuItem("[mi]RemContServer", new EventHandler(this.miRemContServer_Click));
			miReqAuth		= Utils.CreateMenuItem("[mi]AuthReq", new EventHandler(this.miAuthReq_Click));
			miAuthorize		= Utils.CreateMenuItem("[mi]AuthYES", new EventHandler(this.miAuthYES_Click));
			miDenyAuth		= Utils.CreateMenuItem("[mi]AuthNO", new EventHandler(this.miAuthNO_Click));
			miPaste			= Utils.CreateMenuItem("[mi]Paste", new EventHandler(this.miPaste_Click));
			miCopy			= Utils.CreateMenuItem("[mi]Copy", new EventHandler(this.miCopy_Click));
			miSmiles		= Utils.CreateMenuItem("[mi]Smiles", new EventHandler(this.miSmiles_Click));
			//fast configs menu
			miHideOffline	= Utils.CreateMenuItem("[mi]hideoffline", new EventHandler(this.FastOptsChanged));
			// The hide-offline, show-groups and two-column items are created and ticked in
			// miMenu_Popup but never added to a submenu. Those options are toggled from the
			// contact list with keys 1 to 3.
			miShowGroups	= Utils.CreateMenuItem("[mi]showgroups", new EventHandler(this.FastOptsChanged));
			mi2Column		= Utils.CreateMenuItem("[mi]2column", new EventHandler(this.FastOptsChanged));
			miPlayMesSound	= Utils.CreateMenuItem("[mi]mess_snd", new EventHandler(this.FastOptsChanged));
			miPlayOnlinSnd	= Utils.CreateMenuItem("[mi]onlin_snd", new EventHandler(this.FastOptsChanged));
			miVibroEnable	= Utils.CreateMenuItem("[mi]miVibroEnable", new EventHandler(this.FastOptsChanged));
			miOpts			= Utils.CreateMenuItem("[mi]options", new EventHandler(this.ShowSettings));
			//Fast Opts menu - fill
			miFastOpts.MenuItems.Add(miPlayMesSound);
			miFastOpts.MenuItems.Add(miPlayOnlinSnd);
			miFastOpts.MenuItems.Add(miVibroEnable);
			miFastOpts.MenuItems.Add(Utils.CreateMenuTab());
			miFastOpts.MenuItems.Add(miOpts);
			//about screen
			miAbout			= Utils.CreateMenuItem("[mi]about", new EventHandler(this.ShowAboutScreen));
			
			//message item
			miMessage		= Utils.CreateMenuItem("[mi]Message", new EventHandler(this.miMessage_Click));
			//main menu - right start
			this.MenuD.MenuItems.Add(miMessage);
			//main menu - 2
			this.miMenu		= Utils.CreateMenuItem("[mi]menu", null);  //Creating Menu, first empty menuitem
			
			//Fill Protocol menu items
			foreach(ProtocolMenu pc in protocol_menues)
				miMenu.MenuItems.Add(pc.miName);
			
			// CreateMenuTab appears to add a divider between groups of items.
			miMenu.MenuItems.Add(Utils.CreateMenuTab());
			
			miMenu.MenuItems.Add(miContact);
			miMenu.MenuItems.Add(miEdit);
			miMenu.MenuItems.Add(miScreens);
			miMenu.MenuItems.Add(Utils.CreateMenuTab());
			miMenu.MenuItems.Add(miFastOpts);
			// miScreens, miEdit and miContact are only containers here. miMenu_Popup refills them
			// each time the menu opens.
			miMenu.MenuItems.Add(Utils.CreateMenuItem("[mi]close", new EventHandler(this.miClose_Click)));
			
			// Hooks the one place where the dynamic submenus are rebuilt, so their contents always
			// match the current tab and selection.
			miMenu.Popup += new EventHandler(this.miMenu_Popup);
			this.MenuD.MenuItems.Add(miMenu);

			//menu ok\cancel
			this.miOk		= Utils.CreateMenuItem("[mi]ok", new EventHandler(this.miOkCancel_Click));
			MenuOkCancel.MenuItems.Add(miOk);
			this.miCancel	= Utils.CreateMenuItem("[mi]cancel", new EventHandler(this.miOkCancel_Click));
			MenuOkCancel.MenuItems.Add(miCancel);
			
		}
		
		/// <summary>
		/// Copies the item's current text to the clipboard. miMenu_Popup sets that text from the
		/// selected contact's ID each time the menu opens.
		/// </summary>
		private void miCopyID_Click(Object sender, EventArgs e)
		{
			MenuItem mi = sender as MenuItem;
			Clipboard.SetDataObject(mi.Text);
		}
		
		/// <summary>
		/// Rebuilds the context-dependent submenus just before the main menu is shown: protocol
		/// captions, a screen list with one item per tab, edit actions for the current tab,
		/// quick-option ticks and contact actions.
		/// </summary>
		private void miMenu_Popup(Object sender, EventArgs e)
		{
			//Protocol Menus
			foreach(ProtocolMenu pc in protocol_menues)
			{
				// A connected protocol is shown in brackets, for example "[X]" for a protocol
				// whose ID is "X"; a disconnected one is shown by its bare ID. pc.status is set by
				// ChangeClientStatus.
				Boolean cn = (pc.status == ProtocolStatus.Connected);
				pc.miName.Text = cn ? "[" + pc.name + "]" : pc.name;
			}
			
			// Item 0 always goes to the main tab. Each later tab gets an item whose Code is its
			// tab index, so ScreenSelect_Click can select it directly. Chat tabs use the contact's
			// display name and are ticked while Unread is set.
			this.miScreens.MenuItems.Clear();
			GSMenuItem ms = new GSMenuItem();
			ms.Text = ConfigParser.Instance.GetLangValue("[scr]main");
			ms.Code = 0;
			ms.Click += new EventHandler(ScreenSelect_Click);
			this.miScreens.MenuItems.Add(ms);
			
			for(Int32 i = 1; i < tabControl.Count; i++)
			{
				fenlerenTabItem im = tabControl.GetItem(i);
				ms = new GSMenuItem();
				
				ContactItem iic = im.Tag as ContactItem;
				if ( iic != null && iic.nsave != null )
				{
					ms.Text = iic.DisplayName;
					ms.Checked = iic.nsave.AsBool("Unread");
				}
				else
				{
					ms.Text	= im.Text;
				}
				ms.Code	= i;
				ms.Click	+= new EventHandler(ScreenSelect_Click);
				this.miScreens.MenuItems.Add(ms);
			}
			this.miScreens.MenuItems.Add(miAbout);
			this.miEdit.MenuItems.Clear();
			// On the contact-list tab the edit menu offers adding, plus group renaming when a
			// group node is selected. On any other tab it offers clipboard and smiley actions for
			// the chat input.
			if(tabControl.SelectedIndex == 0)
			{
				this.miEdit.MenuItems.Add(miAddContact);
				this.miEdit.MenuItems.Add(miAddGroup);
				if(tabControl.SelectedIndex == 0 && twContactList.SelectedNode != null && twContactList.SelectedNode.IsGroup)
					this.miEdit.MenuItems.Add(miRenameGroup);
			}
			else
			{
				this.miEdit.MenuItems.Add(miPaste);
				this.miEdit.MenuItems.Add(miCopy);
				this.miEdit.MenuItems.Add(miSmiles);
			}
			
			// Ticks are refreshed from the opt_ fields each time, because those fields can also
			// change through key presses and the settings screen.
			miHideOffline.Checked = opt_HideOffline;
			miShowGroups.Checked = !opt_DisableGroups;
			mi2Column.Checked = opt_TwoColumns;
			miPlayMesSound.Checked = opt_play_inc_snd;
			miPlayOnlinSnd.Checked = opt_play_online_snd;
			miVibroEnable.Checked = opt_Vibro_Enable;
			miContact.MenuItems.Clear();
			// A selected group disables the whole contact submenu. Otherwise the submenu is
			// enabled only once CurrentContact returns a contact with an owner; when there is
			// none, Enabled keeps its previous value.
			Boolean b = (tabControl.SelectedIndex == 0);
			if(b && twContactList.SelectedNode != null && twContactList.SelectedNode.IsGroup)
			{
				miContact.Enabled = false;
				return;
			}
			ContactItem ci = CurrentContact;
			if(ci == null || ci.owner == null)
				return;
			miContact.Enabled = true;	
			// On the contact-list tab, copy-ID is always offered. The rename, move, add-to-server
			// and remove items are offered only while the contact's protocol is connected, and
			// moving is hidden when groups are disabled.
			if(b)
			{
				miCopyID.Text = ci.ID + " (Copy)";
				miContact.MenuItems.Add(miCopyID);
				if ( ci.owner.Connected() )
				{
					miContact.MenuItems.Add(Utils.CreateMenuTab());
					miContact.MenuItems.Add(miRenameContact);
					if(!opt_DisableGroups)
						miContact.MenuItems.Add(miMoveToGroup);
					miContact.MenuItems.Add(miAddToServList);
					miContact.MenuItems.Add(miRemContLocal);
					miContact.MenuItems.Add(miRemContServer);
				}
				return;
			}
			// On a chat tab, info, invisible-list and authorization items appear only while
			// connected. The authorize and deny items are both ticked when the contact is in
			// reqauth_ids.
			if ( ci.owner.Connected() )
			{
				miContact.MenuItems.Add(miInfo);
				
				miContact.MenuItems.Add(Utils.CreateMenuTab());
				miViewInInvis.Checked = ci.nsave.AsBool("InvList");
				miContact.MenuItems.Add(miViewInInvis);

				// IndexOf compares strings by value, so an ID added by ReceiveMessage matches
				// here.
				Boolean isRequested = (reqauth_ids.IndexOf(ci.ID) != -1);
				Boolean isRequired	= ci.options.AsBool("AuthRequired");
				
				miContact.MenuItems.Add(Utils.CreateMenuTab());
				miReqAuth.Checked  = isRequired;
				miContact.MenuItems.Add(miReqAuth);
				
				miAuthorize.Checked = isRequested;
				miDenyAuth.Checked  = isRequested;
				miContact.MenuItems.Add(miAuthorize);
				miContact.MenuItems.Add(miDenyAuth);
			}
		}
		#endregion Build Menues
		
		#region Contact List events

		/// <summary>
		/// Creates tab 0 and the contact tree inside it. The tree stays hidden until
		/// InitializeComponent has loaded the contacts.
		/// </summary>
		private void CreateCLScreen()
		{
			fenlerenTabItem ati = tabControl.AddItem(ConfigParser.Instance.GetLangValue("[tab]CL"),
			                                    mChat.Core.Utils.ColorFromString(ConfigParser.Instance.ReadConfigValue("interface_tab_contacts_page_unselectedcolor","200,200,200")));
			// The tree is one pixel shorter than the tab sheet.
			Rectangle cll = new Rectangle(0, 0, ati.tabsheet.ClientRectangle.Width, ati.tabsheet.ClientRectangle.Height - 1);
			this.twContactList = new fenlerenViewTree(cll, 16);
			this.twContactList.BorderStyle = BorderStyle.None;
			this.twContactList.Images = this.Images;
			this.twContactList.Visible = false;
			
			// opt_TwoColumns has already been read by ReadSettings, because the constructor calls
			// it before InitializeComponent.
			if ( opt_TwoColumns )
				this.twContactList.ColumnsCount = 2;
			else
				this.twContactList.ColumnsCount = 1;

			//Animation
			String anim_image = mChat.Core.ConfigParser.Instance.settings_apppath + "anim" + Path.DirectorySeparatorChar + "online_contact16.png";
			// The online animation is optional; without the file, AnimationEnabled is never set to
			// true here.
			if (File.Exists(anim_image))
			{
				fenlerenAnimatedSmile obj1		= new mChat.Core.fenlerenAnimatedSmile();
				obj1.FramesCount			= 2;
				obj1.MaxWorkCycles			= 3;
				obj1.FramesTiming.Add(2);
				obj1.FramesTiming.Add(2);
				obj1.smiley					= new Bitmap(anim_image);
				obj1.Height					= obj1.smiley.Height;
				// The picture is a horizontal strip of FramesCount frames, so a frame is the strip
				// width divided by 2. For example, a 32-pixel-wide strip gives 16-pixel frames.
				obj1.Width					= obj1.smiley.Width / obj1.FramesCount;
				
				// Slot 0 is the animation that ChangeContactStatus starts with AnimationIndex(0,0)
				// when a contact comes online.
				twContactList.NodesAnimation[0] = obj1;
				twContactList.AnimationEnabled  = true;
			}
			
			ati.tabsheet.Controls.Add(twContactList);
			// A click on a node and the Return key both go to miMessage_Click, which opens the
			// chat for the selected contact.
			this.twContactList.OnNodeClick		+= new EventHandler(this.miMessage_Click);
			this.twContactList.KeyDown			+= new KeyEventHandler(this.twContactList_KeyDown);
		}
		
		/// <summary>
		/// Keyboard shortcuts for the contact tree. Keys 1, 2 and 3 toggle hide-offline, groups and
		/// two columns and write the new value to configuration. Key 4 lists the form's controls.
		/// Key 0 exits, with confirmation unless that is turned off. F3 moves to the next tab.
		/// </summary>
		private void twContactList_KeyDown(Object sender, KeyEventArgs e)
		{
			switch(e.KeyCode)
			{
					case Keys.Return://мессага
							miMessage_Click(sender, e);
							break;
					// Convert.ToString of a Boolean writes "True" or "False". CL_Reload then
					// rebuilds the tree so the change shows at once.
					case Keys.D1://hideoffline
						opt_HideOffline = !opt_HideOffline;
						ConfigParser.Instance["interface_HideOffline"] = Convert.ToString(opt_HideOffline);
						CL_Reload();
					break;
					case Keys.D2://groups
						opt_DisableGroups = !opt_DisableGroups;
						ConfigParser.Instance["interface_disablegroups"] = Convert.ToString(opt_DisableGroups);
						CL_Reload();
					break;
					// Switching columns does not reload contacts. The selected node's position in
					// Nodes is remembered and selected again after the refresh; with nothing
					// selected, index 0 is used.
					case Keys.D3://2colum
						this.opt_TwoColumns = !this.opt_TwoColumns;
						ConfigParser.Instance["interface_TwoColumns"] = Convert.ToString(this.opt_TwoColumns);
						Int32 idx;
						if(twContactList.SelectedNode == null)
							idx = 0;//first
						else
							idx = twContactList.Nodes.GetIndex(twContactList.SelectedNode);
						if (opt_TwoColumns)
							twContactList.ColumnsCount = 2;
						else
							twContactList.ColumnsCount = 1;
						twContactList.ForceRefreshItems();
						twContactList.SelectedNode = twContactList.Nodes[idx];
					break;
					// Shows name, text, tab stop, tab index and visibility for each direct child
					// control of the form.
					case Keys.D4://info
						String s = String.Empty;
						for(Int32 i = 0; i < Controls.Count; i++)
						{
							s += "\nName: " + Controls[i].Name;
							s += "\nText: " + Controls[i].Text;
							s += "\nTabStop: " + Controls[i].TabStop.ToString();
							s += "\nTabIndex: " + Controls[i].TabIndex.ToString();
							s += "\nVisible: " + Controls[i].Visible.ToString();
							s += "\n\n";
						}
						MessageBox.Show("Count: " + Controls.Count.ToString() + "\n\n" + s);
					break;
					
					// The default button is No (Button2), so pressing Enter on the prompt cancels
					// the exit.
					case Keys.D0:
						if ( ConfigParser.Instance.ReadBoolValue("interface_СonfirmExit", true ) )
						{
							DialogResult dr = MessageBox.Show(mChat.Core.ConfigParser.Instance.GetLangValue("[dlg]shutdown"), mChat.Core.ConfigParser.Instance.GetLangValue("exit"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
							if(dr == DialogResult.No)
								break;
						}
						this.Close();
						break;
					// F3 is also handled in TextKeyPress, so it moves through tabs from both the
					// contact list and a chat input.
					case Keys.F3:
						ScrollTabControl();
						break;
					
			}
		}
		
		/// <summary>
		/// Reloads the tree from Global.Contacts with the current hide-offline flag. The tree is
		/// hidden during the load and then selects the first node, so the previous selection is not
		/// kept.
		/// </summary>
		private void CL_Reload()
		{
			twContactList.Visible = false;
			mChat.Core.Global.Contacts.Load(twContactList, opt_HideOffline, true);
			twContactList.Visible = true;
			twContactList.RefreshItems();
			if(twContactList.Nodes.Count > 0)
				twContactList.SelectedNode = twContactList.Nodes[0];
		}
		
		/// <summary>
		/// Moves to the next tab and wraps from the last tab to tab 0. For example, with 3 tabs,
		/// index 2 goes to 0 and index 0 goes to 1.
		/// </summary>
		private void ScrollTabControl()
		{
			if(tabControl.SelectedIndex == tabControl.Count - 1)
			{
				tabControl.SelectedIndex = 0;
				return;
			}
			tabControl.SelectedIndex += 1;
		}
		#endregion Contact List events
		
		#region Protocol events
		//Methods CT
		void gsForm_Closed(object sender, EventArgs e)
		{
			//*** Сохраняем список контактов и группы
			if (mChat.Core.ConfigParser.Instance.settings_contactsdb == String.Empty)
				mChat.Core.Global.Contacts.Save(mChat.Core.ConfigParser.Instance.settings_apppath + "contacts.cdb", opt_save_autoadded);
			else
				mChat.Core.Global.Contacts.Save(mChat.Core.ConfigParser.Instance.settings_contactsdb, opt_save_autoadded);
			
			// Set before the plugins stop, so any list refresh they trigger while stopping is
			// skipped by NotifyRefreshList.
			_mchat_stopping = true;
			//*** Остнавливаем плагины в порядке обратном загрузке
			Global.Plugins.StopPlugins();
			
			//Save opened tabs
			if ( ConfigParser.Instance.ReadBoolValue("interface_Saves_opened_dialogs", true ) )
			{
				// Stores the FullID of each open chat tab, separated by ';'. With tabs [contacts,
				// A, B] the result is "A;B". When the last tab is not a chat, the string ends with
				// ';'; the loader skips empty pieces.
				StringBuilder opendialogs = new StringBuilder(50);
				for(Int32 i = 0; i < this.tabControl.Count; i++)
				{
					fenlerenTabItem im = tabControl.GetItem(i);
					// GetType equality matches only ContactItem itself, not subclasses, so plugin
					// tabs and tab 0 are left out.
					if(im.Tag != null && im.Tag.GetType() == typeof(ContactItem))
					{
						ContactItem ci_n = im.Tag as ContactItem;
						if ( ci_n != null )
							opendialogs.Append(ci_n.FullID + ((i != tabControl.Count - 1)? ";" : String.Empty));
					}
				}
				// An empty string is stored when no chat tab is open, so the next start reopens
				// nothing.
				ConfigParser.Instance["SAVEDIALOGS_UINS"] = opendialogs.ToString();
			}
			
			// The message-log controls of open chats and the tree are disposed after the contacts,
			// plugins and tab list have been saved.
			for(Int32 i = 0; i < this.tabControl.ItemsCount(); i++)
			{
				fenlerenTabItem tmi = this.tabControl.GetItem(i);
				if(tmi.Tag != null && tmi.Tag.GetType() == typeof(ContactItem))
				{
					ContactItem ci = (ContactItem) tmi.Tag;
					ContactIFace ii = (ContactIFace)ci["interface"];
					if (ii != null && ii.dialog != null)
						ii.dialog.messagelog.getControl().Dispose();
				}
			}
			// The tree is disposed last; nothing after this point reads it.
			this.twContactList.Dispose();
		}
		
		/// <summary>
		/// Updates one contact's tree node and chat tab after a status or flag change. It returns
		/// early when the contact has no interface record or no tree node yet. LastStatus, written
		/// at the end, is what the next call compares against to detect a contact coming online.
		/// </summary>
		private void ChangeContactStatus(Object param)
		{
			ContactItem ci = (ContactItem) param;
			ContactIFace ii = (ContactIFace) ci["interface"];
			if (ii == null)
			{
				return;
			}
			if (ii.node == null)			//!!!NOT FOUNDED!!!
			{
				return;
			}
			//*** Обрабатываем Счетчик в группе
			if ( this.opt_showcounters && ( !this.opt_DisableGroups ) && ii.group_node != null )
			{
				// Recounts the group instead of adjusting the count by one: Total is the group's
				// child count, and Online counts the children whose Tag is a ContactItem with a
				// status other than Offline.
				ii.group_node.Total = ii.group.ChildCount;
				ii.group_node.Online = 0;
				Int32 parentIndex = twContactList.Nodes.GetIndex(ii.group) + 1;
				Int32 ArraySize = parentIndex + ii.group.ChildCount;
				for (Int32 i_ci = parentIndex ;i_ci < ArraySize ;i_ci ++)
				{
					fenlerenViewTreeNode j = ii.group.Nodes[i_ci];
					if ( j.Tag.GetType() == typeof(ContactItem))
					{
						ContactItem j_acc = (ContactItem) j.Tag;

						if (j_acc.status != mChatProtocolStatus.Offline)
							ii.group_node.Online ++;
					}
				}
				// The group caption is rebuilt as bold name plus "(online/total)". For example, a
				// group named Work with 2 of 5 contacts online becomes "<b>Work</b> (2/5)".
				ii.group.Text = "<b>" + ii.group_node.Text + "</b>" + String.Format(" ({0}/{1})", ii.group_node.Online, ii.group_node.Total );
			}
			//Set/UnSet Authorization required
			if ( ci.options.AsBool("AuthRequired") )
			{
				// Both spellings, with and without a leading space, are removed first. The marker
				// is then appended with a separating space, or alone when nothing else is left, so
				// the text never holds it twice.
				String BeforeText = ii.node.BeforeText;
				// The marker is taken out of the text first, so repeated updates keep one marker.
				BeforeText = BeforeText.Replace(" *IMG14,6","").Replace("*IMG14,6","");
				if (BeforeText == String.Empty)
					ii.node.BeforeText = "*IMG14,6";
				else
					ii.node.BeforeText = BeforeText + " *IMG14,6";
			}
			else
				ii.node.BeforeText = ii.node.BeforeText.Replace(" *IMG14,6","").Replace("*IMG14,6","");
			//Set/UnSet Birthday
			if ( this.opt_SharikEnable && ci.nsave.AsBool("STATUS_BIRTHDAY") )
			{
				// The same remove-then-append handling as the marker above, applied to a second
				// marker and controlled by opt_SharikEnable and the contact's STATUS_BIRTHDAY
				// flag.
				String BeforeText = ii.node.BeforeText;
				BeforeText = BeforeText.Replace(" *IMG12,6","").Replace("*IMG12,6","");
				if (BeforeText == String.Empty)
					ii.node.BeforeText = "*IMG12,6";
				else
					ii.node.BeforeText = BeforeText + " *IMG12,6";
			}
			else
				ii.node.BeforeText = ii.node.BeforeText.Replace(" *IMG12,6","").Replace("*IMG12,6","");

			// Extra icons are set before the main icon. The main icon is chosen in priority order:
			// unread uses index 46, typing uses 30, otherwise the status value plus the base
			// index.
			mChat.Core.Global.Contacts.SetAdditionalIcons(ii.node,ci,this.opt_show_xstatus_and_client,this.opt_show_clientico,this.opt_show_xstatus, this.opt_override_status_by_xstatus );
			if ( ci.nsave.AsBool("Unread") )
				ii.node.ImageIndex = 46;
			else if ( ci.nsave["TypingNotify"] == "ON" )
				ii.node.ImageIndex = 30;
			else
				ii.node.ImageIndex = (Int32) ci.status + ci.ImageIndex;
			// The tab uses a different priority from the tree node: typing (30) comes before
			// unread (46). A contact that is both typing and unread shows 30 on its tab and 46 in
			// the tree.
			if (ii.tb != null)
			{
				if ( ci.nsave["TypingNotify"] == "ON" )
					ii.tb.ImageIndex = 30;
				else if ( ci.nsave.AsBool("Unread") )
					ii.tb.ImageIndex = 46;
				else
					ii.tb.ImageIndex = ii.node.ImageIndex;
			}
			
			// A contact that is not offline is made visible first, in case hide-offline had hidden
			// it. The animation and online sound run only when the previous stored status was
			// exactly "Offline".
			if( ci.status != mChatProtocolStatus.Offline)
			{
				//*** Если Контакт не отображен, вначале отобразим его
				if ( !ii.Visible )
				{
					ii.node.Visible	= true;
					ii.Visible		= true;
					this.twContactList.ForceRefreshItems();
				}
				if(ci.nsave["LastStatus"] == "Offline") //Только если он вошел
				{
					ii.node.AnimationIndex(0,0);
					//только если он вошел, проигрываем звук
					if ( opt_play_online_snd)
						mChat.Core.Sound.Play(mChat.Core.ConfigParser.Instance.settings_apppath + this.opt_sounds_online);
				}
			}
			
			// The reverse of the step above: a contact that is now offline is hidden only when
			// hide-offline is on and it is currently shown.
			if (ci.status == mChatProtocolStatus.Offline && ii.Visible && this.opt_HideOffline)
			{//*** Меняем статус в энтачк-листе на Невидимый (офлаин)
				ii.node.Visible	= false;
				ii.Visible		= false;
				this.twContactList.ForceRefreshItems();
			}
			// Stores the status name as text, for example "Offline". The check above compares
			// against that same text.
			ci.nsave["LastStatus"] = ci.status.ToString();
		}
		
		//Отмечаем все соединения как Offline
		private void SetOfflineStatusInList(String protocol)
		{
			// Every contact of the protocol is set to Offline first, so the reload in
			// NotifyRefreshList draws them all with offline icons.
			mChat.Core.Global.Contacts.SetStatus(protocol, mChatProtocolStatus.Offline);
			NotifyRefreshList(protocol); //как правило, выполняется в отдельном потоке
			
			// Starts at 1 to skip the contact-list tab. Each chat tab's icon is copied from its
			// tree node, which the reload has just updated.
			for(Int32 i = 1; i < this.tabControl.ItemsCount(); i++)
			{
				fenlerenTabItem tmi = this.tabControl.GetItem(i);
				if(tmi.Tag != null && tmi.Tag.GetType() == typeof(ContactItem))
				{
					ContactItem ci = (ContactItem) tmi.Tag;
					Object o = ci["interface"];
					if ( o != null)
					{
						ContactIFace ii = (ContactIFace) o;
						if (ii.node != null)
							tmi.ImageIndex = ii.node.ImageIndex;
					}
				}
			}
		}

		#endregion Protocol events

		#region ChatDialog
		
			/// <summary>
			/// Creator registered as "default" in the constructor. It ignores the contact and
			/// always returns a new fenlerenDefaultDialog.
			/// </summary>
			private ImgsChatDialogControl OnNewDialogCreate(ContactItem owner)
			{
				return new fenlerenDefaultDialog();
			}
		
			/// <summary>
			/// Creates whatever is missing for a contact's chat: first an interface record and tree
			/// node, then a tab with an input box and message log. When the tab already exists it
			/// is only selected, and only if activate is true. Callers rely on ci["interface"]
			/// being set after this returns.
			/// </summary>
			public void OpenMsgTab(ContactItem ci, bool activate)
			{
				ContactIFace ii = (ContactIFace) ci["interface"];
				if (ii == null)
				{
					// A contact without an interface record (for example, one known only from a
					// message) gets a node added to the tree. The node is hidden when hide-offline
					// is on and the contact is offline.
					ii = new ContactIFace();
					ci["interface"] = ii;
					ii.node = new fenlerenViewTreeNode();
					ii.node.ImageIndex = ci.ImageIndex + (Int32) ci.status;
					ii.node.Tag = ci;
					ii.node.Text = ci.DisplayName;
					if(this.opt_HideOffline && ci.status == mChatProtocolStatus.Offline)
					{
						ii.node.Visible = false;
					}
					else
					{
						ii.node.Visible = true;
					}
					twContactList.Nodes.Add(ii.node);
				}
				// A null ii.tb means no chat tab exists. miClose_Click sets it back to null, so a
				// closed chat gets a fresh tab next time.
				if (ii.tb == null)
				{
					fenlerenTabItem ati = tabControl.AddItem(ci.DisplayName, Color.Silver);
					ati.Tag = ci;
					ii.tb = ati;
					ati.ImageIndex = (Int32) ci.status + (Int32) ci.ImageIndex;
					ii.stb = new GSTextBox();
					ii.stb.Multiline = true;
					ii.stb.Font = new Font(ii.stb.Font.Name, mChat.Core.ConfigParser.Instance.ReadIntValue("interface_msgfontsize",9), FontStyle.Regular);
					ii.stb.BackColor = mChat.Core.ConfigParser.Instance.ReadColorValue("interface_color_Chat_TextBox_background",Color.White);
					ii.stb.ForeColor = mChat.Core.ConfigParser.Instance.ReadColorValue("interface_color_Chat_TextBox_Text", Color.Black);
					// The input box is two lines tall. For example, a measured line height of 13.6
					// gives (Int32)(13.6 + 3) = 16, times 2 = 32 pixels. The box starts 32 pixels
					// above the bottom, and its extra pixel of height and width plus the -1 x
					// position push its borders just past the sheet edges.
					Graphics fg = this.CreateGraphics();
					Int32 inputlineheight = (Int32)(fg.MeasureString("#", ii.stb.Font).Height + 3) *2;
					ii.stb.Location = new Point(-1, ati.tabsheet.Height - inputlineheight);
					ii.stb.Width = ati.tabsheet.ClientRectangle.Width + 2;
					ii.stb.Height = inputlineheight + 1;
					ii.stb.KeyDown += new KeyEventHandler(this.TextKeyPress);
					ati.tabsheet.Controls.Add(ii.stb);
					mChatDialog npans = new mChatDialog();
					npans.contact = ci;
					ii.dialog = npans;
					
					
					// The view style comes from configuration, defaulting to "default", which is
					// the creator registered in the constructor.
					String dlgview = ConfigParser.Instance.ReadConfigValue("interface_viewstyle_current", "default");
					// A contact's own view style (a Jabber group chat's "JABBERGC") comes first.
					if (ci.options["viewstyle"] != null)
						dlgview = ci.options["viewstyle"];
					// The message log fills the sheet above the input box. The input box is added
					// to the sheet before the log control.
					ImgsChatDialogControl control = Global.RegisteredDialogs.CreateDialog(dlgview, ci); //!!!
					control.InitControl(new Rectangle(0, 0, ati.tabsheet.Width, ati.tabsheet.Height - inputlineheight));
					Control dialogControl = control.getControl();
					dialogControl.TabStop = false;
					ati.tabsheet.Controls.Add(dialogControl);
					ii.dialog.messagelog = control;
					
					// Plugins are notified in two steps after the tab is fully built, so an
					// "after" handler sees everything the first handlers set up.
					Global.NotifyQueue.onCreateContactDialog(ci);
					Global.NotifyQueue.onAfterCreateContactDialog(ci);
					
					// A new tab is always last, so selecting ItemsCount minus 1 shows it.
					if (activate)
						tabControl.SelectedIndex = tabControl.ItemsCount() - 1;
				}
				else
				{
					if(activate)
					{
						// The existing tab is found by reference, because tabs can be closed and
						// indexes shift.
						for(Int32 i = 0; i < this.tabControl.ItemsCount(); i++)
						{
							if(tabControl.GetItem(i) == ii.tb)
							{
								tabControl.SelectedIndex = i;
								break;
							}
						}
					}
				}
			}

			/// <summary>
			/// The contact the menus and commands act on. In Plugin status there is none. On tab 0
			/// it is the selected tree node's ContactItem, unless a group or another kind of node
			/// is selected. On any other tab it is the tab's Tag, or null for a tab that does not
			/// hold a contact.
			/// </summary>
			public override ContactItem CurrentContact
			{
				get
				{
					if(FormStatus == fenlerenInterfaceStatus.Plugin)
						return null;//
					if(tabControl.SelectedIndex == 0)
					{
						fenlerenViewTreeNode mti = this.twContactList.SelectedNode;
						if(mti != null && mti.IsGroup == false && mti.Tag != null && (mti.Tag.GetType() == typeof(ContactItem)))
						{
							return mti.Tag as ContactItem;
						}
					} else {
						return tabControl.Selected.Tag as ContactItem;
					}
					return null;
				}
			}

			/// <summary>
			/// Key handler for every chat input box. Up and Down scroll the current chat's log
			/// rather than moving the caret, and F3 moves to the next tab.
			/// </summary>
			private void TextKeyPress(Object sender, KeyEventArgs e)
			{
				ContactItem ci = this.CurrentContact;
				if(ci == null)
					return;
				ContactIFace ii = (ContactIFace) ci["interface"];
				if ((ii == null) || (ii.dialog == null))
					return;
				switch (e.KeyCode)
				{
					case Keys.Up:
							ii.dialog.messagelog.ScrollView(fenlerenChatDialogScrollDirection.Up);
							break;
					case Keys.Down:
							ii.dialog.messagelog.ScrollView(fenlerenChatDialogScrollDirection.Down);
							break;
					case Keys.F3:
						ScrollTabControl();
						break;
				}
			}
			/// <summary>Обработка входящих сообщений и других событий
			/// Есть возможность притормозить и вывести сообщения в ОСНОВНОМ ПОТОКЕ -- так стабильнее
			/// обратной стороной является возможность дедлоков
			/// </summary>
			private void MessageHandler(Object param)
			{
				// Can be called from any thread. It queues the item under the lock, then uses
				// Invoke to run the EventHandler overload on the UI thread. Any exception, such as
				// Invoke failing after the form's handle is gone, is ignored.
				try
				{
					lock(eventdata)
					{
						// A null notification is queued as a plain Object, so the count of queued
						// items still matches the number of calls. Such an item matches none of
						// the type tests and is dropped.
						if ( param != null )
							eventdata.Enqueue(param);
						else
							eventdata.Enqueue(new Object());
					}
	    			Invoke(new EventHandler(MessageHandler));
	    		}
	    		catch
	    		{
	    		}
			}
			
			/// <summary>
			/// Runs on the UI thread. It takes one item from the queue under the lock, releases the
			/// lock, and then dispatches by type, so handlers can show dialogs without holding the
			/// lock.
			/// </summary>
			public void MessageHandler(object sender, EventArgs args)
			{
				try {
					Object o = null;
					
					lock(eventdata)
					{
						if(eventdata.Count == 0)
							return;
						o = eventdata.Dequeue();
					}

					// The type tests are separate if statements. An object of a type derived from
					// several of these would be handled by each one that matches.
					if (o is ContactItem)// Меняем статус в контакт-листе (!)
						ChangeContactStatus(o);

					if (o is mChatMessage)// Прочие сообщения
						ReceiveMessage(o);

					if (o is mChatProtocolStatusMessage)// Информационные сообщения протоколов
						ProtocolNotify(o);

					if (o is mChatNetworkErrorMessage )// Информация от нативных мессаг
						NetworkError(o);
				} 
				catch (Exception ex) {
					ConfigParser.Instance.ALog(ex.Message);
				}
				// Calls itself again until the queue is empty. One Invoke can therefore process
				// items queued by later calls, and those later Invokes then find the queue empty
				// and return at once.
				MessageHandler(sender, args);
			}

			
			/// <summary>
			/// Records whether the protocol is connected, for the bracketed caption in
			/// miMenu_Popup. Any status other than Offline counts as connected, and going Offline
			/// also resets every contact of that protocol.
			/// </summary>
			private void ChangeClientStatus(mChatProtocolStatus status, String protocol)
			{
				Boolean temp = status != mChatProtocolStatus.Offline;
				foreach(ProtocolMenu pc in this.protocol_menues)
				{
					if ( protocol == pc.protocol.GetProtocolID() )
					{
						pc.status = ( temp ) ? ProtocolStatus.Connected : ProtocolStatus.Disconnected;
					}
				}
				// Only the Offline case touches the contact list. Other status changes leave
				// contact nodes to the per-contact ContactItem notifications.
				if (status == mChatProtocolStatus.Offline )
					SetOfflineStatusInList(protocol);
			}
			
			/// <summary>
			/// Создает внутреннее активное рабочее место (закладку), возвращает Control,  на который будет помещен интерфейс плагина.
			/// </summary>
			/// <param name="areaname">Название рабочего места (показывается на закладке).</param>
			/// <returns>Control, на котором стоит создать интерфейс плагина.</returns>
			public override Control CreateUserArea(String areaname)
			{
				// The tab item itself is returned as the control for the plugin's user interface.
				// Its Tag is left unset, so CurrentContact returns null on that tab.
				return tabControl.AddItem(areaname, Color.Silver);
			}
			
			private void ReceiveMessage(Object param)
			{
				mChatMessage mm = (mChatMessage) param;
				//*** Вывод в интерфейсе запрещен
				if ( mm.DenyInterfaceShow  )
					return;
				//*** Сообщение уже выведено в биндинге или другим плагином
				if ( mm.InterfaceShow )
					return;
				
				// The chat a message belongs to is the recipient for SendMessage and OutgoingEcho
				// messages and the sender for everything else.
				ContactItem ci = null;
				if ((mm.direction == mChatMessageDirection.OutgoingEcho) || (mm.direction == mChatMessageDirection.SendMessage))
					ci = mm.tomsg;
				else
					ci = mm.frommsg;
				// The chat is brought to the front only when opt_SwitchToIncMsg is set. OpenMsgTab
				// guarantees the interface record that the following lines use.
				OpenMsgTab(ci, opt_SwitchToIncMsg);				
				ContactIFace ii = (ContactIFace) ci["interface"];
				// Contact-info replies are not added as chat messages. When the reported nickname
				// is non-empty and differs, the user is asked whether to rename the contact; the
				// info is then shown through ShowUserInfo with notification turned off.
				if (mm.type == mChatMessageType.info)
				{
					mm.InterfaceNotification = mChatMessageNotificationType.NoNotification;
					if ( ci.DisplayName != mm.info.nickname && mm.info.nickname != String.Empty )
					{
						DialogResult dr = MessageBox.Show(mChat.Core.ConfigParser.Instance.GetLangValue("[dlg]RenameContact") +
						                                  "\n\n" +
						                                  mm.frommsg.DisplayName + "\n" +
						                                  mChat.Core.ConfigParser.Instance.GetLangValue("[dlg]to") + "\n" +
						                                  mm.info.nickname,
						                                  null, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
						if (dr == DialogResult.OK)
						{
							ci.DisplayName = mm.info.nickname;
							ii.node.Text = mm.info.nickname;
							ci.owner.SaveContact(ci);
						}
					}
					ShowUserInfo(mm.info);
					mm.InterfaceShow = true;
					return ;
				}
				// A status change adds only its status text to the log, with notification turned
				// off.
				if (mm.type == mChatMessageType.statusChanged)
				{
					mm.InterfaceNotification = mChatMessageNotificationType.NoNotification;
					ii.dialog.messagelog.AddMessage(mm.info.StatusText, mChatMessageType.statusChanged);
					mm.InterfaceShow = true;
					return;
				}
				
				ii.dialog.messagelog.AddMessage(mm);
				// Only incoming messages change unread state, sound and authorization tracking;
				// sent and echoed messages are just logged.
				if ( mm.direction == mChatMessageDirection.IncomingMessage )
				{
					// A message for a chat that is not in front is marked unread: the tab flashes
					// and both the node and the tab take icon 46. tabControl_SelectedIndexChanged
					// clears this when the tab is opened.
					if (ii.tb != tabControl.Selected && !this.opt_SwitchToIncMsg)
					{
						ii.tb.FlashEnable = true;
						ci.nsave["Unread"] =  Boolean.TrueString;
						ii.node.ImageIndex = 46;
						ii.tb.ImageIndex = 46;
					}
					// Asks for a balloon only when the app is not in front; otherwise
					// InterfaceNotification keeps the value it arrived with.
					if ( !_mchat_front_active )
						mm.InterfaceNotification = mChatMessageNotificationType.Balloon;
					
					if ( opt_play_inc_snd)
						mChat.Core.Sound.Play(mChat.Core.ConfigParser.Instance.settings_apppath + this.opt_sounds_inc);
					
					// Remembers the sender of an authorization message once, so the authorize and
					// deny items can be ticked in miMenu_Popup.
					if ( mm.type == mChatMessageType.authorization && (this.reqauth_ids.IndexOf(ci.ID) == -1) )
						this.reqauth_ids.Add(ci.ID);
				}
				mm.InterfaceShow = true;
			}

			/// <summary>
			/// Opens and selects the contact's chat, then writes the contact info into its log.
			/// When ui.other is non-empty, it is used as the whole text. Otherwise the ID line is
			/// followed by one "label: value" line for each field that is not empty, separated by
			/// CRLF.
			/// </summary>
			private void ShowUserInfo(Object param)
			{
				if(param != null)
				{
					mChatContactInfo ui = (mChatContactInfo)param;
					OpenMsgTab(ui.ci, true);
					ContactIFace ii = (ContactIFace) ui.ci["interface"];
					String s = String.Empty;
					if (ui.other == String.Empty)
					{
						s  += mChat.Core.ConfigParser.Instance.GetLangValue("[i]uin") + ": " + ui.ci.ID;
						if (ui.nickname != "")
						{
							s += "\r\n";
							s += mChat.Core.ConfigParser.Instance.GetLangValue("[i]nick") + ": " + ui.nickname;
						}
						if (ui.first != "")
						{
							s += "\r\n";
							s += mChat.Core.ConfigParser.Instance.GetLangValue("[i]first") + ": " + ui.first;
						}
						if (ui.last != "")
						{
							s += "\r\n";
							s += mChat.Core.ConfigParser.Instance.GetLangValue("[i]last") + ": " + ui.last;
						}
						if (ui.email != "")
						{
							s += "\r\n";
							s += mChat.Core.ConfigParser.Instance.GetLangValue("[i]email") + ": " + ui.email;
						}
						if (ui.city != "")
						{
							s += "\r\n";
							s += mChat.Core.ConfigParser.Instance.GetLangValue("[i]city") + ": " + ui.city;
						}
						if (ui.state != "")
						{
							s += "\r\n";
							s += mChat.Core.ConfigParser.Instance.GetLangValue("[i]state") + ": " + ui.state;
						}
						if (ui.phone != "")
						{
							s += "\r\n";
							s += mChat.Core.ConfigParser.Instance.GetLangValue("[i]phone") + ": " + ui.phone;
						}
						if (ui.fax != "")
						{
							s += "\r\n";
							s += mChat.Core.ConfigParser.Instance.GetLangValue("[i]fax") + ": " + ui.fax;
						}
						if (ui.street != "")
						{
							s += "\r\n";
							s += mChat.Core.ConfigParser.Instance.GetLangValue("[i]street") + ": " + ui.street;
						}
						if (ui.cellular != "")
						{
							s += "\r\n";
							s += mChat.Core.ConfigParser.Instance.GetLangValue("[i]cellular") + ": " + ui.cellular;
						}
						if (ui.zip != "")
						{
							s += "\r\n";
							s += mChat.Core.ConfigParser.Instance.GetLangValue("[i]zip") + ": " + ui.zip;
						}
					}
					else
						s = ui.other;
					// Extended info is appended and then cleared on the object, so showing the
					// same info object again does not repeat it.
					if(ui.ExtendedInfo != String.Empty)
					{
						s += "\r\n" + ui.ExtendedInfo;
						ui.ExtendedInfo = String.Empty;
					}
					ii.dialog.messagelog.AddMessage(s, mChatMessageType.info);
				}
			}

			/// <summary>
			/// Обрабатываем предупреждения о сети
			/// </summary>
			private void NetworkError(Object param)
			{
				// Protocol errors and wrong address/port errors show a modal message whose text is
				// looked up with the language key "[error]" plus ErrorString, titled with the
				// protocol name. A plain network error shows only the short popup. Other statuses
				// are ignored.
				mChatNetworkErrorMessage mm = (mChatNetworkErrorMessage) param;
				switch (mm.status)
				{
					case mChatNetworkStatus.ProtocolError:
					case mChatNetworkStatus.WrongIPPortCombination:
						MessageBox.Show(mChat.Core.ConfigParser.Instance.GetLangValue("[error]"+mm.ErrorString),
						                mm.protocol, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
						break ;
					case mChatNetworkStatus.NetworkError:
						PopupConnectShow(mChat.Core.ConfigParser.Instance.GetLangValue("[error]network"));//Вроде выключили сеть
						break ;
					
				}
			}

			/// <summary>
			/// The checks are separate, not else-if, so one notification can trigger a list reload,
			/// a popup, a client status change and the tab caption update together.
			/// </summary>
			private void ProtocolNotify(Object param)
			{
				mChatProtocolStatusMessage mm = (mChatProtocolStatusMessage) param;
				
				// CLReload with protocol "INTERNAL" only repaints the tree; see NotifyRefreshList.
				// MoveToGroupMenuClick posts it that way.
				if(mm.status == mChatProtocolState.CLReload)//смена протокола или перезагрузка
				{
					this.NotifyRefreshList(mm.protocol);
				}
				if(mm.status == mChatProtocolState.Info)
				{
					String s = mChat.Core.ConfigParser.Instance.GetLangValue(mm.message);
					PopupConnectShow(mm.protocol + ": " + s);
				}
				if(mm.status == mChatProtocolState.ChangeStatus)
				{
					this.ChangeClientStatus(mm.data, mm.protocol);
				}
				// For the ICQ protocol ID, when interface_view_pck_stat is on (the default), the
				// contact-list tab caption is replaced with the first element of idata. It is
				// written only when it differs.
				if(mm.protocol == "ICQ" && mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_view_pck_stat", true ))
				{
					String strTblicq = mm.idata[0].ToString();
					if(this.tabControl.GetItem(0).Text != strTblicq)
					{
						this.tabControl.GetItem(0).Text = strTblicq;
					}
				}
			}
			
			/// <summary>
			/// Reloads the contact tree from Global.Contacts and then saves the contacts database,
			/// to the configured path or contacts.cdb in the app folder. Nothing happens once
			/// shutdown has begun.
			/// </summary>
			private void NotifyRefreshList(String protocol)
			{
				if ( _mchat_stopping )
					return ;
				// "INTERNAL" marks a change made inside the interface; the tree is only repainted,
				// with no reload and no save.
				if(protocol == "INTERNAL")
				{
					twContactList.RefreshItems();
					return;
				}
				// The tree is hidden during the load only when it is actually on screen (Normal
				// status and tab 0). The same flag is passed to Contacts.Load.
				Boolean vis = false; //выключаем отображение, если в ЦЛ
				if(FormStatus == fenlerenInterfaceStatus.Normal & tabControl.SelectedIndex == 0)
				{
					vis = true;
					twContactList.Visible = false;
				}
				mChat.Core.Global.Contacts.Load(twContactList, opt_HideOffline, vis);
				twContactList.Visible = true;
				if (mChat.Core.ConfigParser.Instance.settings_contactsdb == String.Empty)
					mChat.Core.Global.Contacts.Save(mChat.Core.ConfigParser.Instance.settings_apppath + "contacts.cdb", opt_save_autoadded);
				else
					mChat.Core.Global.Contacts.Save(mChat.Core.ConfigParser.Instance.settings_contactsdb, opt_save_autoadded);
			}
		#endregion ChatDialog

		#region SItem Menu events
			/// <summary>
			/// Saves the current contact through its owning protocol and repaints the tree.
			/// </summary>
			private void miAddToServList_Click(object sender, EventArgs e)
			{
				ContactItem ci = this.CurrentContact;
				if(ci == null || ci.owner == null)
				{
					MessageBox.Show("miAddToServList_Click");
				}
				ci.owner.SaveContact(ci);
				this.twContactList.ForceRefreshItems();
			}
			
			/// <summary>
			/// The add handlers build the overlay with a protocol selector and set FormStatus
			/// afterwards. miOkCancel_Click later reads FormStatus to call fAddContact or
			/// fAddGroup.
			/// </summary>
			private void miAddContact_Click(object sender, EventArgs e)
			{
				this.SetAddContactMainStatus(true);
				FormStatus = fenlerenInterfaceStatus.AddContact;
			}
			private void miAddGroup_Click(object sender, EventArgs e)
			{
				this.SetAddContactMainStatus(true);
				FormStatus = fenlerenInterfaceStatus.AddGroup;
			}
			/// <summary>
			/// Rename overlays have no protocol selector. The text box is filled with the current
			/// name, and for a group the bold tags are removed so only the plain name can be
			/// edited.
			/// </summary>
			private void miRenameContact_Click(object sender, EventArgs e)
			{
				this.SetAddContactMainStatus(false);
				cTextBox.Text = CurrentContact.DisplayName;
				FormStatus = fenlerenInterfaceStatus.RenameContact;
			}
			private void miRenameGroup_Click(object sender, EventArgs e)
			{
				this.SetAddContactMainStatus(false);
				cTextBox.Text = twContactList.SelectedNode.Text.Replace("<b>", "").Replace("</b>", "");
				FormStatus = fenlerenInterfaceStatus.RenameGroup;
			}
		#endregion Item Menu events
		#region Add Contacts Releted code
			/// <summary>
			/// Builds the full-screen input overlay used for adding and renaming. It hides the tab
			/// strip, creates a new cPanel with a text box, and optionally a protocol ComboBox,
			/// then switches to the OK/Cancel menu. NormalStatus disposes the panel afterwards.
			/// </summary>
			private void SetAddContactMainStatus(bool EnableProto)
			{
				this.tabControl.Visible = false;
				this.cPanel = null;
				this.cPanel = new Panel();
				this.cPanel.Location = new Point(0, 0);
				this.cPanel.Width = this.ClientRectangle.Width;
				this.cPanel.Height = this.ClientRectangle.Height;
				this.Controls.Add(this.cPanel);
				this.cTextBox = null;
				this.cTextBox = new TextBox();
				this.cTextBox.Location = new Point(10, 10);
				this.cTextBox.Width = this.cPanel.Width - 20;
				this.cPanel.Controls.Add(this.cTextBox);
				// Listed in the order of InstalledProtocols.Values. Setting Text in each pass
				// leaves the last protocol's ID as the initial choice.
				if(EnableProto)
				{
					this.proto = null;
					this.proto = new ComboBox();
					foreach(mChat.Core.mChatProtocolPlugin cps in mChat.Core.Global.InstalledProtocols.Values)
					{
						this.proto.Items.Add(cps.GetProtocolID());
						this.proto.Text = cps.GetProtocolID();
					}
					this.proto.Location = new Point(10, this.cTextBox.Height + 20);
					this.proto.Width = this.cPanel.Width - 20;
					this.cPanel.Controls.Add(this.proto);
				}
				// The panel reuses the contact-list background picture when one was loaded.
				cPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.cPanel_Paint);
				this.Menu = MenuOkCancel;
				this.cTextBox.Focus();
			}
			private void cPanel_Paint(Object sender, PaintEventArgs e)
			{
				if(this.ImageBackground != null)
				{
					Graphics cg = e.Graphics;
					cg.DrawImage(this.ImageBackground, 0, 0);
				}
			}

			//Методы для изменения статуса
			void fAddContact()
			{
				// IDs are stored in lower case, so an ID typed in a different case maps to the
				// same contact. An empty ID does nothing.
				ContactItem ci = new ContactItem();
				ci.ID = cTextBox.Text.ToLower();
				ci.options["Proto"] = this.proto.Text;
				ci.owner = (mChat.Core.mChatProtocolPlugin)mChat.Core.Global.InstalledProtocols[this.proto.Text];
				if(ci.ID != String.Empty)
				{
					// For the ICQ protocol the ID must parse as a 64-bit integer. Text that is not
					// a number, or is too large, makes Convert.ToInt64 throw, and the contact is
					// not added.
					if(this.proto.Text == "ICQ")//проверка на правильность отправленного UIN
					{
						try
						{
							Convert.ToInt64(ci.ID);
						}
						catch
						{
							MessageBox.Show(mChat.Core.ConfigParser.Instance.GetLangValue("[sys]baduin"));
							return ;
						}
					}
					// Any exception from Contacts.Add is reported as "exist", and nothing else is
					// created.
					try
					{
						mChat.Core.Global.Contacts.Add(ci);
					}
					catch
					{
						MessageBox.Show("exist");
						return ;
					}
					// The new contact gets an interface record and a tree node whose initial
					// display name is its ID. Plugins are told through onAddContact before the
					// tree is repainted.
					ContactIFace ii = new ContactIFace();
					ci["interface"] = ii;
					ii.Visible = true;
					ci.DisplayName = ci.ID;
					fenlerenViewTreeNode mti = new fenlerenViewTreeNode();
					twContactList.Nodes.Add(mti);
					mti.ImageIndex = (Int32) ci.status + (Int32) ci.ImageIndex;
					mti.Tag = ci;
					mti.Text = ci.DisplayName;
					ii.node = mti;
					mChat.Core.Global.NotifyQueue.onAddContact(ci);
					this.twContactList.RefreshItems();
				} //end if(ci.ID != String.Empty)
			}//end fAddContact()
			
			/// <summary>
			/// Adds a group by the typed name. An existing name stops with "exist". Otherwise the
			/// group is created, registered in Groups, added to the tree collapsed, and the
			/// move-to-group submenu is rebuilt so it lists the new group.
			/// </summary>
			void fAddGroup()
			{
				String sgroupname = cTextBox.Text;
				if(mChat.Core.Global.Contacts.Groups[sgroupname] != null)
				{
					MessageBox.Show("exist");
					return ;
				}
				
				ConfigParser Cfg = mChat.Core.ConfigParser.Instance;
				// The counter is incremented in configuration; the group itself receives
				// Int32.MaxValue, widened to UInt64, as its number.
				Cfg.settings_max_contact_id++;
				UInt64 ui_count = Int32.MaxValue;
				GroupNode gn;
				gn = cl.AddNewGroup(cTextBox.Text, ui_count);
				mChat.Core.Global.Contacts.Groups.Add(sgroupname, gn);
				twContactList.Nodes.Add(gn.tn);
				gn.tn.Collapsed = true;
				CreateMoveToGroupMenu(miMoveToGroup);
				this.twContactList.ForceRefreshItems();
			}
			
			/// <summary>
			/// Local removal only: the chat tab, if any, and the tree node are removed, and then
			/// the contact is removed from Global.Contacts. The server copy is untouched.
			/// </summary>
			private void miRemContLocal_Click(object sender, EventArgs e)
			{
				//Удалить контакт из листа (локальо)
				ContactItem ci = this.CurrentContact;
				if(ci == null || ci.owner == null)
					return ;
				ContactIFace ii = (ContactIFace) ci["interface"];
				if(ii.tb != null)
					tabControl.RemoveItem(ii.tb);
				twContactList.Nodes.Remove(ii.node);
				this.twContactList.RefreshItems();
				mChat.Core.Global.Contacts.Remove(ci);
			}

			/// <summary>
			/// Server removal asks first, with Yes as the default button. It then calls the
			/// protocol's RemoveContact and shows "fail" if that throws. The local node is not
			/// removed here.
			/// </summary>
			private void miRemContServer_Click(object sender, EventArgs e)
			{
				//Удалить контакт с сервера КЛ
				ContactItem ci = this.CurrentContact;
				if(ci == null || ci.owner == null)
					return;
				DialogResult dr = MessageBox.Show(mChat.Core.ConfigParser.Instance.GetLangValue("[dlg]deletecontact") +
				                                  "\n\n" +
				                                  ci.DisplayName + "\n" + ci.ID,
				                                  null, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
				if(dr == DialogResult.Yes)
				{
					try
					{
						ci.owner.RemoveContact(ci);
					}
					catch
					{
						MessageBox.Show("fail");
					}
				}
			}

			/// <summary>
			/// Opens or sends, depending on the tab: on the contact-list tab it opens the chat of
			/// the selected contact node; on a chat tab it sends the input box text. An empty input
			/// is not sent.
			/// </summary>
			private void miMessage_Click(object sender, EventArgs e)
			{
				if(FormStatus == fenlerenInterfaceStatus.Normal)
				{
					if(tabControl.SelectedIndex == 0)
					{
						if(twContactList.SelectedNode == null)
							return;
						if(twContactList.SelectedNode.IsGroup == true)
							return;
						if(twContactList.SelectedNode.Tag == null)
							return;
						if(twContactList.SelectedNode.Tag.GetType() != typeof(ContactItem))
							return;
						ContactItem ci = (ContactItem) twContactList.SelectedNode.Tag;
						if(ci == null)
							return;
						OpenMsgTab(ci, true);
					} else {
						if(tabControl.Selected.Tag.GetType() != typeof(ContactItem))
							return;
						ContactItem ci = (ContactItem) tabControl.Selected.Tag;
						if(ci == null)
							return;
						ContactIFace ii = (ContactIFace) ci["interface"];
						if(ii == null)
							return;
						TextBox i = ii.stb;
						if(i == null || i.Text == null || i.Text.Length == 0)
							return;
						// The sender of an outgoing message is a new ContactItem whose only data
						// is the display name opt_logname.
						mChatMessage mm = new mChatMessage();
						mm.tomsg = ii.dialog.contact;
						mm.frommsg = new ContactItem();
						mm.frommsg.DisplayName = opt_logname;
						mm.msgtext = i.Text;

						// The time is the current local short time, or empty when opt_showtime is
						// off.
						String mtime = "";
						if(this.opt_showtime)
							mtime = DateTime.Now.ToShortTimeString();
						
						mm.msgtime = mtime;
						mm.direction = mChatMessageDirection.SendMessage;
						// The message is only handed to the notification queue, and the input box
						// is cleared right after. Showing the message is left to whatever comes
						// back through MessageHandler.
						mChat.Core.Global.NotifyQueue.onSendingMessage(mm);
						i.Text = String.Empty;
					}
				} else {
					MessageBox.Show("херня какая то \n miMessage_Click");
				}
			}

			private void miOkCancel_Click(object sender, EventArgs e)
			{
				// One handler for every overlay's OK and Cancel. Cancel skips all actions. The
				// smiley grid is detached before NormalStatus disposes cPanel, so the grid
				// survives for the next use.
				if(FormStatus == fenlerenInterfaceStatus.Smileys)
				{
					if(sender == miOk)
					{
						ContactIFace ii = (ContactIFace) CurrentContact["interface"];
						ii.stb.SelectedText = GridSmiles.GetSmiletext();
					}
					GridSmiles.Parent = null;
				}
				else
					if (FormStatus == fenlerenInterfaceStatus.RenameContact)
					{
						if(sender == miOk)
						{
							ContactItem ci = this.CurrentContact;
							ci.DisplayName = cTextBox.Text;
							ContactIFace ii = (ContactIFace) CurrentContact["interface"];
							ii.node.Text = ci.DisplayName;
						}
					}
				else
					if (FormStatus == fenlerenInterfaceStatus.RenameGroup)
					{
						if(sender == miOk)
						{
							this.twContactList.SelectedNode.Text = "<b>" + cTextBox.Text + "</b>";
						}
					}
				else
				{
					// The add and authorization choices are checked one after another, but
					// FormStatus holds a single value, so at most one action runs.
					if(sender == miOk )
					{
						if (FormStatus == fenlerenInterfaceStatus.AddContact)
							fAddContact();
						else
							if (FormStatus == fenlerenInterfaceStatus.AddGroup)
								this.fAddGroup();
						if (FormStatus == fenlerenInterfaceStatus.AuthReq)
							this.fAuthReq();
						else
							if (FormStatus == fenlerenInterfaceStatus.AuthYES)
								this.fAuthReply(true);
						else
							if (FormStatus == fenlerenInterfaceStatus.AuthNO)
								this.fAuthReply(false);
					}
				}
				// Runs for OK and Cancel alike and for every status, including About, returning
				// the form to the tab strip.
				NormalStatus();
			}
			
			private void NormalStatus()
			{
				FormStatus = fenlerenInterfaceStatus.Normal;
				// cPanel must exist here. Every overlay that leaves FormStatus for this path
				// creates a new cPanel first; the settings screen uses CloseSettings instead.
				this.cPanel.Dispose();
				this.tabControl.Visible = true;
				this.Menu = MenuD;
				this.Text = nameText;
			}
			

			
			/// <summary>
			/// Hides the tabs and shows the settings view, whose own main menu replaces the form's.
			/// With caching on, one ConfigView is created once and shown again later; with caching
			/// off, a new one is built every time.
			/// </summary>
			private void ShowSettings(Object sender, EventArgs e)
			{
				Cursor.Current = Cursors.WaitCursor;
				this.tabControl.Visible = false;
				FormStatus = fenlerenInterfaceStatus.Settings;
				if(this._enable_config_cache)
				{
					if (cfview == null)
					{
						cfview = new mChat.CfgView.ConfigView();
						cfview.CreateConfig(this);
					}
					else
						cfview.ShowConfig();
				}
				else
				{
					this.cfview = new mChat.CfgView.ConfigView();
					this.cfview.CreateConfig(this);
				}
				this.Menu = this.cfview.MainMenuConfig;
			}
			
			/// <summary>
			/// Public return path from the settings screen. On save it reads the view's values into
			/// configuration, writes the file, re-reads opt_ fields, reapplies appearance and
			/// reloads the tree. A view that is not cached is destroyed.
			/// </summary>
			public void CloseSettings(bool save)
			{
				cfview.HideConfig();
				if(save)
				{
					cfview.ReadConfig();
					mChat.Core.ConfigParser.Instance.Save();
					ReadSettings();
					SetSomeSettings();
					// As in NotifyRefreshList, the tree is hidden during the reload only when the
					// contact-list tab is selected.
					Boolean vis = false;
					if(tabControl.SelectedIndex == 0)
					{
						vis = true;
						twContactList.Visible = false;
					}
					mChat.Core.Global.Contacts.Load(twContactList, opt_HideOffline, vis);
					twContactList.Visible = true;
				}
				if(!_enable_config_cache)
				{
					cfview.DestroyConfig();
				}
				FormStatus = fenlerenInterfaceStatus.Normal;
				tabControl.Visible = true;
				Menu = MenuD;
				Text = nameText;
			}
			
			/// <summary>
			/// Asks the contact's protocol for its info. The reply comes back as an info message
			/// that ReceiveMessage hands to ShowUserInfo.
			/// </summary>
			private void miInfo_Click(object sender, EventArgs e)
			{
				ContactItem ii = this.CurrentContact;
				ii.owner.RequestInfo(ii);
			}

			/// <summary>
			/// Variant overlay for free text: a multiline text box fills the panel. The panel is
			/// placed at -1 and made 2 pixels larger, so its borders fall just outside the client
			/// area.
			/// </summary>
			private void SetTextBoxMainStatus()
			{
				this.tabControl.Visible = false;
				this.cPanel = null;
				this.cPanel = new Panel();
				this.cPanel.Location = new Point( -1 , -1);
				this.cPanel.Width = this.ClientRectangle.Width + 2;
				this.cPanel.Height = this.ClientRectangle.Height + 2;
				this.Controls.Add(this.cPanel);
				this.cTextBox = null;
				this.cTextBox = new TextBox();
				this.cTextBox.Location = new Point(0, 0);
				this.cTextBox.Width = this.cPanel.Width;
				this.cTextBox.Height = this.cPanel.Height;
				this.cTextBox.Multiline = true;
				this.cPanel.Controls.Add(this.cTextBox);
				this.Menu = MenuOkCancel;
				this.cTextBox.Focus();
			}
			/// <summary>
			/// The authorization handlers set FormStatus before building the overlay. They fill the
			/// box with a default language text and set the main form caption from a matching
			/// language key.
			/// </summary>
			private void miAuthReq_Click(Object sender, EventArgs e)
			{
				FormStatus = fenlerenInterfaceStatus.AuthReq;
				SetTextBoxMainStatus();
				cTextBox.Text = mChat.Core.ConfigParser.Instance.GetLangValue("[txt]AuthReq");
				mChat.Core.Global.MainForm.Text = mChat.Core.ConfigParser.Instance.GetLangValue("[cap]AuthReq");
			}
			
			private void miAuthNO_Click(Object sender, EventArgs e)
			{
				FormStatus = fenlerenInterfaceStatus.AuthNO;
				SetTextBoxMainStatus();
				cTextBox.Text = mChat.Core.ConfigParser.Instance.GetLangValue("[txt]AuthNO");
				mChat.Core.Global.MainForm.Text = mChat.Core.ConfigParser.Instance.GetLangValue("[cap]AuthNO");
			}
			private void miAuthYES_Click(Object sender, EventArgs e)
			{
				FormStatus = fenlerenInterfaceStatus.AuthYES;
				SetTextBoxMainStatus();
				cTextBox.Text = mChat.Core.ConfigParser.Instance.GetLangValue("[txt]AuthYES");
				mChat.Core.Global.MainForm.Text = mChat.Core.ConfigParser.Instance.GetLangValue("[cap]AuthYES");
			}
			/// <summary>
			/// Sends the typed text with an authorization request to the current contact's
			/// protocol.
			/// </summary>
			private void fAuthReq()
			{
				ContactItem ci = this.CurrentContact;
				String temp = this.cTextBox.Text;
				if(temp == null)
					return ;
				ci.owner.RequestAuth(ci, temp);
			}
			/// <summary>
			/// Sends the reply (grant or deny) with the typed text, and then drops the contact from
			/// the pending-request list.
			/// </summary>
			private void fAuthReply(bool bAuth)
			{
				ContactItem ci = this.CurrentContact;
				ci.owner.SendAuthReply(ci, this.cTextBox.Text, bAuth);
				this.reqauth_ids.Remove(ci.ID);
			}

			/// <summary>
			/// Toggles the tick and stores it as "True"/"False" in the contact's InvList flag.
			/// miMenu_Popup reads that flag to set the tick again.
			/// </summary>
			private void miViewInInvis_Click(Object sender, EventArgs e)
			{
				ContactItem ci = this.CurrentContact;
				miViewInInvis.Checked = !miViewInInvis.Checked;
				ci.nsave["InvList"] = miViewInInvis.Checked.ToString();
			}

			/// <summary>
			/// The move submenu is built on first use; fAddGroup rebuilds it when a group is added.
			/// </summary>
			private void miMoveToGroup_Click(Object sender, EventArgs args)
			{
				if(miMoveToGroup.MenuItems.Count == 0)
					CreateMoveToGroupMenu(miMoveToGroup);
			}
			
			//Подменю "Переместить в группу"
			public void CreateMoveToGroupMenu(MenuItem parent)
			{
				// One item per group, with the group key as both caption and Tag.
				// MoveToGroupMenuClick reads the Tag to find the group.
				parent.MenuItems.Clear();
				foreach (GroupNode j in mChat.Core.Global.Contacts.Groups.Values)
				{
					GSMenuItem mi = new GSMenuItem();
					mi.Click += new EventHandler(MoveToGroupMenuClick);
					mi.Text = j.Key;
					mi.Tag = j.Key;
					parent.MenuItems.Add(mi);
				}
			}
			
			/// <summary>
			/// Moves the tree-selected contact under the chosen group. It records the group's
			/// server ID and name in the contact's options and then posts an "INTERNAL" reload, so
			/// the change goes through the notify queue.
			/// </summary>
			public void MoveToGroupMenuClick(Object sender, EventArgs args)
			{
				fenlerenViewTreeNode ti = this.twContactList.SelectedNode;
				if(ti != null && ti.Tag.GetType() == typeof(ContactItem))
				{
					ContactItem ci = (ContactItem) ti.Tag;
					// The group key is read back from the menu item's Tag, set in
					// CreateMoveToGroupMenu.
					String key = (String) (sender as GSMenuItem).Tag;
					GroupNode gi = (GroupNode)mChat.Core.Global.Contacts.Groups[key];
					fenlerenViewTreeNode node = null;
					if(gi != null)
					{
						node = gi.tn;
						ci.options["ServerGrpID"] = gi.gtag.ToString();
						ContactIFace ii = (ContactIFace) ci["interface"];
						if(ii != null)
						{
							ii.group = node;
						}
						// The node is detached from the tree before being added to the group node,
						// so it is never in both places.
						twContactList.Nodes.Remove(ti);
						node.Add(ti);
						ci.options["GroupName"] = gi.Text;
						this.twContactList.ForceRefreshItems();
						// Queued rather than handled directly; MessageHandler later passes it to
						// NotifyRefreshList, where "INTERNAL" causes a repaint only.
						mChatProtocolStatusMessage mm = new mChat.Core.mChatProtocolStatusMessage();
						mm.status = mChatProtocolState.CLReload;
						mm.protocol = "INTERNAL";
						mChat.Core.Global.NotifyQueue.onProtocolNotify(mm);
					}
				}
			}
			
			/// <summary>
			/// Code holds the tab index assigned in miMenu_Popup; 0 is the contact list.
			/// </summary>
			private void ScreenSelect_Click(Object sender, EventArgs e)
			{
				GSMenuItem temp = (GSMenuItem)sender;
				tabControl.SelectedIndex = temp.Code;
			}

			/// <summary>
			/// Inserts clipboard text at the caret of the current chat input, replacing any
			/// selection; other clipboard formats are ignored.
			/// </summary>
			private void miPaste_Click(Object sender, EventArgs e)
			{
				ContactIFace ii = (ContactIFace)this.CurrentContact["interface"];
				IDataObject iData = Clipboard.GetDataObject();
				if(iData.GetDataPresent(DataFormats.Text))
				{
					ii.stb.SelectedText = (String) iData.GetData(DataFormats.Text);
				}
			}
			/// <summary>
			/// Copies the message log's selected text; nothing is copied when the log reports no
			/// selection (null).
			/// </summary>
			private void miCopy_Click(Object sender, EventArgs e)
			{
				ContactIFace ii = (ContactIFace)this.CurrentContact["interface"];
				String ms = ii.dialog.messagelog.SelectedText;
				if(ms == null)
					return ;
				Clipboard.SetDataObject(ms);
			}
			
			/// <summary>
			/// Shows the smiley grid on a new full-screen panel with the OK/Cancel menu. Enter in
			/// the grid or OK inserts the chosen smiley text into the chat input.
			/// </summary>
			private void miSmiles_Click(Object sender, EventArgs e)
			{
				FormStatus = fenlerenInterfaceStatus.Smileys;
				this.tabControl.Visible = false;
				this.Menu = MenuOkCancel;
				this.cPanel = null;
				this.cPanel = new Panel();
				this.cPanel.Location = new Point(0, 0);
				this.cPanel.Width = this.ClientRectangle.Width;
				this.cPanel.Height = this.ClientRectangle.Height;
				this.Controls.Add(this.cPanel);
				GridSmiles.Parent = this.cPanel;
				GridSmiles.Focus();
			}
			
			/// <summary>
			/// Enter picks a smiley. The grid is detached before NormalStatus disposes the panel,
			/// and the text is inserted after NormalStatus, once the tab strip is back and
			/// CurrentContact refers to the chat tab again.
			/// </summary>
			private void SmilesKeyPress(Object sender, KeyPressEventArgs e)
			{
				if(e.KeyChar == '\r')
				{
					GridSmiles.Parent = null;
					NormalStatus();
					ContactIFace ii = (ContactIFace) CurrentContact["interface"];
					ii.stb.SelectedText = GridSmiles.GetSmiletext();
				}
			}

			/// <summary>
			/// Toggles the option behind the clicked quick item and writes "True" or "False" back
			/// to configuration. The new tick is shown the next time miMenu_Popup runs.
			/// </summary>
			private void FastOptsChanged(Object sender, EventArgs e)
			{
					if(sender == miVibroEnable)
					{
						opt_Vibro_Enable = !opt_Vibro_Enable;
						ConfigParser.Instance["vibration_enabled"] = Convert.ToString(opt_Vibro_Enable);
					}
					else
						if(sender == miPlayMesSound)
						{
							opt_play_inc_snd = !opt_play_inc_snd;
							ConfigParser.Instance["interface_sound_enable_mess"] = Convert.ToString(opt_play_inc_snd);
						}
					else
						if(sender == miPlayOnlinSnd)
						{
							opt_play_online_snd = !opt_play_online_snd;
							ConfigParser.Instance["interface_sound_enable_online"] = Convert.ToString(opt_play_online_snd);
						}
			}
		#endregion SItem Menu events
		
		#region About
			/// <summary>
			/// Builds the about overlay. Version numbers are read from three assemblies loaded by
			/// file name, and a logo is loaded from the resources assembly. A logo, a title and a
			/// three-line version label are stacked top to bottom using the running offset voffset.
			/// </summary>
			private void ShowAboutScreen(Object sender, EventArgs e)
			{
				Text				= "© zaldaVio.com 2008";
				FormStatus			= fenlerenInterfaceStatus.About;
				Menu				= this.MenuOkCancel;
				tabControl.Visible	= false;
				cPanel = null;
				cPanel				= new Panel();
				cPanel.Location		= new Point(0, 0);
				cPanel.Width		= ClientRectangle.Width;
				cPanel.Height		= ClientRectangle.Height;

				Controls.Add(cPanel);
				Int32 padding		= 5;
				Int32 voffset		= 3;

				Assembly appasm		= Assembly.LoadFrom("mChat.Core.dll");
				Version appver		= appasm.GetName().Version;
				string appvs		= appver.ToString();

				Assembly msaAsm		= Assembly.LoadFrom("mChat.Interface.MSP.dll");
				Version msaVer		= msaAsm.GetName().Version;
				string msaVs		= msaVer.ToString();

				Assembly resAsm		= Assembly.LoadFrom("mChat.Resources.dll");
				Version resVer		= resAsm.GetName().Version;
				string resVs		= resVer.ToString();

				Graphics g			= this.CreateGraphics();


				PictureBox fenlerenLogo	= new PictureBox();
				// The logo resource is chosen by panel width: the "164" variant below 240 pixels,
				// otherwise "220". The logo is centered horizontally.
				fenlerenLogo.Image		= new Bitmap(resAsm.GetManifestResourceStream("mChat.Resources.images.zaldaVioLogo"+ ((cPanel.ClientRectangle.Width < 240) ? "164" : "220") + ".gif"));
				fenlerenLogo.Top			= voffset;
				fenlerenLogo.Left			= (cPanel.ClientRectangle.Width - fenlerenLogo.Image.Width) /2;
				fenlerenLogo.Height		= fenlerenLogo.Image.Height;
				fenlerenLogo.Width		= fenlerenLogo.Image.Width;

				// Each element moves voffset down by its height. For example, starting at 3 with a
				// 60-pixel logo and 5 padding, the title is placed at 68.
				voffset	=	voffset	+ fenlerenLogo.Image.Height + padding;
				cPanel.Controls.Add(fenlerenLogo);


				Label aname			= new Label();
				aname.Font			= new Font(aname.Font.Name, 18, FontStyle.Bold);
				aname.Text			= "mChat MSP";
				// The title label is as wide as the measured text plus padding, and centered in
				// the panel.
				Int32 asheight		= (Int32)g.MeasureString(aname.Text, aname.Font).Height;
				Int32 aswidth		= (Int32) g.MeasureString(aname.Text, aname.Font).Width + padding;

				aname.Left			= (cPanel.Width - aswidth) /2;
				aname.Width			= aswidth;
				aname.Top			= voffset;
				aname.Height		= asheight;
				cPanel.Controls.Add(aname);
				voffset				= voffset + asheight;
				
				Label coreInfo		= new Label();
				coreInfo.Font		= new Font(aname.Font.Name, 11, FontStyle.Regular);
				coreInfo.Text		= "mChat core v." + appvs
										+ "\nResources MSP v." + resVs + "\nInterface MSP v." + msaVs;
				
				// Room for three lines, matching the three version lines in the label's text.
				Int32 icheight		= (Int32)g.MeasureString("#", coreInfo.Font).Height * 3;
				coreInfo.Left		= padding;
				coreInfo.Width		= cPanel.Width - 2*padding;
				coreInfo.Top		= voffset;
				coreInfo.Height		= icheight;

				voffset				= voffset + icheight;
				cPanel.Controls.Add(coreInfo);
				
			}
		#endregion About

		#region Close
		
		/// <summary>
		/// On a chat tab, asks for confirmation when the input box has unsent text, tells plugins
		/// the dialog is closing, drops the tab reference and disposes the log control before
		/// removing the tab. Non-chat tabs are removed with no checks. On the contact-list tab it
		/// exits, asking first unless that is turned off.
		/// </summary>
		public void miClose_Click(Object sender, EventArgs e)
		{
			if(tabControl.SelectedIndex > 0)
			{
				fenlerenTabItem mti = tabControl.Selected;
				if(mti.Tag != null && mti.Tag.GetType() == typeof(ContactItem))
				{
					ContactItem ci = (ContactItem) mti.Tag;
					if(ci != null)
					{
						ContactIFace ii = (ContactIFace) ci["interface"];
						if(ii != null)
						{
							if(ii.stb != null && ii.stb.Text.Length > 0)
							{
								DialogResult dr = MessageBox.Show(mChat.Core.ConfigParser.Instance.GetLangValue("[dlg]txtnoempty"),
								                                  mChat.Core.ConfigParser.Instance.GetLangValue("[dlg]confirm"),
								                                  MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
								if(dr == DialogResult.No)
									return;
							}
							mChat.Core.Global.NotifyQueue.onCloseContactDialog(ci);
							// Clearing ii.tb lets OpenMsgTab build a new tab later; the contact's
							// tree node and interface record are kept.
							ii.tb = null;
							
							if ( ii.dialog.messagelog != null )
								ii.dialog.messagelog.getControl().Dispose();
						}
					}
				}
				// The tab is removed by index after any confirmation, so Cancel (No) above leaves
				// it in place.
				tabControl.RemoveItem(tabControl.SelectedIndex);
			} else {
				if( ConfigParser.Instance.ReadBoolValue("interface_СonfirmExit", true ) )
				{
					DialogResult dr = MessageBox.Show(mChat.Core.ConfigParser.Instance.GetLangValue("[dlg]shutdown"),
					                                  mChat.Core.ConfigParser.Instance.GetLangValue("exit"), MessageBoxButtons.YesNo,
					                                  MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
					if(dr == DialogResult.No)
						return;
				}
				this.Close();
			}
		}

		#endregion Close
		
		#region Some POST and GET:
		
		/// <summary>
		/// Returns the protocol ComboBox of the add overlay after showing a message box. It is null
		/// until an add overlay has been built.
		/// </summary>
		public override ComboBox GetSelectComboBox()
		{
			System.Windows.Forms.MessageBox.Show("public override ComboBox GetSelectComboBox");
			return proto;	
		}
		/// <summary>
		/// Returns the overlay text box after showing a message box. It is null until an overlay
		/// with a text box has been built.
		/// </summary>
		public override TextBox GetSelectTextBox()
		{
			System.Windows.Forms.MessageBox.Show("public override TextBox GetSelectTextBox");
			return cTextBox;	
		}
		#endregion Some POST and GET:
		#region Popup Connect Notification
		/// <summary>
		/// Draws the popup: the background fill, the text 3 pixels in from the top-left corner, and
		/// a one-pixel border just inside the bounds.
		/// </summary>
		private void PopupControl_Paint(Object sender, PaintEventArgs e)
		{
			e.Graphics.FillRectangle(PopupConnect_brush_back,PopupControl.ClientRectangle);
			e.Graphics.DrawString(PopupControl.Text, PopupControl.Font, PopupConnect_brush_text, 3f, 3f);
			e.Graphics.DrawRectangle(gsForm.PopupConnect_Pen, 0, 0, PopupControl.Width - 1, PopupControl.Height - 1 );
		}
		
		/// <summary>
		/// Shows a short text at the top of the contact-list tab, in Normal status only; elsewhere
		/// the text is dropped. The timer is restarted, so a new message replaces the current one
		/// and gets the full 2.5 seconds.
		/// </summary>
		private void PopupConnectShow(String text)
		{
			if(FormStatus == fenlerenInterfaceStatus.Normal & tabControl.SelectedIndex == 0)
			{
				this.PopupConnectTimer.Enabled	= false;
				this.PopupControl.Visible		= false;
				this.PopupControl.Text			= text;
				SizeF ms						= PopupControl.CreateGraphics().MeasureString(text, this.PopupControl.Font);
				Int32 cheight					= (Int32)(ms.Height + 1);
				Int32 cwidth					= (Int32)(ms.Width + 1);
				// Size is the measured text plus 1, plus 3 on each side. For example, text
				// measured at 99.4 by 12.2 gives a popup of 106 by 19, placed 3 pixels from the
				// top.
				PopupControl.Width				= cwidth + PopupConnectScale*2;
				PopupControl.Height				= cheight + PopupConnectScale*2;
				PopupControl.Top				= PopupConnectScale;
				// Centered using the text width rather than the full popup width. With a 240-pixel
				// client and a 100-pixel text, Left is 70.
				PopupControl.Left				= (ClientRectangle.Width - cwidth)/2;
				PopupConnectTimer.Enabled		= true;
				PopupControl.Visible			= true;
			}
		}
		
		/// <summary>
		/// One tick hides the popup and stops the timer, so each PopupConnectShow produces a single
		/// hide.
		/// </summary>
		private void PopupConnectTimer_Tick(object sender, EventArgs e)
		{
			PopupConnectTimer.Enabled = false;
			PopupControl.Visible = false;
		}
		#endregion Popup Connect Notification
	}
	
}
