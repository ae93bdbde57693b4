/*
 * Edits one rectangle of an image, and its four margins, with the mouse, shown as a box over the
 * zoomed image. The rectangle and margins are kept in image pixels: Scale and Unscale convert to
 * and from screen pixels at the current zoom, and Place moves the control to match. Bounds set
 * from outside flow back through SetBoundsCore into ClipRect, while the placing flag keeps Place's
 * own moves from doing the same. A drag works from a snapshot taken at mouse-down, so each move
 * recomputes the rectangle and margins from the start rather than adding up steps.
 */
namespace DORLAVIO.Ctrls
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;
    using DORLAVIO.Engine;

    /// <summary>
    /// The clip box over a zoomed image: it shows at ClipRect × Zoom, with its margins as guide
    /// lines inside. Dragging moves it, its edges resize it, and its guide lines (or an edge with
    /// Shift held) set the margins; every change raises Change.
    /// </summary>
    public class BitmapSliceEditor : GControl
    {
        /// <summary>
        /// Tolerance, in screen pixels, around an edge or guide line when hit testing.
        /// </summary>
        private const Int32 Grip = 3;
        private enum Hit { None, Move, Left, Top, Right, Bottom, MarginLeft, MarginTop, MarginRight, MarginBottom }

        private Rectangle clipRect;
        /// <summary>
        /// Kept in image pixels and scaled only when drawn or hit-tested.
        /// </summary>
        private readonly SkinMargins clipMargins = new SkinMargins();
        private Double zoom = 1;
        private Boolean placing;
        private Hit dragging;
        private Point dragStart;
        /// <summary>
        /// dragRect and dragMargins hold the values at mouse-down, and every move during that drag
        /// starts from them.
        /// </summary>
        private Rectangle dragRect;
        private readonly SkinMargins dragMargins = new SkinMargins();

        public event EventHandler Change;

        public BitmapSliceEditor()
        {
            BackColor = Color.Transparent;
        }

        public Size ImageSize { get; set; }

        public Double Zoom
        {
            get { return zoom; }
            set
            {
                zoom = value;
                Place();
            }
        }

        /// <summary>
        /// The rectangle in image pixels.
        /// </summary>
        public Rectangle ClipRect
        {
            get { return clipRect; }
            set
            {
                // Setting the same rectangle does nothing, so Change fires only for a real change.
                if (value == clipRect)
                    return;
                clipRect = value;
                Place();
                OnChange();
            }
        }

        /// <summary>
        /// The rectangle in the parent's zoomed content coordinates, as overlays' Bounds are.
        /// </summary>
        public Rectangle ClipBounds
        {
            // Each field is rounded on its own, so Right can differ by one from the scaled right
            // edge: at zoom 1.4, X 1 and Width 1 give 1 and 1, while 2 scaled gives 3.
            get { return new Rectangle(Scale(clipRect.X), Scale(clipRect.Y), Scale(clipRect.Width), Scale(clipRect.Height)); }
            set
            {
                // Unscaling snaps to whole image pixels: at zoom 3 a left edge at 10 becomes image
                // pixel 3 and is placed back at 9.
                ClipRect = Rectangle.FromLTRB(Unscale(value.Left), Unscale(value.Top), Unscale(value.Right), Unscale(value.Bottom));
            }
        }

        /// <summary>
        /// A copy of the margins set; the box keeps its own.
        /// </summary>
        public SkinMargins ClipMargins
        {
            get { return clipMargins; }
            set
            {
                clipMargins.Assign(value);
                Invalidate();
                OnChange();
            }
        }

        private Int32 Scale(Int32 v)
        {
            return (Int32)Math.Round(v * zoom);
        }

        private Int32 Unscale(Int32 v)
        {
            return (Int32)Math.Round(v / zoom);
        }

        /// <summary>
        /// Takes content coordinates, as ClipBounds does.
        /// </summary>
        public void ResizeBounds(Int32 x, Int32 y, Int32 width, Int32 height)
        {
            ClipBounds = new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Left and Top are the plain position in the parent's client area, not the content
        /// coordinates that Bounds gives.
        /// </summary>
        public Point PointToParent(Point p)
        {
            return new Point(p.X + Left, p.Y + Top);
        }

        private void OnChange()
        {
            if (Change != null)
                Change(this, EventArgs.Empty);
        }

        private void Place()
        {
            // Tells SetBoundsCore that this move comes from ClipRect itself, so it is not read
            // back; finally clears the flag even if setting Bounds throws.
            placing = true;
            try
            {
                // Bounds here is GControl's content-coordinate property, so the box lands over the
                // same image pixels however far the parent is scrolled.
                Bounds = ClipBounds;
            }
            finally
            {
                placing = false;
            }
            Invalidate();
        }

        /// <summary>
        /// A size or place set from outside (not by scrolling) becomes the new ClipRect.
        /// </summary>
        protected override void SetBoundsCore(Int32 x, Int32 y, Int32 width, Int32 height, BoundsSpecified specified)
        {
            base.SetBoundsCore(x, y, width, height, specified);
            // A move made before the box has a parent is not taken as a new ClipRect. Otherwise
            // the bounds round-trip through Unscale, so the box snaps to whole image pixels.
            if (!placing && Parent != null)
                ClipBounds = Bounds;
        }

        private Hit HitTest(Point p, Boolean shift)
        {
            // Guide lines sit at the scaled margin distance in from each edge.
            Int32 ml = Scale(clipMargins.Left), mt = Scale(clipMargins.Top);
            Int32 mr = Width - Scale(clipMargins.Right), mb = Height - Scale(clipMargins.Bottom);
            Boolean left = p.X < Grip, top = p.Y < Grip, right = p.X >= Width - Grip, bottom = p.Y >= Height - Grip;
            // Without Shift, an edge resizes the box. Left is tested before Top, and Right before
            // Bottom, so a corner grabs the side edge.
            if (!shift && left) return Hit.Left;
            if (!shift && top) return Hit.Top;
            if (!shift && right) return Hit.Right;
            if (!shift && bottom) return Hit.Bottom;
            // With Shift, an edge moves its margin. A spot near a guide line does too, and
            // anywhere else moves the box.
            if (left || Math.Abs(p.X - ml) < Grip) return Hit.MarginLeft;
            if (top || Math.Abs(p.Y - mt) < Grip) return Hit.MarginTop;
            if (right || Math.Abs(p.X - mr) < Grip) return Hit.MarginRight;
            if (bottom || Math.Abs(p.Y - mb) < Grip) return Hit.MarginBottom;
            return Hit.Move;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is taken for any button, but only the left one starts a drag.
            Focus();
            if (e.Button != MouseButtons.Left)
                return;
            dragging = HitTest(e.Location, (ModifierKeys & Keys.Shift) != 0);
            // Screen coordinates are kept because the box itself moves while dragged, which would
            // shift e.Location under a still mouse.
            dragStart = MousePosition;
            dragRect = clipRect;
            dragMargins.Assign(clipMargins);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = Hit.None;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Outside a left-button drag, only the cursor changes: SizeAll inside, SizeWE for the
            // left and right edges and lines, and SizeNS for the rest.
            if (dragging == Hit.None || e.Button != MouseButtons.Left)
            {
                Hit h = HitTest(e.Location, (ModifierKeys & Keys.Shift) != 0);
                Cursor = h == Hit.Move ? Cursors.SizeAll : h == Hit.Left || h == Hit.Right || h == Hit.MarginLeft || h == Hit.MarginRight ? Cursors.SizeWE : Cursors.SizeNS;
                return;
            }
            // The screen distance from the press point becomes image pixels, so at zoom 2 a move
            // of 10 pixels right gives dx 5.
            Int32 dx = Unscale(MousePosition.X - dragStart.X);
            Int32 dy = Unscale(MousePosition.Y - dragStart.Y);
            Rectangle r = dragRect;
            SkinMargins m = new SkinMargins();
            m.Assign(dragMargins);
            switch (dragging)
            {
                case Hit.Move: r.Offset(dx, dy); break;
                // Left and Top keep the opposite edge still and cannot pass it, while Right and
                // Bottom stop at zero size.
                case Hit.Left: r = Rectangle.FromLTRB(Math.Min(r.Left + dx, r.Right), r.Top, r.Right, r.Bottom); break;
                case Hit.Top: r = Rectangle.FromLTRB(r.Left, Math.Min(r.Top + dy, r.Bottom), r.Right, r.Bottom); break;
                case Hit.Right: r.Width = Math.Max(0, r.Width + dx); break;
                case Hit.Bottom: r.Height = Math.Max(0, r.Height + dy); break;
                case Hit.MarginLeft: m.Left = Math.Max(0, m.Left + dx); break;
                case Hit.MarginTop: m.Top = Math.Max(0, m.Top + dy); break;
                // Right and bottom margins are measured from the far edge, so moving that line
                // right by dx shrinks the margin by dx; no margin goes below zero.
                case Hit.MarginRight: m.Right = Math.Max(0, m.Right - dx); break;
                case Hit.MarginBottom: m.Bottom = Math.Max(0, m.Bottom - dy); break;
            }
            // Margins are compared through ToString because setting ClipMargins raises Change
            // every time, unlike ClipRect.
            ClipRect = r;
            if (m.ToString() != clipMargins.ToString())
                ClipMargins = m;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (Pen pen = new Pen(Color.Red))
            {
                // Width - 1 and Height - 1 keep the right and bottom lines inside the control.
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                pen.Color = Color.Lime;
                pen.DashStyle = DashStyle.Dash;
                Int32 l = Scale(clipMargins.Left), t = Scale(clipMargins.Top);
                // The far lines use the same one-pixel offset as the outline, so zero margins lie
                // on the red edges.
                Int32 r = Width - 1 - Scale(clipMargins.Right), b = Height - 1 - Scale(clipMargins.Bottom);
                g.DrawLine(pen, l, 0, l, Height);
                g.DrawLine(pen, r, 0, r, Height);
                g.DrawLine(pen, 0, t, Width, t);
                g.DrawLine(pen, 0, b, Width, b);
            }
        }
    }
}
