using System;

namespace System.Windows.Forms
{
    /// <summary>
    /// Event data of the tree-list-view events handled by TreeListViewBeforeLabelEditEventHandler.
    /// </summary>
    public class TreeListViewBeforeLabelEditEventArgs : EventArgs
    {
    }
}
