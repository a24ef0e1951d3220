/*
 * Shows a tree of nodes as rows of the DrawGrid base. A hidden root holds the top-level nodes.
 * buildTree walks the tree depth-first and lists each node whose ancestors are all expanded.
 * RowCount then follows that list, so grid row n draws visibleItems[n]. Column 0 draws the indent,
 * a plus/minus box and text; other columns go to OnDrawTreeItem first, and text comes from
 * OnGetVTCellText. Clicking column 0 toggles expansion, and the node's Expanded setter rebuilds
 * the list.
 */
using System.Collections;
using System.Drawing;

namespace ExtControls
{
    /// <summary>
    /// A tree drawn on a DrawGrid; only the currently visible nodes are kept as rows.
    /// </summary>
    public class VirtualTree : DrawGrid
    {
        /// <summary>
        /// Invisible root: it is never listed itself and its Level is never set; only its
        /// descendants become rows.
        /// </summary>
        private VirtualTreeNode rootNode;
        private int indentSize;
        /// <summary>
        /// Flattened visible nodes in display order; the list index equals the grid row.
        /// </summary>
        private ArrayList visibleItems = new ArrayList();

        protected readonly Font textFont = new Font(FontFamily.GenericSansSerif, 9f, FontStyle.Regular);
        protected readonly Font textBoldFont = new Font(FontFamily.GenericSansSerif, 9f, FontStyle.Bold);
        protected readonly Brush textBrush = new SolidBrush(Color.Black);

        private Pen plusPen = new Pen(Color.Gray);

        public VirtualTree()
        {
            this.rootNode = new VirtualTreeNode(this);
            // Rows stand for visible nodes, and there are none yet (the grid starts with 500 rows);
            // a paint before buildTree must find no rows.
            this.RowCount = 0;
            // Rows become 12/10 of the measured text height and the indent is half a row, e.g.
            // text height 15 gives 12*15/10 + 0.5 = 18.5, so rows of 18 and an indent of 9.
            this.configureRowHeight(12, 10);
            this.indentSize = this.DefaultRowHeight / 2;
        }

        public void addNode(VirtualTreeNode root, VirtualTreeNode node)
        {
            // A null parent means a top-level node under the hidden root.
            if (root == null) root = this.rootNode;

            // Adding does not touch the visible list; buildTree must run before the new node can
            // appear as a row.
            root.add(node);
        }

        public VirtualTreeNode createAndAddNode(VirtualTreeNode root, object data)
        {
            VirtualTreeNode node = new VirtualTreeNode(this, data);
            this.addNode(root, node);
            return node;
        }

        /// <summary>
        /// Rebuilds the list of visible nodes and updates the number of rows
        /// </summary>
        public void buildTree()
        {
            // Clearing is required because the recursive buildTree only appends. The RowCount
            // setter then clamps the current row into the new count and updates the scrollbar.
            this.visibleItems.Clear();
            this.buildTree(this.rootNode, 0);
            this.RowCount = this.visibleItems.Count;
            // Needed because the RowCount setter returns early without repainting when the count
            // is unchanged, yet the rows may now hold different nodes.
            this.Invalidate();
        }

        protected VirtualTreeNode getVisibleItem(int row)
        {
            // row must lie in 0..getVisibleItemsCount()-1, or ArrayList throws.
            return (VirtualTreeNode)this.visibleItems[row];
        }

        protected int getVisibleItemsCount()
        {
            return this.visibleItems.Count;
        }

        /// <summary>
        /// Sets the row height to numerator/denominator of the text height
        /// </summary>
        protected void configureRowHeight(int numerator, int denominator)
        {
            // Measures a single '#' in the regular font on a Graphics of this control; adding 0.5
            // before the int cast rounds to nearest. The DefaultRowHeight setter then resets every
            // row's height.
            Graphics g = this.CreateGraphics();
            this.DefaultRowHeight = (int)(numerator * g.MeasureString("#", this.textFont).Height / denominator + 0.5);
            g.Dispose();
        }

        private void buildTree(VirtualTreeNode root, int level)
        {
            int count = root.Count;
            for (int i = 0; i < count; i++)
            {
                VirtualTreeNode node = root[i];
                // Level is rewritten on each rebuild, so a node moved to another parent only
                // indents correctly after buildTree.
                node.Level = level;
                this.visibleItems.Add(node);

                // A collapsed node hides its whole subtree, even descendants whose own Expanded
                // flag is true.
                if (node.Expanded) this.buildTree(node, level + 1);
            }
        }

        /// <summary>
        /// Return true once the cell is fully drawn, so drawCell skips the text step. It is only
        /// asked for columns other than 0.
        /// </summary>
        protected virtual bool OnDrawTreeItem(int col, object data, Graphics g, Rectangle rect)
        {
            return false;
        }

        /// <summary>
        /// Set text to a non-empty string to have it drawn, and boldText to pick the bold font;
        /// leaving text null or empty draws nothing.
        /// </summary>
        protected virtual void OnGetVTCellText(int col, object data, ref string text, ref bool boldText)
        { }

        protected virtual void OnCellClicked(int col, int row, int x, int y)
        { }

        protected override void cellClicked(int col, int row, int x, int y)
        {
            // DrawGrid only calls this for a cell hit in both axes, so row indexes a listed node.
            // Leaf nodes ignore the toggle, but OnCellClicked still fires. When it runs, the list
            // has already been rebuilt; rows up to the clicked one keep their nodes.
            if (col == 0)
            {
                VirtualTreeNode node = (VirtualTreeNode)this.visibleItems[row];
                if (node.Count != 0) node.Expanded = !node.Expanded;
            }

            this.OnCellClicked(col, row, x, y);
        }

        protected override void drawCell(Graphics g, int col, int row, Rectangle rect)
        {
            VirtualTreeNode node = (VirtualTreeNode)this.visibleItems[row];
            // Text starts a sixth of the row height in from the cell edge; column 0 adds Level *
            // indentSize.
            int textX = rect.Left + this.DefaultRowHeight / 6;

            if (col == 0)
            {
                textX += node.Level * this.indentSize;

                // Draw the plus/minus box for nodes with children
                if (node.Count != 0)
                {
                    // The box is 3/5 of the row height, bumped to an even size, e.g. height 15
                    // gives 9, then 10, so the centre lands on a whole pixel.
                    int boxSize = 3 * this.DefaultRowHeight / 5;
                    if (boxSize % 2 == 1) boxSize++;

                    int left = textX;
                    int right = left + boxSize;
                    int top = (rect.Top + rect.Bottom - boxSize) / 2;
                    int bottom = top + boxSize;
                    g.DrawRectangle(this.plusPen, left, top, right - left, bottom - top);

                    // The arm is a third of the box (10 gives 3). The horizontal bar is always
                    // drawn, and the vertical one only when collapsed, which turns the minus into
                    // a plus.
                    int arm = boxSize / 3;
                    int centerX = (left + right) / 2;
                    int centerY = (top + bottom) / 2;
                    g.DrawLine(this.plusPen, centerX - arm, centerY, centerX + arm, centerY);
                    if (!node.Expanded)
                        g.DrawLine(this.plusPen, centerX, centerY - arm, centerX, centerY + arm);

                    // Text moves past the box plus a quarter-row gap; leaves get no such shift, so
                    // their text starts where a sibling's box would.
                    textX += boxSize + this.DefaultRowHeight / 4;
                }
            }
            else
            {
                // If the subclass drew the cell, the text step is skipped; otherwise drawing falls
                // through to text.
                if (this.OnDrawTreeItem(col, node.Data, g, rect)) return;
            }

            string text = null;
            bool boldText = false;
            this.OnGetVTCellText(col, node.Data, ref text, ref boldText);

            if (text != null && text.Length != 0)
            {
                Font font = boldText ? this.textBoldFont : this.textFont;
                int textHeight = (int)(g.MeasureString(text, font).Height + 0.5);

                Rectangle textRect = new Rectangle();
                textRect.X = textX;
                // Centres the text vertically by its measured height; the rectangle runs to the
                // cell's right and bottom edges.
                textRect.Y = (rect.Top + rect.Bottom - textHeight) / 2;
                textRect.Width = rect.Right - textRect.Left;
                textRect.Height = rect.Bottom - textRect.Y;

                g.DrawString(text, font, this.textBrush, textRect);
            }
        }
    }
}
