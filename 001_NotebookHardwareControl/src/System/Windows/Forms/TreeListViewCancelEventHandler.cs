using System;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents the method of code that will handle the ItemCollapse /ItemCollapsing /
    /// IsItemCollapsingNow /ItemExpand /ItemExpanding /ItemExpandingNow events of a 
    /// tree-list-view control, providing the appropiate event data by parameter.
    /// </summary>
    /// <seealso cref="System.Windows.Forms.TreeListView">System.Windows.Forms.TreeListView</seealso>
    /// <seealso cref="System.Windows.Forms.TreeListViewCancelEventArgs">System.Windows.Forms.TreeListViewCancelEventArgs</seealso>
    [
        Serializable()
    ]
    public delegate void TreeListViewCancelEventHandler(
        object sender, 
        TreeListViewCancelEventArgs e);
}
