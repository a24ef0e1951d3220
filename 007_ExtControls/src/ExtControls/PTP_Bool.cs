/*
 * Holds a boolean entry for a PropertyTree. It shows the value as text and as a checker box
 * centred in the cell, and a real click flips it; each change goes through invalidateValue so the
 * tree can redraw it.
 */
using System;
using System.Drawing;

namespace ExtControls
{
    class PTP_Bool : PTProperty
    {
        private bool value;

        public PTP_Bool(string caption, PropertyTree tree, bool value)
            : base(caption, tree)
        {
            this.value = value;
        }

        public override string getText()
        {
            return System.Convert.ToString(value);
        }

        public bool Value
        {
            get { return this.value; }
            set { if (this.value == value) { return; } this.value = value; invalidateValue(); }
        }

        public override bool drawTreeItem(System.Drawing.Graphics g, System.Drawing.Rectangle rect)
        {
            // The box side is 80% of the cell's smaller side, e.g. a 50x20 cell gives (8*20)/10 =
            // 16, centred at the cell's midpoint; width and height are one less so the outline
            // stays within those 16 pixels.
            int size = (8 * ((rect.Width < rect.Height) ? rect.Width : rect.Height)) / 10;
            int x = (rect.Left + rect.Right) / 2, y = (rect.Top + rect.Bottom) / 2;
            Rectangle pos = new Rectangle(x - size / 2, y - size / 2, size - 1, size - 1);

            ExtGraphics.drawChecker(g, pos, this.value);

            return true;
        }

        public override bool clickReaction(bool realClicked)
        {
            if (realClicked)
            {
                // Only a real click toggles; false is returned either way, where the base default
                // is true.
                value = !value;
                invalidateValue();
            }

            return false;
        }
    }
}
