using System;
using System.Collections.Generic;

namespace System.Windows.Forms
{
    /// <summary>
    /// The top-level items of a tree-list-view, or the children of one item. Adding to a collection
    /// whose items are shown puts the new item into the list at its place in the tree.
    /// </summary>
    public class TreeListViewItemCollection
    {
        private List<TreeListViewItem> list = new List<TreeListViewItem>();
        private TreeListView tree;
        private TreeListViewItem owner;

        internal TreeListViewItemCollection(TreeListView tree, TreeListViewItem owner)
        {
            this.tree = tree;
            this.owner = owner;
        }

        public int Count
        {
            get { return this.list.Count; }
        }

        public TreeListViewItem this[int index]
        {
            get { return this.list[index]; }
        }

        public void Add(TreeListViewItem item)
        {
            TreeListView treeView = (this.owner == null) ? this.tree : this.owner.Tree;
            int position = this.list.Count;
            SortHelper.ColumnSorter sorter = (treeView == null) ? null : treeView.Sorter;
            if ((sorter != null) && (sorter.Order != SortOrder.None))
            {
                position = 0;
                while ((position < this.list.Count) && (sorter.Compare(this.list[position], item) <= 0))
                {
                    position++;
                }
            }
            this.list.Insert(position, item);
            item.ParentItem = this.owner;
            item.SetTree(treeView);
            if (this.owner == null)
            {
                item.ShowAt((position == 0) ? 0 : this.list[position - 1].EndIndex());
            }
            else if ((this.owner.ListView != null) && this.owner.IsExpanded)
            {
                item.ShowAt((position == 0) ? (this.owner.Index + 1) : this.list[position - 1].EndIndex());
            }
        }

        public void Clear()
        {
            if (this.owner == null)
            {
                this.tree.Items.Clear();
            }
            else
            {
                this.owner.HideChildren();
            }
            this.list.Clear();
        }
    }
}
