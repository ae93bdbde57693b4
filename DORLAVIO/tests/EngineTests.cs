/*
 * Tests the static SkinEngine and its model classes directly: reading skin XML into files, items,
 * parts, states and slices, saving and reloading, notifications, lookups, deep copies and the
 * image list. Every test starts from a cleared engine with AutoFullLoad off, and a listener
 * records each notification in heard. Dispose clears the engine and deletes the temporary folder.
 * Write and ButtonSkin are also used by EditorTests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using DORLAVIO.Engine;
using Xunit;

namespace DORLAVIO.Tests
{
    [Collection("SkinEngine")]
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// One Button item whose part Back (Id 0) has two 8 by 4 states side by side, then a slice
        /// with Id arrow and a slice without an Id.
        /// </summary>
        public const string ButtonSkin = "<SkinFile><Item Name='Button' Image='b.png'><Part Id='0' Name='Back' Image='b.png'>" +
            "<State Bounds='0,0,8,4' Margins='1,1,1,1'/><State Bounds='8,0,8,4' Margins='1,1,1,1'/></Part>" +
            "<Slice Id='arrow' Bounds='0,4,4,4' Margins='0,0,0,0'/><Slice Bounds='4,4,4,4'/></Item></SkinFile>";
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly List<KeyValuePair<object, SkinNotifyType>> heard = new List<KeyValuePair<object, SkinNotifyType>>();

        public EngineTests()
        {
            Directory.CreateDirectory(dir);
            SkinEngine.Clear();
            SkinEngine.AutoFullLoad = false;
            // heard records each notification as sender and type, in order.
            SkinEngine.RegisterNotification((s, t) => heard.Add(new KeyValuePair<object, SkinNotifyType>(s, t)));
        }

        public void Dispose()
        {
            SkinEngine.Clear();
            Directory.Delete(dir, true);
        }

        internal static string Write(string dir, string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        internal static void WriteImage(string dir, string name, int w, int h)
        {
            using (var bmp = new Bitmap(w, h))
                bmp.Save(Path.Combine(dir, name), ImageFormat.Png);
        }

        [Fact]
        public void LoadsTwoFilesAndWalksThem()
        {
            SkinEngine.LoadSkin(Write(dir, "a.xml", ButtonSkin));
            SkinEngine.LoadSkin(Write(dir, "b.xml", ButtonSkin.Replace("Button", "Check")));
            Assert.Equal(new[] { "a.xml", "b.xml" }, SkinEngine.Files.Select(f => f.Caption));
            // SkinPath becomes the folder the files were loaded from.
            Assert.Equal(dir, SkinEngine.SkinPath);
            SkinItem item = SkinEngine.Files[1].Items.Single();
            Assert.Equal("Check", item.Caption);
            SkinItemPart part = item.Parts.Single();
            Assert.Equal("Back(0)", part.Caption);
            Assert.Equal(new Rectangle(8, 0, 8, 4), part.States[1].Bounds);
            Assert.Equal(1, part.States[1].Margins.Bottom);
            // The states carry no Image attribute, so ImageName comes from their part, as the
            // f.png case below also shows.
            Assert.Equal("b.png", part.States[0].ImageName);
            // A slice without an Id is captioned by its index, here 1.
            Assert.Equal(new[] { "arrow", "1" }, item.Slices.Select(s => s.Caption));
            Assert.Equal(new Rectangle(4, 4, 4, 4), item.Slices[1].Bounds);
            // A malformed file yields null and is not added, so the count stays 2.
            Assert.Null(SkinEngine.LoadSkin(Write(dir, "bad.xml", "<SkinFile><Item>")));
            Assert.Equal(2, SkinEngine.Files.Count);
        }

        [Fact]
        public void EditsSaveAndLoadBackEqual()
        {
            SkinFile file = SkinEngine.LoadSkin(Write(dir, "a.xml", ButtonSkin));
            SkinItem item = file.Items[0];
            item.Name = "OkButton";
            var part = new SkinItemPart(item, 1) { Name = "Fore" };
            part.Image.Name = "f.png";
            part.States.Add(new SkinItemState(part) { Bounds = new Rectangle(1, 2, 3, 4) });
            part.States.Add(new SkinItemState(part));
            part.States[1].Margins.Right = 7;
            item.Parts.Add(part);
            item.Slices.Add(new SkinItemSlice(item) { Id = "s", Bounds = new Rectangle(5, 6, 7, 8) });
            SkinEngine.MarkModified();
            Assert.True(SkinEngine.Modified);
            // Saving every file clears the modified flag.
            SkinEngine.SaveAllSkinFile();
            Assert.False(SkinEngine.Modified);

            var again = new SkinFile();
            Assert.True(again.LoadFromXml(File.ReadAllText(file.FileName)));
            // Reloading the saved text and saving it again gives the same XML, so nothing is lost
            // in the round trip.
            Assert.Equal(file.SaveToXml(), again.SaveToXml());
            Assert.Equal("OkButton", again.Items[0].Name);
            Assert.Equal("f.png", again.Items[0].Parts[1].States[0].ImageName);
            Assert.Equal(7, again.Items[0].Parts[1].States[1].Margins.Right);
            // The new slice follows the two from ButtonSkin, so it sits at index 2.
            Assert.Equal(new Rectangle(5, 6, 7, 8), again.Items[0].Slices[2].Bounds);
        }

        [Fact]
        public void SendSkinChangedRunsTheCallbackThenTellsListeners()
        {
            string[] names = { Write(dir, "a.xml", ButtonSkin), Write(dir, "b.xml", ButtonSkin) };
            object got = null;
            SkinEngine.SendSkinChanged((sender, src, param) =>
            {
                got = src;
                // The callback runs before any listener is told, and a clear notification comes
                // last once it returns.
                Assert.Empty(heard);
                foreach (string n in (string[])src)
                    SkinEngine.LoadSkin(n);
            }, names, 0, false);
            Assert.Same(names, got);
            Assert.Equal(2, SkinEngine.Files.Count);
            Assert.Equal(SkinNotifyType.snClear, heard.Last().Value);
            heard.Clear();
            // With no callback and true as the last argument, no listener hears anything.
            SkinEngine.SendSkinChanged(null, null, 0, true);
            Assert.Empty(heard);
        }

        [Fact]
        public void FindsItemsAcrossFilesAndCopiesThemDeep()
        {
            SkinEngine.LoadSkin(Write(dir, "a.xml", ButtonSkin));
            SkinEngine.LoadSkin(Write(dir, "b.xml", ButtonSkin.Replace("Button", "Check")));
            SkinItem check = SkinEngine.GetSkinItem("Check");
            Assert.Same(SkinEngine.Files[1], check.Owner);
            // GetSkinItem searches every loaded file by item name and gives null when none
            // matches.
            Assert.Null(SkinEngine.GetSkinItem("None"));

            var copy = new SkinItem(SkinEngine.Files[0]);
            copy.Assign(check);
            Assert.Equal("Check", copy.Name);
            Assert.Equal("b.png", copy.Image.Name);
            Assert.Equal(check.Parts[0].States[1].Bounds, copy.Parts[0].States[1].Bounds);
            // Assign copies in depth. The copied parts and states point at their new owners, and
            // changing them leaves the source's margin of 1 and its slice bounds intact.
            Assert.Same(copy, copy.Parts[0].Owner);
            Assert.Same(copy.Parts[0], copy.Parts[0].States[0].Owner);
            Assert.Equal("arrow", copy.Slices[0].Caption);
            copy.Parts[0].States[0].Margins.Left = 9;
            copy.Slices[0].Bounds = Rectangle.Empty;
            Assert.Equal(1, check.Parts[0].States[0].Margins.Left);
            Assert.NotEqual(Rectangle.Empty, check.Slices[0].Bounds);
        }

        [Fact]
        public void LoadsAddsAndRemovesImages()
        {
            WriteImage(dir, "b.png", 16, 8);
            SkinEngine.LoadSkin(Write(dir, "a.xml", ButtonSkin.Replace("Part Id='0' Name='Back' Image='b.png'", "Part Id='0' Name='Back' Image='missing.png'")));
            SkinEngine.LoadAllImage();
            // missing.png is skipped; only the image on disk enters ImageList, keyed by file name,
            // with its 16 by 8 size.
            Assert.Equal(new[] { "b.png" }, SkinEngine.ImageList.Keys);
            Assert.Equal(new Size(16, 8), SkinEngine.ImageList["b.png"].Image.Size);
            SkinEngine.AddImage("a.png", new Bitmap(2, 2));
            // RemoveImage reports true for a name in the list and drops that entry.
            Assert.True(SkinEngine.RemoveImage("b.png"));
            Assert.Equal(new[] { "a.png" }, SkinEngine.ImageList.Keys);
        }

        [Fact]
        public void ClearEmptiesFilesAndImagesAndTellsListeners()
        {
            SkinEngine.LoadSkin(Write(dir, "a.xml", ButtonSkin));
            SkinEngine.AddImage("a.png", new Bitmap(2, 2));
            SkinEngine.MarkModified();
            SkinEngine.Clear();
            Assert.Empty(SkinEngine.Files);
            Assert.Empty(SkinEngine.ImageList);
            // Clear also resets the skin path and the modified flag, and ends with a clear
            // notification.
            Assert.Equal("", SkinEngine.SkinPath);
            Assert.False(SkinEngine.Modified);
            Assert.Equal(SkinNotifyType.snClear, heard.Last().Value);
        }

        [Theory]
        [InlineData("not xml")]
        [InlineData("<Other/>")]
        [InlineData("<SkinFile><Item><Part Id='x'/></Item></SkinFile>")]
        [InlineData("<SkinFile><Item><Slice Bounds='1,2'/></Item></SkinFile>")]
        public void UnreadableXmlGivesFalse(string xml)
        {
            // Each case must fail: text that is not XML, a root other than SkinFile, a part Id
            // that is not a number, and bounds with only two numbers.
            Assert.False(new SkinFile().LoadFromXml(xml));
        }

        [Fact]
        public void RenamesAreToldAndSlicesKnowTheirPlace()
        {
            var item = new SkinItem(new SkinFile());
            var a = new SkinItemSlice(item);
            var b = new SkinItemSlice(item);
            item.Slices.Add(a);
            item.Slices.Add(b);
            // An unnamed slice is captioned by its index, so b reads 1. Setting an Id replaces
            // that caption and sends a rename naming b.
            Assert.Equal("1", b.Caption);
            b.Id = "right";
            Assert.Equal("right", b.Caption);
            Assert.Equal(new KeyValuePair<object, SkinNotifyType>(b, SkinNotifyType.snRename), heard.Last());
            // Removing a shifts b to index 0, and renaming the item notifies with the item as
            // sender.
            item.Slices.Remove(a);
            Assert.Equal(0, b.Index);
            item.Name = "x";
            Assert.Same(item, heard.Last().Key);
        }
    }
}
