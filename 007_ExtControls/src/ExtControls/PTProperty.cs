/*
 * Base for the entries of a PropertyTree: each keeps a caption and its owning tree. The virtual
 * defaults mean no value text, normal weight, no custom drawing and a click result of true, and
 * subclasses override what they need. Value changes reach the tree through invalidateValue.
 */
using System.Drawing;

namespace ExtControls
{
    /// <summary>
    /// Base class of the entries shown in a PropertyTree
    /// </summary>
    public abstract class PTProperty
    {
        private string caption;
        private PropertyTree tree;

        public PTProperty(string caption, PropertyTree tree)
        {
            this.caption = caption;
            this.tree = tree;
        }

        public string Caption
        {
            get { return this.caption; }
        }

        public virtual string getText()
        {
            return null;
        }

        public virtual bool haveBoldText()
        {
            return false;
        }

        public virtual void setText(string text)
        { }

        public virtual bool drawTreeItem(Graphics g, Rectangle rect)
        {
            return false;
        }

        public virtual bool clickReaction(bool realClicked)
        {
            return true;
        }

        /// <summary>
        /// Passes this entry to the owning tree so it can refresh the value; this needs the tree
        /// given to the constructor to be non-null.
        /// </summary>
        protected void invalidateValue()
        {
            this.tree.InvalidateValue(this);
        }
    }
}
