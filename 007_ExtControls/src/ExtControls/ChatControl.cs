/*
 * Keeps a list of chat messages, lays them out top to bottom and paints them itself. It paints
 * either straight in OnPaint or through a shared off-screen bitmap that BufferedInvalidate copies
 * to the screen. AddMessage and the reflow paths pass text to Message objects for wrapping, then
 * CalculateCoordinates rebuilds the coords1/coords2 tables that painting, hit testing, scrolling
 * and AdjustViewPoint all read, so a change to items, fonts, width or delimiters must be followed
 * by that call and by SetScrollbarValues. A press either picks a current message or starts a text
 * selection anchored at the press point, and a timer scrolls while the drag goes on. The context
 * menu, both timers and the link address are static and shared by every instance, and
 * cont_menu_control records which instance the menu was last opened for.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using OpenNETCF.Windows.Forms;
using OpenNETCF.Diagnostics;

namespace ExtControls
{
	/// <summary>
	/// Owner-drawn list of chat messages with selection, links and a context menu.
	/// </summary>
	public class ChatControl : System.Windows.Forms.Control, ChatGrData
	{
		#region Tmp classes and structs

		/// <summary>
		/// Chooses which menu items ConfigureContextMenu enables: copy and clear for plain text,
		/// copy and open for a link.
		/// </summary>
		private enum ContestMenuMode
		{
			Text,
			Link
		}

		#endregion

		#region Const values

		const int sel_light = -32;

		#endregion

		#region Private members

		private int font_size		= 8;

		private bool colors_changed		= true;

		/// <summary>
		/// Raw drag range, with begin at the press point and end at the latest pointer point, in
		/// either order; GetRealSelection gives the ordered form used for painting and copying.
		/// </summary>
		private Selection			selection;
		/// <summary>
		/// Last position the drag reached, so ProcessMouseMove repaints only when the pointer lands
		/// on a new position.
		/// </summary>
		private SelectionData		last_sel_pos;
		/// <summary>
		/// Anchor of the press in progress; its message is -1 when no press is active, and
		/// ProcessMouseMove checks that before it extends the selection.
		/// </summary>
		private SelectionData		click_sel_pos;
		private	ChatSelectType		sel_type;

		private ChatColors			colors;
		
		/// <summary>
		/// Message objects in display order; coords1 and coords2 are indexed in step with this
		/// list.
		/// </summary>
		private ArrayList			items			= new ArrayList();

		/// <summary>
		/// Index of the highlighted message in Message selection mode, or -1 for none.
		/// </summary>
		private	int					curr_item_index	= -1;

		/// <summary>
		/// Set by LockPaint; it blocks only BufferedInvalidate, so Invalidate and OnPaint still
		/// draw.
		/// </summary>
		private bool				paint_locked;

		/// <summary>
		/// Width at the last OnPaint; it stays -1 until the first one, which keeps OnResize from
		/// rewrapping text before anything was drawn.
		/// </summary>
		private	int					last_ctrl_width	= -1;

		/// <summary>
		/// Records that a reformat was asked for between StartChangeProperties and
		/// StopChangeProperties, so it runs once at the end of the batch.
		/// </summary>
		private	bool				have_to_reformatted = false;
		private bool				mass_changes	= false;

		private Font				text_font;
		private Font				header_font;
		private Font				link_font;
		private Brush				other_text_brush;
		private Brush				inc_text_brush;
		private Brush				out_text_brush;
		private	Brush				inc_header_brush;
		private	Brush				out_header_brush;
		private	Brush				ctrl_back_brush;

		private Brush				link_brush;

		private Brush				inc_brush;
		private Brush				out_brush;
		private Brush				sys_info_brush;
		private Brush				auth_brush;
		private Brush				hist_inc_bush;
		private Brush				hist_out_brush;

		private Brush				sel_brush;

		private Pen					sel_pen;
		private Pen					delim_pen;

		private	VScrollBar			scroll_bar;

		/// <summary>
		/// Top of each message in content pixels, without the scroll offset; the values rise with
		/// the index.
		/// </summary>
		private int[]				coords1;
		/// <summary>
		/// Exclusive bottom of each message. With delimiters on, the next message starts one pixel
		/// later, and that gap row belongs to no message.
		/// </summary>
		private	int[]				coords2;

		/// <summary>
		/// One bitmap shared by all instances; GetBitmap replaces it when the requested size
		/// differs.
		/// </summary>
		static	Bitmap				buffer_bitmap;

		/// <summary>
		/// Clickable objects added through AddVisibleObject; the list is cleared at the start of
		/// each paint, so a press can hit only objects registered since the latest paint.
		/// </summary>
		private ArrayList			visible_objects = new ArrayList();

		bool						use_delim;

		bool						last_smiles_enabled = false;

		/// <summary>
		/// Set by AddMessage so that the next CurrentIndex assignment scrolls and repaints even
		/// when the index is unchanged.
		/// </summary>
		bool						text_changed;

		/// <summary>
		/// Vertical padding above and below each message's content.
		/// </summary>
		int							indent_size;
		/// <summary>
		/// Left and right text margin; it is also subtracted twice from the wrapping width.
		/// </summary>
		int							horiz_ident;

		/// <summary>
		/// Latest pointer position in client coordinates. The menus open here, and SelTimerTick
		/// reads the vertical part to decide which way to scroll; both are set to -1 after a menu
		/// opens.
		/// </summary>
		int							last_mouse_x;
		int							last_mouse_y;

		ChatSmilesData				smiles;

		/// <summary>
		/// Text of the hint box drawn by ShowHint, where null hides it; it is cleared on release,
		/// resize, scroll, Clear and AddMessage.
		/// </summary>
		string						hint_text;
		Point						hint_point;

		/// <summary>
		/// The menu items, the menu and the timers are static, so SetLangStrings and the timers
		/// affect every instance.
		/// </summary>
		static MenuItem				mni_clear_all	= new MenuItem();
		static MenuItem				mni_copy		= new MenuItem();
		static MenuItem				mni_copy_link	= new MenuItem();
		static MenuItem				mni_open_link	= new MenuItem();

		static ContextMenu			mn_main			= new ContextMenu();

		/// <summary>
		/// Long-press timer: a press that hits no object starts it, and after 400 ms it opens the
		/// text menu unless the pointer is released or a drag begins first.
		/// </summary>
		static Timer				tmr_context_menu= new Timer();
		static Timer				tmr_selection	= new Timer();

		/// <summary>
		/// Instance the shared menu was last opened for; the static click handlers act on it.
		/// </summary>
		static ChatControl			cont_menu_control;

		/// <summary>
		/// Link text from the last link hit, read by the Copy Link and Open Link handlers.
		/// </summary>
		static string				last_link_address;

		#endregion
	
		#region Constructor/Destructor

		/// <summary>
		/// Builds the shared menu once: Copy, Clear all, a separator, Copy Link and Open Link, each
		/// wired to a static handler that routes through cont_menu_control.
		/// </summary>
		static ChatControl() 
		{
			// Context menu
			mni_copy.Text = "Copy";
			mni_copy.Click += new EventHandler(EvtCopyText);
			mn_main.MenuItems.Add(mni_copy);

			mni_clear_all.Text = "Clear all";
			mni_clear_all.Click += new EventHandler(EvtClear);
			mn_main.MenuItems.Add(mni_clear_all);

			MenuItem mni_delim = new MenuItem();
			mni_delim.Text = "-";
			mn_main.MenuItems.Add(mni_delim);

			mni_copy_link.Text = "Copy Link";
			mni_copy_link.Click += new EventHandler(EvtCopyLink);
			mn_main.MenuItems.Add(mni_copy_link);

			mni_open_link.Text = "Open Link";
			mni_open_link.Click += new EventHandler(EvtOpenLink);
			mn_main.MenuItems.Add(mni_open_link);
			
			tmr_context_menu.Enabled	= false;
			tmr_context_menu.Interval	= 400;
		}

		public ChatControl()
		{
			sel_type	= ChatSelectType.Message;
			// No press is in progress; desktop Windows Forms reports mouse moves without one too.
			click_sel_pos.message	= -1;

			// colors
			colors	= new ChatColors(new ChatColorChangedD(OnColorsChanged));

			// scrollbar
			scroll_bar = new VScrollBar();

			scroll_bar.Width = SystemInformationEx.VerticalScrollBarWidth;
			this.Controls.Add(scroll_bar);
			scroll_bar.ValueChanged += new EventHandler(ScrollBarValueChanged);

			int screen_wid	= Screen.PrimaryScreen.Bounds.Width;
			int screen_high	= Screen.PrimaryScreen.Bounds.Height;
			
			// The margin scales with the smaller screen side; a 240 by 320 screen gives 240 / 120
			// = 2 pixels.
			horiz_ident		= (screen_wid < screen_high ? screen_wid : screen_high) / 120;

			// graphics
			use_delim		= true;
			indent_size		= horiz_ident;

			ColorValues[ChatColorType.DefaultText]	= Color.Black;
			ColorValues[ChatColorType.IncomingText]	= Color.Black;
			ColorValues[ChatColorType.OutgouingText]= Color.Black;
			ColorValues[ChatColorType.Delim]		= Color.Gray;

			ColorValues[ChatColorType.IncomingHeader]	= Color.Gray;
			ColorValues[ChatColorType.OutgouingHeader]	= Color.Gray;

			ColorValues[ChatColorType.IncomingBack]	= Color.FromArgb(15138526);
			ColorValues[ChatColorType.OutgouingBack]	= Color.FromArgb(15921906);
			ColorValues[ChatColorType.HistInc]	= Color.FromArgb(14737663);
			ColorValues[ChatColorType.HistOutg]	= Color.FromArgb(13684975);

			ColorValues[ChatColorType.SysInfoBack]	= Color.FromArgb(13684991); 
			ColorValues[ChatColorType.AuthReq]		= Color.FromArgb(16761024);

			ColorValues[ChatColorType.Selection]	= Color.Aqua;

			// Creates the fonts and brushes from the colors just set, because painting needs them
			// before the first draw.
			CreateGraphicsData();
		}
		#endregion

		#region Public properties

		public ChatColors ColorValues
		{
			get{ return colors; }
		}

		/// <summary>
		/// Point size of body and link text, with headers one point smaller. A change rebuilds the
		/// fonts and rewraps every message, or is deferred while StartChangeProperties is in
		/// effect.
		/// </summary>
		public int FontSize
		{
			get{ return font_size;	}
			set
			{
				if(font_size == value)
				{
					return;
				}

				font_size	= value;
				ReformatTextInternal(false);
			}
		}

		public ChatSelectType SelectionType
		{
			get{ return sel_type; }
			set
			{
				if(sel_type == value)
				{
					return;
				}
				// Switching mode drops any text selection.
				sel_type		= value;
				selection.used	= false;
				Invalidate();
			}
		}

		public int Count
		{
			get{ return items.Count; }
		}

		public int CurrentIndex
		{
			get{ return curr_item_index; }
			set
			{
				// Assigning the same index returns early, unless a message was added since; in
				// that case the view is scrolled back to the current message.
				if(curr_item_index == value && !text_changed)
				{
					return;
				}

				// The valid range runs from -1, meaning no current message, to Count - 1.
				if(value < -1 || value >= items.Count)
				{
					throw new IndexOutOfRangeException("ChatControl.CurrentIndex" + " (value="+value+")");
				}

				curr_item_index	= value;
				AdjustViewPoint();
				BufferedInvalidate();
				text_changed	= false;
			}
		}

		public ChatSmilesData Smiles
		{
			set
			{
				smiles	= value;
			}
		}

		/// <summary>
		/// Delimiters add one pixel after each message, so the coordinates and the scroll range are
		/// recomputed.
		/// </summary>
		public bool UseDelim
		{
			get{ return use_delim; }
			set
			{
				if(use_delim == value)
				{
					return;
				}

				use_delim = value;
				CalculateCoordinates();
				SetScrollbarValues();
				this.Invalidate();
			}
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Opens a batch of property changes: any reformat asked for before StopChangeProperties is
		/// recorded instead of run.
		/// </summary>
		public void StartChangeProperties()
		{
			have_to_reformatted	= false;
			mass_changes		= true;
		}

		/// <summary>
		/// Runs the one deferred reformat if any was asked for, then rebuilds fonts and brushes in
		/// every case, so color changes made during the batch take effect.
		/// </summary>
		public void StopChangeProperties()
		{
			mass_changes	= false;
			if(have_to_reformatted)
			{
				ReformatTextInternal(true);
			}
			CreateGraphicsData();
		}

		public void LockPaint()
		{
			paint_locked	= true;
		}

		/// <summary>
		/// With buffered_inv the control repaints at once through the bitmap; otherwise a normal
		/// paint is queued.
		/// </summary>
		public void UnlockPaint(bool buffered_inv)
		{
			paint_locked	= false;
			if(buffered_inv)
			{
				BufferedInvalidate();
			}
			else
			{
				Invalidate();
			}
		}

		/// <summary>
		/// Wraps the message and appends it, or merges it into the last message when
		/// concat_last_mess is set and that message has the same type. The header puts a direction
		/// mark before the time: "&gt; " for incoming and incoming history, "&lt; " for outgoing
		/// and outgoing history, and none for other types; for example, an incoming message at time
		/// t starts with "&gt; [t] " followed by "from: ". Text wraps to the width left of the
		/// scrollbar minus both margins.
		/// </summary>
		public void AddMessage(ChatMessageType type, string time, string from,
			string text, bool smiles_enabled, bool concat_last_mess)
		{
			Message cur_mess;
			Graphics gr		= this.CreateGraphics();

			int use_grwidth		= GetGrWidth() - 2 * horiz_ident;
			hint_text			= null;

			bool new_mess;

			if(concat_last_mess && items.Count != 0)
			{
				Message last_mess	= GetItem(items.Count - 1);
				new_mess	= (last_mess.Type != type);
			}
			else
			{
				new_mess	= true;
			}

			// When merging, the parts below go into the existing message object, which is already
			// in items.
			cur_mess	= (new_mess ? new Message(type) : GetItem(items.Count - 1));

			// System lines always come without smileys, which says nothing of the user's setting.
			if(type != ChatMessageType.SysInfo && type != ChatMessageType.AuthReq)
			{
				last_smiles_enabled	= smiles_enabled;
			}
			if(time != null && time.Length != 0)
			{
				string time_str	= "[" + time + "] ";
				string prew		= null;
				switch(type)
				{
					case ChatMessageType.Incoming:
					case ChatMessageType.HistIncoming:
						prew	= ">";
						break;

					case ChatMessageType.Outgouing:
					case ChatMessageType.HistOutgouing:
						prew	= "<";
						break;
				}
				cur_mess.ParseAndAddText((prew != null ? prew + " " +  time_str : time_str),
					gr, use_grwidth, this, Element.ElType.Header, header_font, false);
			}

			if(from != null)
			{
				cur_mess.ParseAndAddText(from + ": ", gr, use_grwidth, this, Element.ElType.Header,
					header_font, false);
			}

			cur_mess.ParseAndAddText(text, gr, use_grwidth, this, Element.ElType.Other, text_font,
				smiles_enabled);
			cur_mess.AddLF(true);
			gr.Dispose();

			if(new_mess)
			{
				items.Add(cur_mess);
			}

			// Heights changed, so the offsets, the scroll range and the screen are refreshed, in
			// that order.
			CalculateCoordinates();
			SetScrollbarValues();
			BufferedInvalidate();
			text_changed	= true;
		}

		public void Clear()
		{
			hint_text	= null;
			items.Clear();
			CalculateCoordinates();
			// Value is reset before SetScrollbarValues so that no stale offset survives on an
			// empty list.
			scroll_bar.Value = 0;
			SetScrollbarValues();
			curr_item_index	= -1;
			selection.used	= false;
			this.Invalidate();
		}

		public void CopyText()
		{
			string clip_text	= GetSelectedText();
			if(clip_text == null)
			{
				return;
			}
			
			OpenNETCF.Windows.Forms.Clipboard.SetText(clip_text);
		}

		/// <summary>
		/// In Text mode, returns the selected part of each message from the first selected message
		/// to the last, joined by "\r\n----\r\n". In Message mode, returns the whole current
		/// message. Returns null when nothing is selected.
		/// </summary>
		public string GetSelectedText()
		{
			switch(sel_type)
			{
				case ChatSelectType.Text:
					if(!selection.used)
					{
						return null;
					}
					Selection sel_values;
					GetRealSelection(out sel_values);
					
					StringBuilder sb_all_text	= new StringBuilder();
					for(int mi = sel_values.begin.message; mi <= sel_values.end.message; mi++)
					{
						Message mess	= GetItem(mi);
						mess.GetText(sel_values, sb_all_text, mi);
						if(mi != sel_values.end.message)
						{
							sb_all_text.Append("\r\n----\r\n");
						}
					}

					return sb_all_text.ToString();

				case ChatSelectType.Message:
					if(curr_item_index == -1)
					{
						return null;
					}
					return GetItem(curr_item_index).GetText();
			}

			return null;
		}

		/// <summary>
		/// Renames the four shared menu items for every instance.
		/// </summary>
		public static void SetLangStrings(string copyStr,
			string clearStr,
			string copyLinkStr,
			string openLinkStr)
		{
			mni_copy.Text		= copyStr;
			mni_clear_all.Text	= clearStr;
			mni_copy_link.Text	= copyLinkStr;
			mni_open_link.Text	= openLinkStr;
		}

		/// <summary>
		/// Stores the smiley setting and rewraps every message with it.
		/// </summary>
		public void ReformatText(bool use_smiley)
		{
			last_smiles_enabled	= use_smiley;
			ReformatTextInternal(false);
		}
		#endregion

		#region Overrides

		/// <summary>
		/// Up and Down move the current message by one, and a step past either end is ignored: Up
		/// at index 0 gives -1, so nothing changes. Other keys reassign the same index, which acts
		/// only if a message was added since.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			int ci	= CurrentIndex;
			switch(e.KeyCode)
			{
				case Keys.Up: 
					ci--;
					break;

				case Keys.Down: 
					ci++;
					break;
			}

			if(ci < 0 || ci >= this.Count)
			{
				return;
			}

			CurrentIndex	= ci;
		}

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
		}

		/// <summary>
		/// Up and Down move the current message (OnKeyDown), so desktop Windows Forms must hand
		/// them to the control instead of moving the focus with them.
		/// </summary>
		protected override bool IsInputKey(Keys keyData)
		{
			switch(keyData & Keys.KeyCode)
			{
				case Keys.Up:
				case Keys.Down:
					return true;
			}
			return base.IsInputKey(keyData);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			last_mouse_x	= e.X;
			last_mouse_y	= e.Y;

			// Select item in list
			int xp			= e.X;
			int yp			= e.Y;
			// Adds the scroll offset, turning the pointer's y into a content coordinate.
			int real_y		= yp + scroll_bar.Value;
			int item_index	= GetItemByYCrd(yp);

			if(item_index != -1)
			{
				switch(sel_type)
				{
					case ChatSelectType.Text:
						// Relative to the text, which Paint draws inside the margins.
						Graphics click_gr		= this.CreateGraphics();
						bool have_click			= GetItem(item_index).CalcSelData(click_gr,
							xp - horiz_ident, real_y - coords1[item_index] - indent_size, this, ref click_sel_pos);
						click_gr.Dispose();
						if(have_click)
						{
							click_sel_pos.message	= item_index;
							last_sel_pos			= click_sel_pos;
							// Check previous selestion
							if(selection.used)
							{
								Selection cur_sel;
								GetRealSelection(out cur_sel);

								// A press inside the existing selection keeps it, so the
								// long-press menu can still copy it; a press outside it, or on no
								// text, clears it.
								if(click_sel_pos < cur_sel.begin || click_sel_pos > cur_sel.end)
								{
									selection.used	= false;
								}
							}
						}
						else
						{
							selection.used		= false;
						}
						BufferedInvalidate();
						break;

					case ChatSelectType.Message:
						CurrentIndex	= item_index;
						break;
				}
			}

			// Objects registered by the last paint, such as links and smileys, are tested at the
			// press point, and the first hit wins.
			bool have_hit			= false;
			// Check if have URL hit
			foreach(ChatControlObj obj in visible_objects)
			{
				have_hit = obj.DoHit(last_mouse_x, last_mouse_y);
				if(have_hit)
				{
					break;
				}
			}

			// Only a press that hits no object arms the long-press menu; release or a drag cancels
			// it.
			if(!have_hit)
			{
				// The handler is bound to this instance, so the tick acts on the control that was
				// pressed.
				tmr_context_menu.Tick	+= new EventHandler(CMTimerTick);
				tmr_context_menu.Enabled = true;
			}

			// Steal focus!?
			this.Focus();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			last_mouse_x	= e.X;
			last_mouse_y	= e.Y;

			// The device reported moves only while pressed; desktop Windows Forms reports hovering
			// too, and a press whose release went to a menu (link or long-press) never ends here.
			if((e.Button & MouseButtons.Left) == 0)
			{
				return;
			}

			switch(sel_type)
			{
				case ChatSelectType.Text:
					ProcessMouseMove(e.X, e.Y);
					break;
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);

			// Ends the press, so later moves no longer extend the selection.
			click_sel_pos.message = -1;
			if(hint_text != null)
			{
				hint_text	= null;
				BufferedInvalidate();
			}

			if(tmr_context_menu.Enabled)
			{
				// Removing a new delegate works because delegates compare equal by target and
				// method.
				tmr_context_menu.Tick	-= new EventHandler(CMTimerTick);
				tmr_context_menu.Enabled = false;
			}

			if(tmr_selection.Enabled)
			{
				tmr_selection.Tick	-= new EventHandler(SelTimerTick);
				tmr_selection.Enabled = false;
			}
		}

		protected override void OnPaint(PaintEventArgs pevent)
		{
			PaintOnGraphics(pevent.Graphics);
			last_ctrl_width	= Width;
		}

		protected override void OnResize(EventArgs e)
		{
			// A width change rewraps every message and clears the selection, whose positions
			// depend on the old wrapping. The scrollbar is then refitted and the current message
			// kept in view.
			base.OnResize(e);
			hint_text			= null;

			if(last_ctrl_width != -1 && last_ctrl_width != Width)
			{
				// Reset selection
				selection.used	= false;
				ReFillText();
				CalculateCoordinates();
				last_ctrl_width	= Width;
			}

			SetScrollbarValues();
			SetScrollbarPos();
			AdjustViewPoint();
			Invalidate();
		}

		/// <summary>
		/// PaintOnGraphics fills the item backgrounds and the area below the last item itself, so
		/// no separate erase is done.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			// Empty!
		}
		#endregion

		#region Interface

		public Brush GetSelectionBrush()
		{
			return sel_brush;
		}

		/// <summary>
		/// Links use the link brush and headers the header brush for their direction; body text
		/// picks a brush by direction, and other types get the default text brush.
		/// </summary>
		public Brush GetTextBrush(ChatMessageType mess_type, Element.ElType ext_type)
		{
			switch(ext_type)
			{
				case Element.ElType.Link:
					return link_brush;

				case Element.ElType.Header:
					return GetHeaderBrush(mess_type);

				case Element.ElType.Other:
				default:
					switch(mess_type)
					{
						case ChatMessageType.Incoming:
						case ChatMessageType.HistIncoming:
							return inc_text_brush;

						case ChatMessageType.Outgouing:
						case ChatMessageType.HistOutgouing:
							return out_text_brush;

						default:
							return other_text_brush;
					}
			}
		}

		/// <summary>
		/// Returns null for a type not listed.
		/// </summary>
		public Brush GetBackBrush(ChatMessageType type)
		{
			switch(type)
			{
				case ChatMessageType.Incoming:
					return inc_brush;

				case ChatMessageType.Outgouing:
					return out_brush;

				case ChatMessageType.SysInfo:
					return sys_info_brush;

				case ChatMessageType.AuthReq:
					return auth_brush;

				case ChatMessageType.HistIncoming:
					return hist_inc_bush;

				case ChatMessageType.HistOutgouing:
					return hist_out_brush;
			}

			return null;
		}

		/// <summary>
		/// Records a clickable rectangle, in the coordinates passed in, that OnMouseDown tests on
		/// the next press.
		/// </summary>
		public void AddVisibleObject(int left, int top, int right, int bottom,
			string text, ChatControlObj.OnClickD on_click)
		{
			ChatControlObj obj	= new ChatControlObj(left, top, right, bottom, text, on_click);
			visible_objects.Add(obj);
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Pads the text by 2 pixels on each side and moves the box back inside the text area if it
		/// would overflow. For example, 50-pixel text at x 200 in a 230-pixel area gives a 54-pixel
		/// box, moved to x 175.
		/// </summary>
		private void ShowHint(Graphics g)
		{
			if(hint_text == null)
			{
				return;
			}

			// Transform coords
			SizeF sz		= g.MeasureString(hint_text, text_font);
			int hl_wid		= (int)(sz.Width + 1.0);
			int hl_hei		= (int)(sz.Height + 1.0);

			int rect_wid	= hl_wid + 4;
			int rect_hei	= hl_hei + 4;

			int gr_width	= GetGrWidth();
			int gr_hei		= GetGrHeight();
			if(hint_point.X + rect_wid >= gr_width)
			{
				hint_point.X = gr_width - rect_wid - 1;
			}
			if(hint_point.Y + rect_hei >= gr_hei)
			{
				hint_point.Y = gr_hei - rect_hei - 1;
			}

			// Draw
			g.FillRectangle(new SolidBrush(Color.Yellow),
				hint_point.X, hint_point.Y, rect_wid, rect_hei);

			g.DrawRectangle(new Pen(Color.Black),
				hint_point.X, hint_point.Y, rect_wid, rect_hei);

			g.DrawString(hint_text, text_font, new SolidBrush(Color.Black),
				hint_point.X + (rect_wid - hl_wid) / 2, hint_point.Y + (rect_hei - hl_hei) / 2);
		}
		#endregion

		#region Callbacks
		/// <summary>
		/// Opens the shared menu in link mode at the press point and stops the pending long-press
		/// timer; null text is ignored.
		/// </summary>
		public void OnLinkHit(int left, int top, int x, int y, string text)
		{
			if(text == null)
			{
				return;
			}

			tmr_context_menu.Enabled	= false;
			last_link_address			= text;
			cont_menu_control			= this;
			ConfigureContextMenu(ContestMenuMode.Link);
			mn_main.Show(this, new Point(last_mouse_x, last_mouse_y));
			last_mouse_x	= last_mouse_y = -1;
		}

		/// <summary>
		/// Shows the text of a touched object (a smiley's code) in a hint at the touch point until
		/// the pointer is released.
		/// </summary>
		public void OnShowText(int left, int top, int x, int y, string text)
		{
			hint_text	= text;
			hint_point	= new Point(x, y);
			BufferedInvalidate();
		}

		/// <summary>
		/// Returns null for an element type not listed.
		/// </summary>
		public Font GetElemFont(ChatMessageType mess_type, Element.ElType ext_type)
		{
			switch(ext_type)
			{
				case Element.ElType.Header:
					return header_font;
					
				case Element.ElType.Other:
					return text_font;

				case Element.ElType.Link:
					return link_font;
			}

			return null;
		}

		public ChatSmilesData GetSmiles()
		{
			return smiles;
		}

		private static void EvtCopyText(Object sender, EventArgs e)
		{
			cont_menu_control.CopyText();
		}

		private static void EvtClear(Object sender, EventArgs e)
		{
			cont_menu_control.Clear();
		}

		private static void EvtCopyLink(Object sender, EventArgs e)
		{
			OpenNETCF.Windows.Forms.Clipboard.SetText(last_link_address);
		}

		private static void EvtOpenLink(Object sender, EventArgs e)
		{
			if(last_link_address == null)
			{
				return;
			}

			string address		= last_link_address.Trim();
			string addr_lower	= address.ToLower();
			// An address without an http, https or mailto prefix, compared case-insensitively,
			// gets one: mailto when the text contains '@', http otherwise.
			if(!addr_lower.StartsWith("http://") && !addr_lower.StartsWith("https://") &&
				!addr_lower.StartsWith("mailto:"))
			{
				if(addr_lower.IndexOf('@') != -1)
				{
					address		= "mailto:" + address;
				}
				else
				{
					address		= "http://" + address;
				}
			}

			Process.Start(address);
		}
		#endregion

		#region Local private methods

		/// <summary>
		/// Maps a client y to the message under it. Returns -1 for a delimiter row, for empty space
		/// below the last message and for an empty list.
		/// </summary>
		private int GetItemByYCrd(int y)
		{
			int index_item1, index_item2;
			int real_y			= y + scroll_bar.Value;
			bool have_indexes	= GetItemIndexes(real_y, real_y, out index_item1, out index_item2);

			if(!have_indexes)
			{
				return -1;
			}

			for(int i = index_item1; i <= index_item2; i++)
			{
				if(real_y >= coords1[i] && real_y < coords2[i])
				{
					return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// Extends the selection from the press anchor to the position under (x, y). Nothing
		/// changes outside a message, off its text, or when the position equals the last one. A
		/// real change also starts the 200 ms scroll timer and cancels the long-press menu.
		/// </summary>
		private void ProcessMouseMove(int x, int y)
		{
			// Select item in list
			int xp			= x;
			int yp			= y;

			int item_index	= GetItemByYCrd(yp);
			int real_y		= yp + scroll_bar.Value;

			if(item_index != -1)
			{
				SelectionData cur_pos;	// updatable

				cur_pos		= new SelectionData();
				Graphics gr		= this.CreateGraphics();
				bool have_data	= GetItem(item_index).CalcSelData(
					gr,
					xp - horiz_ident, real_y - coords1[item_index] - indent_size, this, ref cur_pos);
				gr.Dispose();

				if(have_data)
				{
					cur_pos.message = item_index;

					if(last_sel_pos != cur_pos && click_sel_pos.message != -1)
					{
						selection.end		= cur_pos;
						selection.begin		= click_sel_pos;
						selection.end.message = item_index;
						selection.used		= true;

						// Set timer for scroll
						if(!tmr_selection.Enabled)
						{
							tmr_selection.Interval	= 200;
							tmr_selection.Tick		+= new EventHandler(SelTimerTick);
							tmr_selection.Enabled	= true;
						}

						if(tmr_context_menu.Enabled)
						{
							tmr_context_menu.Tick	-= new EventHandler(CMTimerTick);
							tmr_context_menu.Enabled = false;
						}

						BufferedInvalidate();
					}
					last_sel_pos				= selection.end;
				}
			}
		}

		/// <summary>
		/// Fonts and brushes are rebuilt lazily on the next paint.
		/// </summary>
		private void OnColorsChanged()
		{
			colors_changed	= true;
			Invalidate();
		}

		private void ConfigureContextMenu(ContestMenuMode type)
		{
			mni_copy.Enabled		= type == ContestMenuMode.Text;
			mni_clear_all.Enabled	= type == ContestMenuMode.Text;

			mni_copy_link.Enabled	= type == ContestMenuMode.Link;
			mni_open_link.Enabled	= type == ContestMenuMode.Link;
		}

		/// <summary>
		/// With no batch open, or when forced, rebuilds fonts, rewraps the text, recomputes the
		/// coordinates and scroll range, and repaints; inside a batch it only notes that a reformat
		/// is owed.
		/// </summary>
		private void ReformatTextInternal(bool force)
		{
			if(!mass_changes || force)
			{
				CreateGraphicsData();
				ReFillText();
				CalculateCoordinates();
				SetScrollbarValues();
				Invalidate();
			}
			else
			{
				if(mass_changes)
				{
					have_to_reformatted	= true;
				}
			}
		}

		private void ReFillText()
		{
			Graphics gr	= this.CreateGraphics();
			int use_grwidth		= GetGrWidth() - 2 * horiz_ident;

			foreach(Message mess in items)
			{
				mess.RefillText(gr, text_font, header_font, use_grwidth, this,
					last_smiles_enabled);
			}
			gr.Dispose();
		}

		/// <summary>
		/// Stacks the messages: each takes its height plus 2 * indent_size, plus one pixel when
		/// delimiters are on. With heights 30 and 40, indent 2 and delimiters on, message 0 spans 0
		/// to 34 and message 1 spans 35 to 79.
		/// </summary>
		private void CalculateCoordinates()
		{
			Graphics gr			= this.CreateGraphics();
			int mess_count		= items.Count;
			coords1				= new int[mess_count];
			coords2				= new int[mess_count];
			int cur_coord		= 0;
			for(int mi = 0; mi < mess_count; mi++)
			{
				coords1[mi]		= cur_coord;
				cur_coord		+= GetItem(mi).GetHeight(gr, this);
				cur_coord		+= 2 * indent_size;
				coords2[mi]		= cur_coord;
				if(use_delim)
				{
					cur_coord++;
				}
			}
			gr.Dispose();
		}

		static Color TransformColorLight(Color color, int light)
		{
			int R	= color.R + light;
			int G	= color.G + light;
			int B	= color.B + light;
			if((R < 0) && (G < 0) && (B < 0))
			{
				R	= 64;
				G	= 64;
				B	= 64;
			}
			if(R < 0)
			{
				R	= 0;
			}
			if(R > 255)
			{
				R	= 255;
			}
			if(G < 0)
			{
				G	= 0;
			}
			if(G > 255)
			{
				G	= 255;
			}
			if(B < 0)
			{
				B	= 0;
			}
			if(B > 255)
			{
				B	= 255;
			}

			return Color.FromArgb(R, G, B);
		}

		private void CreateGraphicsData()
		{
			// The previous set, made all at once, is released first.
			if(text_font != null)
			{
				foreach(IDisposable old in new IDisposable[] { text_font, header_font, link_font,
					link_brush, other_text_brush, ctrl_back_brush, inc_text_brush, out_text_brush,
					inc_header_brush, out_header_brush, delim_pen, inc_brush, out_brush, sys_info_brush,
					auth_brush, sel_brush, hist_inc_bush, hist_out_brush, sel_pen })
				{
					old.Dispose();
				}
			}

			// Fonts
			text_font	= new Font("Tahoma", font_size, FontStyle.Regular);
			header_font	= new Font("Tahoma", font_size - 1, FontStyle.Regular);
			link_font	= new Font("Tahoma", font_size, FontStyle.Underline);

			// Brushes
			link_brush				= new SolidBrush(Color.Blue);

			other_text_brush		= new SolidBrush(ColorValues[ChatColorType.DefaultText]);
			ctrl_back_brush			= new SolidBrush(this.BackColor);
			inc_text_brush			= new SolidBrush(ColorValues[ChatColorType.IncomingText]);
			out_text_brush			= new SolidBrush(ColorValues[ChatColorType.OutgouingText]);
			inc_header_brush		= new SolidBrush(ColorValues[ChatColorType.IncomingHeader]);
			out_header_brush		= new SolidBrush(ColorValues[ChatColorType.OutgouingHeader]);
			delim_pen				= new Pen(ColorValues[ChatColorType.Delim]);

			inc_brush				= new SolidBrush(ColorValues[ChatColorType.IncomingBack]);
			out_brush				= new SolidBrush(ColorValues[ChatColorType.OutgouingBack]);
			sys_info_brush			= new SolidBrush(ColorValues[ChatColorType.SysInfoBack]);
			auth_brush				= new SolidBrush(ColorValues[ChatColorType.AuthReq]);
			sel_brush				= new SolidBrush(ColorValues[ChatColorType.Selection]);
			hist_inc_bush			= new SolidBrush(ColorValues[ChatColorType.HistInc]);
			hist_out_brush			= new SolidBrush(ColorValues[ChatColorType.HistOutg]);
			sel_pen					= new Pen(ColorValues[ChatColorType.DefaultText]);
		}

		private void ScrollBarValueChanged(Object sender, EventArgs e)
		{
			hint_text	= null;
			BufferedInvalidate();
		}

		/// <summary>
		/// Renders the whole visible area into the shared bitmap, then copies it to the screen in
		/// one draw.
		/// </summary>
		private void BufferedInvalidate()
		{
			if(paint_locked)
			{
				return;
			}

			// Draw on buffer bitmap and then on screen
			Bitmap buffer	= GetBitmap(GetGrWidth(), GetGrHeight());
			Graphics buffer_gr	= Graphics.FromImage(buffer);
			PaintOnGraphics(buffer_gr);
			buffer_gr.Dispose();
			Graphics screen_gr	= this.CreateGraphics();
			screen_gr.DrawImage(buffer, 0, 0);
			screen_gr.Dispose();
		}

		/// <summary>
		/// Total content height, taken as the bottom of the last message without a trailing
		/// delimiter; 0 for an empty list.
		/// </summary>
		private int GetDataHeight()
		{
			if(coords2 == null || coords2.Length == 0)
			{
				return 0;
			}

			return coords2[coords2.Length - 1];
		}

		/// <summary>
		/// Scrolling is on only when the content is taller than the control. A page is one control
		/// height and a small step a sixteenth of it, so a height of 320 gives 20.
		/// </summary>
		private void SetScrollbarValues()
		{
			int gr_hei	= GetGrHeight();
			int data_hei	= GetDataHeight();

			if(data_hei > gr_hei)
			{
				scroll_bar.Enabled	= true;
				scroll_bar.Minimum	= 0;
				scroll_bar.Maximum	= data_hei;
				scroll_bar.LargeChange	= gr_hei;
				scroll_bar.SmallChange	= gr_hei / 16;
			}
			else
			{
				// Value is reset before disabling, so the content draws from the top.
				scroll_bar.Value		= 0;
				scroll_bar.Enabled		= false;
			}
		}

		private Message GetItem(int index)
		{
			return (Message)(items[index]);
		}

		/// <summary>
		/// Pins the scrollbar to the right edge over the full height; GetGrWidth leaves out this
		/// strip.
		/// </summary>
		private void SetScrollbarPos()
		{
			scroll_bar.Left		= ClientRectangle.Right - scroll_bar.Width;
			scroll_bar.Top		= ClientRectangle.Top;
			scroll_bar.Height	= ClientRectangle.Height;
		}

		/// <summary>
		/// Keeps the shared bitmap while its width and height match the request, and otherwise
		/// replaces it with a new one of the requested size.
		/// </summary>
		static Bitmap GetBitmap(int width, int height)
		{
			if(buffer_bitmap == null || buffer_bitmap.Width != width || buffer_bitmap.Height != height)
			{
				if(buffer_bitmap != null)
				{
					buffer_bitmap	= null;
					GC.Collect();
				}
				buffer_bitmap	= new Bitmap(width, height);
			}

			return buffer_bitmap;
		}

		/// <summary>
		/// Paints the messages that overlap the viewport: the background, the content offset by the
		/// margins, the current-message frame in Message mode, and a delimiter line in the
		/// one-pixel gap after each message. The area below them is filled with the control's back
		/// color, and the hint is drawn last.
		/// </summary>
		private void PaintOnGraphics(Graphics g)
		{
			if(colors_changed)
			{
				CreateGraphicsData();
				colors_changed	= false;
			}

			// Paint list
			// Paint only visible!!!
			Selection sel_values;
			Rectangle clip_rect		= new Rectangle(0, 0, GetGrWidth(), GetGrHeight());
			int top					= scroll_bar.Value;
			int index_item1, index_item2;
			int i1					= 0;
			int item_ypos;
			int item_end_ypos		= 0;
			int col_wid				= GetGrWidth();
			int col_hei				= GetGrHeight();

			visible_objects.Clear();

			bool have_indexes		= GetItemIndexes(top, top + col_hei,
				out index_item1, out index_item2);

			GetRealSelection(out sel_values);

			if(have_indexes)
			{
				for(int mi = index_item1; mi <= index_item2; mi++)
				{
					item_ypos			= coords1[mi] - top;
					item_end_ypos		= coords2[mi] - top;

					// GetItemIndexes can return a wider range than needed, so messages wholly
					// above or below the viewport are skipped here.
					if(item_end_ypos < 0)
					{
						continue;
					}

					if(item_ypos > col_hei)
					{
						break;
					}
					Message mess		= (Message)(items[mi]);
					mess.GetHeight(g, this);
					g.FillRectangle(GetBackBrush(mess.Type), i1, item_ypos, col_wid, item_end_ypos - item_ypos);
					mess.Paint(g, i1 + horiz_ident, item_ypos + indent_size, this,
						ref sel_values, clip_rect, mi);
					// Draw selection
					switch(sel_type)
					{
						case ChatSelectType.Message:
							if(mi == curr_item_index)
							{
								g.DrawRectangle(sel_pen, new Rectangle(0, item_ypos, col_wid -1, item_end_ypos - item_ypos - 1));
							}
							break;
					}
					if(use_delim)
					{
						g.DrawLine(delim_pen, 0, item_end_ypos, col_wid, item_end_ypos);
						// item_end_ypos then marks where the fill of the remaining area starts.
						item_end_ypos++;
					}
				}
			}
			else
			{
				item_ypos	= item_end_ypos	= 0;
			}

			// Paint whole remaining area
			if(item_end_ypos < col_hei)
			{
				g.FillRectangle(ctrl_back_brush, i1, item_end_ypos, col_wid, col_hei - item_end_ypos);
			}

			ShowHint(g);
		}

		/// <summary>
		/// Copies the selection with begin before end, swapping the two when the drag went
		/// backward, then steps begin.pos back by one unless it is 0. When no selection is in use,
		/// the copy is returned unordered.
		/// </summary>
		private void GetRealSelection(out Selection data)
		{
			data		= selection;
			data.used	= selection.used;
			// Order begin and end
			if(!selection.used)
			{
				return;
			}

			if(selection.begin > selection.end)
			{
				data.begin	= selection.end;
				data.end	= selection.begin;
			}

			if(data.begin.pos != 0)
			{
				data.begin.pos--;
			}
		}

		/// <summary>
		/// Finds a range of indexes that covers every message overlapping content coordinates crd1
		/// to crd2, possibly wider, and callers check each candidate. A negative BinarySearch
		/// result is the complement of the next larger index, so negating it gives that index plus
		/// one. For example, with coords1 {0, 35, 80}, coords2 {34, 79, 120} and crd1 = crd2 = 50,
		/// the coords2 search returns -2, giving index1 = 2 - 1 = 1. The coords1 search returns -3,
		/// giving index2 = 3 + 1 = 4, which is clamped to 2.
		/// </summary>
		private bool GetItemIndexes(int crd1, int crd2, out int index1, out int index2)
		{
			if(coords1 == null || coords1.Length == 0)
			{
				index1 = index2		= -1;
				return false;
			}

			index1		= Array.BinarySearch(coords2, crd1);
			index2		= Array.BinarySearch(coords1, crd2);
			if(index1 < 0)
			{
				index1	= -index1;
			}
			if(index2 < 0)
			{
				index2	= -index2;
			}

			index1--;
			index2++;

			// Correct to bounds
			int arr_size	= items.Count;
			if(index1 < 0)
			{
				index1	= 0;
			}
			if(index2 >= arr_size)
			{
				index2	= arr_size - 1;
			}

			return true;
		}

		/// <summary>
		/// Long press fired: the timer runs once, detaches this handler, and shows the text menu
		/// for this instance at the press point.
		/// </summary>
		private void CMTimerTick(object sender, EventArgs e)
		{
			tmr_context_menu.Enabled	= false;
			tmr_context_menu.Tick		-= new EventHandler(CMTimerTick);
			ConfigureContextMenu(ContestMenuMode.Text);
			cont_menu_control			= this;
			mn_main.Show(this, new Point(last_mouse_x, last_mouse_y));
			last_mouse_x				= last_mouse_y = -1;
		}

		/// <summary>
		/// Scrolls by SmallChange every 200 ms while the last pointer position is outside the
		/// control vertically, then re-extends the selection at that position. Stops at either
		/// end of the scroll range.
		/// </summary>
		private void SelTimerTick(object sender, EventArgs e)
		{
			if(!scroll_bar.Enabled)
			{
				return;
			}

			int new_val	= scroll_bar.Value;
			if(last_mouse_y < 0)
			{
				new_val	-= scroll_bar.SmallChange;
			}
			if(last_mouse_y > base.Height)
			{
				new_val	+= scroll_bar.SmallChange;
			}
			// The upper clamp keeps the last page in view; content 1000 pixels tall with a
			// 300-pixel page allows at most 701.
			new_val	= Math.Max(scroll_bar.Minimum,
				Math.Min(new_val, scroll_bar.Maximum - scroll_bar.LargeChange + 1));
			if(scroll_bar.Value != new_val)
			{
				scroll_bar.Value	= new_val;
				ProcessMouseMove(last_mouse_x, last_mouse_y);
			}
		}

		/// <summary>
		/// Width left for text and painting, to the left of the scrollbar.
		/// </summary>
		private int GetGrWidth()
		{
			return (Width - scroll_bar.Width);
		}

		private int GetGrHeight()
		{
			return Height;
		}
		/// <summary>
		/// SysInfo, AuthReq and incoming history share the incoming header brush; any unlisted type
		/// gets null.
		/// </summary>
		private Brush GetHeaderBrush(ChatMessageType item_type)
		{
			switch(item_type)
			{
				case ChatMessageType.Incoming:
				case ChatMessageType.SysInfo:
				case ChatMessageType.AuthReq:
				case ChatMessageType.HistIncoming:
				return inc_header_brush;

				case ChatMessageType.Outgouing:
				case ChatMessageType.HistOutgouing:
				return out_header_brush;

				default:
				return null;
			}
		}

		/// <summary>
		/// Scrolls as little as needed to show the current message: to its top if it starts above
		/// the viewport, otherwise so that its bottom meets the viewport's bottom. A message that
		/// covers the whole viewport is left alone. With a viewport of 100 to 300 and a message at
		/// 250 to 350, the offset becomes 350 - 200 = 150. Nothing happens when there is no current
		/// message or scrolling is off.
		/// </summary>
		private void AdjustViewPoint()
		{
			// scroll client area
			if(curr_item_index == -1)
			{
				return;
			}

			if(!scroll_bar.Enabled)
			{
				return;
			}

			int gr_yhei		= GetGrHeight();
			int mess_crd1	= coords1[curr_item_index];
			int mess_crd2	= coords2[curr_item_index];

			int vp_y1		= scroll_bar.Value;
			int vp_y2		= vp_y1 + gr_yhei;

			if(mess_crd1 <= vp_y1 && mess_crd2 >= vp_y2)
			{
				return;
			}

			int move_point	= scroll_bar.Value;
			if(mess_crd1 < vp_y1)
			{
				move_point	= mess_crd1;
			}
			else if(mess_crd2 > vp_y2)
			{
				move_point	= mess_crd2 - gr_yhei;
			}

			if(move_point < 0)
			{
				move_point	= 0;
			}
			if(move_point > scroll_bar.Maximum)
			{
				move_point	= scroll_bar.Maximum;
			}

			scroll_bar.Value	= move_point;
		}
		#endregion
	}
}
