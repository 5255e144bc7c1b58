using System;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents the method of code that will handle one or several events of the
    /// tree-list-view control, providing the appropiate event data by parameter.
    /// Typically this delegate is used in the events:
    /// ItemBeforeCheck /ItemChecked /CurrentItemChanged /ItemActivate
    /// in its arguments.
    /// </summary>
    /// <seealso cref="System.Windows.Forms.TreeListView">System.Windows.Forms.TreeListView</seealso>
    /// <seealso cref="System.Windows.Forms.TreeListViewEventArgs">System.Windows.Forms.TreeListViewEventArgs</seealso>
    [
        Serializable()
    ]
    public delegate void TreeListViewEventHandler(
        object sender,
        TreeListViewEventArgs e);
}
