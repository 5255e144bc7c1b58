using System;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents the method of code that will handle the event
    /// BeforeNodeEdit of a tree-list-view control, providing the appropiate
    /// event data by parameter.
    /// </summary>
    /// <seealso cref="System.Windows.Forms.TreeListView">System.Windows.Forms.TreeListView</seealso>
    /// <seealso cref="System.Windows.Forms.TreeListViewBeforeLabelEditEventArgs">System.Windows.Forms.TreeListViewBeforeLabelEditEventArgs</seealso>
    /// <seealso cref="System.Windows.Forms.TreeListViewLabelEditEventHandler">System.Windows.Forms.TreeListViewLabelEditEventHandler</seealso>
    [
        Serializable()
    ]
    public delegate void TreeListViewBeforeLabelEditEventHandler(
        object sender,
        TreeListViewBeforeLabelEditEventArgs e);
}
