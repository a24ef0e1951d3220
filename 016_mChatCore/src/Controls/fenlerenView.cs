using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using mChat.Core;

namespace mChat.Controls.fenlerenView
{
	/// <summary>Text with smileys from the view's Images strip, ImagesHeight pixels high.</summary>
	public class fenlerenViewTemplateStringSmileys : fenlerenViewTemplate
	{
		public int ImagesHeight = 16;
	}

	/// <summary>
	/// An item of the chat log: a text (with colours) or a message, drawn with template n of the
	/// view (0 text, 1 text with smileys, 2 message: a header line with the sender's name and
	/// the time over the text with smileys).
	/// </summary>
	public class fenlerenViewItem
	{
		public string Text;
		public mChatMessage Message;
		public int Template;
		public Color ForeColor, BackColor;

		public fenlerenViewItem(mChatMessage msg, int template)
		{
			Message = msg;
			Template = template;
			Text = msg.msgtext;
		}

		public fenlerenViewItem(string text, int template, Color fore, Color back)
		{
			Text = text;
			Template = template;
			ForeColor = fore;
			BackColor = back;
		}
	}

	/// <summary>
	/// The scroll bar of a fenlerenView: Value is the first line shown and Maximum the first line
	/// shown at the end, so Value == Maximum means "at the end". A Value set out of range is
	/// taken as the nearest end.
	/// </summary>
	public class fenlerenViewScrollBar : VScrollBar
	{
		public fenlerenViewScrollBar()
		{
			// A click on it leaves the focus where it is (the chat input).
			SetStyle(ControlStyles.Selectable, false);
		}

		public new int Value
		{
			get { return base.Value; }
			set { base.Value = Math.Max(Minimum, Math.Min(value, Maximum)); }
		}
	}

	/// <summary>
	/// The chat log of the default view: items one under another, wrapped to the width, with a
	/// scroll bar that moves line by line. A click selects an item (SelectedText).
	/// </summary>
	public class fenlerenView : Control
	{
		/// <summary>A piece of a line: a text in a font and colour, or a smiley (image >= 0).</summary>
		private class Piece
		{
			public string text;
			public int image = -1;
			public Font font;
			public Color color;
			public float x, width;
		}

		/// <summary>A laid out line of an item; the last line of an item has a gap below it.</summary>
		private class Line
		{
			public fenlerenViewItem item;
			public List<Piece> pieces = new List<Piece>();
			public int height, gap;
		}

		private const int Margin = 2, ItemGap = 2;
		public List<fenlerenViewTemplate> templates = new List<fenlerenViewTemplate>();
		public List<fenlerenViewItem> Items = new List<fenlerenViewItem>();
		public Bitmap Images;
		public Bitmap Background;
		public bool AnimationEnabled;
		public bool ChangePositionAfterLastScroll;
		public fenlerenViewScrollBar ScrollBar = new fenlerenViewScrollBar();
		private List<Line> lines = new List<Line>();
		private fenlerenViewItem selected;
		private bool scrolling;
		private Bitmap measureBitmap = new Bitmap(1, 1);
		private Graphics measure;
		private StringFormat format = new StringFormat(StringFormat.GenericTypographic);
		private Font boldFont, boldOf;
		private bool hasScrollBar;
		private string smileysOf;
		private List<KeyValuePair<string, int>> smileys = new List<KeyValuePair<string, int>>();

		public fenlerenView(Rectangle bounds, bool scrollbar)
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
			SetStyle(ControlStyles.Selectable, false);
			TabStop = false;
			BackColor = Color.White;
			measure = Graphics.FromImage(measureBitmap);
			format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
			templates.Add(new fenlerenViewTemplate());
			templates.Add(new fenlerenViewTemplateStringSmileys());
			templates.Add(new fenlerenViewTemplate());
			ScrollBar.Minimum = 0;
			ScrollBar.Maximum = 0;
			ScrollBar.SmallChange = 1;
			ScrollBar.LargeChange = 1;
			ScrollBar.Width = 12;
			ScrollBar.TabStop = false;
			ScrollBar.Dock = DockStyle.Right;
			ScrollBar.Visible = hasScrollBar = scrollbar;
			ScrollBar.ValueChanged += new EventHandler(ScrollBar_ValueChanged);
			Controls.Add(ScrollBar);
			Bounds = bounds;
		}

		public fenlerenViewItem AddItem(string text, int template, Color fore, Color back)
		{
			fenlerenViewItem item = new fenlerenViewItem(text, template, fore, back);
			AddItem(item);
			return item;
		}

		public void AddItem(fenlerenViewItem item)
		{
			Items.Add(item);
			LayoutItem(item);
			UpdateScrollRange();
			Invalidate();
		}

		public void ForceScrollToEnd(bool refresh)
		{
			scrolling = true;
			ScrollBar.Value = ScrollBar.Maximum;
			scrolling = false;
			ChangePositionAfterLastScroll = false;
			if (refresh)
				Invalidate();
		}

		/// <summary>The text of the selected item (null if none); setting it changes that text.</summary>
		public string SelectedText
		{
			get { return selected != null ? selected.Text : null; }
			set
			{
				if (selected == null)
					return;
				selected.Text = value ?? "";
				LayoutAll();
			}
		}

		private void ScrollBar_ValueChanged(object sender, EventArgs e)
		{
			if (!scrolling)
				ChangePositionAfterLastScroll = ScrollBar.Value != ScrollBar.Maximum;
			Invalidate();
		}

		#region Layout

		private int TextWidth
		{
			get { return Math.Max(16, ClientSize.Width - (hasScrollBar ? ScrollBar.Width : 0) - 2 * Margin); }
		}

		private Font Bold
		{
			get
			{
				if (boldOf != Font)
				{
					if (boldFont != null)
						boldFont.Dispose();
					boldFont = new Font(Font, FontStyle.Bold);
					boldOf = Font;
				}
				return boldFont;
			}
		}

		/// <summary>The smiley codes of settings_smileys ("code index" pairs, '_' for a space), longest first.</summary>
		private void ReadSmileys()
		{
			string s = ConfigParser.Instance.settings_smileys ?? "";
			if (s == smileysOf)
				return;
			smileysOf = s;
			smileys.Clear();
			string[] p = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i + 1 < p.Length; i += 2)
			{
				int n;
				string code = p[i].Replace('_', ' ');
				if (Int32.TryParse(p[i + 1], out n) && !smileys.Exists(delegate(KeyValuePair<string, int> k) { return k.Key == code; }))
					smileys.Add(new KeyValuePair<string, int>(code, n));
			}
			smileys.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b) { return b.Key.Length.CompareTo(a.Key.Length); });
		}

		private int SmileySize
		{
			get { return ((fenlerenViewTemplateStringSmileys)templates[1]).ImagesHeight; }
		}

		private void LayoutAll()
		{
			bool end = ScrollBar.Value == ScrollBar.Maximum;
			lines.Clear();
			foreach (fenlerenViewItem item in Items)
				LayoutItem(item);
			UpdateScrollRange();
			if (end)
				ForceScrollToEnd(false);
			Invalidate();
		}

		private void LayoutItem(fenlerenViewItem item)
		{
			int first = lines.Count;
			Color fore = item.ForeColor.IsEmpty ? templates[Math.Min(item.Template, 2)].TextColor : item.ForeColor;
			if (item.Message != null)
			{
				bool sent = item.Message.direction == mChatMessageDirection.SendMessage || item.Message.direction == mChatMessageDirection.OutgoingEcho;
				Line header = NewLine(item);
				string name = item.Message.frommsg != null ? item.Message.frommsg.DisplayName : "";
				AddText(header, name ?? "", Bold, sent ? Color.FromArgb(160, 0, 0) : Color.FromArgb(0, 0, 160));
				if (!String.IsNullOrEmpty(item.Message.msgtime))
					AddText(header, " " + item.Message.msgtime, Font, Color.Gray);
				Wrap(item, item.Text, true, fore);
			}
			else
				Wrap(item, item.Text, item.Template == 1, fore);
			if (lines.Count == first)
				NewLine(item);
			lines[lines.Count - 1].gap = ItemGap;
		}

		private Line NewLine(fenlerenViewItem item)
		{
			Line l = new Line();
			l.item = item;
			l.height = Font.Height;
			lines.Add(l);
			return l;
		}

		private void AddText(Line l, string text, Font f, Color c)
		{
			Piece p = new Piece();
			p.text = text;
			p.font = f;
			p.color = c;
			p.x = LineWidth(l);
			p.width = measure.MeasureString(text, f, PointF.Empty, format).Width;
			l.pieces.Add(p);
		}

		private static float LineWidth(Line l)
		{
			if (l.pieces.Count == 0)
				return 0;
			Piece p = l.pieces[l.pieces.Count - 1];
			return p.x + p.width;
		}

		/// <summary>Lays text out in lines of the view's width, breaking at spaces (inside a word too long for a line).</summary>
		private void Wrap(fenlerenViewItem item, string text, bool withSmileys, Color c)
		{
			if (withSmileys && Images != null)
				ReadSmileys();
			int width = TextWidth;
			text = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
			foreach (string para in text.Split('\n'))
			{
				Line l = NewLine(item);
				foreach (object token in Tokens(para, withSmileys && Images != null))
				{
					int image = token is int ? (int)token : -1;
					string word = token as string;
					if (image >= 0)
					{
						int n = SmileySize;
						if (LineWidth(l) + n > width && l.pieces.Count > 0)
							l = NewLine(item);
						Piece p = new Piece();
						p.image = image;
						p.x = LineWidth(l);
						p.width = n + 1;
						l.pieces.Add(p);
						l.height = Math.Max(l.height, n);
						continue;
					}
					float w = measure.MeasureString(word, Font, PointF.Empty, format).Width;
					if (LineWidth(l) + w <= width)
					{
						AddText(l, word, Font, c);
						continue;
					}
					if (word == " ")
					{
						l = NewLine(item);
						continue;
					}
					if (l.pieces.Count > 0)
						l = NewLine(item);
					// A word wider than a line is cut where the line ends.
					while (measure.MeasureString(word, Font, PointF.Empty, format).Width > width && word.Length > 1)
					{
						int k = word.Length - 1;
						while (k > 1 && measure.MeasureString(word.Substring(0, k), Font, PointF.Empty, format).Width > width)
							k--;
						AddText(l, word.Substring(0, k), Font, c);
						word = word.Substring(k);
						l = NewLine(item);
					}
					AddText(l, word, Font, c);
				}
			}
		}

		/// <summary>The words, spaces and smileys (as their image numbers) of a line of text.</summary>
		private List<object> Tokens(string s, bool withSmileys)
		{
			List<object> tokens = new List<object>();
			int start = 0, i = 0;
			while (i < s.Length)
			{
				int image = -1, len = 0;
				if (withSmileys)
					foreach (KeyValuePair<string, int> k in smileys)
						if (String.CompareOrdinal(s, i, k.Key, 0, k.Key.Length) == 0 && (k.Value + 1) * Images.Height <= Images.Width)
						{
							image = k.Value;
							len = k.Key.Length;
							break;
						}
				if (image < 0 && s[i] != ' ')
				{
					i++;
					continue;
				}
				if (i > start)
					tokens.Add(s.Substring(start, i - start));
				if (image >= 0)
				{
					tokens.Add(image);
					i += len;
				}
				else
				{
					tokens.Add(" ");
					i++;
				}
				start = i;
			}
			if (i > start)
				tokens.Add(s.Substring(start, i - start));
			return tokens;
		}

		private int ViewHeight
		{
			get { return ClientSize.Height; }
		}

		/// <summary>Sets Maximum to the first line shown when the last line is at the bottom.</summary>
		private void UpdateScrollRange()
		{
			int h = 0, max = lines.Count;
			while (max > 0 && h + lines[max - 1].height + lines[max - 1].gap <= ViewHeight)
			{
				max--;
				h += lines[max].height + lines[max].gap;
			}
			scrolling = true;
			ScrollBar.Maximum = max;
			if (ScrollBar.Value > max)
				ScrollBar.Value = max;
			scrolling = false;
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			LayoutAll();
		}

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			LayoutAll();
		}

		#endregion

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			using (SolidBrush b = new SolidBrush(BackColor))
				g.FillRectangle(b, ClientRectangle);
			if (Background != null)
				g.DrawImage(Background, 0, 0, Background.Width, Background.Height);
			int right = ClientSize.Width - (hasScrollBar ? ScrollBar.Width : 0);
			int y = 0, selTop = -1, selBottom = -1;
			for (int i = ScrollBar.Value; i < lines.Count && y < ViewHeight; i++)
			{
				Line l = lines[i];
				if (!l.item.BackColor.IsEmpty)
					using (SolidBrush b = new SolidBrush(l.item.BackColor))
						g.FillRectangle(b, 0, y, right, l.height);
				foreach (Piece p in l.pieces)
				{
					if (p.image >= 0)
					{
						int n = Images.Height;
						g.DrawImage(Images, new Rectangle(Margin + (int)p.x, y + (l.height - SmileySize) / 2, SmileySize, SmileySize), new Rectangle(p.image * n, 0, n, n), GraphicsUnit.Pixel);
					}
					else
						using (SolidBrush b = new SolidBrush(p.color))
							g.DrawString(p.text, p.font, b, Margin + p.x, y + (l.height - p.font.Height) / 2, format);
				}
				if (l.item == selected)
				{
					if (selTop < 0)
						selTop = y;
					selBottom = y + l.height;
				}
				y += l.height + l.gap;
			}
			if (selTop >= 0)
				using (Pen p = new Pen(SystemColors.Highlight))
					g.DrawRectangle(p, 0, selTop, right - 1, selBottom - selTop - 1);
			base.OnPaint(e);
		}

		/// <summary>A click selects the item under it.</summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			int y = 0;
			for (int i = ScrollBar.Value; i < lines.Count && y < ViewHeight; i++)
			{
				y += lines[i].height + lines[i].gap;
				if (e.Y < y)
				{
					selected = lines[i].item;
					Invalidate();
					return;
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				measure.Dispose();
				measureBitmap.Dispose();
				format.Dispose();
				if (boldFont != null)
					boldFont.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
