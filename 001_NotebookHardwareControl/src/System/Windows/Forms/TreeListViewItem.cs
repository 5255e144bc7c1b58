using System;

namespace System.Windows.Forms
{
    /// <summary>
    /// An item of a tree-list-view: a list-view row that holds child items.
    /// </summary>
    public class TreeListViewItem : ListViewItem
    {
        private TreeListViewItemCollection items;
        private bool isExpanded;
        internal TreeListViewItem ParentItem;
        internal TreeListView Tree;

        public TreeListViewItem(string text, int imageIndex) : base(text, imageIndex)
        {
            this.items = new TreeListViewItemCollection(null, this);
        }

        /// <summary>
        /// The child items.
        /// </summary>
        public TreeListViewItemCollection GetItems()
        {
            return this.items;
        }

        public bool IsExpanded
        {
            get { return this.isExpanded; }
        }

        /// <summary>
        /// Shows the children under the item.
        /// </summary>
        public void Expand()
        {
            if (this.isExpanded)
            {
                return;
            }
            this.isExpanded = true;
            if (this.ListView != null)
            {
                int position = this.Index + 1;
                for (int i = 0; i < this.items.Count; i++)
                {
                    position = this.items[i].ShowAt(position);
                }
            }
        }

        /// <summary>
        /// Hides the children of the item.
        /// </summary>
        public void Collapse()
        {
            if (!this.isExpanded)
            {
                return;
            }
            this.HideChildren();
            this.isExpanded = false;
        }

        internal int Depth
        {
            get { return (this.ParentItem == null) ? 0 : this.ParentItem.Depth + 1; }
        }

        /// <summary>
        /// Puts the item and, if expanded, its children into the list at the position; returns the
        /// position after them.
        /// </summary>
        internal int ShowAt(int position)
        {
            this.IndentCount = this.Depth;
            this.Tree.Items.Insert(position, this);
            position++;
            if (this.isExpanded)
            {
                for (int i = 0; i < this.items.Count; i++)
                {
                    position = this.items[i].ShowAt(position);
                }
            }
            return position;
        }

        /// <summary>
        /// The list position after the item and its shown descendants.
        /// </summary>
        internal int EndIndex()
        {
            if (this.isExpanded && (this.items.Count > 0))
            {
                return this.items[this.items.Count - 1].EndIndex();
            }
            return this.Index + 1;
        }

        internal void HideChildren()
        {
            for (int i = 0; i < this.items.Count; i++)
            {
                if (this.items[i].ListView != null)
                {
                    this.items[i].HideChildren();
                    this.items[i].Remove();
                }
            }
        }

        internal void SetTree(TreeListView tree)
        {
            this.Tree = tree;
            for (int i = 0; i < this.items.Count; i++)
            {
                this.items[i].SetTree(tree);
            }
        }
    }
}
