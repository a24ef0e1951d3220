using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Reflection;
using System.Drawing;
using mChat.Controls;
using mChat.Controls.fenlerenView;

namespace mChat.Core
{
	/// <summary>
	/// Class, that holds all contact's internal data, like UIN, status, etc.
	/// </summary>
	public class ContactItem
	{
		public string ID          = ""; // UIN or JID
		public string DisplayName = "";
		public mChatProtocolStatus status    = mChatProtocolStatus.Offline;
		public mChatProtocolPlugin owner = null;
		/// <summary>
		/// Kept in the contact file: Proto, GroupName, ServerGrpID, ServerID (the item ID on the
		/// server list), AutoAdded (added when a message came in), IPrefix (icons of another
		/// protocol), DenySave (never saved), and others.
		/// </summary>
		public ContactOptions options = new ContactOptions();
		/// <summary>Runtime data, not saved: Unread, TypingNotify, LastStatus, InvList, ...</summary>
		public ContactOptions nsave = new ContactOptions();
		public bool ClientSupportUnicode = false;
        // necessary to do a request cancel if used "natively"
        public int RequestID = 0;
		private Hashtable objects = new Hashtable(); // "interface": the ContactIFace

		public object this[string key]
		{
			get { return objects[key]; }
			set { objects[key] = value; }
		}

		/// <summary>Unique across protocols: "&lt;Proto&gt;:&lt;ID&gt;".</summary>
		public string FullID
		{
			get { return options["Proto"] + ":" + ID; }
		}

		/// <summary>
		/// Index of the protocol's first status icon in treecontrol16.png
		/// (interface_status_&lt;IPrefix or Proto&gt;_offset); the icon is that plus the status.
		/// </summary>
		public int ImageIndex
		{
			get
			{
				string v = null;
				if (options["IPrefix"] != null)
					v = ConfigParser.Instance["interface_status_" + options["IPrefix"] + "_offset"];
				if (v == null)
					v = ConfigParser.Instance["interface_status_" + options["Proto"] + "_offset"];
				int i;
				return Int32.TryParse(v, out i) ? i : 0;
			}
		}
	}
	/// <summary>
	/// A contact's named string values; a missing one reads as null.
	/// </summary>
	public class ContactOptions
	{
		private Hashtable values = Hashtable.Synchronized(new Hashtable());

		public string this[string key]
		{
			get { return values[key] as string; }
			set { values[key] = value; }
		}

		public bool AsBool(string key)
		{
			return this[key] == Boolean.TrueString;
		}
	}
	/// <summary>
	/// Class, that holds contact's UI-related structure, like HistoryBox window and tray icon
	/// </summary>
	public class ContactIFace
	{
		public fenlerenViewTreeNode node  = null; // node in contact list
		public fenlerenViewTreeNode group = null; // node's parent group
		public GroupNode group_node = null;
		public mChatDialog dialog = null; // the chat log
		public GSTextBox stb     = null; // tabIndex = 2
		public fenlerenTabItem tb     = null; // Window Icon (tb) 
		public bool Visible      = false; // visible in contact list ?
	}
	/// <summary>
	/// A group of the contact list: its node, its server tag and its counters.
	/// </summary>
	public class GroupNode
	{
		public fenlerenViewTreeNode tn;
		public UInt64 gtag;
		public string Key;  // the name, the key in ContactList.Groups
		public string Text; // the caption without markup
		public int Total, Online;
	}
	/// <summary>
	/// Class, that holds whole contact list
	/// </summary>
	public class ContactList
	{
		public Hashtable glist = new Hashtable(); // GroupList: name -> GroupNode
		public Hashtable clist = Hashtable.Synchronized(new Hashtable()); // contactList: FullID -> ContactItem
		
		public ContactList ()
		{
		}

		/// <summary>
		/// The groups by name.
		/// </summary>
		public Hashtable Groups
		{
			get { return glist; }
		}
		
		/// <summary>
		/// Clears group and contact lists
		/// </summary>
		public void Clear()
		{
			glist.Clear();
			clist.Clear();
		}

		/// <summary>
		/// The contact with this FullID, or null.
		/// </summary>
		public ContactItem Find(string fullID)
		{
			return clist[fullID] as ContactItem;
		}

		public ContactItem Find(string id, string protoID)
		{
			return Find(protoID + ":" + id);
		}

		/// <summary>
		/// Adds a contact; a contact with the same FullID makes it throw.
		/// </summary>
		public void Add(ContactItem ci)
		{
			clist.Add(ci.FullID, ci);
		}

		public void Remove(ContactItem ci)
		{
			clist.Remove(ci.FullID);
		}

		/// <summary>
		/// Sets the status of every contact of the protocol.
		/// </summary>
		public void SetStatus(string protocol, mChatProtocolStatus status)
		{
			foreach (ContactItem ci in Contacts())
				if (ci.options["Proto"] == protocol)
					ci.status = status;
		}

		/// <summary>
		/// Shows the client and x-status icons of the contact beside its status. No protocol of
		/// this client reports them, so the node keeps its status icon alone.
		/// </summary>
		public void SetAdditionalIcons(fenlerenViewTreeNode node, ContactItem ci, bool xstatusAndClient, bool clientIco, bool xstatus, bool overrideStatusByXstatus)
		{
		}

		private ArrayList Contacts()
		{
			lock (clist.SyncRoot)
				return new ArrayList(clist.Values);
		}
		
		/// <summary>
		/// Loads groups and contacts into the contact-list tree
		/// </summary>
		/// <param name="tn">the tree to fill</param>
		/// <param name="HideOffline">If true - offline contacts are hidden</param>
		/// <param name="refresh">If true - the tree is laid out again at once</param>
		public void Load(fenlerenViewTree tn, bool HideOffline, bool refresh)
		{
			tn.Nodes.Clear ();
			bool groups = !ConfigParser.Instance.settings_disablegroups;
			ArrayList names = new ArrayList(glist.Keys);
			names.Sort();
			if (groups)
				foreach (string name in names)
				{
					GroupNode gi = (GroupNode) glist [name];
					bool collapsed = gi.tn != null && gi.tn.Collapsed;
					gi.tn = NewGroupNode(gi.Text);
					gi.tn.Collapsed = collapsed;
					tn.Nodes.Add (gi.tn);
				}
			
			ArrayList elems = Contacts();
			if ( ConfigParser.Instance.settings_enablecontactsorting )
			    elems.Sort(new OnlineFirst());
			foreach (ContactItem ci in elems)
			{
				GroupNode gi = null;
				string group = ci.options["GroupName"];
				// When groups are disabled, gi stays null and every contact goes straight under
				// the tree root.
				if (groups && !String.IsNullOrEmpty(group))
				{
					gi = (GroupNode) glist [group];
					if (gi == null)
					{
						gi = AddNewGroup(group, ToTag(ci.options["ServerGrpID"]));
						glist.Add(group, gi);
						tn.Nodes.Add (gi.tn);
					}
				}
				
				ContactIFace si = ci["interface"] as ContactIFace;
				if (si == null)
					si = new ContactIFace ();
				fenlerenViewTreeNode tnode = new fenlerenViewTreeNode ();
				tnode.ImageIndex = (int) ci.status + ci.ImageIndex;
				tnode.Tag = ci;
				tnode.Text  = ci.DisplayName;
				
				si.node = tnode;
				si.group = (gi != null) ? gi.tn : null;
				si.group_node = gi;
				ci["interface"] = si;
				
				// Hidden offline contacts still get a node; only Visible is false.
				si.Visible = !(HideOffline && ci.status == mChatProtocolStatus.Offline);
				tnode.Visible = si.Visible;
				if (gi == null) 
					tn.Nodes.Add(tnode); 
				else
					gi.tn.Add(tnode); 
			}
			if (refresh)
				tn.ForceRefreshItems();
		}

		/// <summary>
		/// Online contacts before offline ones, each part by name.
		/// </summary>
		private class OnlineFirst : IComparer
		{
			public int Compare(object x, object y)
			{
				ContactItem a = (ContactItem) x, b = (ContactItem) y;
				int c = (a.status == mChatProtocolStatus.Offline).CompareTo(b.status == mChatProtocolStatus.Offline);
				return c != 0 ? c : String.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase);
			}
		}

		private static UInt64 ToTag(string s)
		{
			UInt64 tag;
			return UInt64.TryParse(s, out tag) ? tag : 0;
		}

		private static fenlerenViewTreeNode NewGroupNode(string caption)
		{
			fenlerenViewTreeNode node = new fenlerenViewTreeNode();
			node.IsGroup = true;
			node.Text = "<b>" + caption + "</b>";
			return node;
		}

		/// <summary>
		/// Makes a new group; the caller registers it in Groups and adds its node to the tree.
		/// </summary>
		/// <param name="caption">Group name</param>
		/// <param name="gtag">Group tag</param>
		/// <returns>the group</returns>
		public GroupNode AddNewGroup (string caption, UInt64 gtag)
		{
			GroupNode gNode = new GroupNode ();
			gNode.tn = NewGroupNode(caption);
			gNode.Key = caption;
			gNode.Text = caption;
			gNode.gtag = gtag;
			return gNode;
		}

        /// <summary>
        /// Loads images from the specified path
        /// </summary>
        /// <param name="path">Path</param>
        public ImageList LoadImages(string path)
        {
            if ( ConfigParser.Instance.settings_vgamode ) {
                    ConfigParser.Instance.Log ( "# Loading VGA icons" );
                    // The size must be set before any image is added, because the icons loaded
                    // below are then scaled to 32x32.
                    Global.Images.ImageList.ImageSize = new Size ( 32, 32 );
            }
            
            // Status
            LoadImage(path, "offline", "ST_ICQ_");
            LoadImage(path, "online", "ST_ICQ_");
            LoadImage(path, "away", "ST_ICQ_");
            LoadImage(path, "dnd", "ST_ICQ_");
            LoadImage(path, "na", "ST_ICQ_");
            LoadImage(path, "occupied", "ST_ICQ_");
            LoadImage(path, "freeforchat", "ST_ICQ_");
            LoadImage(path, "invisible", "ST_ICQ_");

            // Intf
            LoadImage(path, "empty", "INTF_");
            LoadImage(path, "message", "INTF_");
            LoadImage(path, "settings", "INTF_");
            LoadImage(path, "contactlist", "INTF_");
            LoadImage(path, "info", "INTF_");
            LoadImage(path, "closewin", "INTF_");
            LoadImage(path, "paste", "INTF_");
            LoadImage(path, "adduin", "INTF_");
            LoadImage(path, "ok", "INTF_");
            LoadImage(path, "copy", "INTF_");

            return Global.Images.ImageList;
        }

        private void LoadImage(string path, string filename, string prefix)
        {
            string filename_;
            string pic_name = prefix + filename.ToUpper();
            try
            {
                filename_ = path + filename;
                // A file on disk takes precedence, .ico before .bmp, and the embedded resource is
                // the fallback. Any failure is swallowed, and that image name stays unregistered.
                if (File.Exists(filename_ + ".ico"))
                {
                    using (FileStream fs = File.Open(path + filename + ".ico", FileMode.Open))
                        Global.Images.AddIcon(new Icon(fs), pic_name);
                    return;
                }
                if (File.Exists(filename_ + ".bmp"))
                {
                    Global.Images.AddImage(new Bitmap(path + filename + ".bmp"), pic_name);
                    return;
                }

                Assembly resources = Assembly.LoadFrom("mChat.Resources.dll");

                if ( ConfigParser.Instance.settings_vgamode ) {
                    Global.Images.AddIcon (new Icon(resources.GetManifestResourceStream("mChat.Resources.icons1." + filename + ".Ico")), pic_name);
                    ConfigParser.Instance.Log ( "# loading VGA icon " + filename );
                } else {
                    Global.Images.AddIcon (new Icon(resources.GetManifestResourceStream("mChat.Resources.icons." + filename + ".Ico")), pic_name);
                    ConfigParser.Instance.Log ( "# loading icon " + filename );
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads Contacts from the specifed filename
        /// </summary>
        /// <param name="filename">Filename</param>
        public void Load(string filename)
        {
            string l = null;
            string[] cf = null;
            StreamReader f = null;

            try { f = new StreamReader(filename, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage)); l = f.ReadLine(); }
            catch
            {
                return;
            }
            
            // The existing list is only cleared once the file has opened. If the open fails, the
            // old contacts are kept.
            Clear();
            
            while (l != null)
            {
                if (l != "")
                {

                    try
                    {
                        // The line format is group;uin;nickname;grouptag[;invList[;ID[;AutoAdded]]].
                        // A line with 2 or 3 fields fails at cf[2] or cf[3] and is skipped by the
                        // catch.
                        cf = l.Split(';');
                        ContactItem ci;
                        if (cf.Length > 1)
                        {
                            ci = new ContactItem();
                            ci.options["GroupName"] = cf[0];
                            ci.DisplayName = cf[2];
                            ci.ID = cf[1];
                            ci.options["Proto"] = "ICQ";
                            // A uin containing "@" is treated as JABBER. If it contains "@icq",
                            // ICQ status icons are used through IPrefix.
                            if ( ci.ID.IndexOf ( "@" ) != -1 ) {
                                ci.options["Proto"] = "JABBER";
                                if ( ci.ID.IndexOf ( "@icq" ) != -1 )
                                    ci.options["IPrefix"] = "ICQ";
                                
                            }
                            ci.options["ServerGrpID"] = Convert.ToUInt64(cf[3]).ToString();
                            if (cf.Length >= 5) 
                            {
                                ci.nsave["InvList"] = (cf[4] == "1").ToString();
                            }
                            if (cf.Length >= 6) 
                            {
                                ci.options["ServerID"] = Convert.ToInt32(cf[5]).ToString();
                                // settings_max_contact_id tracks the highest ID read, so new IDs
                                // can be assigned above it.
                                if (Convert.ToInt32(cf[5]) > ConfigParser.Instance.settings_max_contact_id)
                                {
                                    ConfigParser.Instance.settings_max_contact_id = Convert.ToInt32(cf[5]);
                                }
                            }
                            ci.options["AutoAdded"] = (cf.Length >= 7 && cf[6] == "1").ToString();
                            ci.status = mChatProtocolStatus.Offline;
                            ci.owner = Global.InstalledProtocols[ci.options["Proto"]] as mChatProtocolPlugin;
                            // A duplicate uin makes Add throw, so only the first line with that
                            // uin is kept.
                            Add(ci);
                            if (cf[0] != "" && glist[cf[0]] == null)
                                glist.Add(cf[0], AddNewGroup(cf[0], Convert.ToUInt64(cf[3])));
                        }
                    }
                    catch
                    {
                    }
                }

                l = f.ReadLine();
            }
            
            f.Close();
        }

        /// <summary>
        /// Saves contacts to the specified filename
        /// </summary>
        /// <param name="filename">Filename</param>
        /// <param name="saveAutoAdded">If false - contacts added by an incoming message are left out</param>
        public void Save(string filename, bool saveAutoAdded)
        {
            string l = "";
            StreamWriter f = null;
            try { f = new StreamWriter(filename, false, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage)); }
            catch
            {
                return;
            }

            foreach (ContactItem ci in Contacts())
            {
                try
                {
                    if (ci.options.AsBool("DenySave") || (!saveAutoAdded && ci.options.AsBool("AutoAdded")))
                        continue;

                    // Semicolons are stripped from the nickname because they would split the field
                    // on reload. Group and uin are written as they are.
                    l = ci.options["GroupName"] + ";" + ci.ID + ";" + ci.DisplayName.Replace (";", "") + ";" + ToTag(ci.options["ServerGrpID"]) + ";";
                    if (ci.nsave.AsBool("InvList")) 
                    {
                        l += "1;";
                    } else 
                    {
                        l += "0;";
                    }
                    l += ci.options["ServerID"] ?? "0";
                    l += ci.options.AsBool("AutoAdded") ? ";1" : ";0";
                    f.WriteLine(l);
                }
                catch
                {
                }
            }
            f.Close();
        }
	}		
}
