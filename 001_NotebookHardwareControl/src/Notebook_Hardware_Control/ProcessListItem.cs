using System;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// A row of the process explorer's tree: the module name, with the process's icon from the image list.
    /// </summary>
    public class ProcessListItem : TreeListViewItem
    {
        public ProcessListItem(string moduleName, int imageIndex) : base(moduleName, imageIndex)
        {
        }
    }
}
