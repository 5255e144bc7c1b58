using System;

namespace System.Windows.Forms
{
    /// <summary>
    /// Directions in which a check state is passed on in the tree-list-view.
    /// </summary>
    [
        Serializable(),
        Flags()
    ]
    internal enum CheckDirection
    {
        /// <summary>
        /// The check state is not passed on.
        /// </summary>
        None = 0,
        /// <summary>
        /// The check state is passed on to the ancestors.
        /// </summary>
        Upwards = 1,
        /// <summary>
        /// The check state is passed on to the children.
        /// </summary>
        Downwards = 2,
        /// <summary>
        /// The check state is passed on in both directions.
        /// </summary>
        All = 3
    }
}
