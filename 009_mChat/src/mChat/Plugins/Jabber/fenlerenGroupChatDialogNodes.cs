using System;
using System.Windows.Forms;
using mChat.Core;


namespace mChat.Plugins.Jabber
{
	/// <summary>
	/// The occupant tree's public half: ServerConnector calls these from its receive thread, and
	/// InitControl from the window's thread. Each stores its arguments in the *_delegate fields and
	/// runs the matching delegate on the tree's thread.
	/// </summary>
	public partial class fenlerenGroupChatDialog
	{
		/// <summary>
		/// Adds nick under the role group index (0 moderators, 1 participants, 2 visitors), coloured
		/// by affiliation, with the icon of show; ownNick highlights it.
		/// </summary>
		public void AddToNode(int index, string affiliation, string show, bool ownNick, string nick)
		{
			index_delegate=index;
			str_affcolor=affiliation;
			str_status=show;
			IsOwnNick=ownNick;
			text_delegate=nick;
			tree.Invoke(new EventHandler(AddToNodeDelegate));
		}

		public void RemoveNode(string nick)
		{
			text_delegate=nick;
			tree.Invoke(new EventHandler(RemoveNodeDelegate));
		}

		public void ClearNodes()
		{
			tree.Invoke(new EventHandler(ClearNodesDelegate));
		}
	}
}
