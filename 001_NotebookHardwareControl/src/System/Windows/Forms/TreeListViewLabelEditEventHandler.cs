using System;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents the method of code that will handle the events
    /// BeforeNodeEdit / AfterNodeEdit of a tree-list-view control, providing the appropiate
    /// event data by parameter.
    /// </summary>
    /// <seealso cref="System.Windows.Forms.TreeListView">System.Windows.Forms.TreeListView</seealso>
    /// <seealso cref="System.Windows.Forms.TreeListViewLabelEditEventArgs">System.Windows.Forms.TreeListViewLabelEditEventArgs</seealso>
    /// <seealso cref="System.Windows.Forms.TreeListViewBeforeLabelEditEventHandler">System.Windows.Forms.TreeListViewBeforeLabelEditEventHandler</seealso>
    [
        Serializable()
    ]
    public delegate void TreeListViewLabelEditEventHandler(
        object sender, 
        TreeListViewLabelEditEventArgs e);
}
