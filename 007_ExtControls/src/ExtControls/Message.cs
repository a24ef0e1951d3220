using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;

namespace ExtControls
{
	/// <summary>
	/// One entry of a ChatControl. It keeps its text runs as they were added, lays them out in
	/// lines of elements for a width, and holds the plain text that selection positions count in
	/// (a line end is one character there, '\n'). Positions given to Paint and CalcSelData are
	/// relative to the top-left corner of the text.
	/// </summary>
	class Message
	{
		// A piece of text as it was added; RefillText lays all of them out again.
		private class Run
		{
			public string			text;		// null for a line end
			public Element.ElType	type;
			public bool				smiles;
			public bool				in_text;	// a line end that is part of the text
		}

		private class Line
		{
			public int	top;
			public int	height;
		}

		// Web and mail addresses; punctuation at their end is left to the text.
		static readonly Regex	link_regex	= new Regex(
			@"(?:(?:https?|ftp)://|www\.)[^\s<>""]+|(?:mailto:)?[\w.+-]+@[\w-]+(?:\.[\w-]+)+",
			RegexOptions.IgnoreCase);
		static readonly char[]	link_tail	= ".,;:!?)]}'\"".ToCharArray();

		// Below this the control has no real width yet, and nothing is wrapped.
		const int				no_wrap		= 1 << 24;

		// Exact widths, trailing spaces counted, so that words drawn side by side join up.
		static readonly StringFormat	str_format;

		ChatMessageType		type;
		List<Run>			runs		= new List<Run>();
		List<Element>		elements	= new List<Element>();
		List<Line>			lines		= new List<Line>();
		StringBuilder		text		= new StringBuilder();

		// Layout state
		Graphics			lay_g;
		int					wrap_width;
		int					cur_x;
		int					last_font_height;

		static Message()
		{
			str_format	= (StringFormat)StringFormat.GenericTypographic.Clone();
			str_format.FormatFlags	|= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
		}

		public Message(ChatMessageType type)
		{
			this.type	= type;
			ClearLayout();
		}

		public ChatMessageType Type
		{
			get{ return type; }
		}

		#region Building

		/// <summary>
		/// Adds text of the given kind and lays it out behind what is there. Header text is taken
		/// as it is; other text is split into words, links and (when smiles_enabled and the
		/// control has smileys) smileys, the longest code winning.
		/// </summary>
		public void ParseAndAddText(string text, Graphics g, int wrap_width, ChatGrData data,
			Element.ElType type, Font font, bool smiles_enabled)
		{
			Run run		= new Run();
			run.text	= (text == null ? "" : text);
			run.type	= type;
			run.smiles	= smiles_enabled;
			runs.Add(run);

			SetWrapWidth(wrap_width);
			LayRun(run, g, data, font, smiles_enabled);
		}

		/// <summary>
		/// Ends the current line. With in_text the line end is also part of the message text (and
		/// of copied text); without it only the layout breaks.
		/// </summary>
		public void AddLF(bool in_text)
		{
			Run run		= new Run();
			run.in_text	= in_text;
			runs.Add(run);

			AddLineEnd(in_text);
		}

		/// <summary>
		/// Lays out every run again with new fonts or width. In chat messages smiles_enabled
		/// decides for the message text; header runs and system messages keep what they were
		/// added with.
		/// </summary>
		public void RefillText(Graphics g, Font text_font, Font header_font, int wrap_width,
			ChatGrData data, bool smiles_enabled)
		{
			ClearLayout();
			SetWrapWidth(wrap_width);

			foreach(Run run in runs)
			{
				if(run.text == null)
				{
					AddLineEnd(run.in_text);
					continue;
				}

				bool header	= (run.type == Element.ElType.Header);
				LayRun(run, g, data, header ? header_font : text_font,
					(IsChat() && !header) ? smiles_enabled : run.smiles);
			}
		}

		private bool IsChat()
		{
			return type == ChatMessageType.Incoming || type == ChatMessageType.Outgouing ||
				type == ChatMessageType.HistIncoming || type == ChatMessageType.HistOutgouing;
		}

		private void SetWrapWidth(int width)
		{
			wrap_width	= (width > 0 ? width : no_wrap);
		}

		private void ClearLayout()
		{
			elements.Clear();
			lines.Clear();
			lines.Add(new Line());
			text.Length	= 0;
			cur_x		= 0;
		}

		private void LayRun(Run run, Graphics g, ChatGrData data, Font font, bool smiles_enabled)
		{
			lay_g				= g;
			last_font_height	= FontHeight(font);

			string s	= run.text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ');
			if(run.type == Element.ElType.Header)
			{
				AddPlain(s, run.type, font, null);
				return;
			}

			ChatSmilesData smiles	= (smiles_enabled ? data.GetSmiles() : null);
			if(smiles != null && !smiles.Usable)
			{
				smiles	= null;
			}

			Font link_font	= data.GetElemFont(type, Element.ElType.Link);
			if(link_font == null)
			{
				link_font	= font;
			}

			int pos	= 0;
			foreach(Match m in link_regex.Matches(s))
			{
				string link	= m.Value.TrimEnd(link_tail);
				if(m.Index < pos || link.Length == 0)
				{
					continue;
				}

				AddPlain(s.Substring(pos, m.Index - pos), run.type, font, smiles);
				AddWord(link, Element.ElType.Link, link_font, link);
				pos		= m.Index + link.Length;
			}
			AddPlain(s.Substring(pos), run.type, font, smiles);
		}

		/// <summary>
		/// Splits text into words (the letters and the spaces after them, so lines break after
		/// spaces), line ends and smileys.
		/// </summary>
		private void AddPlain(string s, Element.ElType type, Font font, ChatSmilesData smiles)
		{
			int word_start	= 0;
			int i			= 0;
			while(i < s.Length)
			{
				int index, length;
				if(s[i] == '\n')
				{
					AddWord(s.Substring(word_start, i - word_start), type, font, null);
					AddLineEnd(true);
					i++;
					word_start	= i;
				}
				else if(smiles != null && smiles.Find(s, i, out index, out length))
				{
					AddWord(s.Substring(word_start, i - word_start), type, font, null);
					AddSmile(s.Substring(i, length), index, smiles);
					i			+= length;
					word_start	= i;
				}
				else
				{
					if(s[i] != ' ' && i > word_start && s[i - 1] == ' ')
					{
						AddWord(s.Substring(word_start, i - word_start), type, font, null);
						word_start	= i;
					}
					i++;
				}
			}
			AddWord(s.Substring(word_start), type, font, null);
		}

		/// <summary>
		/// Places a word, on a new line when it does not fit behind the last one. A word wider
		/// than a whole line is cut where it stops fitting.
		/// </summary>
		private void AddWord(string word, Element.ElType type, Font font, string link)
		{
			while(word.Length != 0)
			{
				// Spaces at the end may hang over the edge.
				int need	= Measure(word.TrimEnd(' '), font);
				if(cur_x != 0 && cur_x + need > wrap_width)
				{
					NewLine();
				}

				int fit	= word.Length;
				if(need > wrap_width)
				{
					fit	= 1;
					while(fit < word.Length &&
						Measure(word.Substring(0, fit + 1).TrimEnd(' '), font) <= wrap_width)
					{
						fit++;
					}
				}

				Element el	= new Element(type);
				el.text		= word.Substring(0, fit);
				el.link		= link;
				el.width	= Measure(el.text, font);
				el.height	= FontHeight(font);
				Place(el, el.text);

				word		= word.Substring(fit);
			}
		}

		private void AddSmile(string code, int index, ChatSmilesData smiles)
		{
			if(cur_x != 0 && cur_x + smiles.Width > wrap_width)
			{
				NewLine();
			}

			Element el	= new Element(Element.ElType.Other);
			el.text		= code;
			el.smile	= index;
			el.width	= smiles.Width;
			el.height	= smiles.Height;
			Place(el, code);
		}

		private void AddLineEnd(bool in_text)
		{
			Element el	= new Element(Element.ElType.Other);
			el.line_end	= true;
			el.height	= last_font_height;
			Place(el, in_text ? "\n" : "");
			NewLine();
		}

		private void Place(Element el, string chars)
		{
			Line line	= lines[lines.Count - 1];
			el.line		= lines.Count - 1;
			el.x		= cur_x;
			el.start	= text.Length;
			el.length	= chars.Length;
			text.Append(chars);
			elements.Add(el);

			cur_x		+= el.width;
			if(el.height > line.height)
			{
				line.height	= el.height;
			}
		}

		private void NewLine()
		{
			Line last	= lines[lines.Count - 1];
			Line line	= new Line();
			line.top	= last.top + last.height;
			lines.Add(line);
			cur_x		= 0;
		}

		private int Measure(string s, Font font)
		{
			if(s.Length == 0)
			{
				return 0;
			}
			return (int)Math.Ceiling(lay_g.MeasureString(s, font, PointF.Empty, str_format).Width);
		}

		private int FontHeight(Font font)
		{
			return (int)Math.Ceiling(font.GetHeight(lay_g));
		}

		#endregion

		#region Reading

		/// <summary>
		/// Height of the laid-out text, without margins.
		/// </summary>
		public int GetHeight(Graphics g, ChatGrData data)
		{
			Line last	= lines[lines.Count - 1];
			return last.top + last.height;
		}

		/// <summary>
		/// The whole text, with "\r\n" line ends and without the closing one.
		/// </summary>
		public string GetText()
		{
			StringBuilder sb	= new StringBuilder();
			AppendText(sb, 0, TrimmedEnd(text.Length));
			return sb.ToString();
		}

		/// <summary>
		/// Appends the part of this message (number index) that sel covers.
		/// </summary>
		public void GetText(Selection sel, StringBuilder sb, int index)
		{
			int from, to;
			if(GetSelRange(ref sel, index, out from, out to))
			{
				AppendText(sb, from, TrimmedEnd(to));
			}
		}

		/// <summary>
		/// Finds the character at (x, y) and sets sd.pos just after it. A point beside or below
		/// the text takes the nearest character of the nearest line. False when the message has
		/// no characters.
		/// </summary>
		public bool CalcSelData(Graphics g, int x, int y, ChatGrData data, ref SelectionData sd)
		{
			lay_g	= g;

			// The line under y, or the nearest one that has characters.
			int line_index	= -1;
			for(int li = 0; li < lines.Count; li++)
			{
				if(!LineHasChars(li))
				{
					continue;
				}
				line_index	= li;
				if(y < lines[li].top + lines[li].height)
				{
					break;
				}
			}
			if(line_index == -1)
			{
				return false;
			}

			Element last	= null;
			int hit			= -1;
			foreach(Element el in elements)
			{
				if(el.line != line_index || el.length == 0)
				{
					continue;
				}

				if(x < el.x + el.width || (last == null && x < el.x))
				{
					hit	= CharAt(el, x - el.x, data);
					break;
				}
				last	= el;
			}
			if(hit == -1)
			{
				hit	= last.start + last.length - 1;
			}

			sd.pos	= hit + 1;
			return true;
		}

		/// <summary>
		/// Draws the text with its top-left corner at (x, y), with the selected characters on the
		/// selection brush, and registers links and smileys as clickable objects.
		/// </summary>
		public void Paint(Graphics g, int x, int y, ChatGrData data, ref Selection sel,
			Rectangle clip, int index)
		{
			lay_g	= g;

			int sel_from, sel_to;
			bool have_sel			= GetSelRange(ref sel, index, out sel_from, out sel_to);
			ChatSmilesData smiles	= data.GetSmiles();

			foreach(Element el in elements)
			{
				Line line	= lines[el.line];
				int top		= y + line.top;
				if(top >= clip.Bottom || top + line.height <= clip.Top)
				{
					continue;
				}

				// Elements stand on the bottom of their line.
				int ex		= x + el.x;
				int ey		= top + line.height - el.height;
				Font font	= data.GetElemFont(type, el.type);

				if(have_sel && el.length != 0 && el.start < sel_to && el.start + el.length > sel_from)
				{
					int x0	= CharX(el, font, Math.Max(sel_from, el.start) - el.start);
					int x1	= CharX(el, font, Math.Min(sel_to, el.start + el.length) - el.start);
					g.FillRectangle(data.GetSelectionBrush(), ex + x0, top, x1 - x0, line.height);
				}

				if(el.smile != -1)
				{
					if(smiles != null)
					{
						smiles.PaintImage(g, el.smile, ex, ey);
					}
					data.AddVisibleObject(ex, ey, ex + el.width, ey + el.height, el.text,
						new ChatControlObj.OnClickD(data.OnShowText));
				}
				else if(el.text.Length != 0)
				{
					g.DrawString(el.text, font, data.GetTextBrush(type, el.type), ex, ey, str_format);
					if(el.type == Element.ElType.Link)
					{
						data.AddVisibleObject(ex, ey, ex + el.width, ey + el.height, el.link,
							new ChatControlObj.OnClickD(data.OnLinkHit));
					}
				}
			}
		}

		/// <summary>
		/// The characters [from, to) of this message that sel covers; a smiley is taken whole.
		/// </summary>
		private bool GetSelRange(ref Selection sel, int index, out int from, out int to)
		{
			from	= to	= 0;
			if(!sel.used || index < sel.begin.message || index > sel.end.message)
			{
				return false;
			}

			from	= (index == sel.begin.message ? sel.begin.pos : 0);
			to		= (index == sel.end.message ? sel.end.pos : text.Length);
			from	= Math.Max(0, Math.Min(from, text.Length));
			to		= Math.Max(0, Math.Min(to, text.Length));

			foreach(Element el in elements)
			{
				if(el.smile == -1)
				{
					continue;
				}
				if(from > el.start && from < el.start + el.length)
				{
					from	= el.start;
				}
				if(to > el.start && to < el.start + el.length)
				{
					to		= el.start + el.length;
				}
			}

			return from < to;
		}

		// The closing line end of the message is left out of copied text.
		private int TrimmedEnd(int to)
		{
			if(to == text.Length && to > 0 && text[to - 1] == '\n')
			{
				to--;
			}
			return to;
		}

		private void AppendText(StringBuilder sb, int from, int to)
		{
			for(int i = from; i < to; i++)
			{
				if(text[i] == '\n')
				{
					sb.Append("\r\n");
				}
				else
				{
					sb.Append(text[i]);
				}
			}
		}

		private bool LineHasChars(int line_index)
		{
			foreach(Element el in elements)
			{
				if(el.line == line_index && el.length != 0)
				{
					return true;
				}
			}
			return false;
		}

		// The character of el at dx pixels from its left edge.
		private int CharAt(Element el, int dx, ChatGrData data)
		{
			if(el.smile != -1 || el.line_end)
			{
				return el.start + el.length - 1;
			}

			Font font	= data.GetElemFont(type, el.type);
			for(int k = 1; k < el.length; k++)
			{
				if(dx < Measure(el.text.Substring(0, k), font))
				{
					return el.start + k - 1;
				}
			}
			return el.start + el.length - 1;
		}

		// Pixels from the left edge of el to its character k.
		private int CharX(Element el, Font font, int k)
		{
			if(k <= 0)
			{
				return 0;
			}
			if(k >= el.length || el.smile != -1)
			{
				return el.width;
			}
			return Math.Min(Measure(el.text.Substring(0, k), font), el.width);
		}

		#endregion
	}
}
