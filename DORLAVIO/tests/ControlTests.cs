/*
 * Checks the skinned controls inside a shown GHostForm: a BitmapSliceEditor in a ScrollBox that
 * fills the form and scrolls over a 1000 by 800 area, docking order, splitter dragging and a modal
 * cancel button. Each test builds its own form through the constructor, and Dispose disposes it.
 * The SkinEngine collection keeps these test classes from running in parallel with each other.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DORLAVIO.Ctrls;
using DORLAVIO.Engine;
using DORLAVIO.Forms;
using Xunit;

namespace DORLAVIO.Tests
{
    [Collection("SkinEngine")]
    public class ControlTests : IDisposable
    {
        readonly GHostForm form = new GHostForm { ClientSize = new Size(400, 300) };
        readonly ScrollBox panel = new ScrollBox { Dock = DockStyle.Fill };
        readonly BitmapSliceEditor box = new BitmapSliceEditor();

        public ControlTests()
        {
            form.GControls.Add(panel);
            box.Parent = panel;
            panel.AutoScrollMinSize = new Size(1000, 800);
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
        }

        [Fact]
        public void ClipBoxFollowsZoomAndScroll()
        {
            int changes = 0;
            box.Change += (s, e) => changes++;
            box.ClipRect = new Rectangle(10, 20, 30, 40);
            // box.Bounds and Control.Bounds differ, as compared below, so the cast reads the
            // control's rectangle inside the panel.
            Assert.Equal(new Rectangle(10, 20, 30, 40), ((Control)box).Bounds);
            box.Zoom = 4;
            panel.AutoScrollPosition = new Point(30, 50);
            Assert.Equal(new Point(30, 50), panel.AutoScrollPosition);
            // At zoom 4 the clip 10,20,30,40 becomes 40,80,120,160 in content space, which
            // box.Bounds reports. Scrolled by 30,50, the control sits at 10,30.
            Assert.Equal(new Rectangle(10, 30, 120, 160), ((Control)box).Bounds);
            Assert.Equal(new Rectangle(40, 80, 120, 160), box.Bounds);
            Assert.Equal(new Rectangle(10, 20, 30, 40), box.ClipRect);
            box.ClipBounds = new Rectangle(8, 12, 20, 4);
            // ClipBounds is in zoomed pixels and is divided by 4: 8,12,20,4 gives 2,3,5,1.
            Assert.Equal(new Rectangle(2, 3, 5, 1), box.ClipRect);
            box.ClipMargins = new SkinMargins { Top = 1 };
            Assert.Equal(3, changes);
            // Scrolling is clamped: x stops at the content width minus the visible width, and a
            // negative y becomes 0.
            panel.AutoScrollPosition = new Point(5000, -5);
            Assert.Equal(new Point(1000 - panel.ViewRectangle.Width, 0), panel.AutoScrollPosition);
        }

        [Fact]
        public void TellsWhetherAControlIsInView()
        {
            box.ClipRect = new Rectangle(10, 10, 50, 50);
            Assert.True(panel.CheckControlInView(box, true));
            // With true the whole control must be visible. This one reaches 30 pixels past the
            // right edge, so only the partial check passes.
            box.ClipRect = new Rectangle(panel.ViewRectangle.Width - 20, 10, 50, 50);
            Assert.False(panel.CheckControlInView(box, true));
            Assert.True(panel.CheckControlInView(box, false));
            box.ClipRect = new Rectangle(900, 700, 50, 50);
            Assert.False(panel.CheckControlInView(box, false));
        }

        [Fact]
        public void ControlsDockInTheOrderAddedWithFillLast()
        {
            var bottom = new GPanel { Dock = DockStyle.Bottom, Height = 30 };
            var list = new GListBox { Dock = DockStyle.Left, Width = 100 };
            var splitter = new GSplitter { Dock = DockStyle.Left, Width = 4 };
            form.GControls.Add(bottom);
            form.GControls.Add(list);
            form.GControls.Add(splitter);
            form.PerformLayout();
            // The panel was added first yet fills last: the bottom panel takes 30 of 300 rows, the
            // list 100 columns and the splitter 4, leaving 104,0,296,270.
            Assert.Equal(new Rectangle(0, 0, 100, 270), list.Bounds);
            Assert.Equal(new Rectangle(104, 0, 296, 270), panel.Bounds);
            // Dragging the splitter 20 pixels right, from x 2 to x 22, widens the list from 100 to
            // 120.
            Ui.Call(splitter, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 2, 5, 0));
            Ui.Call(splitter, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 22, 5, 0));
            Assert.Equal(120, list.Width);
        }

        [Fact]
        public void CancelButtonClosesAModalFormWithItsResult()
        {
            using (var dialog = new GHostForm())
            {
                var cancel = new GButton { Text = "&Cancel", DialogResult = DialogResult.Cancel };
                dialog.GControls.Add(cancel);
                dialog.CancelButton = cancel;
                // Clicking Cancel once the dialog is shown must end ShowDialog with that button's
                // DialogResult.
                dialog.Shown += (s, e) => cancel.PerformClick();
                Assert.Equal(DialogResult.Cancel, dialog.ShowDialog());
            }
        }
    }
}
