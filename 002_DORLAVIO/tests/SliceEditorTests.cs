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
    [Collection("SkinEngine")]
    public class SliceEditorTests : IDisposable
    {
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
            SkinEngine.Clear();
            Directory.Delete(dir, true);
        }

        SkinItemState State(int i)
        {
            return item.Parts[0].States[i];
        }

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
            Assert.Equal(new Rectangle(64, 0, 64, 64), box.ClipBounds);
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
                Assert.Equal(Color.Orange.ToArgb(), bmp.GetPixel(70, 60).ToArgb());
                Assert.Equal(Color.SteelBlue.ToArgb(), bmp.GetPixel(130, 60).ToArgb());
            }
        }

        [Fact]
        public void SaysSoWhenTheStateHasNoImage()
        {
            string said = null;
            Ui.Answer(f => { said = Ui.Get<string>(f, "msgbox_text"); Ui.Click(f, "OK"); });
            Open(item.Parts[1].States[0]);
            Ui.Wait(3000, () => said != null);
            Assert.Equal(Resources.errStrLostGraphic, said);
        }
    }
}
