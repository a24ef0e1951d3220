using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using ExtControls;
 
using mChat.Core;
using System.Collections.Generic;

namespace mChat.Interface
{
    /// <summary>
    /// Grid of smileys taken from one horizontal strip image in which each smiley is a square as
    /// wide as the strip is high.
    /// </summary>
    class SmilesGrid : DrawGrid
    {
        ImageAttributes smileys_attr;

        Hashtable items = new Hashtable();
        List<int> indexes = new List<int>();

        public SmilesGrid()
        {
            LinesColor = Color.White;

            // The top-left pixel of the strip is treated as the transparent colour for every
            // smiley.
            Color key_c = ConfigParser.Instance.smileys.GetPixel(0, 0);

            smileys_attr = new ImageAttributes();
            smileys_attr.SetColorKey(key_c, key_c);
        }


        protected override void drawCell(Graphics g, int col, int row, Rectangle rect)
        {
            // Cells are numbered row by row, e.g. with 5 columns, column 2 of row 3 is index 17.
            int index = (col + row * ColCount);
            
            
            if (index >= indexes.Count)
            {
                return;
            }

            int ind = indexes[index];


            int size = ConfigParser.Instance.smileys.Height;

            int x = (rect.Left + rect.Right - size) / 2;
            int y = (rect.Top + rect.Bottom - size) / 2;
            
            // Source square for smiley n starts at x = n * size, e.g. size 16 and n 3 read x
            // 48..63.
            g.DrawImage(ConfigParser.Instance.smileys, new Rectangle(x, y, size, size), ind*size,0,size,size, GraphicsUnit.Pixel, smileys_attr);
        }

        protected override void OnSmileChange_IxriLor(int col, int row)
        {
            int index = Col + Row * ColCount;
            if (index >= indexes.Count)
            {
                return;
            }

            int ind = indexes[index];

            // Shows the selected smiley's text in the main form title.
            Global.MainForm.Text = (items[Convert.ToString(ind)])as string;
        }

        public void CalcSizes()
        {
            int padding = 0;

            string s = ConfigParser.Instance.settings_smileys;

            // The setting is pairs of text and image index separated by spaces; underscores in the
            // text stand for spaces. Empty words are skipped, and a last word without an index is
            // left out.
            string[] smilelist = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            indexes.Clear();
            items.Clear();

            for (int i = 0; i + 1 < smilelist.Length; i+=2)
            {
                string smile = smilelist[i].Replace('_',' ');
                string index = smilelist[i+1];
                // Duplicate image indexes keep only the first text.
                if ( items.Contains(index) == false )
                {
                    items.Add(index, smile);
                    indexes.Add( Convert.ToInt32(index) );
                }
            }

            int count = items.Count;
                
            int cellsize = ConfigParser.Instance.smileys.Height;

            int vw = this.Width - ScrollBarWidth;

            // Each cell takes its size plus one pixel for the grid line, e.g. a 200 pixel wide
            // area and 16 pixel smileys give 11 per row.
            int cellsInRow = vw / (cellsize + padding * 2 + 1);
            // Rounds up so a partly filled last row still exists, e.g. 25 smileys at 11 per row
            // give 3 rows. A width narrower than one cell makes this divide by zero.
            int rows = (count + cellsInRow - 1) / (cellsInRow);

            DefaultColWidth = cellsize + padding * 2;
            DefaultRowHeight = cellsize + padding * 2;

            ColCount = cellsInRow;
            RowCount = rows;

        }
        /// <summary>
        /// Returns null when the cursor is past the last smiley, or on no cell (a grid without
        /// smileys has no rows, and a key leaves its cursor on row -1).
        /// </summary>
        public string GetSmiletext()
        {
            int index = Col + Row * ColCount;
            if (index < 0 || index >= indexes.Count)
            {
                return null;
            }

            int ind = indexes[index];
            return (items[Convert.ToString(ind)]) as string;
        }
    }
    
}
