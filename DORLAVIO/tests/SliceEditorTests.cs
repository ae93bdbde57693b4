/*
 * Drives SliceEditorForm through a skin file loaded from a temporary folder. The form edits one
 * state's or slice's clip rectangle and margins over a zoomed bitmap. The constructor writes a
 * 300×200 image with an orange square at (16, 0), loads a skin whose first part has three states,
 * and fixes zoom 4 and the window size. Each test opens a state, acts through buttons, mouse
 * calls, keys or private handlers via Ui, and then checks the clip box, the status bar, the
 * overlays or the values written back into the skin. Dispose closes the form and clears the engine
 * state.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DORLAVIO.Ctrls;
using DORLAVIO.Engine;
using DORLAVIO.SkinEditor;
using Xunit;

namespace DORLAVIO.Tests
{
    /// <summary>
    /// Every class in this collection shares the static SkinEngine, so xUnit runs them one after
    /// another instead of in parallel.
    /// </summary>
    [Collection("SkinEngine")]
    public class SliceEditorTests : IDisposable
    {
        /// <summary>
        /// Part 0 has a state with bounds and margins, an empty state, and a third state at (0, 16,
        /// 8, 8). Part 1 has no image. The two slices are one with bounds and one without.
        /// </summary>
        const string Skin = "<SkinFile><Item Name='Button' Image='b.png'><Part Id='0' Name='Back' Image='b.png'>" +
            "<State Bounds='16,0,16,16' Margins='3,3,3,3'/><State/><State Bounds='0,16,8,8' Margins='1,2,3,4'/></Part>" +
            "<Part Id='1' Name='Lost'><State/></Part><Slice Id='a' Bounds='0,0,4,4'/><Slice Id='b'/></Item></SkinFile>";
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly SkinItem item;
        readonly SliceEditorForm form = new SliceEditorForm();
        readonly BitmapSliceEditor box;
        readonly ScrollBox panel;

        public SliceEditorTests()
        {
            Directory.CreateDirectory(dir);
            // The orange square fills exactly the bounds of part 0's first state, so painting and
            // saving the clip can be checked by pixel colour.
            using (var bmp = new Bitmap(300, 200))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.SteelBlue);
                    g.FillRectangle(Brushes.Orange, 16, 0, 16, 16);
                }
                bmp.Save(Path.Combine(dir, "b.png"));
            }
            EngineTests.WriteImage(dir, "c.png", 10, 10);
            EngineTests.Write(dir, "b.html", ReaderTests.OverlayPage);
            SkinEngine.Clear();
            // Turns off AutoFullLoad before loading the skin, and sets the form defaults the
            // asserts depend on: zoom 4 and a 977×620 window.
            SkinEngine.AutoFullLoad = false;
            item = SkinEngine.LoadSkin(EngineTests.Write(dir, "a.xml", Skin)).Items[0];
            SliceEditorForm.DefaultZoom = 4;
            SliceEditorForm.DefaultWindowPosition = new Rectangle(0, 0, 977, 620);
            box = form.SliceEditor;
            panel = Ui.Get<ScrollBox>(form, "DesignPanel");
        }

        public void Dispose()
        {
            form.Dispose();
            // Clears the engine so the next test class starts from an empty skin set.
            SkinEngine.Clear();
            Directory.Delete(dir, true);
        }

        SkinItemState State(int i)
        {
            return item.Parts[0].States[i];
        }

        /// <summary>
        /// DoEvents lets the form finish its layout and pending messages before the test reads any
        /// sizes.
        /// </summary>
        void Open(SkinItemState state)
        {
            form.LoadFromState(state);
            form.Show();
            Application.DoEvents();
        }

        string Status(string name)
        {
            return Ui.Get<ToolStripStatusLabel>(form, name).Text;
        }

        /// <summary>
        /// Toolbar items and dialog buttons have different click methods. DoEvents then runs any
        /// work the click queued.
        /// </summary>
        void Press(string name)
        {
            object c = Ui.Get<object>(form, name);
            if (c is ToolStripItem)
                ((ToolStripItem)c).PerformClick();
            else
                ((IButtonControl)c).PerformClick();
            Application.DoEvents();
        }

        [Fact]
        public void OpensOnTheStateZoomedWithItsClipBox()
        {
            Open(State(0));
            Assert.Equal("Bitmap Slice Edit-b.png(Normal)", form.Text);
            Assert.Equal(4, form.Zoom);
            Assert.Equal("Zoom: 400%", Ui.Get<GLabel>(form, "lbZoomPer").Text);
            Assert.Equal(3, box.ClipMargins.Bottom);
            Assert.Equal("Bounds: (16, 0, 16, 16)", Status("BoundsToolStrip"));
            Assert.Equal("Margins: (3, 3, 3, 3)", Status("MarginsToolStrip"));
            Assert.Equal("Image Size: (300, 200)", Status("ImageSizeToolStrip"));
            Control list = Ui.Get<Control>(form, "lbImageList"), splitter = Ui.Get<Control>(form, "splitter1");
            Assert.Equal(list.Right, splitter.Left);
            Assert.Equal(splitter.Right, panel.Left);
            Assert.True(panel.Bottom <= Ui.Get<Control>(form, "panel1").Top);
            using (var bmp = new Bitmap(200, 100))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    Ui.Call(form, "DesignPanel_Paint", panel, new SkinPaintEventArgs(g, new Rectangle(0, 0, 200, 100)));
                // At zoom 4 the square spans design x 64 to 128 and y 0 to 64. Point (70, 60) is
                // inside it, and (130, 60) is just right of it.
                Assert.Equal(Color.Orange.ToArgb(), bmp.GetPixel(70, 60).ToArgb());
                Assert.Equal(Color.SteelBlue.ToArgb(), bmp.GetPixel(130, 60).ToArgb());
            }
        }

        [Fact]
        public void SaysSoWhenTheStateHasNoImage()
        {
            string said = null;
            // The message box is modal, so its answer is queued on a timer before Open shows it.
            // Ui.Wait keeps the loop pumping until the text has been read.
            Ui.Answer(f => { said = Ui.Get<string>(f, "msgbox_text"); Ui.Click(f, "OK"); });
            Open(item.Parts[1].States[0]);
            Ui.Wait(3000, () => said != null);
            Assert.Equal(Resources.errStrLostGraphic, said);
            said = null;
            using (Ui.Answer(f => { said = Ui.Get<string>(f, "msgbox_text"); Ui.Click(f, "OK"); }))
                Press("btnOk");
            Assert.Equal("Please choose an image", said);
            // Without an image, OK only warns and leaves the dialog result unset.
            Assert.Equal(DialogResult.None, form.DialogResult);
        }

        /// <summary>
        /// Moves the real cursor to the same point the event reports, so the box sees one position
        /// whichever source it reads.
        /// </summary>
        void Mouse(string what, Point client, MouseButtons button = MouseButtons.Left)
        {
            Cursor.Position = box.PointToScreen(client);
            Ui.Call(box, "On" + what, new MouseEventArgs(button, 1, client.X, client.Y, 0));
        }

        [Fact]
        public void ZoomRescalesImageClipBoxAndOverlaysKeepingTheView()
        {
            Open(State(0));
            VScrollBar bar = panel.VerticalScroll;
            // At zoom 4 the 200-pixel-high image is 800 pixels tall, and the scroll range covers
            // everything below one view height.
            Assert.Equal(800 - panel.ViewRectangle.Height, bar.Maximum - bar.LargeChange + 1);
            GControl overlay = panel.GControls.Single(c => c.Text == "#btnOk");
            // #btnOk at (10, 20, 30, 40) times 4 gives (40, 80, 120, 160).
            Assert.Equal(new Rectangle(40, 80, 120, 160), overlay.Bounds);
            panel.AutoScrollPosition = new Point(300, 100);
            Assert.Equal(new Point(300, 100), panel.AutoScrollPosition);
            // The image rectangle is offset by minus the scroll position.
            Assert.Equal(new Rectangle(-300, -100, 1200, 800), form.DesignImageRect);
            Ui.Get<GTrackBar>(form, "tbZoom").Value = 8;
            Assert.Equal(8, form.Zoom);
            Assert.Equal("Zoom: 800%", Ui.Get<GLabel>(form, "lbZoomPer").Text);
            // Doubling the zoom doubles the scroll offset, (300, 100) to (600, 200), so the same
            // image point stays at the top left. Overlays and the clip box scale the same way: 16
            // × 8 = 128. ClipRect stays in image pixels.
            Assert.Equal(new Point(600, 200), panel.AutoScrollPosition);
            Assert.Equal(new Rectangle(80, 160, 240, 320), overlay.Bounds);
            Assert.Equal(new Rectangle(128, 0, 128, 128), box.ClipBounds);
            Assert.Equal(new Rectangle(16, 0, 16, 16), box.ClipRect);
        }

        [Fact]
        public void ZoomRepaintsTheWholeDesignPanel()
        {
            Open(State(0));
            // The wait lets the first paints finish, so only paints caused by the zoom change set
            // the flag.
            Ui.Wait(300);
            Point corner = new Point(panel.ViewRectangle.Right - 2, panel.ViewRectangle.Bottom - 2);
            bool painted = false;
            // Records whether any paint after the zoom covered the bottom-right corner of the
            // view, which a repaint of only the old image area could miss.
            panel.Paint += (s, e) => painted |= e.ClipRectangle.Contains(corner);
            Ui.Get<GTrackBar>(form, "tbZoom").Value = 8;
            Ui.Wait(1000, () => painted);
            Assert.True(painted);
        }

        [Fact]
        public void DragsKeysAndStatusBarChangeTheClipBox()
        {
            Open(State(0));
            int changes = 0;
            box.Change += (s, e) => changes++;
            Mouse("MouseDown", new Point(32, 32));
            Mouse("MouseMove", new Point(40, 36));
            Mouse("MouseUp", new Point(40, 36));
            // At zoom 4 a drag of (8, 4) screen pixels from inside the box moves it by (2, 1)
            // image pixels: from (16, 0) to (18, 1).
            Assert.Equal(new Rectangle(18, 1, 16, 16), box.ClipRect);
            // x 63 is on the right edge of the 64-pixel-wide box. Dragging it 8 pixels widens the
            // box by 2 image pixels to 18.
            Mouse("MouseDown", new Point(63, 20));
            Mouse("MouseMove", new Point(71, 20));
            Mouse("MouseUp", new Point(71, 20));
            Assert.Equal(new Rectangle(18, 1, 18, 16), box.ClipRect);
            Mouse("MouseDown", new Point(12, 40));
            Mouse("MouseMove", new Point(20, 40));
            Assert.Equal(5, box.ClipMargins.Left);
            Assert.True(changes >= 3);
            Assert.Equal("Bounds: (18, 1, 18, 16)", Status("BoundsToolStrip"));
            Assert.Equal("Margins: (5, 3, 3, 3)", Status("MarginsToolStrip"));
            Ui.Call(form, "SliceEditorForm_KeyDown", form, new KeyEventArgs(Keys.Control | Keys.Left));
            Ui.Call(form, "SliceEditorForm_KeyDown", form, new KeyEventArgs(Keys.Shift | Keys.Down));
            // Control with Left moves the box one pixel left, 18 to 17. Shift with Down grows its
            // height by one, 16 to 17.
            Assert.Equal(new Rectangle(17, 1, 18, 17), box.ClipRect);

            Cursor.Position = panel.PointToScreen(new Point(20, 60));
            Ui.Call(form, "DesignPanel_MouseMove", panel, new MouseEventArgs(MouseButtons.None, 0, 20, 60, 0));
            // Panel point (20, 60) divided by zoom 4 is image pixel (5, 15). The colour there is
            // SteelBlue, shown with blue first: 180, 130, 70.
            Assert.Equal("Position: (5-15)", Status("PositionToolStrip"));
            Assert.Equal("Color: 0xB48246", Status("ColorToolStrip"));
        }

        [Fact]
        public void PriorAndNextStoreAndMoveBetweenStatesAndSlices()
        {
            Open(State(0));
            // State 1 has no bounds. Moving onto it proposes the previous box shifted right by its
            // own width: 16 + 16 = 32.
            Press("btnNextState");
            Assert.Equal("Bitmap Slice Edit-b.png(Hot)", form.Text);
            Assert.Equal(new Rectangle(32, 0, 16, 16), box.ClipRect);
            Press("btnNextState");
            Assert.Equal(new Rectangle(0, 16, 8, 8), box.ClipRect);
            Assert.Equal(4, box.ClipMargins.Bottom);
            // Leaving a state stores the current clip box into it.
            Assert.Equal(new Rectangle(32, 0, 16, 16), State(1).Bounds);
            // Next on the last state stays on it, so the title still names that state.
            Press("btnNextState");
            Assert.Equal("Bitmap Slice Edit-b.png(Pressed)", form.Text);
            Press("btnPreState");
            Assert.Equal(new Rectangle(32, 0, 16, 16), box.ClipRect);

            form.LoadFromSlice(item.Slices[0]);
            Assert.Equal("Bitmap Slice Edit-b.png(a)", form.Text);
            Press("btnNextState");
            // Slices step the same way. Slice b is empty and gets a's box moved right by 4, and
            // going back stores that box into b.
            Assert.Equal(new Rectangle(4, 0, 4, 4), box.ClipRect);
            Assert.Equal("Bitmap Slice Edit-b.png(b)", form.Text);
            Press("btnPreState");
            Assert.Equal(new Rectangle(4, 0, 4, 4), item.Slices[1].Bounds);
        }

        [Fact]
        public void ImageListChoosesAddsAndDeletesImages()
        {
            Open(State(0));
            GListBox list = Ui.Get<GListBox>(form, "lbImageList");
            string c = Path.Combine(dir, "c.png");
            Ui.ChooseFiles(c);
            Press("btnAddImage");
            // The added file goes first in the list and becomes the selection, so the image size
            // shows the 10×10 file.
            Assert.Equal(new[] { c, "b.png" }, list.Items.Cast<string>());
            Assert.Equal(c, list.SelectedItem);
            Assert.Equal("Image Size: (10, 10)", Status("ImageSizeToolStrip"));
            Press("btnDelImage");
            Assert.Equal(new[] { "b.png" }, list.Items.Cast<string>());
            // An index past the end is clamped. With one item left, 5 becomes 0.
            Ui.Call(form, "UpdateLbImageListSelectIndex", 5);
            Assert.Equal(0, list.SelectedIndex);
            // Registers the file with the engine and refreshes the list. OK then assigns the
            // selected image to the part.
            SkinEngine.AddImage(c, new Bitmap(c));
            form.RefreshImageList();
            list.SelectedIndex = 0;
            Press("btnOk");
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal(c, item.Parts[0].Image.Name);
        }

        [Fact]
        public void OverlaysShowTheirNameAndClickOrDoubleClickIntoTheClipBox()
        {
            Open(State(0));
            CssSliceControl bar = (CssSliceControl)panel.GControls.Single(x => x.Text == ".bar");
            Ui.Call(form, "OnSliceMouseEnter", bar, EventArgs.Empty);
            Assert.Equal(".bar", Status("SliceNameToolStip"));
            // Puts the drag start at the current cursor position, so the click is not treated as a
            // drag.
            GControl.DragStartMousePos = Cursor.Position;
            Ui.Call(form, "OnSliceClick", bar, EventArgs.Empty);
            // Clicking an overlay copies its CSS box, the .bar rule at (0, 5, 64, 8), into the
            // clip box.
            Assert.Equal(new Rectangle(0, 5, 64, 8), box.ClipRect);
            EngineTests.Write(dir, "o.html", ReaderTests.OverlayPage.Replace(".bar", ".big").Replace("top: 5px", "top: 6px"));
            Ui.ChooseFiles(Path.Combine(dir, "o.html"));
            Press("btnImportHtml");
            CssSliceControl big = (CssSliceControl)panel.GControls.Single(x => x.Text == ".big");
            // Importing replaces the earlier overlays: only #btnOk and .big remain.
            Assert.Equal(2, panel.GControls.Count);
            // A double click applies the overlay's box and closes with OK, writing (0, 6, 64, 8)
            // into the state.
            Ui.Call(form, "OnSliceDoubleClick", big, EventArgs.Empty);
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal(new Rectangle(0, 6, 64, 8), State(0).Bounds);
        }

        [Fact]
        public void ContextMenuSavesTheClipAndChangesTheBackground()
        {
            Open(State(0));
            string png = Path.Combine(dir, "clip.png");
            Ui.ChooseFiles(png);
            // The saved file holds only the 16×16 clip, so its centre is orange.
            Press("miSaveClipToFile");
            using (var saved = new Bitmap(png))
            {
                Assert.Equal(new Size(16, 16), saved.Size);
                Assert.Equal(Color.Orange.ToArgb(), saved.GetPixel(8, 8).ToArgb());
            }
            form.DesignBackColor = Color.Red;
            int chosen = 0;
            Ui.Answer(f =>
            {
                // Picks a palette cell that is neither white nor the current red, so a change of
                // colour can be seen.
                Control cell = Ui.Find<Control>(f, c => c.GetType().Name == "SmallColorControl" &&
                    Ui.Get<Color>(c, "internalcolor").ToArgb() != Color.White.ToArgb() && Ui.Get<Color>(c, "internalcolor").ToArgb() != Color.Red.ToArgb());
                chosen = Ui.Get<Color>(cell, "internalcolor").ToArgb();
                Ui.Call(cell, "OnClick", EventArgs.Empty);
                Ui.Click(f, "OK");
            });
            Press("backgroundColorMenuItem");
            Assert.NotEqual(0, chosen);
            Assert.Equal(chosen, panel.BackColor.ToArgb());
        }

        [Fact]
        public void FullBitmapResetGotoOkAndCancel()
        {
            Open(State(1));
            Press("btnResetClipbox");
            // With no bounds to start from, Reset gives a 5×5 box at the origin.
            Assert.Equal(new Rectangle(0, 0, 5, 5), box.ClipRect);
            box.ClipRect = new Rectangle(250, 150, 16, 16);
            panel.AutoScrollPosition = Point.Empty;
            Press("btnGotoClipBox");
            Assert.True(panel.CheckControlInView(box, true));
            box.ClipMargins = new SkinMargins { Left = 2 };
            // Cancel discards the box and margins set above, so the state keeps its empty bounds
            // and zero margins.
            Press("btnCancel");
            Assert.Equal(DialogResult.Cancel, form.DialogResult);
            Assert.Equal(Rectangle.Empty, State(1).Bounds);
            Assert.Equal(0, State(1).Margins.Left);

            using (var again = new SliceEditorForm())
            {
                again.LoadFromState(State(1));
                again.Show();
                // A second form opens at the first form's bounds.
                Assert.Equal(form.Bounds, again.Bounds);
                Ui.Get<GCheckBox>(again, "cbFullBmp").Checked = true;
                Ui.Get<GButton>(again, "btnOk").PerformClick();
            }
            // With the full-bitmap box checked, OK stores the whole 300×200 image as the bounds
            // and marks the skin as modified.
            Assert.Equal(new Rectangle(0, 0, 300, 200), State(1).Bounds);
            Assert.True(SkinEngine.Modified);
            // A state index with no name gives "Undefined".
            Assert.Equal("Undefined", Ui.Call(form, "curStateText", 7));
        }
    }
}
