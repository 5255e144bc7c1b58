/*
 * Shows running processes as a tree with each child under its parent, and lets the user add a
 * process to or remove it from the shared filter lists in Options3Ddetection, end it, view its
 * properties or search the web for its name. RefreshProcessList rescans through get_processes and
 * fills one pd record per process (parent id, version info, path, icon, start time) in the same
 * order as the processes array. It then splits the records into root and child index arrays sorted
 * by start time, and rebuilds the rows, with add_process_window attaching children recursively.
 * Each row's Tag holds its index into pd and processes, so those indexes hold only until the next
 * rescan.
 */
namespace Notebook_Hardware_Control
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Management;
    using System.Windows.Forms;
    using global::Interop;

    public class ProcessExplorer : Form
    {
        /// <summary>
        /// Shell file-info flags; GetFileIcon combines them as 0x101 to ask SHGetFileInfo for a
        /// small icon handle.
        /// </summary>
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_SMALLICON = 0x1;

        private IContainer components;
        private TreeListView treeListView1;
        private ImageList imageList1;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem FilterToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem killToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem propertiesToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem googleToolStripMenuItem;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader5;
        private ColumnHeader columnHeader6;
        /// <summary>
        /// One record per entry in processes, at the same index, rebuilt whenever get_processes
        /// reports a change.
        /// </summary>
        private ProcessInfo2[] pd;
        private Process[] processes;
        private Image nE_xpm;
        private Options3Ddetection parent;
        /// <summary>
        /// Indexes into pd of records with no listed parent (top-level rows), sorted by start time.
        /// </summary>
        private int[] tind;
        /// <summary>
        /// Indexes into pd of records whose parent is listed, also sorted by start time;
        /// add_process_window scans them for each parent.
        /// </summary>
        private int[] eind;
        private MainForm main_garvetra = MainForm.Instance;
        /// <summary>
        /// Reused by every GetFileIcon call as the output buffer of SHGetFileInfo.
        /// </summary>
        private ShellMethods.ShellFileInfo shfi = new ShellMethods.ShellFileInfo();

        /// <summary>
        /// InitializeComponent must run first because the size copy and the initial fill use
        /// treeListView1. The designer position is shifted by the working area's origin so the form
        /// stays clear of a taskbar at the top or left. The resize handler is attached only after
        /// the initial sizing.
        /// </summary>
        public ProcessExplorer(Options3Ddetection _Options3Ddetection)
        {
            parent = _Options3Ddetection;
            this.InitializeComponent();
            Icon = new Icon(MainForm.ResourceType, "garvetra2.ico");
            nE_xpm = new Bitmap(MainForm.ResourceType, "nE.png");
            this.ClientSize = this.treeListView1.Size;
            this.Left = Screen.PrimaryScreen.WorkingArea.X + this.Left;
            this.Top = Screen.PrimaryScreen.WorkingArea.Y + this.Top;
            this.contextMenuStrip1.Opening += new CancelEventHandler(this.contextMenuStrip1_Opening);
            this.RefreshProcessList(true, true);
            Application.DoEvents();
            this.ClientSizeChanged += new EventHandler(this.ProcessExplorer_ClientSizeChanged);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the context menu, the 32-bit 16x16 image list and the six-column tree; the column
        /// sorter starts on column 0, ascending.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ProcessExplorer));
            SortHelper.ColumnSorter sorter = new SortHelper.ColumnSorter();
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.FilterToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.killToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.propertiesToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.googleToolStripMenuItem = new ToolStripMenuItem();
            this.imageList1 = new ImageList(this.components);
            this.treeListView1 = new TreeListView();
            this.columnHeader1 = new ColumnHeader();
            this.columnHeader2 = new ColumnHeader();
            this.columnHeader3 = new ColumnHeader();
            this.columnHeader4 = new ColumnHeader();
            this.columnHeader5 = new ColumnHeader();
            this.columnHeader6 = new ColumnHeader();
            this.contextMenuStrip1.SuspendLayout();
            base.SuspendLayout();
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] { this.FilterToolStripMenuItem, this.toolStripSeparator1, this.killToolStripMenuItem, this.toolStripSeparator2, this.propertiesToolStripMenuItem, this.toolStripSeparator3, this.googleToolStripMenuItem });
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(137, 110);
            this.FilterToolStripMenuItem.Image = (Image) resources.GetObject("FilterToolStripMenuItem.Image");
            this.FilterToolStripMenuItem.Name = "FilterToolStripMenuItem";
            this.FilterToolStripMenuItem.Size = new Size(136, 22);
            this.FilterToolStripMenuItem.Text = "Filter";
            this.FilterToolStripMenuItem.Click += new EventHandler(this.FilterToolStripMenuItem_Click);
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(133, 6);
            this.killToolStripMenuItem.Image = (Image) resources.GetObject(string.Intern(Literals.StringUnpacker.Unpack("", 1888499892)));
            this.killToolStripMenuItem.Name = string.Intern(Literals.StringUnpacker.Unpack("", 1564877593));
            this.killToolStripMenuItem.Size = new Size(136, 22);
            this.killToolStripMenuItem.Text = string.Intern(Literals.StringUnpacker.Unpack("", 407188360));
            this.killToolStripMenuItem.Click += new EventHandler(this.killToolStripMenuItem_Click);
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(133, 6);
            this.propertiesToolStripMenuItem.Image = (Image) resources.GetObject("propertiesToolStripMenuItem.Image");
            this.propertiesToolStripMenuItem.Name = "propertiesToolStripMenuItem";
            this.propertiesToolStripMenuItem.Size = new Size(136, 22);
            this.propertiesToolStripMenuItem.Text = "Properties...";
            this.propertiesToolStripMenuItem.Click += new EventHandler(this.propertiesToolStripMenuItem_Click);
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new Size(133, 6);
            this.googleToolStripMenuItem.Image = (Image) resources.GetObject("googleToolStripMenuItem.Image");
            this.googleToolStripMenuItem.Name = "googleToolStripMenuItem";
            this.googleToolStripMenuItem.Size = new Size(136, 22);
            this.googleToolStripMenuItem.Text = "Google...";
            this.googleToolStripMenuItem.Click += new EventHandler(this.googleToolStripMenuItem_Click);
            this.imageList1.ColorDepth = ColorDepth.Depth32Bit;
            this.imageList1.ImageSize = new Size(16, 16);
            this.imageList1.TransparentColor = Color.Transparent;
            this.treeListView1.Columns.AddRange(new ColumnHeader[] { this.columnHeader1, this.columnHeader2, this.columnHeader3, this.columnHeader4, this.columnHeader5, this.columnHeader6 });
            sorter.SetColumn(0);
            sorter.Order = SortOrder.Ascending;
            this.treeListView1.SetColumnSorter(sorter);
            this.treeListView1.ContextMenuStrip = this.contextMenuStrip1;
            this.treeListView1.Location = new Point(0, 0);
            this.treeListView1.Name = "treeListView1";
            this.treeListView1.ShowItemToolTips = true;
            this.treeListView1.Size = new Size(542, 566);
            this.treeListView1.SetSmallImageList(this.imageList1);
            this.treeListView1.TabIndex = 0;
            this.treeListView1.UseCompatibleStateImageBehavior = false;
            this.columnHeader1.Text = "Process";
            this.columnHeader1.Width = 250;
            this.columnHeader2.Text = "2D/3D Process detection";
            this.columnHeader2.Width = 160;
            this.columnHeader3.Text = "Description";
            this.columnHeader3.Width = 250;
            this.columnHeader4.Text = "Company Name";
            this.columnHeader4.Width = 250;
            this.columnHeader5.Text = "Process ID";
            this.columnHeader5.Width = 100;
            this.columnHeader6.Text = "File Name";
            this.columnHeader6.Width = 500;
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(542, 566);
            base.Controls.Add(this.treeListView1);
            base.Location = new Point(450, 5);
            this.MinimumSize = new Size(50, 50);
            this.Name = "ProcessExplorer";
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "ProcessExplorer";
            this.contextMenuStrip1.ResumeLayout(false);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Keeps the tree filling the whole client area when the form is resized.
        /// </summary>
        private void ProcessExplorer_ClientSizeChanged(object sender, EventArgs e)
        {
            this.treeListView1.Size = this.ClientSize;
        }

        /// <summary>
        /// Rebuilds the data only when get_processes reports a change or re_check forces a rescan,
        /// and any rebuild forces a repaint. With repaint false and no change, the tree is left
        /// untouched. Example: RefreshProcessList(false, true) after a filter edit keeps the pd
        /// records when the process ids are unchanged but still redraws every row's colour.
        /// </summary>
        public void RefreshProcessList(bool re_check, bool repaint)
        {
            if (this.get_processes(re_check))
            {
                repaint = true;
                // Sorting is switched off so rows keep the start-time order built below instead of
                // being re-sorted by the column sorter.
                this.treeListView1.SetSorting(SortOrder.None);
                // The loop adds exactly one image per process, so clearing first keeps image i
                // aligned with pd[i].
                this.imageList1.Images.Clear();
                this.pd = new ProcessInfo2[this.processes.Length];
                for (int index = 0; index < this.pd.Length; index++)
                {
                    uint returnLength = 0u;
                    int status = 0;
                    try
                    {
                        // Reads the 24-byte basic-information record into the shared
                        // Platform.QueryBuffer; getting Handle for a process that can't be opened
                        // throws here.
                        status = NativeQuery.NtQueryInformationProcess(this.processes[index].Handle, NativeQuery.ProcessInfoClass.ProcessBasicInformation, Platform.QueryBuffer, 24u, ref returnLength);
                    }
                    catch
                    {
                        // An exception leaves returnLength at 0, so the length check below still
                        // sends this entry to ParentId 0.
                        status = 0;
                    }
                    // Status 0 means success; a failed or short read gives ParentId 0, which makes
                    // the process a root unless a process with id 0 is listed.
                    if ((status == 0) && (returnLength == 24u))
                    {
                        // Offset 20 of the 24-byte record holds the parent (inherited-from)
                        // process id.
                        this.pd[index].ParentId = Marshal.ReadInt32(Platform.QueryBuffer, 20);
                    }
                    else
                    {
                        this.pd[index].ParentId = 0;
                    }
                    try
                    {
                        // Module and version details can throw for processes that can't be
                        // inspected; each field is read in its own try so one failure leaves only
                        // that field null.
                        this.pd[index].ProductName = this.processes[index].MainModule.FileVersionInfo.ProductName;
                    }
                    catch
                    {
                    }
                    try
                    {
                        this.pd[index].CompanyName = this.processes[index].MainModule.FileVersionInfo.CompanyName;
                    }
                    catch
                    {
                    }
                    try
                    {
                        this.pd[index].FilePath = this.processes[index].MainModule.FileName;
                    }
                    catch
                    {
                    }
                    if (this.pd[index].FilePath != null)
                    {
                        this.pd[index].Icon = this.GetFileIcon(this.pd[index].FilePath);
                    }
                    // A fallback image is added when no icon was obtained, keeping the image list
                    // one-to-one with pd.
                    if (this.pd[index].Icon != null)
                    {
                        this.imageList1.Images.Add(this.pd[index].Icon);
                    }
                    else
                    {
                        this.imageList1.Images.Add(this.nE_xpm);
                    }
                    try
                    {
                        this.pd[index].StartTime = this.processes[index].StartTime;
                    }
                    catch
                    {
                        // Unreadable start times become DateTime.MinValue, so these processes sort
                        // ahead of all others below.
                        this.pd[index].StartTime = DateTime.MinValue;
                    }
                    // The module name falls back to the process name, then to null; a null name
                    // marks the record as having no usable process id.
                    try
                    {
                        this.pd[index].ModuleName = this.processes[index].MainModule.ModuleName;
                    }
                    catch
                    {
                        try
                        {
                            this.pd[index].ModuleName = this.processes[index].ProcessName;
                        }
                        catch
                        {
                            this.pd[index].ModuleName = null;
                        }
                    }
                    if (this.pd[index].ModuleName == null)
                    {
                        this.pd[index].HasProcessId = false;
                    }
                    else
                    {
                        try
                        {
                            this.pd[index].ProcessId = this.processes[index].Id;
                            this.pd[index].HasProcessId = true;
                        }
                        catch
                        {
                            this.pd[index].HasProcessId = false;
                        }
                    }
                }

                // Marks a record as a child (IsIncluded) when another record with a valid id
                // matches its ParentId. Example: pid 100 with ParentId 50 becomes a child when pid
                // 50 is listed, while pid 200 whose parent 999 has exited stays a root.
                int childCount = 0;
                for (int child = 0; child < this.pd.Length; child++)
                {
                    this.pd[child].IsIncluded = false;
                    if (!this.pd[child].HasProcessId)
                    {
                        continue;
                    }
                    for (int candidate = 0; candidate < this.pd.Length; candidate++)
                    {
                        if ((this.pd[child].ParentId != this.pd[candidate].ProcessId) || !this.pd[candidate].HasProcessId)
                        {
                            continue;
                        }
                        // A record with id 0 and parent 0 matches itself; it is renamed and kept
                        // as a root rather than counted as a child.
                        if ((this.pd[child].ParentId == 0) && (this.pd[child].ProcessId == 0))
                        {
                            this.pd[child].ModuleName = "System Idle Process";
                        }
                        else
                        {
                            this.pd[child].IsIncluded = true;
                            childCount++;
                        }
                        // Only the first matching parent counts, so childCount never exceeds
                        // pd.Length.
                        break;
                    }
                }

                // Each record not marked IsIncluded is a root, so rootCount plus childCount equals
                // pd.Length and both arrays are filled exactly.
                int rootCount = this.pd.Length - childCount;
                this.tind = new int[rootCount];
                DateTime[] rootTimes = new DateTime[rootCount];
                this.eind = new int[childCount];
                DateTime[] childTimes = new DateTime[childCount];
                int rootPos = 0;
                int childPos = 0;
                for (int index = 0; index < this.pd.Length; index++)
                {
                    if (!this.pd[index].IsIncluded)
                    {
                        this.tind[rootPos] = index;
                        rootTimes[rootPos] = this.pd[index].StartTime;
                        rootPos++;
                    }
                    else
                    {
                        this.eind[childPos] = index;
                        childTimes[childPos] = this.pd[index].StartTime;
                        childPos++;
                    }
                }
                // Sorting the time keys carries the pd indexes along, putting the earliest-started
                // first within each group.
                Array.Sort<DateTime, int>(rootTimes, this.tind);
                Array.Sort<DateTime, int>(childTimes, this.eind);
            }

            if (!repaint)
            {
                return;
            }

            // Records which MistyRose rows were expanded before the tree is cleared; their
            // positions are later compared with the root position num.
            List<int> list = new List<int>();
            for (int index = 0; index < this.treeListView1.GetItems().Count; index++)
            {
                if ((this.treeListView1.GetItems()[index].BackColor == Color.MistyRose) && this.treeListView1.GetItems()[index].IsExpanded)
                {
                    list.Add(index);
                }
            }
            this.treeListView1.GetItems().Clear();

            for (int num = 0; num < this.tind.Length; num++)
            {
                int index = this.tind[num];
                ProcessListItem item = new ProcessListItem(this.pd[index].ModuleName, index);
                item.Tag = index;
                Color backColor;
                // The first root after sorting, and wininit.exe on Vista and later, get MistyRose
                // and keep their saved expanded state; every other root is always expanded.
                if (num == 0)
                {
                    backColor = Color.MistyRose;
                    if (list.Contains(num))
                    {
                        item.Expand();
                    }
                    else
                    {
                        item.Collapse();
                    }
                }
                else if (OsDetector.IsAtLeast(OsDetector.WindowsVersion.WindowsVista) && (this.pd[index].ModuleName != null) && (this.pd[index].ModuleName.ToLowerInvariant() == "wininit.exe"))
                {
                    backColor = Color.MistyRose;
                    if (list.Contains(num))
                    {
                        item.Expand();
                    }
                    else
                    {
                        item.Collapse();
                    }
                }
                else
                {
                    backColor = Color.White;
                    item.Expand();
                }

                // backColor is the base colour passed on to this root's children; color may be
                // overridden for this row alone by the filter or 2D/3D state.
                Color color = backColor;
                string str = "";
                // Filter membership takes precedence over 2D/3D state; the filter colour and text
                // depend on whether the filter excludes or selects processes.
                if (this.test_filter(index))
                {
                    if (Options3Ddetection.filterOutProcesses)
                    {
                        color = Color.FromArgb(135, 220, 220);
                        str = "Process excluded by filter";
                    }
                    else
                    {
                        color = Color.GreenYellow;
                        str = "Process selected by filter";
                    }
                }
                else
                {
                    int state = this.check_cwiseq(index);
                    if (state == 1)
                    {
                        color = Color.Orange;
                        str = "2D/3D Process (active)";
                    }
                    else if (state == 2)
                    {
                        color = Color.Gold;
                        str = "2D/3D Process (passive)";
                    }
                }
                item.BackColor = color;
                // Subitems follow the column order: detection state, description, company, id,
                // file path.
                item.SubItems.Add(str, item.ForeColor, color, item.Font);
                item.SubItems.Add(this.pd[index].ProductName, item.ForeColor, color, item.Font);
                item.SubItems.Add(this.pd[index].CompanyName, item.ForeColor, color, item.Font);
                item.SubItems.Add(this.pd[index].ProcessId.ToString(), item.ForeColor, color, item.Font);
                item.SubItems.Add(this.pd[index].FilePath, item.ForeColor, color, item.Font);
                item.ToolTipText = this.pd[index].FilePath;
                item.SubItems[1].Tag = (short) 0;
                this.treeListView1.GetItems().Add(item);
                // Appends this root's descendants beneath it.
                this.add_process_window(this.pd[index].ProcessId, ref item, ref this.eind, backColor);
            }
        }

        /// <summary>
        /// Adds each eind record whose ParentId equals pid under lvi, then recurses on every added
        /// child, building the subtree depth-first in start-time order. Children start from the
        /// caller's base colour, and the filter or 2D/3D state can override it for a single row.
        /// </summary>
        private void add_process_window(int pid, ref ProcessListItem lvi, ref int[] indexes, Color color)
        {
            for (int num = 0; num < indexes.Length; num++)
            {
                int index = indexes[num];
                if (pid != this.pd[index].ParentId)
                {
                    continue;
                }
                ProcessListItem item = new ProcessListItem(this.pd[index].ModuleName, index);
                item.Tag = index;
                item.BackColor = color;
                item.Expand();
                Color itemColor = color;
                string str = "";
                if (this.test_filter(index))
                {
                    if (Options3Ddetection.filterOutProcesses)
                    {
                        itemColor = Color.FromArgb(135, 220, 220);
                        str = "Process excluded by filter";
                    }
                    else
                    {
                        itemColor = Color.GreenYellow;
                        str = "Process selected by filter";
                    }
                }
                else
                {
                    int state = this.check_cwiseq(index);
                    if (state == 1)
                    {
                        itemColor = Color.Orange;
                        str = "2D/3D Process (active)";
                    }
                    else if (state == 2)
                    {
                        itemColor = Color.Gold;
                        str = "2D/3D Process (passive)";
                    }
                }
                item.BackColor = itemColor;
                item.SubItems.Add(str, item.ForeColor, itemColor, item.Font);
                item.SubItems.Add(this.pd[index].ProductName, item.ForeColor, itemColor, item.Font);
                item.SubItems.Add(this.pd[index].CompanyName, item.ForeColor, itemColor, item.Font);
                item.SubItems.Add(this.pd[index].ProcessId.ToString(), item.ForeColor, itemColor, item.Font);
                item.SubItems.Add(this.pd[index].FilePath, item.ForeColor, itemColor, item.Font);
                item.ToolTipText = this.pd[index].FilePath;
                item.SubItems[1].Tag = (short) 0;
                lvi.GetItems().Add(item);
                this.add_process_window(this.pd[index].ProcessId, ref item, ref indexes, color);
            }
        }

        /// <summary>
        /// Returns true when the list should be rebuilt: on the first call, when re_check is set,
        /// when the count differs, or when any id differs at the same position. Example: the same
        /// three ids in a new order still return true and replace the stored array.
        /// </summary>
        private bool get_processes(bool re_check)
        {
            if ((this.processes == null) || re_check)
            {
                this.processes = Process.GetProcesses();
                return true;
            }
            Process[] current = Process.GetProcesses();
            if (current.Length != this.processes.Length)
            {
                this.processes = current;
                return true;
            }
            for (int index = 0; index < current.Length; index++)
            {
                if (current[index].Id != this.processes[index].Id)
                {
                    this.processes = current;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks only while Options3Ddetection.processListChanged is set; otherwise the record is
        /// marked out of the filter. The first entry whose name equals ModuleName decides, and it
        /// matches only when the stored description equals ProductName. If that entry has no stored
        /// path yet, it takes this process's path and the parent form's list is refreshed.
        /// </summary>
        private bool test_filter(int index)
        {
            if (Options3Ddetection.processListChanged)
            {
                for (int pos = 0; pos < Options3Ddetection.processNames.Count; pos++)
                {
                    if (Options3Ddetection.processNames[pos] != this.pd[index].ModuleName)
                    {
                        continue;
                    }
                    if (string.IsNullOrEmpty(Options3Ddetection.processFilePaths[pos]) && !string.IsNullOrEmpty(this.pd[index].FilePath))
                    {
                        Options3Ddetection.processFilePaths[pos] = this.pd[index].FilePath;
                        this.parent.RefreshProcessList(true);
                    }
                    if (Options3Ddetection.processDescriptions[pos] == this.pd[index].ProductName)
                    {
                        this.pd[index].IsInFilter = true;
                        return true;
                    }
                    this.pd[index].IsInFilter = false;
                    return false;
                }
            }
            this.pd[index].IsInFilter = false;
            return false;
        }

        /// <summary>
        /// Returns 1 for the active process reported by ForegroundProcessMonitor, 2 for a tracked
        /// id when Options3Ddetection.onlyActiveApp is off, otherwise 0. An active id of 0 counts
        /// as no active process.
        /// </summary>
        private int check_cwiseq(int index)
        {
            if ((ForegroundProcessMonitor.ActiveProcessId != 0) && (ForegroundProcessMonitor.ActiveProcessId == this.pd[index].ProcessId))
            {
                return 1;
            }
            if (!Options3Ddetection.onlyActiveApp)
            {
                for (int pos = 0; pos < ForegroundProcessMonitor.TrackedProcessIds.Count; pos++)
                {
                    if (ForegroundProcessMonitor.TrackedProcessIds[pos] == this.pd[index].ProcessId)
                    {
                        return 2;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns a bitmap of the file's small shell icon, or null when SHGetFileInfo returns
        /// zero.
        /// </summary>
        private Image GetFileIcon(string path)
        {
            Image image = null;
            IntPtr result = ShellMethods.SHGetFileInfo(path, 0u, ref this.shfi, (uint) Marshal.SizeOf(this.shfi), SHGFI_ICON | SHGFI_SMALLICON);
            if (result != IntPtr.Zero)
            {
                Icon icon = System.Drawing.Icon.FromHandle(this.shfi.IconHandle);
                image = icon.ToBitmap();
                // The bitmap is taken before the handle is destroyed; destroying it releases the
                // icon handle SHGetFileInfo created for this call.
                NativeMethods.DestroyIcon(this.shfi.IconHandle);
            }
            return image;
        }

        /// <summary>
        /// Ends the first selected process after a Yes/No prompt that defaults to No. When
        /// MainForm.IsActive the kill goes through ServiceChannel; otherwise Process.Kill is tried
        /// and failures are ignored. The list is then fully rescanned.
        /// </summary>
        private void killToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SelectedItemCollection selected = this.treeListView1.GetSelectedItems();
            if (selected.Count <= 0)
            {
                return;
            }
            // Tag holds the index into pd and processes that was set when the row was built.
            int index = (int) selected[0].Tag;
            if (MessageBox.Show("Are you sure you want kill " + this.pd[index].ModuleName + "?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            if (MainForm.IsActive)
            {
                ServiceChannel.KillProcess(this.processes[index].Id);
            }
            else
            {
                try
                {
                    this.processes[index].Kill();
                }
                catch
                {
                }
            }
            this.RefreshProcessList(true, true);
        }

        /// <summary>
        /// Opens a web search for the selected module name, escaped for the query string; a null
        /// name searches for an empty string and launch errors are ignored.
        /// </summary>
        private void googleToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SelectedItemCollection selected = this.treeListView1.GetSelectedItems();
            if (selected.Count <= 0)
            {
                return;
            }
            int index = (int) selected[0].Tag;
            try
            {
                Process.Start("http://www.google.com/search?q=" + Uri.EscapeDataString(this.pd[index].ModuleName ?? ""));
            }
            catch
            {
            }
            this.RefreshProcessList(true, true);
        }

        /// <summary>
        /// Shows the properties dialog modally for the selected process, disposes it afterwards
        /// even when showing failed, then rescans.
        /// </summary>
        private void propertiesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SelectedItemCollection selected = this.treeListView1.GetSelectedItems();
            if (selected.Count <= 0)
            {
                return;
            }
            int index = (int) selected[0].Tag;
            ProcessProperties window = null;
            try
            {
                window = new ProcessProperties(this.pd[index], this.processes[index]);
                window.ShowDialog();
            }
            catch
            {
            }
            try
            {
                if (window != null)
                {
                    window.Dispose();
                }
            }
            catch
            {
            }
            this.RefreshProcessList(true, true);
        }

        /// <summary>
        /// Adjusts the menu just before it opens. With a selection every command is enabled; for a
        /// process with ParentId 0 the filter and kill entries and their separators are hidden,
        /// leaving properties and search. Otherwise the filter text offers to add or remove the
        /// module name according to IsInFilter. With no selection the items are shown but disabled.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            SelectedItemCollection selected = this.treeListView1.GetSelectedItems();
            if (selected.Count > 0)
            {
                this.SetMenuItemsEnabled(true);
                int index = (int) selected[0].Tag;
                if (this.pd[index].ParentId != 0)
                {
                    this.SetMenuItemsVisible(true);
                    if (this.pd[index].IsInFilter)
                    {
                        this.FilterToolStripMenuItem.Text = "Remove " + this.pd[index].ModuleName + " from the Process Filter";
                    }
                    else
                    {
                        this.FilterToolStripMenuItem.Text = "Add " + this.pd[index].ModuleName + " to the Process Filter";
                    }
                }
                else
                {
                    this.SetMenuItemsVisible(false);
                }
            }
            else
            {
                this.SetMenuItemsEnabled(false);
                this.SetMenuItemsVisible(true);
                this.FilterToolStripMenuItem.Text = "No Process selected";
            }
        }

        private void SetMenuItemsVisible(bool visible)
        {
            this.FilterToolStripMenuItem.Visible = visible;
            this.toolStripSeparator1.Visible = visible;
            this.killToolStripMenuItem.Visible = visible;
            this.toolStripSeparator2.Visible = visible;
        }

        private void SetMenuItemsEnabled(bool enabled)
        {
            this.FilterToolStripMenuItem.Enabled = enabled;
            this.killToolStripMenuItem.Enabled = enabled;
            this.propertiesToolStripMenuItem.Enabled = enabled;
            this.googleToolStripMenuItem.Enabled = enabled;
        }

        /// <summary>
        /// Toggles the selected process in the filter. The four Options3Ddetection lists are
        /// parallel and are changed at the same position so they stay in step; removal finds that
        /// position by module name. The parent form refreshes first, then this tree repaints,
        /// rescanning only if the process set changed.
        /// </summary>
        private void FilterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SelectedItemCollection selected = this.treeListView1.GetSelectedItems();
            if (selected.Count <= 0)
            {
                return;
            }
            int index = (int) selected[0].Tag;
            if (this.pd[index].IsInFilter)
            {
                this.pd[index].IsInFilter = false;
                string moduleName = this.pd[index].ModuleName;
                int pos = Options3Ddetection.processNames.FindIndex(name => name == moduleName);
                Options3Ddetection.processNames.RemoveAt(pos);
                Options3Ddetection.processDescriptions.RemoveAt(pos);
                Options3Ddetection.processCompanies.RemoveAt(pos);
                Options3Ddetection.processFilePaths.RemoveAt(pos);
            }
            else
            {
                this.pd[index].IsInFilter = true;
                Options3Ddetection.processNames.Add(this.pd[index].ModuleName);
                Options3Ddetection.processDescriptions.Add(this.pd[index].ProductName);
                Options3Ddetection.processCompanies.Add(this.pd[index].CompanyName);
                Options3Ddetection.processFilePaths.Add(this.pd[index].FilePath);
            }
            this.parent.RefreshProcessList(true);
            this.RefreshProcessList(false, true);
        }

        /// <summary>
        /// Snapshot of one process, kept in pd at the same index as its Process in processes.
        /// </summary>
        public struct ProcessInfo2
        {
            public int ProcessId;
            public int ParentId;
            public string ModuleName;
            public string ProductName;
            public string CompanyName;
            public string FilePath;
            public Image Icon;
            public DateTime StartTime;
            /// <summary>
            /// False when no module or process name could be read; such records are never matched
            /// as a parent during classification and always end up as roots.
            /// </summary>
            public bool HasProcessId;
            /// <summary>
            /// True when the record's parent is listed, so it is drawn under that parent instead of
            /// at top level.
            /// </summary>
            public bool IsIncluded;
            /// <summary>
            /// Set by test_filter and by the filter menu; decides whether the menu offers to add or
            /// remove the process.
            /// </summary>
            public bool IsInFilter;
        }
    }
}
