using System;

namespace System.Windows.Forms
{
    /// <summary>
    /// Event data of the tree-list-view events handled by TreeListViewCancelEventHandler.
    /// </summary>
    public class TreeListViewCancelEventArgs : System.ComponentModel.CancelEventArgs
    {
    }
}
