/*
 * A scrollable grid control that owns a vertical and a horizontal scroll bar and paints its cells
 * itself, leaving cell content and click handling to subclasses through drawCell and cellClicked.
 * Row heights and column widths live in arrays sized by the count properties; topRow and leftCol
 * mark the first visible row and column, and row and col mark the cursor. Mouse and key input move
 * the cursor between a beforeGridChange snapshot and an afterGridChange comparison, which repaints
 * what changed and reports it through OnGridChange. Scroll bar ranges come from counting how many
 * rows and columns fit in the visible area, which itself depends on which bars are shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OpenNETCF.Windows.Forms;

namespace ExtControls
{
    /// <summary>
    /// Subclasses override drawCell, cellClicked, OnGridChange and OnSmileChange_IxriLor; the base
    /// versions do nothing.
    /// </summary>
    public class DrawGrid : Control
    {
        private int rowCount;
        private int colCount;
        private int defaultRowHeight;
        private int defaultColWidth;
        /// <summary>
        /// Cursor position; row can be -1 after Up in a grid with no rows.
        /// </summary>
        private int col;
        private int row;
        /// <summary>
        /// First column and first row drawn at the control's left and top edges; the scroll bar
        /// Values mirror them.
        /// </summary>
        private int leftCol;
        private int topRow;
        /// <summary>
        /// Indexed by row; its length can exceed rowCount because check_int_array_len grows it by
        /// half again and never shrinks it, so only the first rowCount entries count.
        /// </summary>
        protected int[] rowHeights;
        /// <summary>
        /// Same scheme as rowHeights, indexed by column.
        /// </summary>
        protected int[] colWidths;

        private bool showGridLines;
        private bool rowSelect;

        /// <summary>
        /// Background of the cursor cell, or of the whole cursor row when rowSelect is on.
        /// </summary>
        private Brush brshSelectedCellBG = new SolidBrush(Color.FromArgb(0xE0E0E0));

        /// <summary>
        /// Snapshot taken by beforeGridChange and compared by afterGridChange to decide what to
        /// repaint and report.
        /// </summary>
        private int storedCol;
        private int storedRow;
        private int storedLeftCol;
        private int storedTopRow;
        private int storedRowCount;
        private int storedColCount;

        /// <summary>
        /// Child controls placed by rearangeScrollBars; their Visible flags feed getVisWidth and
        /// getVisHeight.
        /// </summary>
        private VScrollBar scrlbrVert = new VScrollBar();
        private HScrollBar scrlbrHoriz = new HScrollBar();

        /// <summary>
        /// Position of the last mouse press, read by OnClick; -1 before any press, which maps to no
        /// cell.
        /// </summary>
        private int lastMouseX = -1;
        private int lastMouseY = -1;

        /// <summary>
        /// Starts as the shared ExtGraphics gray pen; LinesColor assigns a new pen rather than
        /// changing this one.
        /// </summary>
        Pen lines_pen = ExtGraphics.grayPen;

        public DrawGrid()
        {
            // Bar thickness comes from the system; lengths and positions are set later by
            // rearangeScrollBars.
            scrlbrVert.Width = SystemInformationEx.VerticalScrollBarWidth;
            scrlbrHoriz.Height = SystemInformationEx.HorizontalScrollBarHeight;
            this.Controls.Add(scrlbrVert);
            this.Controls.Add(scrlbrHoriz);
           
            rowSelect = false;
            showGridLines = true;
            // Setting the counts first allocates the size arrays, so the DefaultRowHeight and
            // DefaultColWidth setters below can fill every row and column.
            RowCount = 500;
            ColCount = 5;
            col = row = leftCol = topRow = 0;
            DefaultRowHeight = 20;
            DefaultColWidth = 70;
            // Set after DefaultColWidth, whose setter overwrites every column width, so that the
            // first column ends up narrow.
            colWidths[0] = 20;

            // Full setup of both bars, including range and Value, now that the sizes are final.
            setVertScrollBarValues(false);
            setHorizScrollBarValues(false);

            // Handlers are attached last, so the Value assignments made during setup do not run
            // them.
            scrlbrVert.ValueChanged += new EventHandler(vScrollBarValueChanged);
            scrlbrHoriz.ValueChanged += new EventHandler(hScrollBarValueChanged);
        }

        /// <summary>
        /// Reports the vertical bar's width whether or not that bar is shown.
        /// </summary>
        public int ScrollBarWidth
        {
            get { return scrlbrVert.Width; }
        }

        #region public properties

        public int DefaultRowHeight
        {
            get { return defaultRowHeight; }
            set
            {
                if (defaultRowHeight == value)
                    return;

                defaultRowHeight = value;

                // Overwrites every row's height, including any a subclass set through rowHeights.
                for (int i = 0; i < rowCount; i++)
                    rowHeights[i] = value;

                // The row count is unchanged, so only the page size and visibility are refreshed,
                // not the range or Value.
                setVertScrollBarValues(true);
            }
        }

        public int DefaultColWidth
        {
            get { return defaultColWidth; }
            set
            {
                if (defaultColWidth == value)
                    return;

                defaultColWidth = value;

                for (int i = 0; i < colCount; i++)
                    colWidths[i] = value;

                setHorizScrollBarValues(true);
            }
        }

        public int RowCount
        {
            get { return rowCount; }
            set
            {
                if (rowCount == value)
                    return;

                int old = rowCount;

                rowCount = value;
                // Grows the array when needed; on shrinking, the old entries past rowCount stay,
                // and the loop below resets them if the count grows again.
                rowHeights = check_int_array_len(rowHeights, rowCount);

                // Clamps to the last row, or to row 0 as in a new grid when none is left.
                if (row >= rowCount)
                    row = Math.Max(rowCount - 1, 0);

                // Example: going from 500 to 800 rows grows the array from 750 to 1200 entries and
                // sets rows 500 to 799 to defaultRowHeight.
                if (rowCount > old)
                {
                    for (int i = old; i < rowCount; i++)
                        rowHeights[i] = defaultRowHeight;
                }

                // Full refresh, since the bar's Maximum equals the row count; the bar may also
                // appear or disappear, so both bars are repositioned.
                setVertScrollBarValues(false);
                rearangeScrollBars();

                Invalidate();
            }
        }

        public int ColCount
        {
            get { return colCount; }
            set
            {
                if (colCount == value)
                    return;

                int old = colCount;

                colCount = value;
                colWidths = check_int_array_len(colWidths, colCount);

                if (col >= colCount)
                    col = Math.Max(colCount - 1, 0);

                if (colCount > old)
                {
                    for (int i = old; i < colCount; i++)
                        colWidths[i] = defaultColWidth;
                }

                setHorizScrollBarValues(false);
                rearangeScrollBars();

                Invalidate();
            }
        }

        /// <summary>
        /// Unlike Row, a change here only raises PosChanged; it does not scroll or repaint.
        /// </summary>
        protected int Col
        {
            get { return col; }
            set
            {
                if (col == value)
                    return;

                col = value;

                OnGridChange(ChangeState.PosChanged);
            }
        }

        protected int Row
        {
            get { return row; }
            set
            {
                if (row == value)
                    return;
                beforeGridChange();
                row = value;

                // Runs before afterGridChange, so a scroll it causes is reported as TopLeftChanged
                // and repaints the whole control.
                keepCursorInView();
                // Also reports the position change.
                afterGridChange();
            }
        }

        public bool RowSelect
        {
            get { return rowSelect; }
            set
            {
                if (rowSelect == value)
                    return;

                rowSelect = value;
                Invalidate();
            }
        }

        public bool ShowGridLines
        {
            get { return showGridLines; }
            set { showGridLines = value; }
        }

        public Color LinesColor
        {
            get
            {
                return lines_pen.Color;
            }
            set
            {
                // Builds a new pen instead of changing the current one, which may be the shared
                // gray pen; no repaint is requested.
                lines_pen = new Pen(value);
            }
        }
        #endregion

        /// <summary>
        /// Returns the array itself when it already holds len entries; otherwise returns a new one
        /// half again as long, with the old entries copied to its start and the rest zero. Example:
        /// null and 500 give 750 zeros, and 1 gives length 1 because 1 * 3 / 2 is 1.
        /// </summary>
        private static int[] check_int_array_len(int[] array, int len)
        {
            if (array != null && array.Length >= len)
                return array;

            int newlen = (len * 3 / 2); // +50%
            int[] newarr = new int[newlen];

            if (array != null)
                array.CopyTo(newarr, 0);

            return newarr;
        }

        /// <summary>
        /// Counts rows from topRow, each taking its height plus one line pixel when grid lines
        /// show, until the visible height runs out, so a partly shown last row is counted. Example:
        /// 100 pixels and 20-pixel rows leave 79, 58, 37, 16, then -5, giving 5 rows and
        /// fitInScreen false.
        /// </summary>
        private void getVisibleRowCount(out int vRowCount, out bool fitInScreen)
        {
            vRowCount = 0;

            int vh = getVisHeight();
            int i;
            for (i = topRow; i < rowCount; i++)
            {
                if (vh <= 0)
                    break;

                vh -= rowHeights[i];
                if (showGridLines)
                    vh--;

                vRowCount++;
            }
            // When the rows run out before the height does and the view is scrolled, the page size
            // is instead the number of rows that fit ending at the last row.
            if (vh > 0 && topRow != 0)
            {
                vRowCount = 0;
                vh = getVisHeight();
                for (i = (rowCount - 1); i >= 0; i--)
                {
                    if (vh <= 0)
                        break;

                    vh -= rowHeights[i];
                    if (showGridLines)
                        vh -= 1;

                    vRowCount++;
                }
            }

            // True when the last counted row ends inside the bottom edge or exactly on it.
            fitInScreen = vh >= 0;
        }
        /// <summary>
        /// setOnlyPageSize skips Minimum, Maximum, SmallChange and Value and updates only
        /// LargeChange and visibility, for callers whose row count is unchanged.
        /// </summary>
        private void setVertScrollBarValues(bool setOnlyPageSize)
        {
            int vRowCount;
            bool fitInScreen;
            getVisibleRowCount(out vRowCount, out fitInScreen);

            if (!fitInScreen)
            {
                if (!setOnlyPageSize)
                {
                    scrlbrVert.Minimum = 0;
                    scrlbrVert.Maximum = rowCount;
                    scrlbrVert.SmallChange = 1;

                    // This may raise ValueChanged; vScrollBarValueChanged then returns at once
                    // because Value already equals topRow.
                    scrlbrVert.Value = topRow;
                }
                // LargeChange is the page; with standard scroll bars the highest Value a user can
                // reach is Maximum - LargeChange + 1, here rowCount - vRowCount + 1.
                scrlbrVert.LargeChange = vRowCount;

                scrlbrVert.Visible = true;
            }
            else
            {
                scrlbrVert.Visible = false;
                // When everything fits, the view returns to the first row while the bar is hidden.
                topRow = 0;
            }
        }


        /// <summary>
        /// Column counterpart of getVisibleRowCount, measured against getVisWidth.
        /// </summary>
        private void getVisibleColCount(out int vColCount, out bool fitInScreen)
        {
            vColCount = 0;

            int vw = getVisWidth();
            int i;
            for (i = leftCol; i < colCount; i++)
            {
                if (vw <= 0)
                    break;

                vw -= colWidths[i];
                if (showGridLines)
                    vw -= 1;

                vColCount++;
            }
            // Space is left after the last column while scrolled right: count again from the
            // right, how many columns fit when the last column is on screen.
            if (vw > 0 && leftCol != 0)
            {
                vColCount = 0;
                vw = getVisWidth();
                for (i = (colCount - 1); i >= 0; i--)
                {
                    if (vw <= 0)
                        break;

                    vw -= colWidths[i];
                    if (showGridLines)
                        vw -= 1;

                    vColCount++;
                }
            }

            fitInScreen = vw >= 0;
        }

        /// <summary>
        /// Same scheme as setVertScrollBarValues, for columns and leftCol.
        /// </summary>
        private void setHorizScrollBarValues(bool setOnlyPageSize)
        {
            int vColCount;
            bool fitInScreen;
            getVisibleColCount(out vColCount, out fitInScreen);

            if (!fitInScreen)
            {
                if (!setOnlyPageSize)
                {
                    scrlbrHoriz.Minimum = 0;
                    scrlbrHoriz.Maximum = colCount;
                    scrlbrHoriz.SmallChange = 1;

                    scrlbrHoriz.Value = leftCol;
                }

                scrlbrHoriz.LargeChange = vColCount;
                scrlbrHoriz.Visible = true;
            }
            else
            {
                leftCol = 0;
                scrlbrHoriz.Visible = false;
            }
        }

        /// <summary>
        /// Space for rows: the control height, less the horizontal bar's height when that bar is
        /// shown.
        /// </summary>
        protected int getVisHeight()
        {
            if (!scrlbrHoriz.Visible)
                return Height;
            
            return Height - scrlbrHoriz.Height;
        }

        protected int getVisWidth()
        {
            if (!scrlbrVert.Visible)
                return Width;
            return Width - scrlbrVert.Width;
        }
        /// <summary>
        /// Each bar's length follows the other bar's visibility, which leaves the bottom-right
        /// square free when both show; OnPaint fills that square white.
        /// </summary>
        private void rearangeScrollBars()
        {
            scrlbrVert.Left = Width - scrlbrVert.Width;
            scrlbrVert.Top = 0;
            scrlbrVert.Height = getVisHeight();

            scrlbrHoriz.Top = Height - scrlbrHoriz.Height;
            scrlbrHoriz.Left = 0;
            scrlbrHoriz.Width = getVisWidth();
        }

        /// <summary>
        /// The out parameters hide the col and row fields, so the cursor is untouched; each stays
        /// -1 when the point lies on no visible cell. Each band includes the grid line pixel.
        /// Example: grid lines on, 20-pixel rows, y = 45: the bands start at 0, 21 and 42, each 21
        /// pixels high, so row is topRow + 2 and clickY is 3.
        /// </summary>
        private void mouseToColAndRow(int x, int y,
            out int col, out int row, out int clickX, out int clickY)
        {
            col = row = clickX = clickY = -1;

            int vh = getVisHeight();
            int start = 0;
            int end = 0;
            int i;
            for (i = topRow; i < rowCount; i++)
            {
                end = start + rowHeights[i];
                if (showGridLines)
                    end = end + 1;

                if (start <= y && y < end)
                {
                    row = i;
                    clickY = y - start;
                    break;
                }

                // Stops after the first band that reaches past the visible height, so rows beyond
                // the visible area are not searched.
                if (end > vh)
                    break;

                start = end;
            }

            int vw = getVisWidth();
            start = 0;
            end = 0;
            int j;
            for (j = leftCol; j < colCount; j++)
            {
                end = start + colWidths[j];
                if (showGridLines)
                    end = end + 1;

                if (start <= x && x < end)
                {
                    col = j;
                    clickX = x - start;
                    break;
                }

                if (end > vw)
                    break;

                start = end;
            }
        }

        /// <summary>
        /// Scrolls just enough to keep the cursor a margin inside the view: the visible row count
        /// less two, and the visible column count less one, each at least one. Example: 5 visible
        /// rows give 3; with topRow 0, moving to row 3 keeps topRow 0, and row 4 sets it to 1.
        /// </summary>
        private void keepCursorInView()
        {
            // Skipped for a negative cursor row, as after Up in a grid with no rows.
            if (row >= 0)
            {
                int vrc;
                int ot = topRow;
                bool fit;
                getVisibleRowCount(out vrc, out fit);

                vrc -= 2;

                if (vrc < 1)
                    vrc = 1;

                if (row < topRow)
                    topRow = row;
                else if (row >= topRow + vrc)
                    topRow = row - vrc;

                if (ot != topRow)
                {
                    // The ValueChanged handler returns early here, since Value now equals topRow.
                    scrlbrVert.Value = topRow;
                    setVertScrollBarValues(true);
                }
            }

            if (col >= 0)
            {
                int vcc;
                int ol = leftCol;
                bool fit;
                getVisibleColCount(out vcc, out fit);
                vcc -= 1;

                if (vcc < 1)
                    vcc = 1;

                if (col < leftCol)
                    leftCol = col;
                else if (col >= leftCol + vcc)
                    leftCol = col - vcc;

                if (ol != leftCol)
                {
                    scrlbrHoriz.Value = leftCol;
                    setHorizScrollBarValues(false);
                }
            }
        }

        /// <summary>
        /// Must run before the cursor or the view moves; afterGridChange compares against this
        /// snapshot.
        /// </summary>
        private void beforeGridChange()
        {
            storedCol = col;
            storedRow = row;
            storedLeftCol = leftCol;
            storedTopRow = topRow;

            storedRowCount = rowCount;
            storedColCount = colCount;
        }

        /// <summary>
        /// Raises OnGridChange up to three times, in the order TopLeftChanged, SizeChanged,
        /// PosChanged. A scroll or size change repaints the whole control; a cursor move alone
        /// repaints only the old and new cursor cells.
        /// </summary>
        private void afterGridChange()
        {
            bool layoutSizeChanged = false;
            if (storedLeftCol != leftCol || storedTopRow != topRow)
            {
                layoutSizeChanged = true;
                OnGridChange(ChangeState.TopLeftChanged);
            }
            if (storedRowCount != rowCount || storedColCount != colCount)
            {
                layoutSizeChanged = true;
                OnGridChange(ChangeState.SizeChanged);
            }
            if (layoutSizeChanged)
            {
                Invalidate();
            }

            if (storedCol != col || storedRow != row)
            {
                Rectangle rect;
                // With rowSelect these rectangles cover whole rows, so the highlight of the old
                // row is cleared too.
                getCellRect(storedCol, storedRow, out rect, false);
                Invalidate(rect);
                getCellRect(col, row, out rect, false);
                Invalidate(rect);

                OnGridChange(ChangeState.PosChanged);
            }
        }

        /// <summary>
        /// Sums widths and heights from leftCol and topRow, each including its line pixel. With
        /// realRect false and rowSelect on, the rectangle spans from the left edge through the last
        /// column. A cell before leftCol or topRow gets zero width or height. Example: leftCol 0,
        /// widths 20 and 70, grid lines on, col 1: X is 21 and width is 71.
        /// </summary>
        protected void getCellRect
            (int col, int row, out Rectangle rect, bool realRect)
        {
            int startX = 0;
            int endX = 0;
            if (!realRect && rowSelect)
                col = ColCount - 1;

            int i;
            for (i = leftCol; i <= col; i++)
            {
                startX = endX;
                endX = startX + colWidths[i] + (showGridLines ? 1 : 0);
            }
            if (!realRect && rowSelect)
                startX = 0;

            int startY = 0;
            int endY = 0;
            int j;
            for (j = topRow; j <= row; j++)
            {
                startY = endY;
                endY = startY + rowHeights[j] + (showGridLines ? 1 : 0);
            }


            rect = new Rectangle(startX, startY, endX - startX, endY - startY);
        }

        /// <summary>
        /// Runs when the bar moves; the cursor row stays where it is, even off screen. The page
        /// size is refreshed because the recount from the bottom depends on topRow.
        /// </summary>
        private void vScrollBarValueChanged(object sender, EventArgs e)
        {
            // Returns at once when code has already set Value to match topRow, which avoids a
            // second repaint and event.
            if (scrlbrVert.Value == topRow)
                return;

            topRow = scrlbrVert.Value;

            setVertScrollBarValues(true);
            OnGridChange(ChangeState.TopLeftChanged);
            Invalidate();
        }

        private void hScrollBarValueChanged(object sender, EventArgs e)
        {
            if (scrlbrHoriz.Value == leftCol)
                return;

            leftCol = scrlbrHoriz.Value;

            setHorizScrollBarValues(true);
            OnGridChange(ChangeState.TopLeftChanged);
            Invalidate();
        }

        /// <summary>
        /// Called by OnClick with the offsets inside the cell, and by Enter with 0, 0.
        /// </summary>
        protected virtual void cellClicked(int col, int row, int x, int y)
        {
            
        }

        /// <summary>
        /// Called for each visible cell in the paint clip after its background is filled, so
        /// overrides draw on top of it.
        /// </summary>
        protected virtual void drawCell(Graphics g, int col, int row, Rectangle rect)
        {
            
        }

        public enum ChangeState { SizeChanged, TopLeftChanged, PosChanged }

        protected virtual void OnGridChange(ChangeState type)
        {
        }

        /// <summary>
        /// Called from OnPaint each time a cursor cell is repainted, several times in one paint
        /// when rowSelect is on.
        /// </summary>
        protected virtual void OnSmileChange_IxriLor(int col, int row)
        {
        }
        #region vitual methods of control
        /// <summary>
        /// Paints in four passes: cell backgrounds and content, grid lines, the cursor frame, then
        /// white fill right of and below the cells. Cells are laid out from topRow and leftCol;
        /// each axis stops once its position passes the visible size, so the last drawn cell may be
        /// cut off.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;
            Rectangle clip = e.ClipRectangle;
            bool isSelected = false;
            Rectangle selectRect = new Rectangle();

            int startX = 0;
            int startY = 0;
            int width = getVisWidth();
            int height = getVisHeight();
            Rectangle cellRect = new Rectangle();
            startY = 0;
            for (int i = topRow; i < rowCount; i++)
            {
                startX = 0;
                int lowerY = rowHeights[i];

                for (int j = leftCol; j < colCount; j++)
                {
                    cellRect.X = startX;
                    cellRect.Y = startY;
                    cellRect.Width = colWidths[j];
                    cellRect.Height = lowerY;
                    bool isSelectRange = (j == col || rowSelect) && i == row;

                    // Only cells touching the clip are filled and drawn, but the positions still
                    // advance for every cell.
                    if (cellRect.IntersectsWith(clip))
                    {
                        g.FillRectangle(isSelectRange ? brshSelectedCellBG : ExtGraphics.whiteBrush, cellRect);

                        drawCell(g, j,  i,  cellRect);

                        if (isSelectRange)
                        {
                            OnSmileChange_IxriLor(j, i); 
                            selectRect = cellRect;
                            isSelected = true;
                        }
                    }
                    startX += cellRect.Width;

                    if (showGridLines) startX += 1;
                    if (startX > width) break;
                }
                startY += lowerY;
                if (showGridLines) startY += 1;
                if (startY > height) break;
            }
            // Where the drawn cells end, right and bottom; both stay 0 when no rows are visible,
            // so the fills below whiten the whole area.
            int end0X = startX;
            int end0Y = startY;

            startY = 0;
            for (int i = topRow; i < rowCount && showGridLines; i++)
            {
                startY += rowHeights[i];
                if (showGridLines) startY += 1;
                if (startY > height)
                    break;

                // Each line sits on the spare pixel at the end of a row and stops at the right end
                // of the cells.
                g.DrawLine(lines_pen, 0, startY - 1, end0X - 1, startY - 1);
            }
            startX = 0;
            for (int j = leftCol; j < colCount && showGridLines; j++)
            {
                startX = startX + colWidths[j];
                if (showGridLines)
                    startX += 1;

                if (startX > width)
                    break;
                g.DrawLine(lines_pen, startX - 1, 0, startX - 1, end0Y - 1);
                
            }

            if (isSelected)
            {
                if (rowSelect)
                {
                    // With rowSelect the frame spans the drawn columns; when scrolled right its
                    // left edge starts off screen, so no left border shows.
                    selectRect.X = leftCol == 0 ? 0 : -2;
                    selectRect.Width = end0X - selectRect.X-1;
                }
                // DrawRectangle covers width + 1 by height + 1 pixels, so both shrink by one to
                // keep the frame in the cell.
                selectRect.Width -= 1;
                selectRect.Height -= 1;
                g.DrawRectangle(ExtGraphics.blackPen, selectRect);
            }



            // Since OnPaintBackground erases nothing, these fills clear the space right of and
            // below the cells.
            if (end0X < width) g.FillRectangle(ExtGraphics.whiteBrush, end0X, 0, width - end0X, end0Y);
            if (end0Y < height) g.FillRectangle(ExtGraphics.whiteBrush, 0, end0Y, end0X, height - end0Y);
            if (end0X < width && end0Y < height) g.FillRectangle(ExtGraphics.whiteBrush, end0X, end0Y, width - end0X, height - end0Y);

            // Paint scroll-bar corner area
            if (scrlbrVert.Visible && scrlbrHoriz.Visible)
                g.FillRectangle(ExtGraphics.whiteBrush, width, height, Width - width, Height - height);
        }

        /// <summary>
        /// Keeps the bars on the right and bottom edges after a resize.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            rearangeScrollBars();
        }

        /// <summary>
        /// Left empty so nothing is erased before OnPaint, which itself fills the cells and the
        /// space around them.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }

        /// <summary>
        /// Stores the press point because OnClick receives no coordinates.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            lastMouseX = e.X;
            lastMouseY = e.Y;
        }

        protected override void OnClick(EventArgs e)
        {
            // Takes focus so that the arrow and Enter keys reach OnKeyDown.
            Focus();

            beforeGridChange();

            int co;
            int ro;
            int mx;
            int my;

            mouseToColAndRow(lastMouseX, lastMouseY,
                out co, out ro, out mx, out my);

            // An axis that misses (-1) keeps its old cursor value, so a click below the last row
            // can still change the column.
            if (co != col || ro != row)
            {
                if (co != -1)
                    col = co;

                if (ro != -1)
                    row = ro;

                keepCursorInView();
            }

            // cellClicked runs only for a click on a cell, and sees the already updated cursor.
            if (co != -1 && ro != -1)
                cellClicked(col, row, mx, my);

            afterGridChange();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Enter activates the cursor cell without moving it, so no snapshot is taken.
            if (e.KeyCode == Keys.Enter)
            {
                cellClicked(col, row, 0, 0);
                return;
            }

            // Other keys also pass through the snapshot, but with nothing changed afterGridChange
            // reports nothing.
            beforeGridChange();

            switch (e.KeyCode)
            {
                case Keys.Up:
                    row--;
                    break;
                case Keys.Down:
                    row++;
                    break;
                case Keys.Left:
                    col--;
                    break;
                case Keys.Right:
                    col++;
                    break;
            }
            // Arrow keys wrap: Up on row 0 goes to the last row, and Right on the last column goes
            // to column 0. With no rows, Up leaves row at -1.
            if (row < 0)
                row = rowCount - 1;
            if (row >= rowCount)
                row = 0;
            if (col < 0)
                col = colCount - 1;
            if (col >= colCount)
                col = 0;

            keepCursorInView();
            afterGridChange();
        }


        #endregion

    }
}
