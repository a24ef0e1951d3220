/*
 * Holds a colour entry for a PropertyTree, drawn as an inset swatch with a black outline. A real
 * click opens a colour dialog seeded with the current colour, and only an OK result replaces the
 * colour and invalidates the value.
 */
using System.Drawing;

namespace ExtControls
{
    class PTP_Color : PTProperty
    {
        /// <summary>
        /// One static outline pen is shared by every instance, so no pen is made per draw.
        /// </summary>
        private static Pen pen = new Pen(Color.Black);
        private Color color;

        public PTP_Color(string caption, PropertyTree tree, Color value)
            : base(caption, tree)
        {
            color = value;
        }

        public override bool drawTreeItem(System.Drawing.Graphics g, System.Drawing.Rectangle rect)
        {
            // The margin is an eighth of the cell height, e.g. a 60x16 cell gives margin 2 and a
            // 55x11 frame at offset 2,2.
            int mrg = rect.Height / 8;
            Rectangle frame = new Rectangle(rect.Left + mrg, rect.Top + mrg, rect.Width - 2 * mrg - 1, rect.Height - 2 * mrg - 1);
            // The fill brush is built per draw from the current colour and disposed straight after
            // the fill.
            Brush brush = new SolidBrush(color);
            g.FillRectangle(brush, frame);
            brush.Dispose();
            g.DrawRectangle(pen, frame);

            return true;
        }

        public Color Value
        {
            get { return color; }
            set { if (color == value) { return; } color = value; invalidateValue(); }
        }

        public override bool clickReaction(bool realClicked)
        {
            if (realClicked)
            {
                OpenNETCF.Windows.Forms.ColorDialog diag = new OpenNETCF.Windows.Forms.ColorDialog();
                diag.Color = Value;
                System.Windows.Forms.DialogResult dr = diag.ShowDialog();
                if (dr == System.Windows.Forms.DialogResult.OK)
                {
                    // Cancelling leaves the colour untouched; the dialog is disposed in both
                    // cases.
                    color = diag.Color;
                    invalidateValue();
                }
                diag.Dispose();
            }

            return false;
        }
    }
}
