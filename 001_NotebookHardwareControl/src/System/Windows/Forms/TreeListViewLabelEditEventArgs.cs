using System;

namespace System.Windows.Forms
{
    /// <summary>
    /// Event data of the tree-list-view events handled by TreeListViewLabelEditEventHandler.
    /// </summary>
    public class TreeListViewLabelEditEventArgs : EventArgs
    {
    }
}
