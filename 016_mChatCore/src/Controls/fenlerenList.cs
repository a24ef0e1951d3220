using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace mChat.Controls
{
	/// <summary>A row of a fenlerenList: its text (wrapped) on its colour, Width x Height pixels.</summary>
	public class fenlerenListItem
	{
		public string Text;
		public Color BackColor;
		public int Top, Width, Height;
	}

	/// <summary>
	/// The scrolling part of a fenlerenList. Its contents panel holds the rows one under another
	/// from y = 0; callers put their own controls on contents over the rows.
	/// </summary>
	public class fenlerenListMessages : Panel
	{
		public Panel contents = new Panel();

		public fenlerenListMessages()
		{
			AutoScroll = true;
			contents.Location = new Point(0, 0);
			Controls.Add(contents);
		}
	}

	/// <summary>
	/// A list of text rows that scrolls (the rows of a service registration form).
	/// </summary>
	public class fenlerenList : Control
	{
		public fenlerenListMessages Messages = new fenlerenListMessages();
		private List<fenlerenListItem> items = new List<fenlerenListItem>();

		public fenlerenList()
		{
			Messages.Dock = DockStyle.Fill;
			Messages.contents.Paint += new PaintEventHandler(Contents_Paint);
			Controls.Add(Messages);
		}

		/// <summary>Adds a row under the last one, as high as its text needs.</summary>
		public fenlerenListItem AddItem(string text, Color back)
		{
			fenlerenListItem item = new fenlerenListItem();
			item.Text = text ?? "";
			item.BackColor = back;
			item.Width = ContentsWidth;
			item.Top = 0;
			foreach (fenlerenListItem i in items)
				item.Top += i.Height;
			int h = Font.Height;
			if (item.Text.Length > 0)
				using (Bitmap bmp = new Bitmap(1, 1))
				using (Graphics g = Graphics.FromImage(bmp))
					h = Math.Max(h, (int)Math.Ceiling(g.MeasureString(item.Text, Font, Math.Max(1, item.Width - 4)).Height));
			item.Height = h + 6;
			items.Add(item);
			Messages.contents.Height = item.Top + item.Height;
			Messages.contents.Invalidate();
			return item;
		}

		/// <summary>Room for a vertical scroll bar is always kept, so rows do not change width.</summary>
		private int ContentsWidth
		{
			get { return Math.Max(1, ClientSize.Width - SystemInformation.VerticalScrollBarWidth); }
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			Messages.contents.Width = ContentsWidth;
		}

		private void Contents_Paint(object sender, PaintEventArgs e)
		{
			using (SolidBrush text = new SolidBrush(ForeColor))
				foreach (fenlerenListItem item in items)
				{
					Rectangle r = new Rectangle(0, item.Top, item.Width, item.Height);
					using (SolidBrush b = new SolidBrush(item.BackColor))
						e.Graphics.FillRectangle(b, r);
					e.Graphics.DrawLine(SystemPens.ControlDark, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
					e.Graphics.DrawString(item.Text, Font, text, new RectangleF(2, r.Y + 3, r.Width - 4, r.Height - 3));
				}
		}
	}
}
