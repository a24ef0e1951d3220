/*
 * Builds a group-chat view: a panel whose left perc percent holds an inner chat dialog made from
 * the configured view style, and whose right part holds a tree of room occupants. The tree has
 * three roots: index 0 for moderators, 1 for participants and 2 for visitors. InitControl must run
 * first, because it creates the panel, inner dialog and tree that the other members use. The
 * context menu and double-click act on the selected occupant, sending commands through the Jabber
 * plugin's connection. The delegate handlers read their input from shared fields that must be set
 * before each one is invoked.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using mChat.Core;


namespace mChat.Plugins.Jabber
{
	public partial class fenlerenGroupChatDialog:ImgsChatDialogControl
	{
		/// <summary>
		/// Returns the percentage given to the message area (70), not a pixel width.
		/// </summary>
		public int DialogWidth
		{
			get
			{
				return perc;
			}
		}

		public fenlerenGroupChatDialog(ContactItem owner)
		{
			this.owner=owner;
		}

		/// <summary>
		/// Inner message view; the display members below forward to it.
		/// </summary>
		private ImgsChatDialogControl _dlg;
		public fenlerenTreeView tree;
		private Panel _panel;

		/// <summary>
		/// Share of the panel width, in percent, given to the message view; the tree gets the rest.
		/// </summary>
		private int perc=70;
		/// <summary>
		/// Read once per instance; when false, the tree gets no image list and its nodes get no
		/// status icons.
		/// </summary>
		private bool ShowIcons = ConfigParser.Instance.ReadBoolValue("jabber_iconsindatree",true);
		public ContactItem owner;
		private ContextMenu ContextMenuClipboardOperations;
		private MenuItem menupNick;
		private MenuItem menupSep1;
		private MenuItem menupPrivate;
		private MenuItem menupJInfo;
		private MenuItem menupvCard;
		private MenuItem menupClient;
		private MenuItem menupLA;
		private MenuItem menupOther;
		private MenuItem menupSep2;
		private MenuItem menupKick;
		private MenuItem menupBan;
		private MenuItem menupVisitor;
		private MenuItem menupParticipant;
		private MenuItem menupModerator;
		private MenuItem menupSep3;
		private MenuItem menupNone;
		private MenuItem menupMember;
		private MenuItem menupAdmin;
		private MenuItem menupOwner;
		/// <summary>
		/// Inputs for AddToNodeDelegate and RemoveNodeDelegate; each use overwrites them, so they
		/// must be set just before the matching handler runs.
		/// </summary>
		private int index_delegate;
		private bool IsOwnNick;
		private string str_affcolor="";
		private string str_status="";
		private string text_delegate=string.Empty;
	
		public void InitControl(Rectangle rect)
		{
			// Example: a width of 200 gives nlen 140 for the messages and wlen 60 for the tree,
			// which starts one pixel past the message view, at 141.
			double nlen=(((double)rect.Width/100d)*(double)perc);
			double wlen=(((double)rect.Width/100d)*(100d-(double)perc));
			_panel=new Panel();
			_panel.Left=rect.X;
			_panel.Top=rect.Y;
			_panel.Height=rect.Height;
			_panel.Width=rect.Width;
			_panel.Resize+=new EventHandler(_panel_Resize);
			Rectangle rect1=new Rectangle(rect.X,rect.Y,(int)nlen,rect.Height);
			string viewstyle=(string)ConfigParser.Instance.ReadConfigValue("interface_viewstyle_current","default");
			// The inner dialog type comes from the current view-style setting, which falls back to
			// default.
			_dlg=Global.RegisteredDialogs.CreateDialog(viewstyle,owner);
			_dlg.InitControl(rect1);
			_panel.Controls.Add(_dlg.getControl());

			tree = new fenlerenTreeView();
			tree.OnDoubleClick+=new EventHandler(tree_OnDoubleClick);
			tree.Left=(int)nlen+1;
			tree.Top=0;
			tree.Height=rect.Height;
			tree.Width=(int)wlen;
			_panel.Controls.Add(tree);
			tree.Font=new Font("Tahoma",6f,System.Drawing.FontStyle.Bold);
			tree.Indent=0;
			tree.ShowLines = false;
			// Root order matters: the role switch below, the delegate handlers and the icon code
			// all address these three roots by index 0, 1 and 2.
			tree.Nodes.Add((string)ConfigParser.Instance.GetLangValue("[plug.jabber]treemod"));
			tree.Nodes.Add((string)ConfigParser.Instance.GetLangValue("[plug.jabber]treepart"));
			tree.Nodes.Add((string)ConfigParser.Instance.GetLangValue("[plug.jabber]treevis"));

			Hashtable resources = new Hashtable();
			string nick = string.Empty;
			// Our own nick in this room, if we have joined, so that its occupant entry can be
			// flagged as our own.
			if ((owner.owner as mChat.Plugins.Jabber.JabberPlugin).jc.ActiveRooms.Contains(owner.ID))
			{
				nick  = (string)(owner.owner as mChat.Plugins.Jabber.JabberPlugin).jc.ActiveRooms[owner.ID];
			}
			// For this room, the contacts table maps each nick to a ResourceList. Each occupant is
			// filed under the root for its role, and any role other than the three listed is not
			// added.
			if ((owner.owner as mChat.Plugins.Jabber.JabberPlugin).jc.ContactsHashTable.Contains(owner.ID))
			{
				resources = (Hashtable)(owner.owner as mChat.Plugins.Jabber.JabberPlugin).jc.ContactsHashTable[owner.ID];
				IDictionaryEnumerator enu = resources.GetEnumerator();
				while (enu.MoveNext())
				{
					string key = (string)enu.Key;
					ResourceList resource = (ResourceList)enu.Value;
					bool ownnick = false;
					if (nick == key)
					{
						ownnick=true;
					}
					switch (resource.Role)
					{
						case "moderator":
							AddToNode(0,resource.Affiliation,resource.Status,ownnick,key);
							break;
						case "participant":
							AddToNode(1,resource.Affiliation,resource.Status,ownnick,key);
							break;
						case "visitor":
							AddToNode(2,resource.Affiliation,resource.Status,ownnick,key);
							break;
					}
				}
			}
			// Built once with every item. The Popup handler rebuilds the top-level list each time
			// it opens, so what lasts from here are the nested Info and Admin Tools submenus and
			// the handlers.
			this.ContextMenuClipboardOperations = new ContextMenu();
			this.menupNick = new System.Windows.Forms.MenuItem();
			this.menupSep1 = new System.Windows.Forms.MenuItem();
			this.menupPrivate = new System.Windows.Forms.MenuItem();
			this.menupJInfo = new System.Windows.Forms.MenuItem();
			this.menupvCard = new System.Windows.Forms.MenuItem();
			this.menupClient = new System.Windows.Forms.MenuItem();
			this.menupLA = new System.Windows.Forms.MenuItem();
			this.menupOther = new System.Windows.Forms.MenuItem();
			this.menupSep2 = new System.Windows.Forms.MenuItem();
			this.menupKick = new System.Windows.Forms.MenuItem();
			this.menupBan = new System.Windows.Forms.MenuItem();
			this.menupVisitor = new System.Windows.Forms.MenuItem();
			this.menupParticipant = new System.Windows.Forms.MenuItem();
			this.menupModerator = new System.Windows.Forms.MenuItem();
			this.menupSep3 = new System.Windows.Forms.MenuItem();
			this.menupNone = new System.Windows.Forms.MenuItem();
			this.menupMember = new System.Windows.Forms.MenuItem();
			this.menupAdmin = new System.Windows.Forms.MenuItem();
			this.menupOwner = new System.Windows.Forms.MenuItem();
			this.menupNick.Text = "";
			// Disabled, so it acts as a title that shows Group or the selected nick.
			this.menupNick.Enabled=false;
			this.menupSep1.Text = "-";
			this.menupPrivate.Text = "Private Message";
			this.menupPrivate.Click+=new EventHandler(menupPrivate_Click);
			this.menupJInfo.Text = (string)ConfigParser.Instance.GetLangValue("[plug.jabber]infomenu");
			this.menupvCard.Text = "vCard";
			this.menupvCard.Click+=new EventHandler(menupvCard_Click);
			this.menupClient.Text = (string)ConfigParser.Instance.GetLangValue("[plug.jabber]clientinfo");
			this.menupClient.Click+=new EventHandler(menupClient_Click);
			this.menupLA.Text = (string)ConfigParser.Instance.GetLangValue("[plug.jabber]lastactivity");
			this.menupLA.Click+=new EventHandler(menupLA_Click);
			this.menupOther.Text = "Admin Tools";
			this.menupSep2.Text = "-";
			this.menupKick.Text = "Kick";
			this.menupKick.Click+=new EventHandler(menupKick_Click);
			this.menupBan.Text = "Ban";
			this.menupBan.Click+=new EventHandler(menupBan_Click);
			this.menupVisitor.Text = "Visitor";
			this.menupVisitor.Click+=new EventHandler(menupVisitor_Click);
			this.menupParticipant.Text = "Participant";
			this.menupParticipant.Click+=new EventHandler(menupParticipant_Click);
			this.menupModerator.Text = "Moderator";
			this.menupModerator.Click+=new EventHandler(menupModerator_Click);
			this.menupSep3.Text = "-";
			this.menupNone.Text = "None";
			this.menupNone.Click+=new EventHandler(menupNone_Click);
			this.menupMember.Text = "Member";
			this.menupMember.Click+=new EventHandler(menupMember_Click);
			this.menupAdmin.Text = "Admin";
			this.menupAdmin.Click+=new EventHandler(menupAdmin_Click);
			this.menupOwner.Text = "Owner";
			this.menupOwner.Click+=new EventHandler(menupOwner_Click);
			this.menupOther.MenuItems.Add(this.menupVisitor);
			this.menupOther.MenuItems.Add(this.menupParticipant);
			this.menupOther.MenuItems.Add(this.menupModerator);
			this.menupOther.MenuItems.Add(this.menupSep3);
			this.menupOther.MenuItems.Add(this.menupNone);
			this.menupOther.MenuItems.Add(this.menupMember);
			this.menupOther.MenuItems.Add(this.menupAdmin);
			this.menupOther.MenuItems.Add(this.menupOwner);
			this.menupJInfo.MenuItems.Add(this.menupvCard);
			this.menupJInfo.MenuItems.Add(this.menupClient);
			this.menupJInfo.MenuItems.Add(this.menupLA);
			this.ContextMenuClipboardOperations.MenuItems.Add(this.menupNick);
			this.ContextMenuClipboardOperations.MenuItems.Add(this.menupSep1);
			this.ContextMenuClipboardOperations.MenuItems.Add(this.menupPrivate);
			this.ContextMenuClipboardOperations.MenuItems.Add(this.menupJInfo);
			this.ContextMenuClipboardOperations.MenuItems.Add(this.menupOther);
			this.ContextMenuClipboardOperations.MenuItems.Add(this.menupSep2);
			this.ContextMenuClipboardOperations.MenuItems.Add(this.menupKick);
			this.ContextMenuClipboardOperations.MenuItems.Add(this.menupBan);
			this.ContextMenuClipboardOperations.Popup+=new EventHandler(ContextMenuClipboardOperations_Popup);
			tree.ContextMenu=this.ContextMenuClipboardOperations;
			// Roots get an empty icon; occupant nodes get their status icons in AddToNodeDelegate.
			if (ShowIcons)
			{
				tree.ImageList=Global.Images.ImageList;
				tree.Nodes[0].ImageIndex=Global.Images["INTF_EMPTY"];
				tree.Nodes[0].SelectedImageIndex=tree.Nodes[0].ImageIndex;
				tree.Nodes[1].ImageIndex=Global.Images["INTF_EMPTY"];
				tree.Nodes[1].SelectedImageIndex=tree.Nodes[1].ImageIndex;
				tree.Nodes[2].ImageIndex=Global.Images["INTF_EMPTY"];
				tree.Nodes[2].SelectedImageIndex=tree.Nodes[2].ImageIndex;
			}
			
		}
		private void ContextMenuClipboardOperations_Popup(object sender, System.EventArgs e)
		{
			// Starts from the title alone. With nothing selected, or a root selected, the menu
			// shows only Group, so the action handlers below run only when an occupant is selected
			// and can use SelectedNode without a null check.
			ContextMenuClipboardOperations.MenuItems.Clear();
			menupNick.Text = "Group";
			ContextMenuClipboardOperations.MenuItems.Add(menupNick);
      if(sender==null) return;
			if (tree.SelectedNode==null) return;
			if (tree.SelectedNode.Parent==null) return;
			menupNick.Text = tree.SelectedNode.Text;
			ContextMenuClipboardOperations.MenuItems.Add(menupSep1);
			ContextMenuClipboardOperations.MenuItems.Add(menupPrivate);
			ContextMenuClipboardOperations.MenuItems.Add(menupJInfo);
			ContextMenuClipboardOperations.MenuItems.Add(menupOther);
			ContextMenuClipboardOperations.MenuItems.Add(menupSep2);
			ContextMenuClipboardOperations.MenuItems.Add(menupKick);
			ContextMenuClipboardOperations.MenuItems.Add(menupBan);
		}

	
		private void menupPrivate_Click(object sender, System.EventArgs e)
		{
			// The private-chat contact ID is the room ID, a slash, then the nick. An existing
			// contact with that ID and protocol is reused; otherwise a new one is made and added
			// to the global contacts.
			ContactItem ci = Global.Contacts.Find(owner.ID+"/"+tree.SelectedNode.Text,(owner.owner as JabberPlugin).GetProtocolID());
			if (ci==null)
			{
				ci=new ContactItem();
				ci.DisplayName=tree.SelectedNode.Text;
				ci.ID=owner.ID+"/"+tree.SelectedNode.Text;
				ci.status=mChatProtocolStatus.Online;
				ci.options["DenySave"]=bool.TrueString;
				ci.options["GroupName"]="Group-Chats";
				ci.owner=(owner.owner as JabberPlugin);
				ci.options["Proto"]=(owner.owner as JabberPlugin).GetProtocolID();
				Global.Contacts.Add(ci);
			}

			// An Event-type message pushed through the notify queue announces the private chat for
			// that contact.
			mChatContactInfo info=new mChatContactInfo();
			info.other="Private Chat with "+tree.SelectedNode.Text+" from "+owner.ID;
			info.ci=ci;
			mChatMessage msg=new mChatMessage();
			msg.info=info;
			msg.msgtime=DateTime.Now.ToShortTimeString();
			msg.type=mChatMessageType.Event;
			msg.frommsg=info.ci;
			msg.msgtext="info reply";
			Global.NotifyQueue.onIncomingMessage((object)msg);
		}

		/// <summary>
		/// The info requests address the occupant by the full room/nick ID, while the admin actions
		/// below pass the room ID and the nick separately.
		/// </summary>
		private void menupvCard_Click(object sender, System.EventArgs e)
		{
			(owner.owner as JabberPlugin).jc.InfoRequest(owner.ID+"/"+tree.SelectedNode.Text);
		}

		private void menupClient_Click(object sender, System.EventArgs e)
		{
			(owner.owner as JabberPlugin).jc.ClientInfoRequest(owner.ID+"/"+tree.SelectedNode.Text);
		}
	
		private void menupLA_Click(object sender, System.EventArgs e)
		{
      (owner.owner as JabberPlugin).jc.LastActivity(owner.ID+"/"+tree.SelectedNode.Text);

      
		}

		private void menupKick_Click(object sender, System.EventArgs e)
		{
      (owner.owner as JabberPlugin).jc.KickUser(owner.ID,tree.SelectedNode.Text,"");
		}

		private void menupBan_Click(object sender, System.EventArgs e)
		{
      (owner.owner as JabberPlugin).jc.BanUser(owner.ID,tree.SelectedNode.Text,false,"");
		}

		private void menupVisitor_Click(object sender, System.EventArgs e)
		{
      (owner.owner as JabberPlugin).jc.MakeVisitor(owner.ID,tree.SelectedNode.Text,"");

      
		}

		private void menupParticipant_Click(object sender, System.EventArgs e)
		{
      (owner.owner as JabberPlugin).jc.MakeParticipant(owner.ID,tree.SelectedNode.Text,false,"");

		}

		private void menupModerator_Click(object sender, System.EventArgs e)
		{
      (owner.owner as JabberPlugin).jc.MakeModer(owner.ID,tree.SelectedNode.Text,false,"");
		}

		private void menupNone_Click(object sender, System.EventArgs e)
		{
      (owner.owner as JabberPlugin).jc.MakeNone(owner.ID,tree.SelectedNode.Text,false,"");

      
		}

		private void menupMember_Click(object sender, System.EventArgs e)
		{
      (owner.owner as JabberPlugin).jc.MakeMember(owner.ID,tree.SelectedNode.Text,false,"");

      
		}

		private void menupAdmin_Click(object sender, System.EventArgs e)
		{
      (owner.owner as JabberPlugin).jc.MakeAdmin(owner.ID,tree.SelectedNode.Text,false,"");

      
		}

		private void menupOwner_Click(object sender, System.EventArgs e)
		{
			// Only the Owner action asks for confirmation; declining sends nothing.
			DialogResult res=MessageBox.Show("Owner may have unlimited power in the room. Do you agree?", "Admin Tools - Owner",MessageBoxButtons.YesNo, MessageBoxIcon.Question,MessageBoxDefaultButton.Button1);
			if (res==DialogResult.Yes)
			{
				(owner.owner as JabberPlugin).jc.MakeOwner(owner.ID,tree.SelectedNode.Text,false,"");
			}
		}

		/// <summary>
		/// Double-clicking an occupant prefixes the message input box with the nick and a colon; a
		/// root, a missing interface or a missing input box is ignored.
		/// </summary>
		private void tree_OnDoubleClick(object sender, System.EventArgs e)
		{
			if (tree.SelectedNode==null) return;
			if (tree.SelectedNode.Parent==null) return;
			if (owner==null) return;
			ContactIFace ifa=(ContactIFace)owner["interface"];
			if (ifa==null) return;
			if (ifa.stb==null) return;
			// Example: with input hi, caret at 2 and nick bob, the text becomes bob: hi and the
			// caret moves to 2+3+2=7, the same spot in the original text.
			int ss=ifa.stb.SelectionStart;
			ifa.stb.Text=tree.SelectedNode.Text+": "+ifa.stb.Text;
			ifa.stb.SelectionStart=ss+tree.SelectedNode.Text.Length+2;
			ifa.stb.ScrollToCaret();
			ifa.stb.Focus();
		}

		private void ClearNodesDelegate(object sender, System.EventArgs e)
		{
			// Removes occupants only; the three roots stay, so indexes 0 to 2 remain valid.
			tree.Nodes[0].Nodes.Clear();
			tree.Nodes[1].Nodes.Clear();
			tree.Nodes[2].Nodes.Clear();
		}
		private void AddToNodeDelegate(object sender, System.EventArgs e)
		{
			// An existing node for the nick is removed and a new one appended under
			// index_delegate, so a role change re-files the nick. In every case the node is new,
			// so its colour, icon and background are set from the current fields.
			TreeNode node=FindNode(text_delegate,tree.Nodes);
			if (node==null)
			{
				node=tree.Nodes[index_delegate].Nodes.Add(text_delegate);
			}
			else
			{
				if (node.Parent==null) 
				{
					tree.Nodes.Remove(node);
				}
				else
				{
					node.Parent.Nodes.Remove(node);
				}
				node=tree.Nodes[index_delegate].Nodes.Add(text_delegate);
			}
			if (node==null) return;
			// Colour follows affiliation; any other value keeps the default colour.
			switch (str_affcolor)
			{
				case "owner":
					node.ForeColor=Color.Red;
					break;
				case "admin":
					node.ForeColor=Color.Orange;
					break;
				case "member":
					node.ForeColor=Color.Green;
					break;
				case "none":
					node.ForeColor=Color.Gray;
					break;
			}
			if (ShowIcons)
			{
				// An empty or unknown status shows the online icon.
				switch (str_status)
				{
					case "away":
						node.ImageIndex=Global.Images["ST_JABBER_AWAY"];
						node.SelectedImageIndex=node.ImageIndex;
						break;
					case "xa":
						node.ImageIndex=Global.Images["ST_JABBER_NA"];
						node.SelectedImageIndex=node.ImageIndex;
						break;
					case "dnd":
						node.ImageIndex=Global.Images["ST_JABBER_DND"];
						node.SelectedImageIndex=node.ImageIndex;
						break;
					case "chat":
						node.ImageIndex=Global.Images["ST_JABBER_FREEFORCHAT"];
						node.SelectedImageIndex=node.ImageIndex;
						break;
					default:
						node.ImageIndex=Global.Images["ST_JABBER_ONLINE"];
						node.SelectedImageIndex=node.ImageIndex;
						break;
				}
			}
			// Our own nick gets a tinted background.
			if (IsOwnNick)
			{
				node.BackColor=Color.AntiqueWhite;
			}
		}
		private void RemoveNodeDelegate(object sender, System.EventArgs e)
		{
			// Matching is by nick text only, and FindNode never returns a root, so roots are never
			// removed.
			TreeNode node=FindNode(text_delegate,tree.Nodes);
			if (node==null) return;
			if (node.Parent!=null)
			{
				node.Parent.Nodes.Remove(node);
			}
		}
		/// <summary>
		/// Searches depth-first over leaves: a node with children is searched into rather than
		/// compared. The first match wins, and a match at the root level is discarded, so only
		/// occupant nodes are returned.
		/// </summary>
		private TreeNode FindNode(string text,TreeNodeCollection nodes)
		{
			TreeNode retVal=null;
			foreach (TreeNode node in nodes)
			{
				if (node.Nodes.Count>0)
				{
					retVal=FindNode(text,node.Nodes);
					if (retVal!=null)
					{
						break;
					}
				}
				else
				{
					if (node.Text==text)
					{
						retVal=node;
						break;
					}
				}
			}
			if (retVal!=null)
			{
				if (retVal.Parent==null) retVal=null;
			}
			return retVal;
		}
		private void _panel_Resize(object sender, System.EventArgs e)
		{
			// Uses the same split as InitControl, but the tree starts exactly at nlen, without the
			// extra pixel. Because perc is below 100, the tree is hidden only when the panel has
			// no width.
			double nlen=((_panel.Width/100d)*perc);
			double wlen=((_panel.Width/100d)*(100d-perc));
			_dlg.getControl().Height=_panel.Height;
			_dlg.getControl().Width=(int)nlen;
			tree.Height=_panel.Height;
			tree.Width=(int)wlen;
			tree.Left=(int)nlen;
			tree.Visible=wlen>0;
		}
		
		#region Члены ImgsChatDialogControl

		/// <summary>
		/// The panel, not the inner dialog, is the control to place in a form.
		/// </summary>
		public Control getControl()
		{
			return _panel;
		}

		/// <summary>
		/// This member and the ones after it forward to the inner dialog created in InitControl.
		/// </summary>
		public void AddMessage(mChatMessage msg)
		{
			_dlg.AddMessage(msg);
		}

		public void AddMessage(string msg, mChatMessageType type)
		{
			_dlg.AddMessage(msg,type);
		}

		public void Clear()
		{
			
		}

		public string SelectedText
		{
			get
			{
				return _dlg.SelectedText;
			}
			set
			{
				_dlg.SelectedText=value;
			}
		}

		public void ScrollToMessage(int msg)
		{
			_dlg.ScrollToMessage(msg);
		}


		public void ScrollView(fenlerenChatDialogScrollDirection dir)
		{
			_dlg.ScrollView(dir);
		}

		#endregion
	}
}
