/*
 * Supplies a base control, a collection that places such controls on a host, thin wrappers that
 * give standard WinForms controls the same base, and a few self-drawn controls. GControl redefines
 * Bounds to add the scroll offset of a ScrollBox parent with VirtualScroll on, so code placing
 * controls through Bounds works in content coordinates while the base position stays in view
 * coordinates. GControlCollection adds each control to its owner's Controls and orders it in
 * front. GWrapper puts a standard control inside, filling it, and passes through its clicks, its
 * text and chosen properties and events.
 */
namespace DORLAVIO.Ctrls
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Base of the skinned controls. Inside a ScrollBox with VirtualScroll, Bounds are in the
    /// box's content coordinates, so they stay put while the box scrolls.
    /// </summary>
    public class GControl : Control
    {
        /// <summary>
        /// Screen position of the last mouse press on a GControl.
        /// </summary>
        public static Point DragStartMousePos;

        public GControl()
        {
            // Allows a Transparent BackColor, which the overlays set.
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        }

        /// <summary>
        /// The offset that turns a view position into a content position; it is zero outside a
        /// ScrollBox or with VirtualScroll off.
        /// </summary>
        private Point ScrollOffset
        {
            get
            {
                ScrollBox box = Parent as ScrollBox;
                return box != null && box.VirtualScroll ? box.AutoScrollPosition : Point.Empty;
            }
        }

        /// <summary>
        /// Being new rather than override, this Bounds is used only through a GControl-typed
        /// reference; a plain Control reference gets the base, view-coordinate Bounds. Scrolled to
        /// (0, 100), a control at content y 150 sits at base y 50.
        /// </summary>
        public new Rectangle Bounds
        {
            get
            {
                Rectangle r = base.Bounds;
                r.Offset(ScrollOffset);
                return r;
            }
            set
            {
                // Subtracting the offset places the control where that content position is
                // currently shown.
                Point p = ScrollOffset;
                value.Offset(-p.X, -p.Y);
                base.Bounds = value;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Recorded before the base raises MouseDown, so handlers already see the new position.
            DragStartMousePos = MousePosition;
            base.OnMouseDown(e);
        }
    }

    /// <summary>
    /// The skinned controls of a host. Docking follows the order they were added in, with the
    /// Fill control last; a later one is drawn above an earlier one.
    /// </summary>
    public class GControlCollection : IEnumerable<GControl>
    {
        private readonly Control owner;
        private readonly List<GControl> list = new List<GControl>();

        public GControlCollection(Control owner)
        {
            this.owner = owner;
        }

        public Int32 Count
        {
            get { return list.Count; }
        }

        public GControl this[Int32 index]
        {
            get { return list[index]; }
        }

        public void Add(GControl c)
        {
            // Bounds are read before adding and set again afterwards, so the position given before
            // adding is taken as content coordinates of a scrolling owner.
            Rectangle r = c.Bounds;
            list.Add(c);
            owner.Controls.Add(c);
            c.Bounds = r;
            // The new control goes to the front, then each Fill control is brought in front again,
            // so Fill controls stay on top of all others.
            c.BringToFront();
            foreach (GControl f in list)
                if (f.Dock == DockStyle.Fill)
                    f.BringToFront();
        }

        public void RemoveAt(Int32 index)
        {
            // Removes the control from the owner as well, without disposing it.
            owner.Controls.Remove(list[index]);
            list.RemoveAt(index);
        }

        public IEnumerator<GControl> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }

    public class GPanel : GControl
    {
        private readonly GControlCollection gControls;

        public GPanel()
        {
            gControls = new GControlCollection(this);
        }

        public GControlCollection GControls
        {
            get { return gControls; }
        }
    }

    /// <summary>
    /// A skinned control drawn by a standard one that fills it.
    /// </summary>
    public class GWrapper<T> : GControl where T : Control, new()
    {
        /// <summary>
        /// Fills the wrapper and does its drawing and input.
        /// </summary>
        protected readonly T Inner = new T();

        public GWrapper()
        {
            Inner.Dock = DockStyle.Fill;
            Controls.Add(Inner);
            // Inner covers the wrapper and receives the clicks, so they are raised again as the
            // wrapper's own Click.
            Inner.Click += new EventHandler(Inner_Click);
        }

        private void Inner_Click(object sender, EventArgs e)
        {
            OnClick(e);
        }

        /// <summary>
        /// Text lives only in Inner, and the wrapper's base text is not set; with AutoSize on, the
        /// wrapper takes Inner's preferred size for the new text.
        /// </summary>
        public override String Text
        {
            get { return Inner.Text; }
            set
            {
                Inner.Text = value;
                if (AutoSize)
                    Size = Inner.GetPreferredSize(Size.Empty);
            }
        }
    }

    public class GButton : GWrapper<Button>, IButtonControl
    {
        public String BackgroundSkin { get; set; }

        public DialogResult DialogResult
        {
            get { return Inner.DialogResult; }
            set { Inner.DialogResult = value; }
        }

        public void NotifyDefault(Boolean value)
        {
            Inner.NotifyDefault(value);
        }

        public void PerformClick()
        {
            Inner.PerformClick();
        }
    }

    public class GCheckBox : GWrapper<CheckBox>
    {
        public String SkinName { get; set; }

        public Boolean Checked
        {
            get { return Inner.Checked; }
            set { Inner.Checked = value; }
        }

        public CheckState CheckState
        {
            get { return Inner.CheckState; }
            set { Inner.CheckState = value; }
        }
    }

    public class GTrackBar : GWrapper<TrackBar>
    {
        public event EventHandler ValueChanged;

        public GTrackBar()
        {
            // Re-raised with the wrapper as sender, so handlers see the GTrackBar rather than the
            // inner TrackBar.
            Inner.ValueChanged += new EventHandler(Inner_ValueChanged);
        }

        private void Inner_ValueChanged(object sender, EventArgs e)
        {
            if (ValueChanged != null)
                ValueChanged(this, e);
        }

        public String SkinName { get; set; }
        public Int32 StartCutValue { get; set; }
        public Int32 EndCutValue { get; set; }

        public Int32 Minimum
        {
            get { return Inner.Minimum; }
            set { Inner.Minimum = value; }
        }

        public Int32 Maximum
        {
            get { return Inner.Maximum; }
            set { Inner.Maximum = value; }
        }

        public Int32 Value
        {
            get { return Inner.Value; }
            set { Inner.Value = value; }
        }

        public Int32 LargeChange
        {
            get { return Inner.LargeChange; }
            set { Inner.LargeChange = value; }
        }
    }

    public class GListBox : GWrapper<ListBox>
    {
        public event EventHandler SelectedIndexChanged;

        public GListBox()
        {
            // With IntegralHeight off, the list keeps the exact height it is given instead of a
            // whole number of rows.
            Inner.IntegralHeight = false;
            Inner.SelectedIndexChanged += new EventHandler(Inner_SelectedIndexChanged);
        }

        private void Inner_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (SelectedIndexChanged != null)
                SelectedIndexChanged(this, e);
        }

        public String BackgroundSkin { get; set; }
        public String CheckBoxSkin { get; set; }
        public Size CheckSize { get; set; }

        public ListBox.ObjectCollection Items
        {
            get { return Inner.Items; }
        }

        public Int32 SelectedIndex
        {
            get { return Inner.SelectedIndex; }
            set { Inner.SelectedIndex = value; }
        }

        public Object SelectedItem
        {
            get { return Inner.SelectedItem; }
        }

        public void BeginUpdate()
        {
            Inner.BeginUpdate();
        }

        public void EndUpdate()
        {
            Inner.EndUpdate();
        }
    }

    public class GLabel : GControl
    {
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (AutoSize)
                Size = TextRenderer.MeasureText(Text, Font);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Drawn left-aligned and centred vertically, with nothing painted behind it.
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Dragged sideways, it resizes the control docked on the same side just before it.
    /// </summary>
    public class GSplitter : GControl
    {
        /// <summary>
        /// The press position within the splitter, which stays fixed for the whole drag.
        /// </summary>
        private Int32 lastX;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            lastX = e.X;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Button != MouseButtons.Left || Parent == null)
                return;
            // The neighbour is the control with the same Dock whose edge touches the splitter. For
            // Left it is the one ending where the splitter starts, and for any other Dock the one
            // starting where it ends. Only the first found is resized.
            foreach (Control c in Parent.Controls)
                if (c != this && c.Dock == Dock && (Dock == DockStyle.Left ? c.Right == Left : c.Left == Right))
                {
                    // Dragging away from the neighbour widens it, and toward it narrows it, never
                    // below zero. For Left, moving 5 pixels right widens the left neighbour by 5.
                    Int32 d = Dock == DockStyle.Left ? e.X - lastX : lastX - e.X;
                    c.Width = Math.Max(0, c.Width + d);
                    return;
                }
        }
    }

    /// <summary>
    /// An overlay frame read from an HTML page, named by its CSS selector; the image shows through.
    /// </summary>
    public class CssSliceControl : GControl
    {
        /// <summary>
        /// SetBounds runs before there is a parent, so x and y are kept as given;
        /// GControlCollection.Add then reads them back as content coordinates.
        /// </summary>
        public CssSliceControl(String text, Int32 x, Int32 y, Int32 width, Int32 height)
        {
            BackColor = Color.Transparent;
            Text = text;
            SetBounds(x, y, width, height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (Pen pen = new Pen(Color.Yellow))
            {
                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                // Width - 1 and Height - 1 keep the dotted frame inside the control.
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
