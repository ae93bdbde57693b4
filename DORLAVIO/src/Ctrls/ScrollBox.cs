/*
 * Scrolls a panel by hand: it owns two scroll bars, a content size and a scroll position, and
 * shifts its child controls itself when the position changes. Every change of position goes
 * through AutoScrollPosition, including those from the bars' Scroll events, ScrollControlIntoView
 * and UpdateBars, so clamping, moving children and repainting happen in one place. UpdateBars
 * decides which bars show and sets their ranges whenever the size, the content size or AutoScroll
 * changes. Painting raises the box's own Paint event for the content, then draws the border, then
 * runs the base painting.
 */
namespace DORLAVIO.Ctrls
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using DORLAVIO.Engine;

    /// <summary>
    /// Flags, so Horizontal | Vertical asks for both bars.
    /// </summary>
    [Flags]
    public enum GScrollBars
    {
        None = 0,
        Horizontal = 1,
        Vertical = 2
    }

    /// <summary>
    /// A panel that scrolls a content area of AutoScrollMinSize. Its Paint handler draws the
    /// content under the children; AutoScrollPosition is the scroll offset in positive numbers.
    /// </summary>
    public class ScrollBox : GControl
    {
        private readonly GControlCollection gControls;
        /// <summary>
        /// The bars are ordinary child controls docked to the edges, so they are skipped when the
        /// children are moved.
        /// </summary>
        private readonly HScrollBar hBar = new HScrollBar();
        private readonly VScrollBar vBar = new VScrollBar();
        private Size minSize;
        private Point scrollPos;
        private Boolean autoScroll;

        /// <summary>
        /// Hides Control.Paint. Handlers attached through a ScrollBox reference get
        /// SkinPaintEventArgs, while those attached through a plain Control reference are raised by
        /// base.OnPaint.
        /// </summary>
        public new event SkinPaintEventHandler Paint;

        public ScrollBox()
        {
            gControls = new GControlCollection(this);
            // Double buffering keeps the content from flickering as it repaints on each scroll
            // step, and ResizeRedraw repaints the whole box on resize.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            // On by default, so contained GControls use content coordinates.
            VirtualScroll = true;
            hBar.Dock = DockStyle.Bottom;
            vBar.Dock = DockStyle.Right;
            hBar.Visible = vBar.Visible = false;
            hBar.Scroll += new ScrollEventHandler(Bar_Scroll);
            vBar.Scroll += new ScrollEventHandler(Bar_Scroll);
            Controls.Add(hBar);
            Controls.Add(vBar);
        }

        private void Bar_Scroll(object sender, ScrollEventArgs e)
        {
            // Bar positions go through AutoScrollPosition, so the clamp and the move of the
            // children apply to them too.
            if (sender == hBar)
                AutoScrollPosition = new Point(e.NewValue, scrollPos.Y);
            else
                AutoScrollPosition = new Point(scrollPos.X, e.NewValue);
        }

        public GControlCollection GControls
        {
            get { return gControls; }
        }

        /// <summary>
        /// When true, the Bounds of the GControls inside are content coordinates.
        /// </summary>
        public Boolean VirtualScroll { get; set; }

        /// <summary>
        /// Scroll bars shown always; AutoScroll adds those the content needs.
        /// </summary>
        public GScrollBars ScrollBars { get; set; }

        public BorderStyle BorderStyle { get; set; }

        public Boolean AutoScroll
        {
            get { return autoScroll; }
            set
            {
                autoScroll = value;
                UpdateBars();
            }
        }

        /// <summary>
        /// The size of the content; setting it turns AutoScroll on and repaints the content.
        /// </summary>
        public Size AutoScrollMinSize
        {
            get { return minSize; }
            set
            {
                minSize = value;
                // Setting a content size turns AutoScroll on even if it was off.
                autoScroll = true;
                UpdateBars();
                Invalidate();
            }
        }

        public HScrollBar HorizontalScroll
        {
            get { return hBar; }
        }

        public VScrollBar VerticalScroll
        {
            get { return vBar; }
        }

        /// <summary>
        /// The visible part of the client area, without the scroll bars.
        /// </summary>
        public Rectangle ViewRectangle
        {
            get
            {
                Rectangle r = ClientRectangle;
                if (vBar.Visible)
                    r.Width -= vBar.Width;
                if (hBar.Visible)
                    r.Height -= hBar.Height;
                return r;
            }
        }

        /// <summary>
        /// Set values are kept inside the content; the children move with the content.
        /// </summary>
        public Point AutoScrollPosition
        {
            get { return scrollPos; }
            set
            {
                Rectangle view = ViewRectangle;
                // Each axis is clamped from 0 to content size minus view size. Content 1000 wide
                // in a view 400 wide allows 0 to 600, and content smaller than the view pins the
                // position to 0.
                value.X = Math.Max(0, Math.Min(value.X, minSize.Width - view.Width));
                value.Y = Math.Max(0, Math.Min(value.Y, minSize.Height - view.Height));
                // An unchanged position ends here, before any child moves.
                if (value == scrollPos)
                    return;
                Int32 dx = value.X - scrollPos.X;
                Int32 dy = value.Y - scrollPos.Y;
                scrollPos = value;
                // Children move opposite to the scroll, so scrolling down by 20 raises each child
                // by 20. With VirtualScroll on, their GControl Bounds stay the same, because the
                // offset grows by 20 too.
                foreach (Control c in Controls)
                    if (c != hBar && c != vBar)
                        c.Location = new Point(c.Left - dx, c.Top - dy);
                // Setting ScrollBar.Value beyond Maximum throws, so the value is capped.
                hBar.Value = Math.Min(scrollPos.X, hBar.Maximum);
                vBar.Value = Math.Min(scrollPos.Y, vBar.Maximum);
                Invalidate();
            }
        }

        private void UpdateBars()
        {
            Size client = ClientSize;
            // Showing one bar leaves less room for the other, so the horizontal bar is decided
            // first, then the vertical one given that, then the horizontal one again given the
            // vertical. With client 400×300 and content 390×350 a vertical bar is needed; if it is
            // 17 wide, 390 no longer fits in 383, so a horizontal bar is added too.
            Boolean h = (ScrollBars & GScrollBars.Horizontal) != 0 || (autoScroll && minSize.Width > client.Width);
            Boolean v = (ScrollBars & GScrollBars.Vertical) != 0 || (autoScroll && minSize.Height > client.Height - (h ? hBar.Height : 0));
            h = h || (autoScroll && v && minSize.Width > client.Width - vBar.Width);
            hBar.Visible = h;
            vBar.Visible = v;
            Rectangle view = ViewRectangle;
            // A page step is the visible size, so the bars reach the content's far edge.
            hBar.Maximum = Math.Max(0, minSize.Width - 1);
            vBar.Maximum = Math.Max(0, minSize.Height - 1);
            // At least 1, because a view of zero size would otherwise give a page step of zero.
            hBar.LargeChange = Math.Max(1, view.Width);
            vBar.LargeChange = Math.Max(1, view.Height);
            // Reapplies the clamp for the new view, so enlarging the box can lower the largest
            // allowed position, scroll back and move the children.
            AutoScrollPosition = scrollPos;
        }

        public Boolean CheckControlInView(Control c, Boolean wholly)
        {
            Rectangle view = ViewRectangle;
            // c is typed Control, so c.Bounds is the base property in view coordinates, matching
            // ViewRectangle even for a GControl.
            return wholly ? view.Contains(c.Bounds) : view.IntersectsWith(c.Bounds);
        }

        public void ScrollControlIntoView(Control c)
        {
            Rectangle view = ViewRectangle;
            Rectangle r = c.Bounds;
            Point p = scrollPos;
            // The right and bottom edges are brought into view first. If that would push the left
            // or top edge out, that edge wins, so a control larger than the view is shown from its
            // top-left corner.
            if (r.Right > view.Right)
                p.X += r.Right - view.Right;
            if (r.Bottom > view.Bottom)
                p.Y += r.Bottom - view.Bottom;
            if (r.Left - (p.X - scrollPos.X) < 0)
                p.X = scrollPos.X + r.Left;
            if (r.Top - (p.Y - scrollPos.Y) < 0)
                p.Y = scrollPos.Y + r.Top;
            AutoScrollPosition = p;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateBars();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The content is painted first and the border over it; child controls draw themselves
            // above both.
            if (Paint != null)
                Paint(this, new SkinPaintEventArgs(e.Graphics, e.ClipRectangle));
            if (BorderStyle == BorderStyle.Fixed3D)
                ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, Border3DStyle.Sunken);
            base.OnPaint(e);
        }
    }
}
