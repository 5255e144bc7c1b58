using System;

namespace System.Windows.Forms
{
    /// <summary>
    /// The items selected in a tree-list-view.
    /// </summary>
    public class SelectedItemCollection
    {
        private TreeListView tree;

        internal SelectedItemCollection(TreeListView tree)
        {
            this.tree = tree;
        }

        public int Count
        {
            get { return this.tree.SelectedItems.Count; }
        }

        public TreeListViewItem this[int index]
        {
            get { return (TreeListViewItem) this.tree.SelectedItems[index]; }
        }
    }
}
