using System.Windows.Forms;
using System.Collections;

namespace System.Windows.Forms
{
    /// <summary>
    /// Interface to implement that describes a class that sorts the items in a tree-list-view.
    /// This interface extends the System.Collection.IComparer interface defining an additional
    /// property, the sorting-order.
    /// </summary>
    public interface ITreeListViewSorter : System.Collections.IComparer
    {                
        /// <summary>
        /// The value indicating the sorting-order that the comparer must sort the items.
        /// </summary>
        SortOrder SortingOrder
        {
            get;
            set;
        }
        /// <summary>
        /// The column index by which the items will be sorted.
        /// </summary>
        int SortColumn
        {
            get;
            set;
        }
    }
}        
