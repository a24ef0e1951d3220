using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using mChat.Core;

namespace mChat.Controls.fenlerenView
{
	/// <summary>
	/// Kind of a settings row (the type field of a row: 1, 2 or 3; 0 is a caption row).
	/// </summary>
	public enum fenlerenViewControlTypes
	{
		Label = 0, fenlerenVC_ONSELECTACTIVATE = Label,
		CheckBox = 1,
		TextBox = 2,
		ComboBox = 3
	}

	/// <summary>
	/// The Tag of a settings row: the row split at '|' (value[1] is the configuration key), its
	/// kind and the value chosen.
	/// </summary>
	public class fenlerenViewTreeSettingsData
	{
		public string[] value;
		public fenlerenViewControlTypes ControlStyle;
		public string selected_value;
	}

	/// <summary>
	/// The settings tree: rows "section|key|langKey|width|type|default[|choice...]" grouped by
	/// section, each showing its caption and, in the right width percent of the row, the value
	/// it has in the configuration. Enter or a click toggles a check box, opens a text box in
	/// place (Enter or leaving it ends the edit, Escape undoes it) or steps a list to its next
	/// choice; Left and Right step a list back and forth.
	/// </summary>
	public class fenlerenViewTreeSettings : fenlerenViewTree
	{
		private List<fenlerenViewTreeNode> added = new List<fenlerenViewTreeNode>();
		private TextBox editor;
		private fenlerenViewTreeNode editing;
		private string editOld;

		public fenlerenViewTreeSettings(Rectangle bounds, int itemHeight)
			: base(bounds, itemHeight)
		{
		}

		public void AddSettingsNode(string[] rows)
		{
			foreach (string row in rows)
			{
				string[] v = row.Split('|');
				if (v.Length < 6)
				{
					string[] w = new string[6];
					for (int i = 0; i < 6; i++)
						w[i] = i < v.Length ? v[i] : "";
					v = w;
				}
				fenlerenViewTreeNode group = null;
				foreach (fenlerenViewTreeNode n in Nodes.Values)
					if (n.IsGroup && (n.Tag as string) == v[0])
						group = n;
				if (group == null)
				{
					group = new fenlerenViewTreeNode();
					group.IsGroup = true;
					group.Tag = v[0];
					group.Text = "<b>" + v[0] + "</b>";
					Nodes.Add(group);
					added.Add(group);
				}
				fenlerenViewTreeSettingsData d = new fenlerenViewTreeSettingsData();
				d.value = v;
				int type;
				Int32.TryParse(v[4], out type);
				d.ControlStyle = Enum.IsDefined(typeof(fenlerenViewControlTypes), type) ? (fenlerenViewControlTypes)type : fenlerenViewControlTypes.Label;
				d.selected_value = (v[1] != "" && ConfigParser.Instance[v[1]] != null) ? ConfigParser.Instance[v[1]] : v[5];
				fenlerenViewTreeNode node = new fenlerenViewTreeNode();
				node.Text = ConfigParser.Instance.GetLangValue(v[2]);
				node.Tag = d;
				node.ImageIndex = -1;
				group.Add(node);
				added.Add(node);
			}
		}

		/// <summary>The rows (and new section rows) added since the last call.</summary>
		public fenlerenViewNodeCollection GetNodes()
		{
			fenlerenViewNodeCollection c = new fenlerenViewNodeCollection();
			c.Values.AddRange(added);
			added.Clear();
			return c;
		}

		private static fenlerenViewTreeSettingsData Data(fenlerenViewTreeNode node)
		{
			return node == null || node.IsGroup ? null : node.Tag as fenlerenViewTreeSettingsData;
		}

		/// <summary>The part of a row the value takes: width percent of it, on the right.</summary>
		private static Rectangle ValueRect(fenlerenViewTreeSettingsData d, Rectangle r)
		{
			int percent;
			if (!Int32.TryParse(d.value[3], out percent))
				percent = 30;
			percent = Math.Max(8, Math.Min(percent, 90));
			int w = r.Width * percent / 100;
			return new Rectangle(r.Right - w - 2, r.Y + 1, w, r.Height - 2);
		}

		private static bool IsTrue(string s)
		{
			return String.Equals(s, Boolean.TrueString, StringComparison.OrdinalIgnoreCase);
		}

		protected override void DrawRow(Graphics g, fenlerenViewTreeNode node, Rectangle r, bool selected)
		{
			fenlerenViewTreeSettingsData d = Data(node);
			if (d == null)
			{
				base.DrawRow(g, node, r, selected);
				return;
			}
			Color fore = templates[0].TextColor;
			if (selected)
			{
				g.FillRectangle(SystemBrushes.Highlight, r);
				fore = SystemColors.HighlightText;
			}
			if (d.ControlStyle == fenlerenViewControlTypes.Label)
			{
				DrawMarkup(g, node.Text, r.X + 8, r, fore);
				return;
			}
			Rectangle v = ValueRect(d, r);
			System.Drawing.Drawing2D.GraphicsState state = g.Save();
			g.SetClip(new Rectangle(r.X, r.Y, v.X - r.X - 2, r.Height), System.Drawing.Drawing2D.CombineMode.Intersect);
			DrawMarkup(g, node.Text, r.X + 8, r, fore);
			g.Restore(state);
			Font f = templates[0].DefaultFont;
			int ty = v.Y + (v.Height - f.Height) / 2;
			switch (d.ControlStyle)
			{
				case fenlerenViewControlTypes.CheckBox:
					int n = Math.Min(11, v.Height - 2);
					Rectangle box = new Rectangle(v.X + (v.Width - n) / 2, v.Y + (v.Height - n) / 2, n, n);
					g.FillRectangle(Brushes.White, box);
					g.DrawRectangle(Pens.Black, box);
					if (IsTrue(d.selected_value))
						using (Pen p = new Pen(Color.Black, 2))
							g.DrawLines(p, new Point[] { new Point(box.X + 2, box.Y + n / 2), new Point(box.X + n / 2 - 1, box.Bottom - 3), new Point(box.Right - 2, box.Y + 2) });
					break;
				case fenlerenViewControlTypes.TextBox:
					g.FillRectangle(Brushes.White, v);
					g.DrawRectangle(Pens.Gray, v);
					g.SetClip(v, System.Drawing.Drawing2D.CombineMode.Intersect);
					g.DrawString(d.selected_value ?? "", f, Brushes.Black, v.X + 2, ty, format);
					break;
				case fenlerenViewControlTypes.ComboBox:
					g.FillRectangle(Brushes.White, v);
					g.DrawRectangle(Pens.Gray, v);
					int cy = v.Y + v.Height / 2;
					g.FillPolygon(Brushes.Black, new Point[] { new Point(v.X + 2, cy), new Point(v.X + 6, cy - 4), new Point(v.X + 6, cy + 4) });
					g.FillPolygon(Brushes.Black, new Point[] { new Point(v.Right - 2, cy), new Point(v.Right - 6, cy - 4), new Point(v.Right - 6, cy + 4) });
					g.SetClip(new Rectangle(v.X + 8, v.Y, Math.Max(0, v.Width - 16), v.Height), System.Drawing.Drawing2D.CombineMode.Intersect);
					string s = d.selected_value ?? "";
					float w = g.MeasureString(s, f, PointF.Empty, format).Width;
					g.DrawString(s, f, Brushes.Black, Math.Max(v.X + 8, v.X + (v.Width - w) / 2), ty, format);
					break;
			}
		}

		#region Editing

		/// <summary>Steps a list row to its next (step 1) or previous (step -1) choice.</summary>
		private void Cycle(fenlerenViewTreeSettingsData d, int step)
		{
			int count = d.value.Length - 6;
			if (count <= 0)
				return;
			int i = Array.IndexOf(d.value, d.selected_value, 6) - 6;
			if (i < 0)
				i = step > 0 ? -1 : 0;
			i = ((i + step) % count + count) % count;
			d.selected_value = d.value[6 + i];
			Invalidate();
		}

		/// <summary>Does the action of a row: toggle a check box, edit a text, step a list.</summary>
		private void Activate(fenlerenViewTreeNode node, int step)
		{
			fenlerenViewTreeSettingsData d = Data(node);
			if (d == null)
				return;
			switch (d.ControlStyle)
			{
				case fenlerenViewControlTypes.CheckBox:
					d.selected_value = IsTrue(d.selected_value) ? Boolean.FalseString : Boolean.TrueString;
					Invalidate();
					break;
				case fenlerenViewControlTypes.TextBox:
					BeginEdit(node);
					break;
				case fenlerenViewControlTypes.ComboBox:
					Cycle(d, step);
					break;
			}
		}

		private void BeginEdit(fenlerenViewTreeNode node)
		{
			EndEdit(true);
			UpdateLayout();
			int i = SlotOf(node);
			if (i < 0)
				return;
			EnsureVisible(slots[i].row);
			fenlerenViewTreeSettingsData d = Data(node);
			Rectangle r = SlotRect(slots[i]);
			Rectangle v = ValueRect(d, r);
			// A narrow value gets a wider box while it is edited.
			int w = Math.Max(v.Width, r.Width / 2);
			if (editor == null)
			{
				editor = new TextBox();
				editor.BorderStyle = BorderStyle.FixedSingle;
				editor.KeyDown += new KeyEventHandler(Editor_KeyDown);
				editor.LostFocus += new EventHandler(Editor_LostFocus);
				editor.TextChanged += new EventHandler(Editor_TextChanged);
				Controls.Add(editor);
			}
			editing = null;
			editOld = d.selected_value;
			editor.Font = templates[0].DefaultFont;
			editor.Text = d.selected_value ?? "";
			editor.Bounds = new Rectangle(v.Right - w, r.Y + (r.Height - editor.Height) / 2, w, editor.Height);
			editing = node;
			editor.Visible = true;
			editor.BringToFront();
			editor.Focus();
			editor.SelectAll();
		}

		/// <summary>Ends an edit; the value has followed the text all along, unless it is undone.</summary>
		private void EndEdit(bool keep)
		{
			if (editing == null)
				return;
			fenlerenViewTreeSettingsData d = Data(editing);
			editing = null;
			if (!keep && d != null)
				d.selected_value = editOld;
			bool focused = editor.Focused;
			editor.Visible = false;
			if (focused)
				Focus();
			Invalidate();
		}

		private void Editor_TextChanged(object sender, EventArgs e)
		{
			fenlerenViewTreeSettingsData d = Data(editing);
			if (d != null)
				d.selected_value = editor.Text;
		}

		private void Editor_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Return:
					EndEdit(true);
					break;
				case Keys.Escape:
					EndEdit(false);
					break;
				case Keys.Up:
				case Keys.Down:
					EndEdit(true);
					HandleKey(new KeyEventArgs(e.KeyData));
					break;
				default:
					return;
			}
			e.Handled = true;
			e.SuppressKeyPress = true;
		}

		private void Editor_LostFocus(object sender, EventArgs e)
		{
			EndEdit(true);
		}

		protected override void ScrollChanged()
		{
			EndEdit(true);
		}

		#endregion

		protected override void HandleKey(KeyEventArgs e)
		{
			EndEdit(true);
			fenlerenViewTreeSettingsData d = Data(SelectedNode);
			if (d != null)
			{
				switch (e.KeyCode)
				{
					case Keys.Return:
					case Keys.Space:
						Activate(SelectedNode, 1);
						e.Handled = true;
						return;
					case Keys.Left:
					case Keys.Right:
						if (d.ControlStyle == fenlerenViewControlTypes.ComboBox)
						{
							Cycle(d, e.KeyCode == Keys.Right ? 1 : -1);
							e.Handled = true;
							return;
						}
						break;
				}
			}
			base.HandleKey(e);
		}

		protected override void RowClick(Slot s, Rectangle r, Point p)
		{
			EndEdit(true);
			fenlerenViewTreeSettingsData d = Data(s.node);
			if (d == null)
			{
				base.RowClick(s, r, p);
				return;
			}
			Rectangle v = ValueRect(d, r);
			// The left half of a list's value steps back, any other click steps on.
			Activate(s.node, (v.Contains(p) && p.X < v.X + v.Width / 2) ? -1 : 1);
		}
	}
}
