using System;

namespace System.Windows.Forms
{
    /// <summary>
    /// A list-view in details view that shows its items as a tree: the children of an item are
    /// listed, indented, under it while the item is expanded. Double-clicking an item that has
    /// children expands or collapses it.
    /// </summary>
    public class TreeListView : ListView
    {
        private TreeListViewItemCollection items;
        private SortHelper.ColumnSorter sorter;

        public TreeListView()
        {
            this.items = new TreeListViewItemCollection(this, null);
            this.View = View.Details;
            this.FullRowSelect = true;
        }

        /// <summary>
        /// The top-level items of the tree.
        /// </summary>
        public TreeListViewItemCollection GetItems()
        {
            return this.items;
        }

        /// <summary>
        /// The items now selected in the list.
        /// </summary>
        public SelectedItemCollection GetSelectedItems()
        {
            return new SelectedItemCollection(this);
        }

        /// <summary>
        /// The comparer by which items are placed among their siblings while its order is not None.
        /// </summary>
        public void SetColumnSorter(SortHelper.ColumnSorter columnSorter)
        {
            this.sorter = columnSorter;
        }

        public void SetSmallImageList(ImageList imageList)
        {
            this.SmallImageList = imageList;
        }

        /// <summary>
        /// Sets the order of the column sorter; with None, items keep the order they were added in.
        /// </summary>
        public void SetSorting(SortOrder order)
        {
            if (this.sorter != null)
            {
                this.sorter.Order = order;
            }
        }

        internal SortHelper.ColumnSorter Sorter
        {
            get { return this.sorter; }
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            if (this.SelectedItems.Count > 0)
            {
                TreeListViewItem item = (TreeListViewItem) this.SelectedItems[0];
                if (item.GetItems().Count > 0)
                {
                    if (item.IsExpanded)
                    {
                        item.Collapse();
                    }
                    else
                    {
                        item.Expand();
                    }
                }
            }
            base.OnDoubleClick(e);
        }
    }
}
