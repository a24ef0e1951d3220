using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExtControls
{

    /// <summary>
    /// The DrawGrid makes it easy to create applications that need to draw themselves
    /// on a grid. It can contain a huge amount of cells. Scroll bars will appear if needed.
    /// 
    /// You can override the drawCell() member function to draw your own cells.
    /// </summary>
    public partial class DrawGrid : Control
    {
        // Variables ....................................................

        /// <summary>
        /// The number of rows the grid contains
        /// </summary>
        private int rowCount;

        /// <summary>
        /// The number of columns the grid contains
        /// </summary>
        private int colCount;

        /// <summary>
        /// The default height of the rows
        /// </summary>
        private int defaultRowHeight;

        /// <summary>
        /// Default width for columns
        /// </summary>
        private int defaultColWidth;

        /// <summary>
        /// The column of the cell that is highlighted as current
        /// </summary>
        private int col;

        /// <summary>
        /// The row of the cell that is highlighted as current
        /// </summary>
        private int row;

        /// <summary>
        /// The left most visible column
        /// </summary>
        private int leftCol;

        /// <summary>
        /// The top most visible row
        /// </summary>
        private int topRow;

        /// <summary>
        /// Array that holds the height of each individual row
        /// </summary>
        protected int[] rowHeights;

        /// <summary>
        /// Array that holds the width of each invidvidual column
        /// </summary>
        protected int[] colWidths;

        /// <summary>
        /// Should gridlines be drawn?
        /// </summary>
        private bool showGridLines;

        /// <summary>
        /// Should the whole row of the current cell be highlighted?
        /// </summary>
        private bool rowSelect;

        /// <summary>
        /// Used to save data before and after changes of the number of rows/columns
        /// </summary>
        private int storedCol;
        private int storedRow;
        private int storedLeftCol;
        private int storedTopRow;
        private int storedRowCount;
        private int storedColCount;

        /// <summary>
        /// The brush used when drawing the background of a currently
        /// selected cell (light gray; opaque, as desktop GDI+ honours alpha)
        /// </summary>
        private Brush brshSelectedCellBG = new SolidBrush(Color.FromArgb(0xE0, 0xE0, 0xE0));

        /// <summary>
        /// The vertical scrollbar of the grid
        /// </summary>
        private VScrollBar scrlbrVert = new VScrollBar();

        /// <summary>
        /// The horizontal scrollbar of the grid
        /// </summary>
        private HScrollBar scrlbrHoriz = new HScrollBar();

        /// <summary>
        /// The last x position the mouse was clicked
        /// </summary>
        private int lastMouseX = -1;

        /// <summary>
        /// That last y position the mouse was clicked
        /// </summary>
        private int lastMouseY = -1;


        /// <summary>
        /// Constructer
        /// </summary>
        public DrawGrid()
        {
            this.scrlbrVert.Width = OpenNETCF.Windows.Forms.SystemInformationEx.VerticalScrollBarWidth;
            this.scrlbrHoriz.Height = OpenNETCF.Windows.Forms.SystemInformationEx.HorizontalScrollBarHeight;
            
            this.Controls.Add(this.scrlbrVert);
            this.Controls.Add(this.scrlbrHoriz);

            // Init local variables
            this.rowSelect = false;
            this.showGridLines = true;
            // These property setters depend on the arrays they allocate, so RowCount and ColCount
            // must be set before the defaults and before colWidths[0] is written.
            this.RowCount = 500;
            this.ColCount = 5;
            this.col = this.row = this.leftCol = this.topRow = 0;
            // The counts are already set here, so this setter fills every existing row with the
            // new height.
            this.DefaultRowHeight = 20;
            this.DefaultColWidth = 70;
            // The first column is narrower than the default.
            this.colWidths[0] = 20;
            this.setVertScrollBarValues(false);
            this.setHorizScrollBarValues(false);
            this.scrlbrVert.ValueChanged += new System.EventHandler(vScrollBarValueChanged);
            this.scrlbrHoriz.ValueChanged += new System.EventHandler(hScrollBarValueChanged);
        }

        /// <summary>
        /// Get the Width of the VScrollbar
        /// </summary>
        public int ScrollBarWidth { get { return this.scrlbrVert.Width; } }

        /// <summary>
        /// Default row height
        /// </summary>
        public int DefaultRowHeight
        {
            set
            {
                // An unchanged value returns early, leaving per-row heights set elsewhere
                // untouched.
                if (this.defaultRowHeight == value) return;
                this.defaultRowHeight = value;

                // Apply new height to all rows
                for (int i = 0; i < this.rowCount; i++)
                {
                    this.rowHeights[i] = value;
                }

                // Update scrollbar
                this.setVertScrollBarValues(true);
            }
            get { return this.defaultRowHeight; }
        }

        /// <summary>
        /// The default width of columns
        /// </summary>
        public int DefaultColWidth
        {
            set
            {
                if (this.defaultColWidth == value) return;
                this.defaultColWidth = value;

                // Apply new width to all columns
                for (int i = 0; i < this.colCount; i++)
                {
                    this.colWidths[i] = value;
                }

                // Update scrollbar
                this.setHorizScrollBarValues(true);
            }
            get { return this.defaultColWidth; }
        }

        /// <summary>
        /// The number of rows the grid contains
        /// </summary>
        public int RowCount
        {
            set
            {
                // Also keeps the array growth below from running when nothing changed.
                if (this.rowCount == value) return;

                int oldRowCount = this.rowCount;
                this.rowCount = value;

                // Check whether we have space to fill all rows;
                // enlarge array if required
                this.rowHeights = check_int_array_len(this.rowHeights, this.rowCount);

                // This can happend after calling clear()
                // The cursor goes to the last row, or to row 0 as in a new grid when none is left
                if (this.row >= this.rowCount) this.row = Math.Max(this.rowCount - 1, 0);

                // Apply default row height to new rows
                if (this.rowCount > oldRowCount)
                {
                    for (int i = oldRowCount; i < this.rowCount; i++)
                    {
                        this.rowHeights[i] = this.defaultRowHeight;
                    }
                }

                // Update scrolls
                this.setVertScrollBarValues(false);
                this.rearangeScrollBars();
                this.Invalidate(); 
            }
            get { return this.rowCount; }
        }

        /// <summary>
        /// The number of columns the grid contains
        /// </summary>
        public int ColCount
        {
            set
            {
                if (this.colCount == value) return;

                int oldColCount = this.colCount;
                this.colCount = value;

                // Check whether we have space to fill all columns;
                // enlarge array if required
                this.colWidths = check_int_array_len(this.colWidths, this.colCount);

                // This can happend after calling clear()
                if (this.col >= this.colCount) this.col = Math.Max(this.colCount - 1, 0);

                // Apply default column width to new rows
                if (this.colCount > oldColCount)
                {
                    for (int i = oldColCount; i < this.colCount; i++)
                    {
                        this.colWidths[i] = this.defaultColWidth;
                    }
                }

                // Update scrolls
                this.setHorizScrollBarValues(false);
                this.rearangeScrollBars();
                this.Invalidate();
            }
            get { return this.colCount; }
        }

        /// <summary>
        /// Set which cell in the grid should be highlighted
        /// </summary>
        protected int Col
        {
            set
            {
                if (this.col == value) return;

                this.col = value;
                this.OnGridChange(ChangeState.PosChanged);
            }
            get { return this.col; }
        }

        /// <summary>
        /// Set which cell in the grid should be highlighted
        /// </summary>
        protected int Row
        {
            set
            {
                if (this.row == value) return;

                this.row = value;
                this.OnGridChange(ChangeState.PosChanged);
            }
            get { return this.row; }
        }

        /// <summary>
        /// Whether to highlight the whole row of the current cell
        /// </summary>
        public bool RowSelect
        {
            set
            {
                if (this.rowSelect == value) return;

                this.rowSelect = value;
                this.Invalidate();
            }
            get { return this.rowSelect; }
        }

        /// <summary>
        /// Changetypes for OnGridChange
        /// </summary>
        public enum ChangeState
        {
            SizeChanged,
            TopLeftChanged,
            PosChanged
        };

        /// <summary>
        /// Allocates a new array one and a half times as large
        /// and copies entrys
        /// </summary>
        private static int[] check_int_array_len(int[] array, int len)
        {
            // Arrays never shrink, so reducing the count keeps old entries beyond the count.
            if (array != null && array.Length >= len) return array;

            int[] newarray = new int[(3 * len) / 2];
            if (array != null)
            {
                array.CopyTo(newarray, 0);
            }

            return newarray;
        }

        /// <summary>
        /// Calculate The total number of visibile rows
        /// </summary>
        private void getVisibleRowCount(out int vRowCount, out bool fitInScreen)
        {
            vRowCount = 0;
            int y = this.getVisHeight();

            // Counts rows that fit from topRow down, including a final partly visible one; each
            // grid line costs one pixel.
            for (int i = this.topRow; i < this.rowCount; i++)
            {
                if (y <= 0) break;

                y -= this.rowHeights[i];
                if (this.showGridLines) y--;
                vRowCount++;
            }

            // Hmm, less then a page on the last page. Try to get all lines
            // on the last page.
            if (y > 0 && this.topRow != 0)
            {
                vRowCount = 0;
                y = this.getVisHeight();
                for (int i = (this.rowCount - 1); i >= 0; i--)
                {
                    if (y <= 0) break;

                    y -= this.rowHeights[i];
                    if (this.showGridLines) y--;
                    vRowCount++;
                }
            }

            // True when everything counted fits; zero remaining space still counts as fitting.
            fitInScreen = (y >= 0);
        }

        /// <summary>
        /// Set scroll bar x values depending on current values and total size
        /// </summary>
        private void setVertScrollBarValues(bool setOnlyPageSize)
        {
            int visRowCount;
            bool fitInScreen;
            this.getVisibleRowCount(out visRowCount, out fitInScreen);

            if (!fitInScreen)
            {
                if (!setOnlyPageSize)
                {
                    this.scrlbrVert.Minimum = 0;
                    // Maximum is rowCount rather than the last index; LargeChange below sets the
                    // page size.
                    this.scrlbrVert.Maximum = this.rowCount;
                    this.scrlbrVert.SmallChange = 1;
                    this.scrlbrVert.Value = this.topRow;
                }

                this.scrlbrVert.LargeChange = visRowCount;
                this.scrlbrVert.Visible = true;
            }
            else
            {
                this.scrlbrVert.Visible = false;

                // Adjust membervariables (if the window has been enlarged)
                this.topRow = 0;
            }
        }

        /// <summary>
        /// Calculate the total number of visible columns
        /// </summary>
        private void getVisibleColCount(out int vColCount, out bool fitInScreen)
        {
            vColCount = 0;
            int x = this.getVisWidth();

            for (int i = this.leftCol; i < this.colCount; i++)
            {
                if (x <= 0) break;

                x -= this.colWidths[i];
                if (this.showGridLines) x--;
                vColCount++;
            }

            // Hmm, less then a page on the last page. Try to get all lines
            // on the last page.
            if (x > 0 && this.leftCol != 0)
            {
                vColCount = 0;
                x = this.getVisWidth();
                for (int i = this.colCount - 1; i >= 0; i--)
                {
                    if (x <= 0) break;

                    x -= this.colWidths[i];
                    if (this.showGridLines) x--;
                    vColCount++;
                }
            }

            fitInScreen = (x >= 0);
        }

        /// <summary>
        /// Set scroll bar x values depending on current values and total size
        /// </summary>
        private void setHorizScrollBarValues(bool setOnlyPageSize)
        {
            int vColCount;
            bool fitInScreen;
            this.getVisibleColCount(out vColCount, out fitInScreen);

            if (!fitInScreen)
            {
                if (!setOnlyPageSize)
                {
                    this.scrlbrHoriz.Minimum = 0;
                    this.scrlbrHoriz.Maximum = this.colCount;
                    this.scrlbrHoriz.SmallChange = 1;
                    this.scrlbrHoriz.Value = this.leftCol;
                }

                this.scrlbrHoriz.LargeChange = vColCount;
                this.scrlbrHoriz.Visible = true;
            }
            else
            {
                // Adjust membervariables (if the window has been enlarged)
                this.leftCol = 0;

                this.scrlbrHoriz.Visible = false;
            }
        }

        /// <summary>
        /// Get the height of the drawable area of the grid
        /// (ie. the height of the grid without the horizontal scroll bar)
        /// </summary>
        /// <returns></returns>
        protected int getVisHeight()
        {
            // Depends on the other bar's Visible state, so the order of updating the two bars
            // affects the result.
            if (!this.scrlbrHoriz.Visible)
                return this.Height;
            else
                return this.Height - this.scrlbrHoriz.Height;
        }

        /// <summary>
        /// Gets the width of the drawable area of the grid
        /// (ie. the width of the grid without the vertical scroll bar)
        /// </summary>
        protected int getVisWidth()
        {
            if (!scrlbrVert.Visible)
                return this.Width;
            else
                return this.Width - this.scrlbrVert.Width;
        }

        /// <summary>
        /// Call whenever the size of the grid changes
        /// </summary>
        private void rearangeScrollBars()
        {
            // Places each bar along its edge, sized to leave the corner free when both are
            // visible.
            this.scrlbrVert.Left = this.Width - scrlbrVert.Width;
            this.scrlbrVert.Top = 0;
            this.scrlbrVert.Height = this.getVisHeight();

            this.scrlbrHoriz.Top = this.Height - scrlbrHoriz.Height;
            this.scrlbrHoriz.Left = 0;
            this.scrlbrHoriz.Width = this.getVisWidth();
        }

        /// <summary>
        /// Calculate the column and row for a given onscreen position.
        ///   </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="col"></param>
        /// <param name="row"></param>
        /// <param name="clickX">x coord relative to the upper-left coord of the cell</param>
        /// <param name="clickY">y coord relative to the upper-left coord of the cell</param>
        private void mouseToColAndRow(int x, int y, out int col, out int row, out int clickX, out int clickY)
        {
            // -1 in any output means the point lies outside all cells in that direction.
            col = row = clickX = clickY = -1;

            int visHeight = this.getVisHeight();

            int rPos = 0, prevRPos = 0;
            int r;
            for (r = this.topRow; r < this.rowCount; r++)
            {
                prevRPos = rPos;
                rPos = rPos + this.rowHeights[r];
                if (this.showGridLines) rPos += 1;

                if (prevRPos <= y && y < rPos)
                {
                    row = r;
                    clickY = y - prevRPos;
                    break;
                }

                // Stops once past the visible area, so clicks below the last shown row give -1.
                if (rPos > visHeight) break;

                prevRPos = rPos;
            }

            int visWidth = this.getVisWidth();

            int cPos = 0, prevCPos = 0;
            int c;
            for (c = this.leftCol; c < this.colCount; c++)
            {
                prevCPos = cPos;
                cPos = cPos + this.colWidths[c];
                if (this.showGridLines) cPos += 1;

                if (prevCPos <= x && x < cPos)
                {
                    col = c;
                    clickX = x - prevCPos;
                    break;
                }

                if (cPos > visWidth) break;

                prevCPos = cPos;
            }
        }

        /// <summary>
        /// scrolls to make sure position of the current cell is visibile
        /// </summary>
        private void keepCursorInView()
        {
            if (this.row >= 0)
            {
                int visRowCount;
                int oldTopRow = this.topRow;
                bool fitInScreen;
                this.getVisibleRowCount(out visRowCount, out fitInScreen);
                // Keeps a margin of two rows, so the cursor is scrolled in before reaching the
                // very edge; at least one row is kept.
                visRowCount -= 2;
                if (visRowCount < 1) visRowCount = 1;
                // Scrolls up to the cursor, or down so the cursor sits visRowCount rows below the
                // top.
                if (this.row < this.topRow)
                    this.topRow = this.row;
                else if (this.row >= this.topRow + visRowCount)
                    this.topRow = this.row - visRowCount;
                if (oldTopRow != this.topRow)
                {
                    this.scrlbrVert.Value = this.topRow;
                    this.setVertScrollBarValues(true);
                }
            }

            if (this.col >= 0)
            {
                int visColCount;
                int oldLeftCol = this.leftCol;
                bool fitInScreen;
                this.getVisibleColCount(out visColCount, out fitInScreen);
                visColCount -= 2;
                if (visColCount < 1) visColCount = 1;
                if (this.col < leftCol)
                    this.leftCol = this.col;
                else if (this.col >= this.leftCol + visColCount)
                    this.leftCol = this.col - visColCount;
                if (oldLeftCol != this.leftCol)
                {
                    this.scrlbrHoriz.Value = this.leftCol;
                    // Unlike the vertical case, this also resets min, max and value of the
                    // horizontal bar.
                    this.setHorizScrollBarValues(false);
                }
            }
        }

        /// <summary>
        /// Store data before any changes that might result in change of size
        /// state and need invalidering
        /// </summary>
        private void beforeGridChange()
        {
            this.storedCol = this.col;
            this.storedRow = this.row;
            this.storedLeftCol = this.leftCol;
            this.storedTopRow = this.topRow;
            this.storedRowCount = this.rowCount;
            this.storedColCount = this.colCount;
        }

        /// <summary>
        /// Check if the state changed and invaldate region
        /// </summary>
        private void afterGridChange()
        {
            bool invalidated = false;

            if (this.storedLeftCol != this.leftCol || this.storedTopRow != this.topRow)
            {
                invalidated = true;
                this.OnGridChange(ChangeState.TopLeftChanged);
            }

            if (this.storedRowCount != this.rowCount || this.storedColCount != this.colCount)
            {
                invalidated = true;
                this.OnGridChange(ChangeState.SizeChanged);
            }

            if (invalidated) Invalidate();

            // Only the old and new current cells are repainted when just the position moved.
            if (this.storedCol != this.col || this.storedRow != this.row)
            {
                Rectangle rect;
                this.getCellRect(this.storedCol, this.storedRow, out rect, false);
                Invalidate(rect);
                this.getCellRect(this.col, this.row, out rect, false);
                Invalidate(rect);

                this.OnGridChange(ChangeState.PosChanged);
            }
        }

        /// <summary>
        /// Event handler for vertical scrollbar
        /// </summary>
        private void vScrollBarValueChanged(object sender, EventArgs e)
        {
            // Ignores value changes that setting Value from code already applied to topRow.
            if (this.scrlbrVert.Value == this.topRow) return;
            this.topRow = this.scrlbrVert.Value;

            /* Get the new values unless we are scrolling by PageDown
             * or PageUp, else we may wrongly detect this as the scroll
             * value was set to the max when the thumb tracker was between
             * 90%-100% of the maximum position */
            this.setVertScrollBarValues(true);

            this.OnGridChange(ChangeState.TopLeftChanged);
            Invalidate();
        }

        /// <summary>
        /// Event handler for horizontal scrollbar
        /// </summary>
        private void hScrollBarValueChanged(object sender, EventArgs e)
        {
            if (this.scrlbrHoriz.Value == this.leftCol) return;
            this.leftCol = this.scrlbrHoriz.Value;

            /* Get the new values unless we are scrolling by PageDown
             * or PageUp, else we may wrongly detect this as the scroll
             * value was set to the max when the thumb tracker was between
             * 90%-100% of the maximum position */
            this.setHorizScrollBarValues(true);

            this.OnGridChange(ChangeState.TopLeftChanged);
            Invalidate();
        }

        /// <summary>
        /// Called whenever the user clicks on a cell
        /// </summary>
        /// <param name="col"></param>
        /// <param name="row"></param>
        /// <param name="x">x coord relative to the upper-left coord of the cell</param>
        /// <param name="y">y coord relative to the upper-left coord of the cell</param>
        protected virtual void cellClicked(int col, int row, int x, int y)
        {

        }

        /// <summary>
        /// Function to overwride in own classes to draw the cells
        /// </summary>
        protected virtual void drawCell(Graphics g, int col, int row, Rectangle rect)
        {

        }

        // Quick function to be overriden by derived classes the react on changes
        protected virtual void OnGridChange(ChangeState type)
        { }

        //
        // Overrides of inherited functions:
        //

        /// <summary>
        /// This function overrides the protected OnPaint function of the Control
        /// and is called whenever a redraw of the control is neccessary
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;
            Rectangle clip = e.ClipRectangle;

            bool selectedCellVisible = false;
            Rectangle selCellRect = new Rectangle();
            Rectangle cellRect = new Rectangle();
            int xPos = 0, yPos = 0;

            int visWidth = this.getVisWidth();
            int visHeight = this.getVisHeight();

            yPos = 0;
            for (int r = this.topRow; r < this.rowCount; r++)
            {
                xPos = 0;
                int cellHeight = this.rowHeights[r];

                for (int c = this.leftCol; c < this.colCount; c++)
                {
                    // Calculate cell and selected-cell rectangle
                    cellRect.X = xPos;
                    cellRect.Y = yPos;
                    cellRect.Width = this.colWidths[c];
                    cellRect.Height = cellHeight;

                    // With RowSelect every cell in the current row counts as selected.
                    bool isSelected = ((c == this.col || this.rowSelect) && r == this.row);

                    // Do we really have to draw this cell?
                    if (cellRect.IntersectsWith(clip))
                    {
                        // Highlight the selected cell
                        g.FillRectangle(isSelected ? this.brshSelectedCellBG
                            : ExtGraphics.whiteBrush, cellRect);

                        drawCell(g, c, r, cellRect);

                        if (isSelected)
                        {
                            // Runs on every paint of the current cell, not only when it changes.
                            this.OnSmileChange_IxriLor(c, r);
                            selCellRect = cellRect;
                            selectedCellVisible = true;
                        }
                    }

                    // Calculate new position
                    xPos += cellRect.Width;
                    if (this.showGridLines) xPos++;

                    // Check if wer are at the right side of the visible area
                    if (xPos > visWidth) break;
                }

                // Calculate new position
                yPos += cellHeight;
                if (this.showGridLines) yPos++;

                // Check if wer are at the bottom of the visible area
                if (yPos > visHeight) break;
            }

            // Rightmost and bottom-most extension
            int visColWidth = xPos;
            int visRowsHeight = yPos;

            // Draw horizontal gridlines
            yPos = 0;
            for (int r = this.topRow; r < this.rowCount && this.showGridLines; r++)
            {
                yPos += this.rowHeights[r];
                if (this.showGridLines) yPos++;

                if (yPos > visHeight) break;

                g.DrawLine(this.linesPen, 0, yPos - 1, visColWidth - 1, yPos - 1);
            }

            // Draw vertical gridlines
            xPos = 0;
            for (int c = this.leftCol; c < this.colCount && this.showGridLines; c++)
            {
                xPos += this.colWidths[c];
                if (this.showGridLines) xPos++;

                if (xPos > visWidth) break;

                g.DrawLine(this.linesPen, xPos - 1, 0, xPos - 1, visRowsHeight - 1);
            }

            // Draw the selection rectangle
            if (selectedCellVisible)
            {
                if (this.rowSelect)
                {
                    // When scrolled sideways the rectangle starts left of the control, so its left
                    // border is hidden and the row looks cut off.
                    selCellRect.X = this.leftCol == 0 ? 0 : -2;
                    selCellRect.Width = visColWidth - selCellRect.X - 1;
                }
                selCellRect.Width -= 1;
                selCellRect.Height -= 1;
                g.DrawRectangle(ExtGraphics.blackPen, selCellRect);
            }

            // If the visible cells doesn't cover the full visible area, draw a white
            // area over the remains.
            if (visColWidth < visWidth)
                g.FillRectangle(ExtGraphics.whiteBrush, visColWidth, 0, visWidth - visColWidth, visRowsHeight);

            if (visRowsHeight < visHeight)
                g.FillRectangle(ExtGraphics.whiteBrush, 0, visRowsHeight, visColWidth, visHeight - visRowsHeight);

            if (visColWidth < visWidth && visRowsHeight < visHeight)
                g.FillRectangle(ExtGraphics.whiteBrush, visColWidth, visRowsHeight, visWidth - visColWidth, visHeight - visRowsHeight);

            // Draw the "lower right corner" between vertical/horizontal scroll bar
            if (this.scrlbrVert.Visible && this.scrlbrHoriz.Visible)
                g.FillRectangle(ExtGraphics.whiteBrush, visWidth, visHeight, Width - visWidth, Height - visHeight);
        } /* OnPaint */

        /// <summary>
        /// Overrides the method that is called whenever the control is resized. The
        /// scrollbars are reararanged.
        /// *When you inherit from this class you must not forget to call the baseclass*
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            // Subclasses overriding this must call the base so the bars follow the new size.
            base.OnResize(e);

            // How many rows and columns fit, and so which bars are needed, depends on the size.
            this.setVertScrollBarValues(false);
            this.setHorizScrollBarValues(false);
            this.rearangeScrollBars();
        }

        /// <summary>
        /// Overrides the OnPaintBackground function of the Control. Does notthing -
        /// because we draw everything direct to the display, there's no need to
        /// call this function.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        { }

        /// <summary>
        /// Overrides the OnMouseDown function of the Control. Saves the clicked
        /// position inside the controls, the actual work is done in the onClick function.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // OnClick carries no position, so the position from the preceding mouse down is kept
            // here.
            this.lastMouseX = e.X;
            this.lastMouseY = e.Y;
        }

        /// <summary>
        /// Overrides the OnClick function of the Control and makes the whole thing
        /// usable.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            // Get the focus
            Focus();

            beforeGridChange();

            // What was clicked?
            int col, row, clickX, clickY;
            this.mouseToColAndRow(this.lastMouseX, this.lastMouseY, out col, out row, out clickX, out clickY);
            // A click outside the cells only changes the coordinate that did hit, so the other one
            // keeps its old value.
            if (col != this.col || row != this.row)
            {
                // Set new position if new coordinates aren't invalid
                if (col != -1) this.col = col;
                if (row != -1) this.row = row;

                // Make sure new position is inside the view again
                this.keepCursorInView();
            }

            // cellClicked runs only for clicks inside a cell, after scrolling has been adjusted.
            if (col != -1 && row != -1) this.cellClicked(col, row, clickX, clickY);

            afterGridChange();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            beforeGridChange();

            switch (e.KeyCode)
            {
                // Moves the current cell by one; other keys leave it but still pass through the
                // clamping.
                case Keys.Up: this.row--; break;
                case Keys.Down: this.row++; break;
                case Keys.Left: this.col--; break;
                case Keys.Right: this.col++; break;
            }

            // Set positions in valid range after keys were pressed
            if (this.row < 0) this.row = 0;
            // With zero rows this sets row to -1, which keepCursorInView then skips.
            if (this.row >= this.rowCount) this.row = this.rowCount - 1;
            if (this.col < 0) this.col = 0;
            if (this.col >= this.colCount) this.col = this.colCount - 1;

            this.keepCursorInView();
            afterGridChange();
        }
    }

    /*
     * Some useful objects for drawing
     */
    public partial class ExtGraphics
    {
        public static readonly Pen blackPen = new Pen(Color.Black);
        public static readonly Pen grayPen = new Pen(Color.Gray);
        public static readonly Brush blackBrush = new SolidBrush(Color.Black);
        public static readonly Brush whiteBrush = new SolidBrush(Color.White);
        public static readonly Brush blueBrush = new SolidBrush(Color.Blue);
    }
}
