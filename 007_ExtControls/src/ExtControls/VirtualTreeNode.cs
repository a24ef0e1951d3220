/*
 * A node of a VirtualTree: it holds an optional data object, a child list created on first add,
 * and an expanded flag. Its link back to the owner means that changing the flag rebuilds the
 * owner's visible rows. Level is written by the tree during that rebuild.
 */
namespace ExtControls
{
    using System.Collections;

    public class VirtualTreeNode
    {
        /// <summary>
        /// Stays null until the first add; Count reports such a node as having zero children.
        /// </summary>
        private ArrayList subitems = null;
        private object data = null;
        private VirtualTree owner;

        public int Level;        

        public VirtualTreeNode(VirtualTree owner)
        {
            this.owner = owner;
        }

        public VirtualTreeNode(VirtualTree owner, object data)
        {
            this.owner = owner;
            this.data = data;
        }

        public object Data
        {
            get { return this.data; }
            set { this.data = value; }
        }

        public void add(VirtualTreeNode node)
        {
            if (this.subitems == null)
            {
                this.subitems = new ArrayList();                
            }
            this.subitems.Add(node);
        }

        public void remove(VirtualTreeNode node)
        {
            // Removing does not rebuild the owner's rows, so buildTree must follow. A node that is
            // absent from the list is ignored.
            if (subitems == null) { return; }

            subitems.Remove(node);
        }

        private bool expanded = false;

        public bool Expanded
        {
            set
            {
                // Only a real change triggers a rebuild, and each rebuild walks the whole expanded
                // tree. Expanding a leaf still rebuilds but adds no rows.
                if (expanded == value) { return; }
                expanded = value;
                this.owner.buildTree();
            }
            get { return expanded; }
        }

        public int Count
        {
            get
            {
                if (subitems != null)
                    return subitems.Count;
                else
                    return 0;
            }
        }

        public VirtualTreeNode this[int index]
        {
            // Valid only for 0 <= index < Count; a node that never had a child has no list at all,
            // so callers check Count first, as buildTree does.
            get { return (VirtualTreeNode)subitems[index]; }
        }
    }
}
