/*
 * Shows chat messages in a fenlerenView. InitControl must run first: it creates the view and loads
 * font, smiley images, background picture and colors from the configuration. getControl then hands
 * the view to the caller. The AddMessage overloads append items and scroll to the end when the
 * view was at the end, when ChangePositionAfterLastScroll is false, or when the message is
 * outgoing.
 */
using System;
using System.Windows.Forms;
using mChat.Core;
using mChat.Controls.fenlerenView;
using System.Drawing;
using System.IO;

namespace mChat.Interface
{
    public class fenlerenDefaultDialog : ImgsChatDialogControl
    {
        /// <summary>
        /// Created by InitControl; every other member uses it, so they need InitControl to have
        /// run.
        /// </summary>
        fenlerenView _view = null;

        /// <summary>
        /// Defaults, passed to ReadColorValue in InitControl, which stores the results back into
        /// these fields.
        /// </summary>
        Color auth_back = Color.Red;
        Color auth_fore = Color.Black;

        Color info_back = Color.LightSkyBlue;
        Color info_fore = Color.Black;

        Color xstatus_back = Color.White;
        Color xstatus_fore = Color.FromArgb(32, 170, 0);

        public fenlerenDefaultDialog()
            : base()
        {
           
        }

        #region ImgsChatDialogControl Members

        public void InitControl(Rectangle rect)
        {
            // Scale factor for the smiley height: 2 in VGA mode unless QVGA mode is forced,
            // otherwise 1; the single & evaluates both reads.
            int multy = 1;
            if (ConfigParser.Instance.settings_vgamode & !ConfigParser.Instance.ReadBoolValue("interface_force_qvgamode",false))
            {
                multy = 2;
            }

            _view = new fenlerenView(rect, true);
            

            ((fenlerenViewTemplateStringSmileys)_view.templates[1]).ImagesHeight = 16 * multy;
            _view.Font = new System.Drawing.Font("Tahoma", ConfigParser.Instance.ReadIntValue("interface_msgfontsize",8), FontStyle.Regular);
            _view.Images = ConfigParser.Instance.smileys;
            _view.AnimationEnabled = ConfigParser.Instance.ReadBoolValue("interface_animate_smileys",true);

            Rectangle rect1 = _view.ClientRectangle;
            int w = rect1.Width;
            int h = _view.ClientRectangle.Height;

            // Background file name from the view's client width and orientation. Example: a 240 by
            // 320 view gives dialog.240.portrait.png in the application path; a square view counts
            // as landscape.
            string backfilename = "dialog." + w.ToString();
            if (w < h)
            {
                backfilename += ".portrait";
            }
            else
            {
                backfilename += ".landscape";
            }

            string ffilename = ConfigParser.Instance.settings_apppath + backfilename + ".png";
            if (File.Exists(ffilename))
            {
                _view.Background = new Bitmap(ffilename);
            }
            else
            {
                _view.Background = null;
            }

            auth_back = ConfigParser.Instance.ReadColorValue("interface_auth_back_color", auth_back);
            auth_fore = ConfigParser.Instance.ReadColorValue("interface_auth_fore_color", auth_fore);

            info_back = ConfigParser.Instance.ReadColorValue("interface_info_back_color", info_back);
            info_fore = ConfigParser.Instance.ReadColorValue("interface_info_fore_color", info_fore);

            xstatus_back = ConfigParser.Instance.ReadColorValue("interface_xstatus_back_color", xstatus_back);
            xstatus_fore = ConfigParser.Instance.ReadColorValue("interface_xstatus_fore_color", xstatus_fore);
        }

        public Control getControl()
        {
            return _view;
        }

        public void AddMessage(mChatMessage msg)
        {
            // Read before the item is added, so the check reflects where the reader was.
            bool isend = PositionIsEnd;

            fenlerenViewItem item = null;

            if (msg.type == mChatMessageType.stdMessage)
            {
                // Standard messages become a text item in template 0, as time > text with the auth
                // colors; other types become an item in template 2 built from the message.
                item = _view.AddItem(msg.msgtime + " > " + msg.msgtext, 0, auth_fore, auth_back);
            }
            else
            {
                item = new fenlerenViewItem(msg, 2);
                _view.AddItem(item);
            }

            if (_view.ChangePositionAfterLastScroll == false || isend == true)
            {
                _view.ForceScrollToEnd(true);
            }

            // my message force scrolling to end of dialog
            if (msg.direction == mChatMessageDirection.Outgoing)
            {
                _view.ForceScrollToEnd(true);
            }
        }

        public void AddMessage(string msg, mChatMessageType type)
        {
            // Types other than Info and XStatusText are ignored.
            if (type == mChatMessageType.Info)
            {
                AddMessage(msg, info_back, info_fore);
            }

            if (type == mChatMessageType.XStatusText)
            {
                AddMessage(msg, xstatus_back, xstatus_fore);
            }
        }

        /// <summary>
        /// Callers pass the back color first, into ForeColor; the AddItem call below gives fore
        /// then back, the same order the message overload uses.
        /// </summary>
        private void AddMessage(string msg, Color ForeColor, Color BackColor)
        {
            bool isend = PositionIsEnd;

            _view.AddItem(msg, 0, BackColor, ForeColor);

            if (_view.ChangePositionAfterLastScroll == false || isend == true)
            {
                _view.ForceScrollToEnd(true);
            }

        }

        public void Clear()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public string SelectedText
        {
            get
            {
                return _view.SelectedText;
            }
            set
            {
                _view.SelectedText = value;
            }
        }

        public void ScrollToMessage(int msg)
        {
            _view.ForceScrollToEnd(true);
        }

        /// <summary>
        /// Any direction other than Up scrolls down by one step.
        /// </summary>
        public void ScrollView(fenlerenChatDialogScrollDirection dir)
        {
            if (dir == fenlerenChatDialogScrollDirection.Up)
            {
                _view.ScrollBar.Value = _view.ScrollBar.Value- 1;
            }
            else
            {
                _view.ScrollBar.Value = _view.ScrollBar.Value + 1;
            }
        }

        #endregion

        /// <summary>
        /// True when the scroll bar's Value equals its Maximum.
        /// </summary>
        private bool PositionIsEnd
        {
            get
            {
                return _view.ScrollBar.Value == _view.ScrollBar.Maximum;
            }
        }


    }
}
