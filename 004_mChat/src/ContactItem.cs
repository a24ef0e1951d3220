using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Reflection;
using System.Drawing;
using mChat.Controls;
using mChat.Core;

namespace mChat
{
	/// <summary>
	/// Class, that holds all contact's internal data, like UIN, status, etc.
	/// </summary>
	public class ContactItem
	{
		// old fields
		public string uin         = "";
		public string nickname    = "";
		public mChatProtocolStatus status    = mChatProtocolStatus.Offline;
		public mChatProtocolStatus notifystatus = mChatProtocolStatus.Offline;
		public string group       = "";
		public int    grouptag    = 0;

		// new fields for v2
		public int ID             = 0; // no contact ID by default
		public ContactIFace iface = null; // UI object, that holds contact.
		public bool invList       = false; // marks this contact as invisible
        public string pID = "ICQ";
        // this is used to mark contacts, that are actually work on other protocol, not used "natively"
        public string icoPrefix = string.Empty;
        public bool AutoAdded = false; // contact, that was added automatically when we got incoming message
        // necessary to do a request cancel if used "natively"
        public int RequestID = 0;
	}
	/// <summary>
	/// Class, that holds contact's UI-related structure, like HistoryBox window and tray icon
	/// </summary>
	public class ContactIFace
	{
		public TreeNode ci       = null; // node in contact list
		public TreeNode group    = null; // ci's parent group
		public fenlerenList mltb      = null; // tabIndex = 1
		public GSTextBox stb     = null; // tabIndex = 2
		public fenlerenTabItem tb     = null; // Window Icon (tb) 
		public bool Visible      = false; // visible in contact list ?
		public int cnt           = 0; // just serial number
	}
	/// <summary>
	/// Class, that holds whole contact list
	/// </summary>
	public class ContactList
	{
        private delegate void SortNodes( TreeNodeCollection tn );
		public Hashtable glist = new Hashtable(); // GroupList
		public Hashtable clist = new Hashtable(); // contactList
		private TreeView cControl = null;
		
		public ContactList ()
		{
		}

		
		/// <summary>
		/// Clears group and contact lists
		/// </summary>
		public void ClearList()
		{
			glist.Clear();
			clist.Clear();
		}
		
		/// <summary>
		/// Loads groups and contacts from the CoontactList into tn TreeView
		/// </summary>
		/// <param name="elems">CoontactList</param>
		/// <param name="tn">TreeView to add contacts and groups</param>
		/// <param name="HideOffline">If true - don't add offline contacts to the list</param>
		public void LoadList(Hashtable elems, TreeView tn, bool HideOffline)
		{
		    // The tree is hidden while it is rebuilt and sorted, and is shown again at the end. An
		    // exception in between leaves it hidden.
		    tn.Visible = false;
			int cnt = 1;
			cControl = tn;
			
			cControl.Nodes.Clear ();
			glist.Clear();
			clist.Clear();
			
			IDictionaryEnumerator ide = elems.GetEnumerator ();
			while (ide.MoveNext())
			{
				ContactItem ci = (ContactItem) ide.Value;
								
				GroupNode gi = null;
				if (ci.group != "")
				{					
					gi = null;
					// Groups are looked up by grouptag, not by name, so the first contact seen
					// with a tag decides the group caption. A later contact with the same tag but
					// a different group name joins the existing node.
					gi = (GroupNode) glist [ci.grouptag];
					
					// When groups are disabled, gi is forced to null and every contact goes
					// straight under the tree root.
					if ( !ConfigParser.Instance.settings_disablegroups )
					{
					    if (gi == null)
					    {
						    gi = new GroupNode ();
						    gi.tn = new TreeNode ();
							gi.tn.ImageIndex = Global.Images ["INTF_EMPTY"];
							gi.tn.SelectedImageIndex = Global.Images ["INTF_EMPTY"];
						    gi.tn.Text = ci.group;
						    gi.gtag = ci.grouptag;
						    gi.tn.Tag = ci.grouptag;
						    tn.Nodes.Add (gi.tn);
						    glist.Add (gi.gtag, gi); 
					    }
					} else
					{
					    gi = null;
					}
						
				}
				
				ContactIFace si;
				if (ci.iface == null)
					si = new ContactIFace ();
				else
					si = ci.iface;
				// cnt restarts at 1 on every load, so the serial number is only the order in this
				// pass over the hashtable.
				si.cnt = cnt; cnt ++;
				TreeNode tnode = new TreeNode ();
				
                // use another icon prefix for "access to x-statuses via icq using its manner"  
                if ( ci.icoPrefix != string.Empty )
                    tnode.ImageIndex      = Global.GetStatusImageIndex ( ci.icoPrefix, "ICQ", ci.status );
                else
                    tnode.ImageIndex      = Global.GetStatusImageIndex ( ci.pID      , "ICQ", ci.status );
				tnode.SelectedImageIndex = tnode.ImageIndex;

				tnode.Tag = ci;
				
				si.ci = tnode;
				if (gi != null)
					si.group = gi.tn;
				else
					si.group = null;
				
				ci.iface = si;
				tnode.Text  = ci.nickname;
				
				// Hidden offline contacts still get a node, an iface and a clist entry. Only
				// Visible stays false, and the node is not added to the tree.
				if (HideOffline)
				{
					if (ci.status != mChatProtocolStatus.Offline)
					{
						if (gi == null) 
							tn.Nodes.Add(tnode); 
						else
							gi.tn.Nodes.Add(tnode); 
						si.Visible = true;
					}
				} else 
				{
					if (gi == null)
						tn.Nodes.Add(tnode);
					else
						gi.tn.Nodes.Add(tnode);					
					si.Visible = true;
				}
					
					
				// Contacts are keyed by the tree node's hash code, so a lookup needs the same
				// TreeNode instance that was created here.
				clist.Add (tnode.GetHashCode(), ci); 
			}
			
			if ( ConfigParser.Instance.settings_enablecontactsorting )
			    SortContactList ( tn );
			
			tn.Visible = true;
		}
		
		/// <summary>
		/// Resorts nodes in contact list in background (onlne and offline)
		/// </summary>
		/// <param name="tnc">TreeNodeCollection to sort</param>
		public void ReSortNodesBackground ( TreeNodeCollection tnc ) {
		    SortNodes sn = new SortNodes ( ReSortNodes );
		    // The sort runs on a thread-pool thread through BeginInvoke and edits the
		    // TreeNodeCollection from there. Nothing waits for it to finish.
		    sn.BeginInvoke ( tnc, null, null );
		}
		
		/// <summary>
		/// Sorting all contacts in TreeView (settings are applying)
		/// </summary>
		/// <param name="tv">TreeView to sort</param>
		public void SortContactList ( TreeView tv ) {
		    // Each group's children are sorted first, then the top level, which holds both groups
		    // and ungrouped contacts.
		    foreach ( TreeNode tn  in tv.Nodes ) {
		        if ( tn.Nodes.Count > 0 )
		            ReSortNodes ( tn.Nodes );
		    }
		    ReSortNodes ( tv.Nodes );
		}
		
		/// <summary>
		/// Sorts one contactt TreeView level (settings are applying)
		/// </summary>
		/// <param name="tnc">TreeNodeCollection to sort</param>
		public void ReSortNodes ( TreeNodeCollection tnc ) {
		    int i;
		    TreeNode ciT;
		    for ( i = 0; i < tnc.Count; i ++ ) {
		        // Offline contacts are recognised by image index 0, the first status image, and
		        // are moved towards the end, so the online ones end up first. Removing at i shifts
		        // the next node into slot i, and i still advances, so two offline nodes in a row
		        // can leave one behind.
		        if ( tnc[i].ImageIndex == 0 )
		        {
		            ciT = tnc [ i ];
		            tnc.RemoveAt ( i );
		            tnc.Insert ( tnc.Count - 1, ciT );
		        }
		    }
		    // traverse is the index of the first offline node, and the online block before it is
		    // sorted. If there is no offline node it stays 0, and the online pass sorts nothing.
		    int traverse = 0;
		    for ( i = 0; i < tnc.Count; i ++ ) {
		        if ( tnc[i].ImageIndex == 0 )
		        {
		            traverse = i;
		            break;
		        }
		    }
		    int j;
		    // This is a bubble sort on the first letter of the nickname only, upper-cased, so
		    // "Bob" and "Bill" keep their relative order. An empty nickname sorts as a space,
		    // ahead of letters.
		    for ( i = 0; i < traverse; i ++ ) {
	            for ( j = 0; j < traverse - 1; j ++ ) {
	                TreeNode ci1 = tnc [ j + 0 ];
	                TreeNode ci2 = tnc [ j + 1 ];
	                ContactItem cI1 = (ContactItem ) ci1.Tag;
	                ContactItem cI2 = (ContactItem ) ci2.Tag;
	                char uc1 = ' ', uc2 = ' ';
	                
	                if ( cI1.nickname.Length > 0 ) uc1 = cI1.nickname.ToUpper () [ 0 ];
	                if ( cI2.nickname.Length > 0 ) uc2 = cI2.nickname.ToUpper () [ 0 ];
	                
	                if ( uc1 > uc2 ) {
	                    tnc.RemoveAt ( j + 1 );
	                    tnc.Insert ( j, ci2 );
	                }
	            }
		    }
		    // This pass sorts the offline block from traverse to the end. When traverse is 0 it
		    // sorts the whole level, groups included.
		    for ( i = traverse + 0; i < tnc.Count; i ++ ) {
		        for ( j = traverse + 0; j < tnc.Count - 1; j ++ ) {
	                TreeNode ci1 = tnc [ j + 0 ];
	                TreeNode ci2 = tnc [ j + 1 ];
	                ContactItem cI1 = (ContactItem ) ci1.Tag;
	                ContactItem cI2 = (ContactItem ) ci2.Tag;
	                char uc1 = ' ', uc2 = ' ';	                
	                // Group nodes carry an int tag, not a ContactItem, so at the top level their
	                // caption text is compared instead. Text must be non-empty here or indexing
	                // [0] throws.
	                if ( cI1 == null ) {
	                    uc1 = ci1.Text.ToUpper () [ 0 ];
	                    uc2 = ci2.Text.ToUpper () [ 0 ];
	                } else {
	                    if ( cI1.nickname.Length > 0 ) uc1 = cI1.nickname.ToUpper () [ 0 ];
	                    if ( cI2.nickname.Length > 0 ) uc2 = cI2.nickname.ToUpper () [ 0 ];
	                }
	                
	                if ( uc1 > uc2 ) {
	                    tnc.RemoveAt ( j + 1 );
	                    tnc.Insert ( j, ci2 );
	                }
		        }
		    }
		}

		/// <summary>
		/// Adds new group to the list
		/// </summary>
		/// <param name="caption">Group name</param>
		/// <param name="gtag">Group tag</param>
		/// <returns>TreeNode, that represents this group</returns>
		public TreeNode AddNewGroup (string caption, int gtag)
		{
			GroupNode gNode = new GroupNode ();
			gNode.tn = new TreeNode ();
			gNode.tn.ImageIndex = Global.Images ["INTF_EMPTY"];
			gNode.tn.SelectedImageIndex = Global.Images ["INTF_EMPTY"];
			gNode.tn.Text = caption;
			gNode.gtag = gtag;
			gNode.tn.Tag = gtag;
			// The group is only registered here. The caller has to add the returned node to the
			// tree, and a duplicate gtag makes Hashtable.Add throw.
			glist.Add (gtag, gNode);

			return gNode.tn;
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
                    Global.Images.AddIcon(
                        new Icon(File.Open(path + filename + ".ico", FileMode.Open)), pic_name);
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

        public void CreateMoveToGroupMenu(MenuItem parent)
        {
            if ( ConfigParser.Instance.settings_disablegroups ) 
            {
                parent.Enabled = false;
                return;
            }
            parent.Enabled = true;
            parent.MenuItems.Clear();
            IDictionaryEnumerator ide = glist.GetEnumerator();
            while ( ide.MoveNext () )
            {
                GSMenuItem item = new GSMenuItem();
                item.Click += new EventHandler(MoveToGroupMenuClick);
                GroupNode gNode = (GroupNode) ide.Value;
                item.Text = gNode.tn.Text;
                // The menu item's Tag holds the group tag, which MoveToGroupMenuClick reads back
                // to find the target group.
                item.Tag = (int) ide.Key;
                parent.MenuItems.Add(item);
            }
        }

        public void MoveToGroupMenuClick(object sender, EventArgs args)
        {
            TreeNode selected = cControl.SelectedNode;
        	if (selected == null) return;
        	// A group node's Tag is an int, so this check stops groups from being moved. A node
        	// with a null Tag would throw here.
        	if (selected.Tag.GetType() != typeof(ContactItem)) return;
        	
        	ContactItem ci = (ContactItem) selected.Tag;
        	
        	int grouptag = ((GSMenuItem) sender).Tag;
        	GroupNode gNode = (GroupNode) glist [grouptag];
        	TreeNode dest = null;
        	if (gNode != null)
			{
				dest = gNode.tn;
				ci.grouptag = gNode.gtag;
			} else return;
        	
        	// The node is detached from its current parent, a group or the root, before it is
        	// attached to the destination. A node cannot belong to two collections.
        	TreeNode src = ci.iface.group;
        	if (src != null)
				src.Nodes.Remove(selected);
			else
				cControl.Nodes.Remove(selected);
			
			dest.Nodes.Add(selected);
			ci.group = dest.Text;
			ci.iface.group = dest;
        }

        /// <summary>
        /// Loads Contacts from the specifed filename
        /// </summary>
        /// <param name="filename">Filename</param>
        public void LoadContactsFromFile(string filename)
        {
            string l = null;
            string[] cf = null;
            string uin = null;
            StreamReader f = null;

            try { f = new StreamReader(filename, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage)); l = f.ReadLine(); }
            catch
            {
                return;
            }
            
            // The existing list is only cleared once the file has opened. If the open fails, the
            // old contacts are kept.
            ConfigParser.Instance.cList.Clear();
            
            while (l != null)
            {
                if (l != "")
                {

                    try
                    {
                        // The line format is group;uin;nickname;grouptag[;invList[;ID]]. A line
                        // with 2 or 3 fields fails at cf[2] or cf[3] and is skipped by the catch.
                        cf = l.Split(';');
                        ContactItem ci;
                        if (cf.Length > 1)
                        {
                            ci = new ContactItem();
                            ci.group = cf[0];
                            ci.nickname = cf[2];
                            ci.uin = cf[1];
                            // A uin containing "@" is treated as JABBER. If it contains "@icq",
                            // ICQ status icons are used through icoPrefix.
                            if ( ci.uin.IndexOf ( "@" ) != -1 ) {
                                ci.pID = "JABBER";
                                if ( ci.uin.IndexOf ( "@icq" ) != -1 )
                                    ci.icoPrefix = "ICQ";
                                
                            }
                            ci.grouptag = Convert.ToInt32(cf[3]);
                            if (cf.Length >= 5) 
                            {
                                ci.invList = cf[4] == "1";
                            }
                            if (cf.Length >= 6) 
                            {
                                ci.ID = Convert.ToInt32(cf[5]);
                            }
                            // settings_max_contact_id tracks the highest ID read, so new IDs can
                            // be assigned above it.
                            if (ci.ID > ConfigParser.Instance.settings_max_contact_id)
                            {
                                ConfigParser.Instance.settings_max_contact_id = ci.ID;
                            }
                            ci.status = mChatProtocolStatus.Offline;
                            uin = cf[1];
                            // A duplicate uin makes Add throw, so only the first line with that
                            // uin is kept.
                            ConfigParser.Instance.cList.Add(uin, ci);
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
        public void SaveContactsToFile(string filename)
        {
            string l = "";
            StreamWriter f = null;
            try { f = new StreamWriter(filename, false, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage)); }
            catch
            {
                return;
            }

            IDictionaryEnumerator ide = ConfigParser.Instance.cList.GetEnumerator();
            while ( ide.MoveNext () )
            {
                try
                {
                    ContactItem ci = (ContactItem) ide.Value;

                    // Semicolons are stripped from the nickname because they would split the field
                    // on reload. Group and uin are written as they are.
                    l = ci.group + ";" + ci.uin + ";" + ci.nickname.Replace (";", "") + ";" + ci.grouptag + ";";
                    if (ci.invList) 
                    {
                        l += "1;";
                    } else 
                    {
                        l += "0;";
                    }
                    l += ci.ID;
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
