using System;

namespace System.Windows.Forms
{
    /// <summary>
    /// Defines the type of check-boxes to use in the tree-list-view.
    /// </summary>
    [
        Serializable()
    ]
    public enum CheckBoxesTypes
    {
        /// <summary>
        /// No check-boxes at all.
        /// </summary>
        None ,
        /// <summary>
        /// Simple check-boxes, no relation between items.
        /// </summary>
        Simple,
        /// <summary>
        /// Simple check-boxes, that checks items recursively in the 
        /// tree-list-view. If you check a parent element, all the children 
        /// will be checked and also all the ancestors. In the same way, if
        /// you uncheck an item -check or uncheck!!-, all the children will 
        /// be cleared and the parent will act in an indeterminated behavior
        /// (either if some siblings are checked).
        /// </summary>
        Recursive
    }
}
