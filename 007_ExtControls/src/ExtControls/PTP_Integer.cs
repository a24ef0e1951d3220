/*
 * Holds an integer entry for a PropertyTree, shown as decimal text and parsed back from edited
 * text.
 */
using System;

namespace ExtControls
{
    class PTP_Integer : PTProperty
    {
        private int value;

        public PTP_Integer(string caption, PropertyTree tree, int value)
            : base(caption, tree)
        {
            this.value = value;
        }

        public int Value
        {
            get { return this.value; }
            set { if (this.value == value) { return; } this.value = value; invalidateValue(); }
        }

        public override string getText()
        {
            return System.Convert.ToString(value);
        }

        /// <summary>
        /// Text that fails to parse or overflows Int32 is ignored and the old value kept; null
        /// parses to 0. Unlike the Value setter, a successful parse does not call invalidateValue.
        /// </summary>
        public override void setText(string text)
        {
            try
            {
                this.value = System.Convert.ToInt32(text);
            }
            catch (Exception)
            {
            }

        }
    }
}
