/*
 * A TextBox that handles clipboard shortcuts itself and shares one right-click menu with the other
 * boxes. Its focus events record the box in PassChngPlugin.thisControl, so the menu handlers there
 * act on it, and attach PassChngPlugin.ContextMenuClipboardOperations only while the box has
 * focus. Key-up handling performs Ctrl+C, Ctrl+X, Ctrl+V and Ctrl+A through the Clipboard class of
 * this namespace.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace mChat.Plugins.PassChng
{
    public class AhtTextBox : TextBox
    {
        public AhtTextBox()
        {
            this.LostFocus += new EventHandler(control_LoseFocus);
            this.GotFocus += new EventHandler(control_GotFocus);
            this.KeyUp += new KeyEventHandler(txtControl_KeyUp);
        }

        private void control_GotFocus(object sender, EventArgs e)
        {
            // The menu is read when focus arrives, so a menu rebuilt by CreateSetParamsTab is
            // picked up on the next focus.
            PassChngPlugin.thisControl = (AhtTextBox)sender;
            PassChngPlugin.thisControl.ContextMenu = PassChngPlugin.ContextMenuClipboardOperations;
        }
        private void control_LoseFocus(object sender, EventArgs e)
        {
            PassChngPlugin.thisControl = (AhtTextBox)sender;
            // Removing the menu on focus loss leaves it attached only to the box that currently
            // has focus.
            PassChngPlugin.thisControl.ContextMenu = null;
        }

        private void txtControl_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox ctrl = (TextBox)sender;
            // Only plain Ctrl matches; Ctrl+Shift or Ctrl+Alt combinations skip every shortcut
            // below.
            if (e.Modifiers == Keys.Control)
            {
                if (e.KeyCode == Keys.C)
                {

                    if (ctrl.SelectionLength != 0)
                    {
                        int start = ctrl.SelectionStart;
                       
                        string ctrlcopy = ctrl.Text.Substring(ctrl.SelectionStart, ctrl.SelectionLength);
                        Clipboard.SetClipboardText(ctrlcopy);
                        ctrl.SelectionStart = start;
                    }
                }
                // Cut and paste change the text, so they are skipped for read-only boxes; copy and
                // select-all are not.
                if (!ctrl.ReadOnly)
                {
                    if (e.KeyCode == Keys.V)
                    {
                        string start = ctrl.Text;
                        // Insert in the middle of the existing text.
                        int startindex = ctrl.SelectionStart;
                        string str = Clipboard.GetClipboardText();
                        // GetClipboardText yields null when no Unicode text is present; using the
                        // empty string turns paste into a plain deletion of the selection.
                        if (str == null) str = "";
                        // The selection is replaced by the clipboard text and the caret placed
                        // after it: "abcdef" with "cd" selected (start 2, length 2) and clipboard
                        // "12" becomes "ab12ef" with the caret at 4.
                        start = start.Remove(startindex, ctrl.SelectionLength);
                        start = start.Insert(startindex, str);
                        ctrl.Text = start;
                        ctrl.SelectionStart = startindex + str.Length;
                    }

                    if (e.KeyCode == Keys.X)
                    {
                        int start = ctrl.SelectionStart;
                      
                        string ctrlcopy = ctrl.Text.Substring(ctrl.SelectionStart, ctrl.SelectionLength);
                      
                        // Copy text to Clipboard.
                        Clipboard.SetClipboardText(ctrlcopy);
                        // Delete text from original textbox
                        ctrl.Text = ctrl.Text.Remove(ctrl.SelectionStart, ctrl.SelectionLength);
                        // Assigning Text above resets the caret, so it is put back where the cut
                        // selection began.
                        ctrl.SelectionStart = start;
                    }
                }
                if (e.KeyCode == Keys.A)
                {
                    ctrl.SelectAll();
                }
            }
        }
    }
}
