/*
 * Drives the skin editor through an EditorHost opened on a solution in a fresh temporary folder.
 * Each test presses toolbar and context-menu items by name, then checks the tree view, the
 * SkinEngine's files and what lands on disk. The constructor creates the project's output folder,
 * clears the engine and starts the host. Dispose closes the host, clears the engine again and
 * deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DORLAVIO.Engine;
using DORLAVIO.Example;
using Xunit;

namespace DORLAVIO.Tests
{
    [Collection("SkinEngine")]
    public class EditorTests : IDisposable
    {
        /// <summary>
        /// Each test works in its own folder, which holds the solution path and SkinFiles.xml.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string output;
        readonly EditorHost host;
        readonly TreeView tree;

        public EditorTests()
        {
            // Mirrors the project folder Demo and the output path bin/Debug/ that Start hands to
            // the host, so skin files written here sit in the project's output.
            output = Path.Combine(dir, "Demo", "bin", "Debug");
            Directory.CreateDirectory(output);
            // SkinEngine keeps its files in static state shared across tests, so it is emptied
            // before the host starts.
            SkinEngine.Clear();
            host = Start();
            tree = Ui.Get<TreeView>(host.Editor, "tvSkinItems");
        }

        EditorHost Start()
        {
            var h = new EditorHost(Path.Combine(dir, "Demo.sln"), "Demo", "bin/Debug/");
            h.Show();
            Application.DoEvents();
            return h;
        }

        public void Dispose()
        {
            host.Dispose();
            SkinEngine.Clear();
            Directory.Delete(dir, true);
        }

        void Press(string name)
        {
            ((ToolStripItem)Ui.Get<object>(host.Editor, name)).PerformClick();
            // Handles whatever messages the click queued, so the tree is updated before the
            // assertions run.
            Application.DoEvents();
        }

        string Write(string name, string text = EngineTests.ButtonSkin)
        {
            return EngineTests.Write(output, name, text);
        }

        static string[] Texts(TreeNode node)
        {
            return node.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        }

        [Fact]
        public void OpensSeveralFilesAndShowsTheirTree()
        {
            Ui.ChooseFiles(Write("a.xml"), Write("b.xml"));
            Press("btnOpen");
            TreeNode root = tree.Nodes[0];
            Assert.Equal(new[] { "a.xml", "b.xml" }, Texts(root));
            // Each file node holds item nodes. An item lists its part caption Back(0), the slice
            // with Id arrow and the unnamed slice, which is captioned by its index 1.
            TreeNode item = root.Nodes[1].Nodes[0];
            Assert.Equal(new[] { "Back(0)", "arrow", "1" }, Texts(item));
            Assert.Equal(new[] { "Normal", "Hot" }, Texts(item.Nodes[0]));
            Assert.Same(SkinEngine.SkinReader, root.Tag);
        }

        void Menu(string item, TreeNode node)
        {
            // Context-menu commands act on the selected node, so the node is selected before the
            // item is pressed.
            tree.SelectedNode = node;
            Press(item);
        }

        static void AnswerName(string name)
        {
            Ui.Answer(f =>
            {
                Ui.Find<TextBox>(f, t => true).Text = name;
                Ui.Click(f, "&OK");
                // A refused name leaves the dialog open, so Cancel closes it rather than leaving a
                // modal form up.
                if (f.Visible)
                    Ui.Click(f, "&Cancel");
            });
        }

        [Fact]
        public void NewBuildsAFileFromTheTemplate()
        {
            string file = Path.Combine(output, "New.xml");
            Ui.ChooseFiles(file);
            Press("btnNew");
            TreeNode node = tree.Nodes[0].Nodes.Cast<TreeNode>().Single();
            Assert.Equal("New.xml", node.Text);
            Assert.Equal(file, SkinEngine.Files[0].FileName);
            // The new file is filled from the editor's template. Its CheckBox has parts Back(0)
            // and Check(1), a Focus slice, and four states in order.
            Assert.Contains("Button", Texts(node));
            TreeNode check = node.Nodes.Cast<TreeNode>().First(n => n.Text == "CheckBox");
            Assert.Equal(new[] { "Back(0)", "Check(1)", "Focus" }, Texts(check));
            Assert.Equal(new[] { "Normal", "Hot", "Pressed", "Disabled" }, Texts(check.Nodes[1]));
            Assert.Equal("checkbox.png", ((SkinItemState)check.Nodes[1].Nodes[0].Tag).ImageName);
            // The solution folder's SkinFiles.xml must come to list the new file's path.
            Ui.Wait(6000, () => File.Exists(Path.Combine(dir, "SkinFiles.xml")));
            Assert.Contains(file, File.ReadAllText(Path.Combine(dir, "SkinFiles.xml")));
        }

        [Fact]
        public void SaveWritesFilesAndListThatTheNextStartLoads()
        {
            string a = Write("a.xml");
            Ui.ChooseFiles(a);
            Press("btnOpen");
            // Renaming through the model updates the tree node text at once, without a refresh.
            SkinEngine.Files[0].Items[0].Name = "Renamed";
            Assert.Equal("Renamed", tree.Nodes[0].Nodes[0].Nodes[0].Text);
            Press("btnSave");
            Assert.Contains("Renamed", File.ReadAllText(a));
            // XmlDocument.Load throws on malformed XML, so this checks that the saved file is well
            // formed.
            new System.Xml.XmlDocument().Load(a);
            // A second host starting after the engine is emptied must reload a.xml from the saved
            // list, rename included, and default to the output folder.
            host.Dispose();
            SkinEngine.Clear();
            using (EditorHost again = Start())
            {
                Assert.Equal("Renamed", SkinEngine.Files.Single().Items[0].Name);
                TreeNode root = Ui.Get<TreeView>(again.Editor, "tvSkinItems").Nodes[0];
                Assert.Equal(new[] { "a.xml" }, Texts(root));
                Assert.Equal(output, Ui.Call(again.Editor, "GetDefaultSkinDir"));
            }
        }

        [Fact]
        public void ClearAsksToSaveChanges()
        {
            string a = Write("a.xml");
            Ui.ChooseFiles(a);
            Press("btnOpen");
            SkinEngine.Files[0].Items[0].Name = "Changed";
            SkinEngine.MarkModified();
            // Clear asks about unsaved changes. Cancel keeps everything, No drops the files
            // without writing them, and Yes, below, saves before clearing.
            Ui.Answer(f => Ui.Click(f, "Cancel"));
            Press("btnClear");
            Assert.Single(SkinEngine.Files);
            Ui.Answer(f => Ui.Click(f, "No"));
            Press("btnClear");
            Assert.Empty(SkinEngine.Files);
            Assert.Empty(tree.Nodes[0].Nodes);
            Assert.DoesNotContain("Changed", File.ReadAllText(a));

            Ui.ChooseFiles(a);
            Press("btnOpen");
            SkinEngine.Files[0].Items[0].Name = "Changed";
            SkinEngine.MarkModified();
            Ui.Answer(f => Ui.Click(f, "Yes"));
            Press("btnClear");
            Assert.Contains("Changed", File.ReadAllText(a));
            // Refresh rebuilds the tree from the engine after the file is loaded outside the
            // editor.
            SkinEngine.LoadSkin(a);
            Press("refreshToolStripMenuItem");
            Assert.Equal(new[] { "Changed" }, Texts(tree.Nodes[0].Nodes[0]));
        }

        [Fact]
        public void ContextMenuAddsFilesItemsPartsStatesAndSlices()
        {
            Ui.ChooseFiles(Path.Combine(output, "Empty.xml"));
            Menu("AddtoolStripMenuItem", tree.Nodes[0]);
            TreeNode file = tree.Nodes[0].Nodes[0];
            Assert.Equal("Empty.xml", file.Text);
            // A name of spaces is refused and adds nothing. The next name is trimmed, so " Button
            // " becomes Button.
            AnswerName("  ");
            Menu("AddtoolStripMenuItem", file);
            Assert.Empty(file.Nodes);
            AnswerName(" Button ");
            Menu("AddtoolStripMenuItem", file);
            TreeNode item = file.Nodes[0];
            Assert.Equal("Button", ((SkinItem)item.Tag).Name);
            // Add on an item node creates a part, here with Id 0, while Add Slice creates a slice
            // named Arrow.
            AnswerName("Back");
            Menu("AddtoolStripMenuItem", item);
            AnswerName("Arrow");
            Menu("AddSlicetoolStripMenuItem", item);
            TreeNode part = item.Nodes[0];
            Assert.Equal(new[] { "Back", "Arrow" }, Texts(item));
            Assert.Equal(0, ((SkinItemPart)part.Tag).Id);
            // Add on a part node gives its first state, and Add on a state node appends another.
            // Six adds run through the state names Normal to Undefined in order.
            Menu("AddtoolStripMenuItem", part);
            for (int i = 0; i < 5; i++)
                Menu("AddtoolStripMenuItem", part.Nodes[0]);
            Assert.Equal(new[] { "Normal", "Hot", "Pressed", "Disabled", "Focused", "Undefined" }, Texts(part));
            Assert.Equal(6, ((SkinItemPart)part.Tag).States.Count);
            Assert.True(SkinEngine.Modified);
            Press("refreshToolStripMenuItem");
            Assert.Equal(new[] { "Normal", "Hot", "Pressed", "Disabled", "Focused", "Undefined" }, Texts(tree.Nodes[0].Nodes[0].Nodes[0].Nodes[0]));
        }

        [Fact]
        public void AddsAControlByTemplateAndNumbersADuplicate()
        {
            Ui.ChooseFiles(Write("a.xml"));
            Press("btnOpen");
            TreeNode file = tree.Nodes[0].Nodes[0];
            for (int i = 0; i < 2; i++)
            {
                Ui.Answer(f =>
                {
                    // Index 1 in the template list fills in the name CheckBox, and the second add
                    // of the same control is stored as CheckBox2.
                    Ui.Find<ComboBox>(f, c => true).SelectedIndex = 1;
                    Assert.Equal("CheckBox", Ui.Find<TextBox>(f, t => true).Text);
                    Ui.Click(f, "&OK");
                });
                Menu("AddFromTemplateStrip", file);
            }
            Assert.Equal(new[] { "Button", "CheckBox", "CheckBox2" }, Texts(file));
            SkinItem copy = SkinEngine.Files[0].Items[2];
            // The copy brings the template's image and its Focus slice along with the two parts
            // shown under its node.
            Assert.Equal("checkbox.png", copy.Image.Name);
            Assert.Equal(new[] { "Back(0)", "Check(1)" }, Texts(file.Nodes[2]));
            Assert.Equal("Focus", copy.Slices[0].Caption);
        }

        [Fact]
        public void DeletesWithConfirmationButNeverTheRoot()
        {
            Ui.ChooseFiles(Write("a.xml"));
            Press("btnOpen");
            TreeNode item = tree.Nodes[0].Nodes[0].Nodes[0];
            // No keeps the slice. Yes removes arrow, and the remaining unnamed slice, captioned by
            // its index, turns from 1 into 0.
            Ui.Answer(f => Ui.Click(f, "No"));
            Menu("deleteToolStripMenuItem", item.Nodes[1]);
            Ui.Answer(f => Ui.Click(f, "Yes"));
            Menu("deleteToolStripMenuItem", item.Nodes[1]);
            Assert.Equal(new[] { "0" }, SkinEngine.Files[0].Items[0].Slices.Select(s => s.Caption));
            Assert.Equal(new[] { "Back(0)", "1" }, Texts(item));
            tree.SelectedNode = item.Nodes[0];
            Ui.Answer(f => Ui.Click(f, "Yes"));
            // The Delete key on the tree goes through the same confirmation and removes the
            // selected part.
            Ui.Call(host.Editor, "tvSkinItems_KeyDown", tree, new KeyEventArgs(Keys.Delete));
            Assert.Empty(SkinEngine.Files[0].Items[0].Parts);
            Assert.Equal(new[] { "1" }, Texts(item));
            bool asked = false;
            // Deleting the root asks nothing and leaves the single root in place, while the
            // earlier deletions have marked the engine modified.
            using (Ui.Answer(f => { asked = true; Ui.Click(f, "No"); }))
                Menu("deleteToolStripMenuItem", tree.Nodes[0]);
            Assert.False(asked);
            Assert.Single(tree.Nodes);
            Assert.True(SkinEngine.Modified);
        }

        [Fact]
        public void OpenFileStartsNotepadWithTheSkinFile()
        {
            string log = Path.Combine(dir, "notepad.log");
            // The test expects the line notepad.exe followed by the file path in the file named by
            // NOTEPAD_LOG. The menu item is used on a state node under root, file, item and part.
            Environment.SetEnvironmentVariable("NOTEPAD_LOG", log);
            string a = Write("a.xml");
            Ui.ChooseFiles(a);
            Press("btnOpen");
            Menu("OpenFiletoolStripMenuItem", tree.Nodes[0].Nodes[0].Nodes[0].Nodes[0].Nodes[0]);
            Ui.Wait(5000, () => File.Exists(log));
            Assert.Equal("notepad.exe " + a, File.ReadAllText(log).Trim());
        }

        [Fact]
        public void SelectionAndPropertiesShowTheObjectInTheGrid()
        {
            Ui.ChooseFiles(Write("a.xml"));
            Press("btnOpen");
            host.PropertyGrid.Visible = false;
            // Properties must show the grid even when it is hidden, and selecting a node hands its
            // Tag to the grid.
            Press("propertiesToolStripMenuItem");
            Assert.True(host.PropertyGrid.Visible);
            TreeNode part = tree.Nodes[0].Nodes[0].Nodes[0].Nodes[0];
            tree.SelectedNode = part;
            Assert.Same(part.Tag, host.PropertyGrid.SelectedObject);
            // Setting Name through its property descriptor, as the grid would, renames the caption
            // to Face(0).
            System.ComponentModel.TypeDescriptor.GetProperties(part.Tag)["Name"].SetValue(part.Tag, "Face");
            Assert.Equal("Face(0)", part.Text);
        }

        [Fact]
        public void ClosingWithUnsavedChangesAsksToSave()
        {
            string a = Write("a.xml");
            Ui.ChooseFiles(a);
            Press("btnOpen");
            SkinEngine.Files[0].Items[0].Name = "Closed";
            SkinEngine.MarkModified();
            // Closing with unsaved changes and answering Yes writes both the skin and the solution
            // folder's file list.
            Ui.Answer(f => Ui.Click(f, "Yes"));
            host.Close();
            Assert.Contains("Closed", File.ReadAllText(a));
            Assert.Contains(a, File.ReadAllText(Path.Combine(dir, "SkinFiles.xml")));
        }

        [Fact]
        public void DefaultFolderFallsBackToSkinBesideTheProgram()
        {
            using (var editor = new DORLAVIO.SkinEditor.Editor())
            {
                string skin = Path.Combine(Application.StartupPath, "Skin");
                Directory.CreateDirectory(skin);
                // A standalone editor uses the Skin folder beside the program when it exists, and
                // otherwise the program folder itself.
                Assert.Equal(skin, Ui.Call(editor, "GetDefaultSkinDir"));
                Directory.Delete(skin);
                Assert.Equal(Application.StartupPath, Ui.Call(editor, "GetDefaultSkinDir"));
            }
            // The hosted editor returns the project folder joined with the output path bin/Debug/,
            // trailing slash kept.
            Assert.Equal(output + "/", Ui.Call(host.Editor, "GetDefaultSkinDir"));
        }
    }
}
