using System.Drawing;
using System.Windows.Forms;

namespace ExtControls
{
    /// <summary>
    /// The grid members that the callers use besides those in DrawGrid.cs: the grid line colour and
    /// switch, the cell rectangle and the hook for the current cell.
    /// </summary>
    public partial class DrawGrid
    {
        /// <summary>
        /// The pen the grid lines are drawn with; starts as the shared gray pen.
        /// </summary>
        private Pen linesPen = ExtGraphics.grayPen;

        /// <summary>
        /// Colour of the grid lines
        /// </summary>
        public Color LinesColor
        {
            get { return this.linesPen.Color; }
            set
            {
                // The shared pen belongs to ExtGraphics and must stay usable for others.
                if (this.linesPen != ExtGraphics.grayPen) this.linesPen.Dispose();
                this.linesPen = new Pen(value);
                this.Invalidate();
            }
        }

        /// <summary>
        /// Should gridlines be drawn? Each line takes one pixel after its row or column.
        /// </summary>
        public bool ShowGridLines
        {
            get { return this.showGridLines; }
            set
            {
                if (this.showGridLines == value) return;
                this.showGridLines = value;

                // The lines change how many rows and columns fit
                this.setVertScrollBarValues(false);
                this.setHorizScrollBarValues(false);
                this.rearangeScrollBars();
                this.Invalidate();
            }
        }

        /// <summary>
        /// Rectangle of a cell relative to the top-left visible cell, including its grid line
        /// pixel. Unless realRect is set, with RowSelect the rectangle spans the whole row.
        /// Cells before leftCol or topRow give an empty rectangle at the origin.
        /// </summary>
        protected void getCellRect(int col, int row, out Rectangle rect, bool realRect)
        {
            int x0 = 0, x1 = 0;

            if (!realRect && this.rowSelect) col = this.ColCount - 1;
            for (int i = this.leftCol; i <= col; ++i)
            {
                x0 = x1;
                x1 = x0 + this.colWidths[i] + (this.showGridLines ? 1 : 0);
            }

            if (!realRect && this.rowSelect) x0 = 0;

            int y0 = 0, y1 = 0;
            for (int i = this.topRow; i <= row; ++i)
            {
                y0 = y1;
                y1 = y0 + this.rowHeights[i] + (this.showGridLines ? 1 : 0);
            }

            rect = new Rectangle(x0, y0, x1 - x0, y1 - y0);
        }

        /// <summary>
        /// The arrow keys move the current cell (OnKeyDown), so desktop Windows Forms must hand
        /// them to the grid instead of moving the focus to the next control with them.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// Called while painting the current cell, so a derived grid can show what the cell
        /// holds (the smiley grid puts the smiley's text in the title bar).
        /// </summary>
        protected virtual void OnSmileChange_IxriLor(int col, int row)
        { }
    }

    /*
     * More useful objects for drawing
     */
    public partial class ExtGraphics
    {
        public static readonly Brush hint_bush = new SolidBrush(Color.LightYellow);
        public static readonly Brush link_brush = new SolidBrush(Color.Blue);

        /// <summary>
        /// Disposes old_brush (if any) and returns a new solid brush; never pass a shared one.
        /// </summary>
        public static Brush createBrush(Brush old_brush, Color color)
        {
            if (old_brush != null) old_brush.Dispose();
            return new SolidBrush(color);
        }

        /// <summary>
        /// Disposes old_pen (if any) and returns a new pen; never pass a shared one.
        /// </summary>
        public static Pen createPen(Pen old_pen, Color color)
        {
            if (old_pen != null) old_pen.Dispose();
            return new Pen(color);
        }

        /// <summary>
        /// Disposes old_font (if any) and returns a new Arial font.
        /// </summary>
        public static Font createFont(Font old_font, int size, FontStyle style)
        {
            if (old_font != null) old_font.Dispose();
            return new Font("Arial", size, style);
        }

        /// <summary>
        /// Draws a check box in r: a white box with a gray frame and, when checked, a blue tick.
        /// </summary>
        public static void drawChecker(Graphics g, Rectangle r, bool isChecked)
        {
            g.FillRectangle(whiteBrush, r);
            g.DrawRectangle(grayPen, r);
            if (!isChecked) return;

            int len = r.Width;
            int nOffset = (len / 3 + 1);
            Point[] polygon = new Point[4];
            int x = r.Left + r.Width / 3;
            int y = r.Bottom - nOffset / 2;
            polygon[0] = new Point(x, (2 * y + nOffset) / 2);
            polygon[1] = new Point(r.Right - 1, r.Top + r.Height / 10);
            polygon[2] = new Point(x, (2 * y - nOffset) / 2);
            polygon[3] = new Point(r.Left + 1, r.Top + r.Height / 3);
            g.FillPolygon(blueBrush, polygon);
        }
    }
}
