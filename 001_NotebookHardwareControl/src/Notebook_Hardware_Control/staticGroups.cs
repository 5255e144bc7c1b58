/*
 * Builds a vertical stack of collapsible sections inside a scrollable panel. Each section has an
 * icon, a bold title and an arrow, and grows or shrinks in ten timed steps when its title row is
 * clicked. PanelStack.AddPanel places each new section below the previous one and registers it as
 * a child of every earlier section, so a section that changes height shifts every section below it
 * by the same amount. A CollapsiblePanel must go through ConfigureLayout before Expand, Collapse
 * or AnimateBy do anything, and its container must be a Panel because each animation tick casts it
 * to scroll. A TransparentPanel over the title row catches the mouse while the title controls stay
 * visible beneath it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// Keeps the sections in top-to-bottom order and wires each new one so that earlier sections
    /// can push it down.
    /// </summary>
    class PanelStack
    {
        /// <summary>
        /// Index order matches screen order, and AddPanel returns the position of the new entry in
        /// this list.
        /// </summary>
        public List<CollapsiblePanel> Panels = new List<CollapsiblePanel>(0);

        /// <summary>
        /// Pass null as existing to create a fresh panel, or pass one to reuse it. Each step adds
        /// 10 pixels to the expanded body, so steps = 20 gives a 200-pixel body under the 26-pixel
        /// title row.
        /// </summary>
        public int AddPanel(Control container, string title, Bitmap icon, int steps, int spacing, CollapsiblePanel existing)
        {
            CollapsiblePanel group;
            int i;

            if (existing == null)
            {
                group = new CollapsiblePanel();
            }
            else
            {
                group = existing;
            }

            // The size must be set before ConfigureLayout, because that method reads this.Width to
            // size the click area, the label and the arrow position.
            group.Height = 26;
            group.Width = 525;
            group.ConfigureLayout(container, title, 8.25f, Color.FromArgb(128, 128, 255), group.Height, steps, 12, icon);

            if (Panels.Count != 0)
            {
                // Example: if the last panel has Top 10 and Height 26 and spacing is 10, the new
                // panel goes at Top 46.
                group.Top = Panels[Panels.Count - 1].Top + Panels[Panels.Count - 1].Height + spacing;
            }
            else
            {
                group.Top = spacing;
            }

            group.Left = 0;
            Panels.Add(group);

            // Stops before the last entry, so the new panel is never its own child. For example, a
            // third panel is added to the child lists of panels 0 and 1.
            i = 0; while (i < Panels.Count - 1)
            {
                Panels[i].AddChild(group);
                i++;
            }

            container.Controls.Add(group);
            return Panels.Count - 1;
        }
    }

    /// <summary>
    /// A GroupBox that draws its own title row and animates its height between titleHeight and
    /// titleHeight + fullHeight.
    /// </summary>
    class CollapsiblePanel : System.Windows.Forms.GroupBox
    {
        private Control container;
        /// <summary>
        /// The panels below this one, which MoveChildren shifts by every height change. It stays
        /// null until the first AddChild.
        /// </summary>
        private List<CollapsiblePanel> children;

        private TransparentPanel clickArea;

        private PictureBox iconBox;
        private Label titleLabel;
        private PictureBox arrowBox;

        private Bitmap arrowExpanded;
        private Bitmap arrowExpandedHover;
        private Bitmap arrowCollapsed;
        private Bitmap arrowCollapsedHover;

        private Timer animationTimer;
        /// <summary>
        /// Set only by ConfigureLayout. Expand, Collapse and AnimateBy do nothing until it is true.
        /// </summary>
        private bool configured;

        private bool expanded;
        private int titleHeight;
        /// <summary>
        /// The height of the body in pixels, always a multiple of 10, since both ConfigureLayout
        /// and AnimateBy add multiples of 10.
        /// </summary>
        private int fullHeight;
        private bool hovered;
        /// <summary>
        /// Tells the timer which way to move. expanded is the visible state and flips as soon as an
        /// animation starts.
        /// </summary>
        private bool expanding;
        /// <summary>
        /// A re-entrancy guard held while a tick runs. Expand, Collapse and AnimateBy all refuse to
        /// start while it is set.
        /// </summary>
        private bool busy;
        public int StepHeight;
        /// <summary>
        /// Runs from 0 to 9. A finished expansion leaves it at 9 and a finished collapse leaves it
        /// at 0, so each direction takes ten ticks.
        /// </summary>
        private int stepCount;

        public bool IsExpanded
        {
            get
            {
                return expanded;
            }
        }

        public int TitleHeight
        {
            get
            {
                return titleHeight;
            }
        }

        public Color TitleColor = Color.FromArgb(128, 128, 255);
        public Color HoverTitleColor = Color.DarkTurquoise;
        public Brush HoverBrush = Brushes.DarkTurquoise;

        public float TitleFontSize = 8.25f;

        private int timerInterval = 5;

        /// <summary>
        /// Saved on mouse enter and restored on mouse leave.
        /// </summary>
        private Color savedBackColor = Color.White;
        private Color savedTitleColor = Color.FromArgb(128, 128, 255);

        public CollapsiblePanel()
        {
            this.SetStyle(ControlStyles.DoubleBuffer, true);
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (expanded)
            {
                Graphics graphics;
                graphics = e.Graphics;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                // Underline.
                Pen pen = new Pen(SystemBrushes.InactiveBorder, 1);
                // Draws a separator along the bottom pixel row of the title area, shown only while
                // the body is open.
                graphics.DrawLine(pen, 0, titleHeight - 1, this.Width, titleHeight - 1);
            }
            base.OnPaint(e);
        }

        public void ConfigureLayout(Control container, string title, float fontSize, Color titleColor, int height, int steps, int padding, Bitmap icon)
        {
            this.Height = height;
            // With a 1-pixel font and empty Text, the GroupBox shows no caption of its own. The
            // child controls draw the title instead.
            this.Font = new Font(FontFamily.GenericSerif, 1, GraphicsUnit.Pixel);
            this.ForeColor = SystemColors.InactiveBorder;
            this.container = container;
            TitleFontSize = fontSize;
            TitleColor = titleColor;
            titleHeight = height;
            // Example: steps = 20 gives fullHeight = 200 and, below, StepHeight = 20, so ten ticks
            // of 20 pixels open the full body.
            fullHeight = steps * 10;
            configured = true;
            this.Text = "";

            // This control is added first, so it sits at the top of the z-order above the icon,
            // label and arrow, and it receives all clicks and hover events for the title row.
            clickArea = new TransparentPanel(this.Width, height);
            clickArea.MouseEnter += OnTitleEnter;
            clickArea.MouseLeave += OnTitleLeave;
            clickArea.Click += OnTitleClick;
            this.Controls.Add(clickArea);

            iconBox = new PictureBox();
            // Integer math with height 26 and padding 12 gives 2 * 12 / 3 = 8. The icon is 18×18
            // at top 4 and left 6, and the label starts at 6 + 18 + 6 = 30.
            iconBox.Width = height - 2 * padding / 3;
            iconBox.Height = height - 2 * padding / 3;
            iconBox.Top = (height - iconBox.Height) / 2;
            iconBox.Left = padding / 2;
            iconBox.BackgroundImageLayout = ImageLayout.Center;
            iconBox.BackgroundImage = icon;
            this.Controls.Add(iconBox);

            titleLabel = new Label();
            // With the 525-pixel width set by AddPanel, this gives 525 - (18 + 36) = 471.
            titleLabel.Width = Width - (iconBox.Width + padding * 3);
            titleLabel.Height = iconBox.Height;
            titleLabel.Top = iconBox.Top;
            titleLabel.Left = iconBox.Left + iconBox.Width + padding / 2;
            titleLabel.TextAlign = ContentAlignment.MiddleLeft;
            titleLabel.Text = title;
            titleLabel.Font = new Font("Verdana", TitleFontSize, FontStyle.Bold, GraphicsUnit.Point, 0);
            titleLabel.ForeColor = titleColor;
            this.Controls.Add(titleLabel);

            arrowBox = new PictureBox();
            arrowBox.Width = 10;
            arrowBox.Height = 10;
            arrowBox.Top = (height - arrowBox.Height) / 2;
            // With padding 12, the arrow sits at x = 525 - 18 = 507.
            arrowBox.Left = this.Width - (6 + padding);
            CreateArrows();
            arrowBox.Image = arrowCollapsed;
            this.Controls.Add(arrowBox);

            animationTimer = new Timer();
            animationTimer.Enabled = false;
            animationTimer.Tick += OnAnimationTick;
            // The interval is in milliseconds, so a full expand or collapse takes ten ticks at
            // this rate or slower.
            animationTimer.Interval = timerInterval;
            StepHeight = fullHeight / 10;
        }

        public void AddChild(CollapsiblePanel child)
        {
            if (children == null)
            {
                children = new List<CollapsiblePanel>(0);
            }
            children.Add(child);
        }

        /// <summary>
        /// Grows (or, with a negative amount, shrinks) the body by amount × 10 pixels. It is
        /// ignored during an animation. If the panel is open, the change is applied at once and
        /// passed on to the panels below. If it is closed, it only affects the next expansion.
        /// </summary>
        public void AnimateBy(int amount)
        {
            if (!configured)
            {
                return;
            }

            if (busy || animationTimer.Enabled)
            {
                return;
            }

            int delta;
            delta = amount * 10;
            fullHeight += delta;
            StepHeight = fullHeight / 10;

            if (expanded)
            {
                this.Height += delta;
                MoveChildren(delta);
            }
            this.Refresh();
        }

        /// <summary>
        /// Changes the colour while the pointer is over the title, and OnTitleLeave then restores
        /// the colour saved on enter, so the change is lost.
        /// </summary>
        public void SetTitleColor(Color color)
        {
            titleLabel.ForeColor = color;
        }

        public void SetIcon(Bitmap image)
        {
            iconBox.Image = image;
        }

        /// <summary>
        /// Expand and Collapse ignore the click while an animation is running, so quick repeated
        /// clicks do not stack.
        /// </summary>
        private void OnTitleClick(Object sender, EventArgs e)
        {
            if (expanded)
            {
                Collapse();
            }
            else
            {
                Expand();
            }
        }

        private void OnTitleLeave(Object sender, EventArgs e)
        {
            hovered = false;
            titleLabel.Font = new Font("Verdana", TitleFontSize, FontStyle.Bold, GraphicsUnit.Point, 0);
            titleLabel.ForeColor = savedTitleColor;
            this.BackColor = savedBackColor;
            {
                if (!expanded)
                {
                    arrowBox.Image = arrowCollapsed;
                }
                else
                {
                    arrowBox.Image = arrowExpanded;
                }
            }
        }

        private void OnTitleEnter(Object sender, EventArgs e)
        {
            titleLabel.Font = new Font("Verdana", TitleFontSize, FontStyle.Bold | FontStyle.Underline, GraphicsUnit.Point, 0);
            // The current colours are saved here so OnTitleLeave can put them back.
            savedTitleColor = titleLabel.ForeColor;
            titleLabel.ForeColor = HoverTitleColor;
            savedBackColor = this.BackColor;
            this.BackColor = Color.FromArgb(249, 250, 255);

            if (expanded)
            {
                {
                    arrowBox.Image = arrowExpandedHover;
                }
            }
            else
            {
                arrowBox.Image = arrowCollapsedHover;
            }
            hovered = true;
        }

        /// <summary>
        /// Sets expanded immediately, before any height change. The timer then adds the height step
        /// by step.
        /// </summary>
        public void Expand()
        {
            if (configured)
            {
                if (!busy)
                {
                    if (!animationTimer.Enabled)
                    {
                        if (!expanded)
                        {
                            expanding = true;
                            expanded = true;
                            if (hovered)
                            {
                                arrowBox.Image = arrowExpandedHover;
                            }
                            else
                            {
                                arrowBox.Image = arrowExpanded;
                            }
                            arrowBox.Top = arrowBox.Top;
                            animationTimer.Enabled = true;
                        }
                    }
                }
            }
        }

        public void Collapse()
        {
            if (configured)
            {
                if (!busy)
                {
                    if (!animationTimer.Enabled)
                    {
                        if (expanded)
                        {
                            expanding = false;
                            expanded = false;

                            if (hovered)
                            {
                                arrowBox.Image = arrowCollapsedHover;
                            }
                            else
                            {
                                arrowBox.Image = arrowCollapsed;
                            }

                            arrowBox.Top = arrowBox.Top;
                            animationTimer.Enabled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each tick moves the height, and the panels below, by one StepHeight in the current
        /// direction. The tick then scrolls the container so that this panel stays in view.
        /// </summary>
        private void OnAnimationTick(Object sender, EventArgs e)
        {
            if (busy)
            {
                return;
            }

            busy = true;

            if (expanding)
            {
                expanded = true;

                // Expanding from 0 takes nine ticks (counter 1 to 9) plus a final tick that stops
                // the timer. Each adds StepHeight, for 10 × StepHeight = fullHeight in total.
                if (stepCount < 9)
                {
                    stepCount++;

                    this.Height += StepHeight;
                    MoveChildren(StepHeight);
                }
                else
                {
                    // The last tick still adds a step, which is why only nine are counted above.
                    animationTimer.Enabled = false;
                    this.Height += StepHeight;
                    MoveChildren(StepHeight);

                    RefreshAll();
                }
            }
            else
            {
                // Collapsing mirrors expanding. Nine decrements from 9 to 0 plus this final tick
                // remove ten steps and bring the height back to titleHeight.
                if (stepCount > 0)
                {
                    stepCount--;

                    this.Height -= StepHeight;
                    MoveChildren(-StepHeight);
                }
                else
                {
                    expanded = false;
                    animationTimer.Enabled = false;

                    this.Height -= StepHeight;
                    MoveChildren(-StepHeight);

                    RefreshAll();
                }
            }
            ((System.Windows.Forms.Panel)container).ScrollControlIntoView(this);
            busy = false;
        }

        private void RefreshAll()
        {
            clickArea.Refresh();
            this.Refresh();
        }

        /// <summary>
        /// Shifts only the Top of each registered child. Heights are never changed, so a panel
        /// below keeps its own state.
        /// </summary>
        private void MoveChildren(int delta)
        {
            int i;
            if (children != null)
            {
                i = 0; while (i < children.Count)
                {
                    children[i].Top = children[i].Top + delta;
                    i++;
                }
            }
        }

        /// <summary>
        /// Draws the "»" glyph into 10×10 bitmaps, once with the border colour and once with
        /// HoverBrush. HoverBrush is read only here, so changing it later does not redraw the
        /// arrows.
        /// </summary>
        private void CreateArrows()
        {
            StringFormat format;
            format = new StringFormat();
            format.Alignment = StringAlignment.Center;
            format.LineAlignment = StringAlignment.Center;

           Font font = new Font(FontFamily.GenericMonospace, 16, FontStyle.Bold, GraphicsUnit.Pixel);
            String glyph;
            glyph = "»";

            arrowExpanded = new Bitmap(10, 10, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            Graphics g;
            g = Graphics.FromImage(arrowExpanded);
            g.Clear(Color.Transparent);

            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            g.DrawString(glyph, font, SystemBrushes.InactiveBorder, new RectangleF(0.5f, 0.5f, 10, 10), format);
            g.Dispose();

            // Rotating 270° clockwise turns the right-pointing glyph so that it points up, the
            // image shown while open.
            arrowExpanded.RotateFlip(RotateFlipType.Rotate270FlipNone);

            arrowCollapsed = (Bitmap)arrowExpanded.Clone();
            // A 180° turn plus a horizontal flip equals a vertical flip, so the copy points down
            // for the closed state.
            arrowCollapsed.RotateFlip(RotateFlipType.Rotate180FlipX);

            arrowExpandedHover = new Bitmap(10, 10, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            g = Graphics.FromImage(arrowExpandedHover);
            g.Clear(Color.Transparent);

            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            g.DrawString(glyph, font, HoverBrush, new RectangleF(0.5f, 0.5f, 10, 10), format);
            g.Dispose();

            arrowExpandedHover.RotateFlip(RotateFlipType.Rotate270FlipNone);
            arrowCollapsedHover = (Bitmap)arrowExpandedHover.Clone();
            arrowCollapsedHover.RotateFlip(RotateFlipType.Rotate180FlipX);
           }
    }

    /// <summary>
    /// A panel with no painted background, used to catch mouse input over controls that stay
    /// visible beneath it.
    /// </summary>
    public class TransparentPanel : Panel
    {
        public TransparentPanel(int formWidth, int formHeight)
        {
            this.Width = formWidth;
            this.Height = formHeight;
            this.SetStyle(ControlStyles.UserPaint, true);
            this.Refresh();
        }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x20; //WS_EX_TRANSPARENT
                return cp;
            }
        }
        /// <summary>
        /// Left empty so no background fills the area and hides the title controls underneath.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }
    }
}
