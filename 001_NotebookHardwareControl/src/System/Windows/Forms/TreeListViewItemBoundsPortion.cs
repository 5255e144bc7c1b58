using System;

namespace System.Windows.Forms
{
    /// <summary>
    /// Enumeration that describes the different parts of an item whose bounds
    /// can be retrieved in the tree-list-view control.
    /// </summary>
    [
        Serializable()
    ]
    public enum TreeListViewItemBoundsPortion
    {
        /// <summary>
        /// The item Bounds of one or several parts (whether: icon, label, item-only 
        /// or plusminus-only).
        /// </summary>
        Entire = 0,
        /// <summary>
        /// The bounds of the item-only: that is _excluding_ the icon,
        /// plus-minus if the item is collapsed and the indent.
        /// </summary>
        ItemOnly = 0x3,
        /// <summary>
        /// The bounds of the icon (if fully displayed).
        /// </summary>
        Icon = 1,
        /// <summary>
        /// The bounds of the text label (if displayed).
        /// </summary>
        Label = 2,
        /// <summary>
        /// The bounds of the plus-minus button (if collapsed, don't confundat
        /// with the bounds of the text label).
        /// </summary>
        PlusMinus = 4
    }
}
