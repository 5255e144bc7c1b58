using System;

namespace System.Windows.Forms
{
    /// <summary>
    /// Enumeration that describes the different ways of performing an action.
    /// </summary>
    [
        Serializable()
    ]
    public enum TreeListViewAction
    {
        /// <summary>
        /// Action produced via keyboard operations. For the expanding/collapsing
        /// actions this is the "arrows" actions, and the "star" (multiplication)
        /// sign when in a column-view style.
        /// NOTE: This is "ByKeyboard" and not "Keyboard", because in this way the
        /// name won't be so verb-similar as to the "Expand" and "Collapse" actions.
        /// </summary>
        ByKeyboard,
        /// <summary>
        /// Action produced via mouse operations. Like clicking on the plus-minus
        /// button, or double-clicking on an item that uses the expanding method
        /// "entire item".
        /// NOTE: This is "ByMouse" and not "Mouse", because in this way the
        /// name won't be so verb-similar as to the "Expand" and "Collapse" actions.
        /// </summary>
        ByMouse,
        /// <summary>
        /// Collapse action in a nonvirtual mode. This action can be reached via
        /// keyboard -left arrow- or via mouse operations -whether clicking on
        /// plus-minus button in collapsed mode, or double-clicking on item-.
        /// This is used on: ItemCollapsing, ItemCollapsed, and on special
        /// circumstances on ItemIsCollapsingNow.
        /// </summary>
        Collapse,
        /// <summary>
        /// Expand action in a nonvirtual mode. This action can be reached via
        /// keyboard -right arrow- or via mouse operations -whether clicking on
        /// plus-minus button in expanded mode, or double-clicking on item-.
        /// This is used on: ItemExpanding, ItemExpanded, and on special
        /// circumstances on ItemIsExpandingNow.
        /// </summary>
        Expand,
        /// <summary>
        /// Action used in checkboxes checking or wherever an undefined action
        /// is encountered.
        /// </summary>
        Unknown
    }
}
