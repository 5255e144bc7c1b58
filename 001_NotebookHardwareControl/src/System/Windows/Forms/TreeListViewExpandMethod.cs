using System;

namespace System.Windows.Forms
{
    /// <summary>
    /// Enumeration that describes the needed method of double mouse clicking -whether
    /// entire item, or icon click- to expand and its related actions such as call the
    /// ItemExpand events.
    /// </summary>
    [
        Serializable()
    ]
    public enum TreeListViewExpandMethod
    {
        /// <summary>
        /// Expanding method is double click on icon.
        /// </summary>
        IconDbleClick,
        /// <summary>
        /// Expanding method is double click on entire item (whether icon -as in
        /// same case with ItemLabelIconDbleClick-, or item).
        /// </summary>
        EntireItemDbleClick,
        /// <summary>
        /// Expanding method is double click on item (but no icon).
        /// </summary>
        ItemOnlyDbleClick,
        /// <summary>
        /// No expanding method via double-click is used.
        /// </summary>
        None
    }
}
