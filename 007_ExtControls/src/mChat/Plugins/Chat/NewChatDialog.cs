/*
 * Shows mChat messages in an ExtControls.ChatControl. Each message is mapped to one of the
 * control's message types, may get a nickname, and is added between LockPaint and UnlockPaint,
 * after which the newest message becomes current. InitControl sets the bounds and then runs
 * ConfigureChat, which copies the font, selection, delimiter and colour settings from the config
 * between StartChangeProperties and StopChangeProperties. The smiles, concatenation and nickname
 * options are read again for every added message, so new values apply to later messages without
 * reconfiguring.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using mChat.Core;

namespace mChat.Plugins.Chat
{
    class NewChatDialog : ImgsChatDialogControl
    {
        /// <summary>
        /// Created in the constructor; it receives the smiles set only when ConfigureChat runs.
        /// </summary>
        ExtControls.ChatControl control;
        ExtControls.ChatSmilesData smiles;


        public NewChatDialog(ExtControls.ChatSmilesData smiles)
        {
            control = new ExtControls.ChatControl();
            this.smiles = smiles;
        }

        #region IChatDialog Members

        public string SelectedText
        {
            get
            {
                return control.GetSelectedText();
            }
            set
            {
                // не имеем права (пока)устанавливать текст выделением для NewChat
            }
        }

        public void AddMessage(mChatMessage msg)
        {
            // Messages with the INTERNAL protocol return here, before they are classified, so they
            // never reach the control.
            if (msg.protocol == "INTERNAL")
                return;
            bool hist = msg.protocol.Equals(Consts.histProtocol);
            ExtControls.ChatMessageType type;

            string nickname = null;

            // An auth request is checked first, so a history entry that is an auth request is
            // still shown as AuthReq.
            if (msg.type == mChatMessageType.AUTH_REQUEST)
                type = ExtControls.ChatMessageType.AuthReq;
            else
            {
                // History and direction together pick one of four types; for example, an outgoing
                // history message becomes HistOutg.
                if (hist)
                    type = (msg.direction ==
                        mChatMessageDirection.INCOMING) ?
                            ExtControls.ChatMessageType.HistInc :
                            ExtControls.ChatMessageType.HistOutg;
                else
                    type = (msg.direction ==
                    mChatMessageDirection.INCOMING) ?
                    ExtControls.ChatMessageType.Incoming :
                    ExtControls.ChatMessageType.Outgouing;
            }
            // The sender's name is used first and the recipient's only when there is no sender; if
            // both are null, no nickname is shown.
            if (ConfigHelper.GetBool("newchat_show_nick"))
            {
                if (msg.frommsg != null)
                    nickname = msg.frommsg.DisplayName;
                else
                    if (msg.tomsg != null)
                    nickname = msg.tomsg.DisplayName;
            }

            control.LockPaint();
            control.AddMessage(type, msg.msgtime, nickname,
                msg.msgtext, ConfigHelper.GetBool("newchat_use_smiles"),
                ConfigHelper.GetBool("newchat_concat_mess"));
            // The newest message becomes current after each add.
            control.CurrentIndex = control.Count - 1;
            // The flag is false for history entries and true for live messages.
            control.UnlockPaint(!hist);
			
        }
		
		/// <summary>
		/// Добавить системное сообщение
		/// </summary>
		/// <param name="msg">Текст сообщения</param>
		/// <param name="type">Тип сообщения</param>
		public void AddMessage(string msg, mChatMessageType type)
		{
			// Any type other than AUTH_REQUEST and INFO keeps this SysInfo default.
			ExtControls.ChatMessageType mtype = ExtControls.ChatMessageType.SysInfo;
			switch (type)
			{
			case mChatMessageType.AUTH_REQUEST:
				mtype = ExtControls.ChatMessageType.AuthReq;
				break;
			case mChatMessageType.INFO:
				mtype = ExtControls.ChatMessageType.SysInfo;
				break;
			}
			control.LockPaint();
			// A system message has no time or nick, and smiles and concatenation are off whatever
			// the config says.
			control.AddMessage(mtype, null, null, msg, false, false);
			control.CurrentIndex = control.Count - 1;
			control.UnlockPaint(true);
        }


        public void Clear()
        {

        }

        public Control getControl()
        {
            return control;
        }

        public void InitControl(Rectangle rect)
        {
            control.Bounds = rect;
            ConfigureChat(false);
        }

        public void ScrollToMessage(int msg)
        {
        }

        /// <summary>
        /// Moves the current message one up or down, as the control's own Up/Down keys do; the
        /// control scrolls it into view.
        /// </summary>
        public void ScrollView(fenlerenChatDialogScrollDirection dir)
        {
            // The index moves by one and is kept only if it stays in range; for example, with
            // index 0 and Up the result is -1, so nothing changes.
            int ci = control.CurrentIndex + (dir == fenlerenChatDialogScrollDirection.Up ? -1 : 1);
            if (ci >= 0 && ci < control.Count)
                control.CurrentIndex = ci;
        }

        // настраиваем параметры контрола
        public void ConfigureChat(bool reformat_text)
        {
            // All settings are applied inside this Start/Stop pair.
            control.StartChangeProperties();

            control.Smiles = smiles;
            // The config value is converted with Convert.ToInt32, so it must hold a whole number.
            control.FontSize = ConfigHelper.GetInt("newchat_font_size");
            control.UseDelim = ConfigHelper.GetBool("newchat_use_delim");
            // When newchat_sel_message is true, whole messages are selected; otherwise a range is
            // selected.
            control.SelectionType = ConfigHelper.GetBool("newchat_sel_message") ?
                ExtControls.ChatSelectType.Message : ExtControls.ChatSelectType.Range;
            control.ColorValues[ExtControls.ChatColorType.DefaultText] =
                ConfigHelper.GetColor("newchat_text_color");
            control.ColorValues[ExtControls.ChatColorType.Delim] =
                ConfigHelper.GetColor("newchat_delim_color");
            control.ColorValues[ExtControls.ChatColorType.HistInc] =
                ConfigHelper.GetColor("newchat_inc_hback_color");
            control.ColorValues[ExtControls.ChatColorType.HistOutg] =
                ConfigHelper.GetColor("newchat_out_hback_color");
            control.ColorValues[ExtControls.ChatColorType.IncomingBack] =
                ConfigHelper.GetColor("newchat_inc_back_color");
            control.ColorValues[ExtControls.ChatColorType.IncomingHeader] =
                ConfigHelper.GetColor("newchat_inc_time_color");
            control.ColorValues[ExtControls.ChatColorType.OutgouingBack] =
                ConfigHelper.GetColor("newchat_out_back_color");
            control.ColorValues[ExtControls.ChatColorType.OutgouingHeader] =
                ConfigHelper.GetColor("newchat_out_time_color");
            control.ColorValues[ExtControls.ChatColorType.SysInfoBack] =
				ConfigHelper.GetColor("newchat_info_color");
            control.ColorValues[ExtControls.ChatColorType.IncomingText] =
                ConfigHelper.GetColor("newchat_inc_text_color");
            control.ColorValues[ExtControls.ChatColorType.OutgouingText] =
                ConfigHelper.GetColor("newchat_out_text_color");
			control.ColorValues[ExtControls.ChatColorType.AuthReq] =
				ConfigHelper.GetColor("newchat_sys_req_color");
			control.ColorValues[ExtControls.ChatColorType.Selection] =
				ConfigHelper.GetColor("newchat_sel_color");

            // Existing text is reformatted only on request; InitControl passes false.
            if (reformat_text)
                control.ReformatText(ConfigHelper.GetBool("newchat_use_smiles"));

            control.StopChangeProperties();
        }

        #endregion
    }
}
