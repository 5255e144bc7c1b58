using System;
using System.Collections;

namespace System.Windows.Forms
{
    public static class SortHelper
    {
        /// <summary>
        /// Compares two items by the text of one column, in ascending or descending order.
        /// </summary>
        public class ColumnSorter : IComparer
        {
            private int column;
            private SortOrder order = SortOrder.None;

            public SortOrder Order
            {
                get { return this.order; }
                set { this.order = value; }
            }

            public void SetColumn(int column)
            {
                this.column = column;
            }

            public int Compare(object x, object y)
            {
                int result = string.Compare(this.GetText((ListViewItem) x), this.GetText((ListViewItem) y), StringComparison.CurrentCultureIgnoreCase);
                return (this.order == SortOrder.Descending) ? -result : result;
            }

            private string GetText(ListViewItem item)
            {
                return (this.column < item.SubItems.Count) ? item.SubItems[this.column].Text : "";
            }
        }
    }
}
