/*
 * Registers the default dialog under the key "default" when constructed; the registered delegate
 * ignores the owning contact and returns a new fenlerenDefaultDialog on each call, without calling
 * InitControl.
 */
using mChat.Core;

namespace mChat.Interface
{
    public class fenlerenDefaultDialogCreator
    {
        public fenlerenDefaultDialogCreator()
        {
            mChatDialogInfo dialog = new mChatDialogInfo();
            dialog.DialogCreator = new fenlerenDialogCreate(OnNewDialogCreate);
            Global.RegisteredDialogs.Add("default", dialog);
        }

        public ImgsChatDialogControl OnNewDialogCreate(ContactItem owner)
        {
            fenlerenDefaultDialog dialog = new fenlerenDefaultDialog();
            return dialog;
        }
    }
}
