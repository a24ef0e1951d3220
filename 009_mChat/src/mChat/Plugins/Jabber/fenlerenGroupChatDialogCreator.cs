/*
 * Registers, under the given name, a hidden dialog type whose factory builds a new group-chat
 * dialog for each contact it is asked for.
 */
using System.Windows.Forms;
using mChat.Core;

namespace mChat.Plugins.Jabber
{
	public class fenlerenGroupChatDialogCreator
	{
		public fenlerenGroupChatDialogCreator(string dialogname)
		{
			mChatDialogInfo dlginfo = new mChatDialogInfo();
			dlginfo.DialogCreator=new mChat.Core.fenlerenDialogCreate(this.OnNewDialogCreate);
			dlginfo.Hidden=true;
			Global.RegisteredDialogs.Add(dialogname,dlginfo);
		}

		public ImgsChatDialogControl OnNewDialogCreate(ContactItem owner)
		{
			fenlerenGroupChatDialog retVal = new fenlerenGroupChatDialog(owner);
			return retVal;
		}
	
	}
}
