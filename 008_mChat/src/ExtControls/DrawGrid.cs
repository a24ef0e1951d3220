/*
 * Draws a scrollable table of cells and tracks one cursor cell, and subclasses supply cell content
 * through drawCell, cellClicked and OnGridChange. Row heights and column widths live in arrays
 * that may be longer than the counts. Each scroll bar is shown only when the rows or columns from
 * topRow/leftCol do not fit, and its Value mirrors topRow or leftCol. Cursor moves from the mouse
 * or keys are wrapped in beforeGridChange and afterGridChange, which snapshot the state, then
 * repaint and report whatever changed. Painting walks rows from topRow and columns from leftCol
 * until the visible area is filled, adding one pixel per grid line.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExtControls
{
	/// <summary>
	/// Summary description for DrawGrid.
	/// </summary>
	public class DrawGrid : Control
	{
		private int rowCount;
		private int colCount;
		private int defaultRowHeight;
		private int defaultColWidth;
		/// <summary>
		/// Cursor cell, as absolute indexes rather than offsets from leftCol/topRow.
		/// </summary>
		private int col, row;
		/// <summary>
		/// First column and row drawn at the top-left corner; the scroll bar handlers and
		/// keepCursorInView keep them equal to the scroll bar values.
		/// </summary>
		private int leftCol, topRow;
		/// <summary>
		/// Only the first rowCount/colCount entries are meaningful, because check_int_array_len may
		/// have allocated more.
		/// </summary>
		protected int[] rowHeights;
		protected int[] colWidths;
		private bool showGridLines;
		private bool rowSelect;
		private Brush brshSelectedCellBG = new SolidBrush(Color.FromArgb(0xE0E0E0));

		/// <summary>
		/// Snapshot written by beforeGridChange and compared by afterGridChange to decide what to
		/// invalidate and report.
		/// </summary>
		private int storedCol, storedRow;
		private int storedLeftCol, storedTopRow;
		private int storedRowCount, storedColCount;

		public enum ChangeState
		{
			SizeChanged, TopLeftChanged, PosChanged
		};

		private VScrollBar scrlbrVert = new VScrollBar();
		private HScrollBar scrlbrHoriz = new HScrollBar();
		private int lastMouseX = -1, lastMouseY = -1;
		private Pen lines_pen = ExtGraphics.grayPen;

		public DrawGrid()
		{
			scrlbrVert.Width = OpenNETCF.Windows.Forms.SystemInformationEx.VerticalScrollBarWidth;
			scrlbrHoriz.Height = OpenNETCF.Windows.Forms.SystemInformationEx.HorizontalScrollBarHeight;
			Controls.Add(scrlbrVert);
			Controls.Add(scrlbrHoriz);

			rowSelect = false;
			showGridLines = true;
			// The count setters allocate the size arrays, so they must run before the default
			// sizes fill them and before colWidths[0] is written.
			this.RowCount = 500;
			this.ColCount = 5;
			this.topRow = this.leftCol = this.row = this.col = 0;
			this.DefaultRowHeight = 20;
			this.DefaultColWidth = 70;
			// Narrows only the first column; a later DefaultColWidth change overwrites it.
			colWidths[0] = 20;
			// Passing false sets Minimum, Maximum and Value as well as LargeChange, now that the
			// sizes are final.
			setVertScrollBarValues(false);
			setHorizScrollBarValues(false);
			// The handlers are attached after the initial scroll values are set, so those
			// assignments do not run them.
			scrlbrVert.ValueChanged += new EventHandler(vScrollBarValueChanged);
			scrlbrHoriz.ValueChanged += new EventHandler(hScrollBarValueChanged);
		}

		public int ScrollBarWidth
		{
			get { return scrlbrVert.Width; }
		}

		public int DefaultRowHeight
		{
			get { return defaultRowHeight; }
			set
			{
				if (defaultRowHeight == value) return;
				defaultRowHeight = value;
				// Every row is reset and custom heights are lost; only LargeChange is refreshed
				// because the row count is unchanged.
				for (int i = 0; i < rowCount; ++i) rowHeights[i] = value;
				setVertScrollBarValues(true);
			}
		}

		public int DefaultColWidth
		{
			get { return defaultColWidth; }
			set
			{
				if (defaultColWidth == value) return;
				defaultColWidth = value;
				for (int i = 0; i < colCount; ++i) colWidths[i] = value;
				setHorizScrollBarValues(true);
			}
		}

		public int RowCount
		{
			get { return rowCount; }
			set
			{
				if (rowCount == value) return;
				int oldRowCount = rowCount;
				rowCount = value;
				// The array grows only when too small and never shrinks; going from 0 to 500 rows
				// allocates 750 entries.
				rowHeights = check_int_array_len(rowHeights, rowCount);
				// Clamps the cursor into the new range; with zero rows it becomes 0.
				if (row >= rowCount) row = Math.Max(rowCount - 1, 0);
				// Entries past the old count are reset to the default, even if the array still
				// holds values from an earlier, larger count.
				if (rowCount > oldRowCount) 
				{
					for (int i = oldRowCount; i < rowCount; ++i) rowHeights[i] = defaultRowHeight;
				}
				setVertScrollBarValues(false);
				// Runs after the scroll bar values because bar lengths depend on which bar is
				// visible.
				rearangeScrollBars();
				Invalidate();
			}
		}

		public int ColCount
		{
			get { return colCount; }
			set
			{
				if (colCount == value) return;
				int oldColCount = colCount;
				colCount = value;
				colWidths = check_int_array_len(colWidths, colCount);
				if (col >= colCount) col = Math.Max(colCount - 1, 0);
				if (colCount > oldColCount) 
				{
					for (int i = oldColCount; i < colCount; ++i) colWidths[i] = defaultColWidth;
				}
				setHorizScrollBarValues(false);
				rearangeScrollBars();
				Invalidate();
			}
		}

		protected int Col
		{
			get { return col; }
			set
			{
				// Unlike Row, this neither scrolls the cursor into view nor invalidates; it only
				// reports PosChanged.
				if (col == value) return;
				col = value;
				OnGridChange(ChangeState.PosChanged);
			}
		}

		protected int Row
		{
			get { return row; }
			set
			{
				if (row == value) return;
				
				// Snapshot taken before the change, so afterGridChange can repaint the old and new
				// cursor cells and report any scrolling.
				beforeGridChange();
				
				row = value;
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
				if (rowSelect == value) return;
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
			get { return lines_pen.Color; }
			set { lines_pen = new Pen(value); }
		}

		/// <summary>
		/// Returns the same array when it already holds len entries. Otherwise it allocates 3*len/2
		/// entries and copies the old contents, so small growth steps do not reallocate every time;
		/// for len 1 this gives 1.
		/// </summary>
		private static int[] check_int_array_len(int[] array, int len)
		{
			if (array != null && array.Length >= len) return array;
			int[] res = new int[3 * len / 2];
			if (array != null) array.CopyTo(res, 0);
			return res;
		}

		/// <summary>
		/// Counts rows from topRow until the visible height is used up, including a partly shown
		/// last row, with one pixel per grid line. Example: height 100 and rows of 20 with lines
		/// cost 21 each, so five rows leave -5, giving vRowCount 5 and fitInScreen false.
		/// </summary>
		private void getVisibleRowCount(out int vRowCount, out bool fitInScreen)
		{
			vRowCount = 0;
			int y = getVisHeight();
			for (int i = topRow; i < rowCount; ++i)
			{
				if (y <= 0) break;
				y -= rowHeights[i];
				if (showGridLines) y--;
				vRowCount++;
			}
			// Rows ran out with space left while scrolled down, so the count is redone backwards
			// from the last row to give how many fit at the bottom.
			if (y > 0 && topRow != 0) 
			{
				vRowCount = 0;
				y = getVisHeight();
				for (int i = rowCount - 1; i >= 0; --i)
				{
					if (y <= 0) break;
					y -= rowHeights[i];
					if (showGridLines) y--;
					vRowCount++;
				}
			}
			fitInScreen = (y >= 0);
		}

		/// <summary>
		/// With setOnlyPageSize true, only LargeChange is refreshed; callers pass that when the
		/// range and value are already right.
		/// </summary>
		private void setVertScrollBarValues(bool setOnlyPageSize)
		{
			int vRowCount; bool fitInScreen;
			getVisibleRowCount(out vRowCount, out fitInScreen);
			if (!fitInScreen)
			{
				if (!setOnlyPageSize)
				{
					scrlbrVert.Minimum = 0;
					scrlbrVert.Maximum = rowCount;
					scrlbrVert.SmallChange = 1;
					scrlbrVert.Value = topRow;
				}
				scrlbrVert.LargeChange = vRowCount;
				scrlbrVert.Visible = true;
			} else 
			{
				// When everything fits, the bar is hidden and scrolling returns to the first row.
				scrlbrVert.Visible = false;
				topRow = 0;
			}
		}

		/// <summary>
		/// Same counting as getVisibleRowCount, over columns and the visible width.
		/// </summary>
		private void getVisibleColCount(out int vColCount, out bool fitInScreen)
		{
			vColCount = 0;
			int x = getVisWidth();
			for (int i = leftCol; i < colCount; ++i)
			{
				if (x <= 0) break;
				x -= colWidths[i];
				if (showGridLines) x--;
				vColCount++;
			}
			if (x > 0 && leftCol != 0) 
			{
				vColCount = 0;
				x = getVisWidth();
				for (int i = colCount - 1; i >= 0; --i)
				{
					if (x <= 0) break;
					x -= colWidths[i];
					if (showGridLines) x--;
					vColCount++;
				}
			}
			fitInScreen = x >= 0;
		}

		private void setHorizScrollBarValues(bool setOnlyPageSize)
		{
			int vColCount; bool fitInScreen;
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
			} else 
			{
				leftCol = 0;
				scrlbrHoriz.Visible = false;
			}
		}

		/// <summary>
		/// Depends on the other bar's Visible flag, so results change after the set*ScrollBarValues
		/// methods run.
		/// </summary>
		protected int getVisHeight()
		{
			return scrlbrHoriz.Visible ? Height - scrlbrHoriz.Height : Height;
		}

		protected int getVisWidth()
		{
			return scrlbrVert.Visible ? Width - scrlbrVert.Width : Width;
		}

		/// <summary>
		/// Pins each bar to its edge, each shortened by the other when visible so that the two do
		/// not overlap in the corner.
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
		/// Finds the cell under (x, y) and the offset inside it; a result stays -1 past the last
		/// row or column or beyond the first one that crosses the visible edge. Example: rows of 20
		/// with lines, topRow 3, y 45: spans 0-21, 21-42, 42-63, giving row 5 and clickY 3.
		/// </summary>
		private void mouseToColAndRow(int x, int y,
			out int col, out int row,
			out int clickX, out int clickY)
		{
			clickY = clickX = row = col = -1;
			int visHeight = getVisHeight();
			int r0 = 0, r1 = 0;
			for (int r = topRow; r < rowCount; ++r)
			{
				r1 = r0 + rowHeights[r];
				if (showGridLines) r1++;
				if (r0 <= y && y < r1)
				{
					row = r;
					clickY = y - r0;
					break;
				}
				if (r1 > visHeight) break;
				r0 = r1;
			}
			
			int visWidth = getVisWidth();
			int c0 = 0, c1 = 0;
			for (int c = leftCol; c < colCount; ++c)
			{
				c1 = c0 + colWidths[c];
				if (showGridLines) c1++;
				if (c0 <= x && x < c1)
				{
					col = c;
					clickX = x - c0;
					break;
				}
				if (c1 > visWidth) break;
				c0 = c1;
			}
		}

		/// <summary>
		/// Scrolls so the cursor lies in view, treating the visible count minus 2 rows (minus 1
		/// column, at least 1) as the safe area, so a partly shown edge does not count. Example: 10
		/// rows counted, topRow 0, row 9: the limit is 8, and 9 &gt;= 8, so topRow becomes 1.
		/// </summary>
		private void keepCursorInView()
		{
			if (row >= 0)
			{
				int topRow = this.topRow;
				int vRowCount; bool fitInScreen;
				getVisibleRowCount(out vRowCount, out fitInScreen);
				vRowCount -= 2;
				if (vRowCount < 1) vRowCount = 1;
				if (row < this.topRow) this.topRow = row;
				else
				if (row >= (this.topRow + vRowCount)) this.topRow = row - vRowCount;
				if (topRow != this.topRow) 
				{
					// Value is set after topRow is updated, so the ValueChanged handler sees them
					// equal and returns early.
					scrlbrVert.Value = this.topRow;
					setVertScrollBarValues(true);
				}
			}

			if (col >= 0)
			{
				int leftCol = this.leftCol;
				int vColCount; bool fitInScreen;
				getVisibleColCount(out vColCount, out fitInScreen);
				vColCount -=1;
				if (vColCount < 1) vColCount = 1;
				if (col < this.leftCol) this.leftCol = col;
				else
					if (col >= (this.leftCol + vColCount)) this.leftCol = col - vColCount;
				if (leftCol != this.leftCol) 
				{
					scrlbrHoriz.Value = this.leftCol;
					// Unlike the vertical case, this also resets Minimum, Maximum and Value, not
					// only LargeChange.
					setHorizScrollBarValues(false);
				}
			}
		}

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
		/// Scrolling or a size change repaints everything. A cursor move alone invalidates just the
		/// old and new cursor rectangles and reports PosChanged last.
		/// </summary>
		private void afterGridChange()
		{
			bool wasTopLeftChanged = false;
			if (storedLeftCol != leftCol || storedTopRow != topRow) 
			{
				wasTopLeftChanged = true;
				OnGridChange(ChangeState.TopLeftChanged);
			}

			if (storedRowCount != rowCount || storedColCount != colCount) 
			{
				wasTopLeftChanged = true;
				OnGridChange(ChangeState.SizeChanged);
			}

			if (wasTopLeftChanged) Invalidate();

			if (storedCol != col || storedRow != row) 
			{
				Rectangle r1, r2;
				getCellRect(storedCol, storedRow, out r1, false);
				getCellRect(col, row, out r2, false);
				Invalidate(r1);
				Invalidate(r2);
				OnGridChange(ChangeState.PosChanged);
			}
		}
		
		/// <summary>
		/// Sums sizes from leftCol/topRow up to the cell, with one pixel per grid line, so the
		/// rectangle includes the cell's trailing line. With realRect false and rowSelect on, it
		/// spans from x 0 through the last column. A cell before leftCol/topRow yields zero size
		/// because the loops do not run.
		/// </summary>
		protected void getCellRect(int col, int row, out Rectangle rect, bool realRect)
		{
			int x0 = 0, x1 = 0;

			if (!realRect && rowSelect) col = ColCount-1;
			for (int i = leftCol; i <= col; ++i)
			{
				x0 = x1;
				x1 = x0 + colWidths[i] + (showGridLines ? 1 : 0);
			}
			
			if (!realRect && rowSelect) x0 = 0;

			int y0 = 0, y1 = 0;
			for (int i = topRow; i <= row; ++i)
			{
				y0 = y1;
				y1 = y0 + rowHeights[i] + (showGridLines ? 1 : 0);
			}
			
			rect = new Rectangle(x0, y0, x1 - x0, y1 - y0);
		}

		private void vScrollBarValueChanged(object sender, EventArgs e)
		{
			// Returns early when keepCursorInView has already set Value to match topRow.
			if (scrlbrVert.Value == topRow) return;
			topRow = scrlbrVert.Value;
			setVertScrollBarValues(true);
			OnGridChange(ChangeState.TopLeftChanged);
			Invalidate();
		}

		private void hScrollBarValueChanged(object sender, EventArgs e)
		{
			if (scrlbrHoriz.Value == leftCol) return;
			leftCol = scrlbrHoriz.Value;
			setHorizScrollBarValues(true);
			OnGridChange(ChangeState.TopLeftChanged);
			Invalidate();
		}

		/// <summary>
		/// Receives the cursor cell and the click offset inside it, or offset 0,0 when Return is
		/// pressed.
		/// </summary>
		protected virtual void cellClicked(int col, int row, int x, int y)
		{
		}

		/// <summary>
		/// Called after the background fill, with the cell rectangle excluding grid lines.
		/// </summary>
		protected virtual void drawCell(Graphics g, int col, int row, Rectangle rect)
		{
		}

		protected virtual void OnGridChange(ChangeState type)
		{
		}

		/// <summary>
		/// Fills and draws only cells that intersect the clip rectangle, but still walks the whole
		/// visible range to measure gridWidth/gridHeight. It then draws lines, the cursor frame and
		/// white fills for space the grid does not cover.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			Graphics g = e.Graphics;

			Rectangle clipRect = e.ClipRectangle;
			bool wasSelectedRectDrawn = false;
			Rectangle rectSelected = new Rectangle();
			Rectangle cellArea = new Rectangle();
			int totalWidth = 0;
			int totalHeight = 0;
			
			int visWidth = getVisWidth();
			int visHeight = getVisHeight();

			totalHeight = 0;
			for (int r = topRow; r < rowCount; ++r)
			{
				totalWidth = 0;
				int height = rowHeights[r];

				for (int c = leftCol; c < colCount; ++c)
				{
					cellArea.X = totalWidth;
					cellArea.Y = totalHeight;
					cellArea.Width = colWidths[c];
					cellArea.Height = height;
					
					bool selectedRect = ((c == col || rowSelect) && r == row);

					if (cellArea.IntersectsWith(clipRect)) 
					{
						g.FillRectangle(selectedRect ? brshSelectedCellBG : ExtGraphics.whiteBrush, cellArea);
						drawCell(g, c, r, cellArea);

						if (selectedRect) 
						{
							rectSelected = cellArea;
							wasSelectedRectDrawn = true;
						}
					}
					totalWidth += cellArea.Width;
					if (showGridLines) ++totalWidth;
					
					// Stops after the first column that crosses the edge, so a partly shown column
					// is still drawn.
					if (totalWidth > visWidth) break;
				}
				
				totalHeight += height;
				if (showGridLines) ++totalHeight;
				if (totalHeight > visHeight) break;
			}

			int gridWidth = totalWidth;
			int gridHeight = totalHeight;

			totalHeight = 0;
			// Each line goes on the last pixel of its row's gap; a line that would fall past the
			// visible height is skipped.
			for (int r = topRow; r < rowCount && showGridLines; ++r)
			{
				totalHeight += rowHeights[r];
				if (showGridLines) ++totalHeight;
				if (totalHeight > visHeight) break;
				g.DrawLine(lines_pen, 0, totalHeight - 1, gridWidth - 1, totalHeight - 1);
			}

			totalWidth = 0;
			for (int c = leftCol; c < colCount && showGridLines; ++c)
			{
				totalWidth += colWidths[c];
				if (showGridLines) ++totalWidth;
				if (totalWidth > visWidth) break;
				g.DrawLine(lines_pen, totalWidth - 1, 0, totalWidth - 1, gridHeight - 1);
			}

			if (wasSelectedRectDrawn)
			{
				if (rowSelect) 
				{
					// In row-select mode the frame spans the drawn row; when scrolled right it
					// starts at -2, which places its left edge off-screen.
					rectSelected.X = (leftCol == 0 ? 0 : -2);
					rectSelected.Width = gridWidth - rectSelected.X - 1;
				}
				// DrawRectangle covers Width+1 by Height+1 pixels, so shrinking both keeps the
				// frame inside the cell.
				--rectSelected.Width; --rectSelected.Height;
				g.DrawRectangle(ExtGraphics.blackPen, rectSelected);
			}

			if (gridWidth < visWidth)
				g.FillRectangle(ExtGraphics.whiteBrush, gridWidth, 0, visWidth - gridWidth, gridHeight);
			if (gridHeight < visHeight)
				g.FillRectangle(ExtGraphics.whiteBrush, 0, gridHeight, gridWidth, visHeight - gridHeight);
			if (gridWidth < visWidth && gridHeight < visHeight)
				g.FillRectangle(ExtGraphics.whiteBrush, gridWidth, gridHeight, visWidth - gridWidth, visHeight - gridHeight);

			// Blanks the corner square between the two scroll bars.
			if (scrlbrVert.Visible && scrlbrHoriz.Visible)
				g.FillRectangle(ExtGraphics.whiteBrush, visWidth, visHeight, Width - visWidth, Height - visHeight);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			rearangeScrollBars();
		}

		/// <summary>
		/// Left empty so the background is not erased before OnPaint fills the area itself.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
		}
		
		/// <summary>
		/// Only records the point; OnClick receives no coordinates and uses it to find the cell.
		/// </summary>
		protected override void OnMouseDown (MouseEventArgs e)
		{
			lastMouseX = e.X;
			lastMouseY = e.Y;
		}

		protected override void OnClick (EventArgs e)
		{
			Focus();

			beforeGridChange();

			int newCol, newRow, clickX, clickY;
			mouseToColAndRow(lastMouseX, lastMouseY, out newCol, out newRow, out clickX, out clickY);
			// A click outside any row or column leaves that coordinate unchanged; cellClicked
			// fires only when both were hit.
			if (newCol != col || newRow != row) 
			{
				if (newCol != -1) col = newCol;
				if (newRow != -1) row = newRow;
				keepCursorInView();
			}
			if (newCol != -1 && newRow != -1) cellClicked(col, row, clickX, clickY);

			afterGridChange();
		}

		protected override void OnKeyDown (KeyEventArgs e)
		{
			base.OnKeyDown (e);
			
			// Return activates the current cell without taking a snapshot, so no change is
			// reported.
			if (e.KeyCode == Keys.Return) 
			{
				cellClicked(col, row, 0, 0);
				return;
			}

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

			// With zero rows the clamps end at row -1, which keepCursorInView then skips.
			if (row < 0) row = 0;
			if (row >= rowCount) row = rowCount - 1;
			if (col < 0) col = 0;
			if (col >= colCount) col = colCount - 1;

			keepCursorInView();

			afterGridChange();
		}
	}
}
