using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using mChat.Core;

namespace mChat.Controls.fenlerenView
{
	/// <summary>
	/// A look for the rows or items of a view: font and colours.
	/// </summary>
	public class fenlerenViewTemplate
	{
		public Font DefaultFont = new Font("Tahoma", 8, FontStyle.Regular);
		public Color TextColor = Color.Black, BackColor = Color.Empty;

		public void SetColors(Color text, Color back)
		{
			TextColor = text;
			BackColor = back;
		}
	}

	/// <summary>
	/// A row of a fenlerenViewTree: a group or an item. Text may hold "&lt;b&gt;...&lt;/b&gt;";
	/// BeforeText holds inline images "*IMGn,m" drawn before the text.
	/// </summary>
	public class fenlerenViewTreeNode
	{
		public string Text = "";
		public string BeforeText = "";
		private int imageIndex;
		public object Tag;

		/// <summary>The row's icon in the tree's image strip; a new one is drawn at once.</summary>
		public int ImageIndex
		{
			get { return imageIndex; }
			set
			{
				imageIndex = value;
				if (owner != null && owner.tree != null)
					owner.tree.Invalidate();
			}
		}
		public bool Visible = true;
		public bool IsGroup;
		public bool Collapsed;
		internal fenlerenViewTreeNode parent;
		internal fenlerenViewNodeCollection owner;
		internal List<fenlerenViewTreeNode> children = new List<fenlerenViewTreeNode>();
		internal int animation = -1, animationParam, animFrame, animTick, animCycle;

		public int ChildCount
		{
			get { return children.Count; }
		}

		/// <summary>
		/// The rows of the tree this node is in, by their index in it; a group's children follow
		/// the group.
		/// </summary>
		public fenlerenViewNodeCollection Nodes
		{
			get { return owner; }
		}

		/// <summary>Puts a node under this group, after its last child.</summary>
		public void Add(fenlerenViewTreeNode node)
		{
			node.parent = this;
			children.Add(node);
			if (owner != null)
				owner.InsertChild(this, node);
		}

		/// <summary>
		/// Starts animation number animation of the tree's NodesAnimation on this row (drawn over
		/// its icon while the tree's AnimationEnabled is set); param is kept for the animation.
		/// </summary>
		public void AnimationIndex(int animation, int param)
		{
			this.animation = animation;
			animationParam = param;
			animFrame = animTick = animCycle = 0;
			if (owner != null && owner.tree != null)
				owner.tree.StartAnimation(this);
		}
	}

	/// <summary>
	/// All rows of a tree in one flat list: a group is followed by its children.
	/// </summary>
	public class fenlerenViewNodeCollection
	{
		private List<fenlerenViewTreeNode> list = new List<fenlerenViewTreeNode>();
		internal fenlerenViewTree tree;

		public List<fenlerenViewTreeNode> Values
		{
			get { return list; }
		}

		public int Count
		{
			get { return list.Count; }
		}

		public fenlerenViewTreeNode this[int index]
		{
			get { return list[index]; }
		}

		public int GetIndex(fenlerenViewTreeNode node)
		{
			return list.IndexOf(node);
		}

		public void Add(fenlerenViewTreeNode node)
		{
			node.owner = this;
			list.Add(node);
			foreach (fenlerenViewTreeNode child in node.children)
			{
				child.owner = this;
				list.Add(child);
			}
		}

		internal void InsertChild(fenlerenViewTreeNode group, fenlerenViewTreeNode node)
		{
			node.owner = this;
			list.Remove(node);
			int i = list.IndexOf(group);
			if (i < 0)
				return;
			list.Insert(i + group.children.Count, node);
		}

		/// <summary>Takes a row out of the tree (a group with its children).</summary>
		public void Remove(fenlerenViewTreeNode node)
		{
			if (node.parent != null)
			{
				node.parent.children.Remove(node);
				node.parent = null;
			}
			list.Remove(node);
			foreach (fenlerenViewTreeNode child in node.children)
				list.Remove(child);
		}

		public void Clear()
		{
			list.Clear();
		}
	}

	/// <summary>
	/// The contact list: rows of itemHeight pixels, groups over the full width and their shown
	/// children flowing row by row through ColumnsCount columns; groups that collapse, status
	/// icons from the Images strip, a scroll bar when the rows do not fit, keys and clicks.
	/// </summary>
	public class fenlerenViewTree : Control
	{
		/// <summary>A shown row: its node, its line and column, and how many columns it spans.</summary>
		protected class Slot
		{
			public fenlerenViewTreeNode node;
			public int row, col, span;
		}

		protected int itemHeight;
		public fenlerenViewNodeCollection Nodes = new fenlerenViewNodeCollection();
		public List<fenlerenViewTemplate> templates = new List<fenlerenViewTemplate>();
		public Bitmap Images;
		public Bitmap Background;
		public int ColumnsCount = 1;
		public bool HideEmptyGroup;
		public bool AnimationEnabled;
		public BorderStyle BorderStyle;
		public Hashtable NodesAnimation = new Hashtable();
		public event EventHandler OnNodeClick;
		private fenlerenViewTreeNode selectedNode;
		private Color defaultBackColor = Color.White;
		protected List<Slot> slots = new List<Slot>();
		private int rowCount, topRow;
		private VScrollBar scroll = new fenlerenViewScrollBar();
		private bool scrolling, scrollShown;
		private Timer animTimer = new Timer();
		private List<fenlerenViewTreeNode> animated = new List<fenlerenViewTreeNode>();
		protected StringFormat format = new StringFormat(StringFormat.GenericTypographic);
		private Font boldFont, boldOf;

		public fenlerenViewTree(Rectangle bounds, int itemHeight)
		{
			this.itemHeight = Math.Max(1, itemHeight);
			Nodes.tree = this;
			templates.Add(new fenlerenViewTemplate());
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
			format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
			BackColor = defaultBackColor;
			scroll.Visible = false;
			scroll.TabStop = false;
			scroll.Width = 12;
			scroll.Dock = DockStyle.Right;
			scroll.ValueChanged += new EventHandler(Scroll_ValueChanged);
			Controls.Add(scroll);
			animTimer.Interval = 150;
			animTimer.Tick += new EventHandler(AnimTimer_Tick);
			Bounds = bounds;
		}

		public new Color DefaultBackColor
		{
			get { return defaultBackColor; }
			set { defaultBackColor = value; BackColor = value; }
		}

		public fenlerenViewTreeNode SelectedNode
		{
			get { return selectedNode; }
			set
			{
				selectedNode = value;
				UpdateLayout();
				int i = SlotOf(value);
				if (i >= 0)
					EnsureVisible(slots[i].row);
				Invalidate();
			}
		}

		/// <summary>Lays the rows out again (shown rows, scroll range) and redraws.</summary>
		public void ForceRefreshItems()
		{
			UpdateLayout();
			Invalidate();
		}

		/// <summary>Redraws (the rows are laid out again as well, as nodes may have changed).</summary>
		public void RefreshItems()
		{
			UpdateLayout();
			Invalidate();
		}

		protected void RaiseNodeClick()
		{
			if (OnNodeClick != null)
				OnNodeClick(this, EventArgs.Empty);
		}

		#region Layout

		/// <summary>Whether a node has a row: visible, its group open, a group not empty when HideEmptyGroup.</summary>
		protected bool IsShown(fenlerenViewTreeNode node)
		{
			if (!node.Visible)
				return false;
			if (node.IsGroup)
			{
				if (!HideEmptyGroup)
					return true;
				foreach (fenlerenViewTreeNode child in node.children)
					if (child.Visible)
						return true;
				return false;
			}
			if (node.parent != null)
				return node.parent.Visible && !node.parent.Collapsed;
			return true;
		}

		/// <summary>
		/// After the rows were made anew (a reload), the selection moves to the new row of the
		/// same contact (Tag) or group (text).
		/// </summary>
		private void KeepSelection()
		{
			if (selectedNode == null || Nodes.GetIndex(selectedNode) >= 0)
				return;
			foreach (fenlerenViewTreeNode node in Nodes.Values)
				if (node.IsGroup == selectedNode.IsGroup && (selectedNode.Tag != null ? node.Tag == selectedNode.Tag : node.Text == selectedNode.Text))
				{
					selectedNode = node;
					return;
				}
		}

		protected void UpdateLayout()
		{
			KeepSelection();
			slots.Clear();
			int cols = Math.Max(1, ColumnsCount);
			int row = 0, col = 0;
			fenlerenViewTreeNode flow = null;
			foreach (fenlerenViewTreeNode node in Nodes.Values)
			{
				if (!IsShown(node))
					continue;
				Slot s = new Slot();
				s.node = node;
				if (node.IsGroup)
				{
					if (col > 0)
						row++;
					s.row = row++;
					s.span = cols;
					col = 0;
					flow = node;
				}
				else
				{
					// Rows of another group (or none) start on a new line.
					if (col > 0 && node.parent != flow)
					{
						row++;
						col = 0;
					}
					flow = node.parent;
					s.row = row;
					s.col = col++;
					s.span = 1;
					if (col >= cols)
					{
						col = 0;
						row++;
					}
				}
				slots.Add(s);
			}
			rowCount = col > 0 ? row + 1 : row;
			int vis = VisibleRows;
			bool need = rowCount > vis;
			scrolling = true;
			if (need)
			{
				scroll.Minimum = 0;
				scroll.Maximum = rowCount - 1;
				scroll.LargeChange = vis;
				scroll.SmallChange = 1;
			}
			topRow = need ? Math.Max(0, Math.Min(topRow, rowCount - vis)) : 0;
			if (need)
				scroll.Value = topRow;
			scrollShown = need;
			scroll.Visible = need;
			scrolling = false;
		}

		private Rectangle ContentRect
		{
			get
			{
				Rectangle r = ClientRectangle;
				if (BorderStyle != BorderStyle.None)
					r.Inflate(-1, -1);
				if (scrollShown)
					r.Width -= scroll.Width;
				return r;
			}
		}

		protected int VisibleRows
		{
			get
			{
				int h = ClientSize.Height - (BorderStyle != BorderStyle.None ? 2 : 0);
				return Math.Max(1, h / itemHeight);
			}
		}

		protected Rectangle SlotRect(Slot s)
		{
			Rectangle c = ContentRect;
			int cols = Math.Max(1, ColumnsCount);
			int w = c.Width / cols;
			int x = c.X + s.col * w;
			int width = (s.col + s.span >= cols) ? c.Right - x : w * s.span;
			return new Rectangle(x, c.Y + (s.row - topRow) * itemHeight, width, itemHeight);
		}

		protected int SlotOf(fenlerenViewTreeNode node)
		{
			if (node == null)
				return -1;
			for (int i = 0; i < slots.Count; i++)
				if (slots[i].node == node)
					return i;
			return -1;
		}

		protected void EnsureVisible(int row)
		{
			int vis = VisibleRows;
			int t = topRow;
			if (row < t)
				t = row;
			if (row >= t + vis)
				t = row - vis + 1;
			SetTopRow(t);
		}

		private void SetTopRow(int t)
		{
			t = Math.Max(0, Math.Min(t, rowCount - VisibleRows));
			if (t == topRow)
				return;
			topRow = t;
			if (scrollShown)
			{
				scrolling = true;
				scroll.Value = topRow;
				scrolling = false;
			}
			Invalidate();
		}

		private void Scroll_ValueChanged(object sender, EventArgs e)
		{
			if (scrolling)
				return;
			topRow = scroll.Value;
			ScrollChanged();
			Invalidate();
		}

		/// <summary>Called when the user scrolled the rows.</summary>
		protected virtual void ScrollChanged()
		{
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			UpdateLayout();
		}

		#endregion

		#region Painting

		protected Font BoldFont
		{
			get
			{
				Font f = templates[0].DefaultFont;
				if (boldOf != f)
				{
					if (boldFont != null)
						boldFont.Dispose();
					boldFont = new Font(f, FontStyle.Bold);
					boldOf = f;
				}
				return boldFont;
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			UpdateLayout();
			using (SolidBrush b = new SolidBrush(defaultBackColor))
				g.FillRectangle(b, ClientRectangle);
			if (Background != null)
				g.DrawImage(Background, 0, 0, Background.Width, Background.Height);
			Rectangle c = ContentRect;
			foreach (Slot s in slots)
			{
				Rectangle r = SlotRect(s);
				if (r.Bottom <= c.Top || r.Top >= c.Bottom)
					continue;
				System.Drawing.Drawing2D.GraphicsState state = g.Save();
				g.SetClip(Rectangle.Intersect(r, c), System.Drawing.Drawing2D.CombineMode.Intersect);
				DrawRow(g, s.node, r, s.node == selectedNode);
				g.Restore(state);
			}
			if (BorderStyle != BorderStyle.None)
				g.DrawRectangle(SystemPens.ControlDark, 0, 0, Width - 1, Height - 1);
			base.OnPaint(e);
		}

		/// <summary>Draws one row: the group mark or the icon, the BeforeText images and the text.</summary>
		protected virtual void DrawRow(Graphics g, fenlerenViewTreeNode node, Rectangle r, bool selected)
		{
			fenlerenViewTemplate t = templates[0];
			Color fore = t.TextColor;
			if (selected)
			{
				g.FillRectangle(SystemBrushes.Highlight, r);
				fore = SystemColors.HighlightText;
			}
			else if (!t.BackColor.IsEmpty)
				using (SolidBrush b = new SolidBrush(t.BackColor))
					g.FillRectangle(b, r);
			int x = r.X + 2;
			if (node.IsGroup)
			{
				DrawGroupMark(g, node, x, r, fore);
				x += 12;
			}
			else
			{
				if (node.parent != null && ColumnsCount < 2)
					x += 6;
				DrawIcon(g, node.ImageIndex, x, r);
				if (node.animation >= 0 && AnimationEnabled)
					DrawAnimation(g, node, x, r);
				x += 18;
			}
			x = DrawBeforeText(g, node.BeforeText, x, r, fore);
			DrawMarkup(g, node.Text, x, r, fore);
		}

		protected void DrawGroupMark(Graphics g, fenlerenViewTreeNode node, int x, Rectangle r, Color c)
		{
			int cy = r.Y + r.Height / 2;
			Point[] p;
			if (node.Collapsed)
				p = new Point[] { new Point(x + 2, cy - 4), new Point(x + 6, cy), new Point(x + 2, cy + 4) };
			else
				p = new Point[] { new Point(x, cy - 2), new Point(x + 8, cy - 2), new Point(x + 4, cy + 2) };
			using (SolidBrush b = new SolidBrush(c))
				g.FillPolygon(b, p);
		}

		protected void DrawIcon(Graphics g, int index, int x, Rectangle r)
		{
			if (Images == null || index < 0 || (index + 1) * 16 > Images.Width)
				return;
			g.DrawImage(Images, new Rectangle(x, r.Y + (r.Height - 16) / 2, 16, 16), new Rectangle(index * 16, 0, 16, 16), GraphicsUnit.Pixel);
		}

		private void DrawAnimation(Graphics g, fenlerenViewTreeNode node, int x, Rectangle r)
		{
			fenlerenAnimatedSmile a = NodesAnimation[node.animation] as fenlerenAnimatedSmile;
			if (a == null || a.smiley == null)
				return;
			g.DrawImage(a.smiley, new Rectangle(x, r.Y + (r.Height - a.Height) / 2, a.Width, a.Height), new Rectangle(node.animFrame * a.Width, 0, a.Width, a.Height), GraphicsUnit.Pixel);
		}

		/// <summary>
		/// Draws BeforeText: "*IMGn,m" draws image n of the Images strip followed by a gap of m
		/// pixels; other words are drawn as text. Returns the x after it.
		/// </summary>
		protected int DrawBeforeText(Graphics g, string before, int x, Rectangle r, Color c)
		{
			if (String.IsNullOrEmpty(before))
				return x;
			foreach (string word in before.Split(' '))
			{
				if (word.Length == 0)
					continue;
				if (word.StartsWith("*IMG"))
				{
					string[] p = word.Substring(4).Split(',');
					int n, m = 0;
					if (Int32.TryParse(p[0], out n))
					{
						if (p.Length > 1)
							Int32.TryParse(p[1], out m);
						DrawIcon(g, n, x, r);
						x += 16 + Math.Max(0, m);
						continue;
					}
				}
				x = DrawMarkup(g, word + " ", x, r, c);
			}
			return x;
		}

		/// <summary>Draws text with "&lt;b&gt;...&lt;/b&gt;" parts in bold; returns the x after it.</summary>
		protected int DrawMarkup(Graphics g, string text, int x, Rectangle r, Color c)
		{
			if (String.IsNullOrEmpty(text))
				return x;
			Font regular = templates[0].DefaultFont;
			float fx = x;
			int y = r.Y + (r.Height - regular.Height) / 2;
			int depth = 0, pos = 0;
			using (SolidBrush b = new SolidBrush(c))
				while (pos < text.Length)
				{
					int open = text.IndexOf("<b>", pos, StringComparison.OrdinalIgnoreCase);
					int close = text.IndexOf("</b>", pos, StringComparison.OrdinalIgnoreCase);
					int next = text.Length, skip = 0, change = 0;
					if (open >= 0 && (close < 0 || open < close))
					{
						next = open;
						skip = 3;
						change = 1;
					}
					else if (close >= 0)
					{
						next = close;
						skip = 4;
						change = -1;
					}
					if (next > pos)
					{
						string part = text.Substring(pos, next - pos);
						Font f = depth > 0 ? BoldFont : regular;
						g.DrawString(part, f, b, fx, y, format);
						fx += g.MeasureString(part, f, PointF.Empty, format).Width;
						if (fx > r.Right)
							break;
					}
					depth = Math.Max(0, depth + change);
					pos = next + skip;
				}
			return (int)Math.Ceiling(fx);
		}

		#endregion

		#region Animation

		internal void StartAnimation(fenlerenViewTreeNode node)
		{
			if (!AnimationEnabled || !(NodesAnimation[node.animation] is fenlerenAnimatedSmile))
			{
				node.animation = -1;
				return;
			}
			if (!animated.Contains(node))
				animated.Add(node);
			animTimer.Enabled = true;
			Invalidate();
		}

		private void AnimTimer_Tick(object sender, EventArgs e)
		{
			for (int i = animated.Count - 1; i >= 0; i--)
			{
				fenlerenViewTreeNode node = animated[i];
				fenlerenAnimatedSmile a = node.animation >= 0 ? NodesAnimation[node.animation] as fenlerenAnimatedSmile : null;
				if (a == null || !AnimationEnabled)
				{
					node.animation = -1;
					animated.RemoveAt(i);
					continue;
				}
				int ticks = node.animFrame < a.FramesTiming.Count ? a.FramesTiming[node.animFrame] : 1;
				if (++node.animTick < ticks)
					continue;
				node.animTick = 0;
				if (++node.animFrame < a.FramesCount)
					continue;
				node.animFrame = 0;
				if (++node.animCycle >= a.MaxWorkCycles)
				{
					node.animation = -1;
					animated.RemoveAt(i);
				}
			}
			if (animated.Count == 0)
				animTimer.Enabled = false;
			Invalidate();
		}

		#endregion

		#region Keys and mouse

		protected override bool IsInputKey(Keys keyData)
		{
			switch (keyData & Keys.KeyCode)
			{
				case Keys.Up:
				case Keys.Down:
				case Keys.Left:
				case Keys.Right:
				case Keys.Return:
					return true;
			}
			return base.IsInputKey(keyData);
		}

		/// <summary>The KeyDown handlers run first; then the arrows move the selection and Enter opens or closes a group.</summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (!e.Handled)
				HandleKey(e);
		}

		protected virtual void HandleKey(KeyEventArgs e)
		{
			UpdateLayout();
			if (slots.Count == 0)
				return;
			int i = SlotOf(selectedNode);
			if (i < 0)
			{
				if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
				{
					SelectedNode = NearestShown(selectedNode);
					e.Handled = true;
				}
				return;
			}
			Slot s = slots[i];
			switch (e.KeyCode)
			{
				case Keys.Up:
					SelectRow(s.row - 1, s.col);
					break;
				case Keys.Down:
					SelectRow(s.row + 1, s.col);
					break;
				case Keys.Left:
					if (s.node.IsGroup && !s.node.Collapsed)
						Toggle(s.node);
					else if (i > 0)
						SelectedNode = slots[i - 1].node;
					break;
				case Keys.Right:
					if (s.node.IsGroup && s.node.Collapsed)
						Toggle(s.node);
					else if (i < slots.Count - 1)
						SelectedNode = slots[i + 1].node;
					break;
				case Keys.Return:
					if (s.node.IsGroup)
						Toggle(s.node);
					break;
				default:
					return;
			}
			e.Handled = true;
		}

		/// <summary>The shown node nearest before node in the list (the first one if none).</summary>
		private fenlerenViewTreeNode NearestShown(fenlerenViewTreeNode node)
		{
			int n = node == null ? -1 : Nodes.GetIndex(node);
			for (int j = n; j >= 0; j--)
				if (SlotOf(Nodes[j]) >= 0)
					return Nodes[j];
			return slots[0].node;
		}

		/// <summary>Selects the row of line row in column col (or the nearest one left of it).</summary>
		private void SelectRow(int row, int col)
		{
			Slot found = null;
			foreach (Slot s in slots)
				if (s.row == row && s.col <= col)
					found = s;
			if (found != null)
				SelectedNode = found.node;
		}

		protected void Toggle(fenlerenViewTreeNode group)
		{
			group.Collapsed = !group.Collapsed;
			UpdateLayout();
			int i = SlotOf(group);
			if (i >= 0)
				EnsureVisible(slots[i].row);
			Invalidate();
		}

		protected Slot SlotAt(Point p)
		{
			foreach (Slot s in slots)
				if (SlotRect(s).Contains(p))
					return s;
			return null;
		}

		/// <summary>A click selects a row; on a group it opens or closes it, on an item it raises OnNodeClick.</summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			Focus();
			UpdateLayout();
			Slot s = SlotAt(new Point(e.X, e.Y));
			if (s == null || e.Button != MouseButtons.Left)
				return;
			SelectedNode = s.node;
			RowClick(s, SlotRect(s), new Point(e.X, e.Y));
		}

		protected virtual void RowClick(Slot s, Rectangle r, Point p)
		{
			if (s.node.IsGroup)
				Toggle(s.node);
			else
				RaiseNodeClick();
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			SetTopRow(topRow - Math.Sign(e.Delta) * 3);
			ScrollChanged();
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				animTimer.Dispose();
				format.Dispose();
				if (boldFont != null)
					boldFont.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
