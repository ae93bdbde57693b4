/*
 * Shows the skin engine's loaded content as a tree inside a Visual Studio tool window and lets the
 * user add, edit, open and delete entries. Every tree node keeps its model object in Tag: the root
 * holds the SkinReader, and below it come files, items, then each item's parts with their states,
 * followed by its slices. Commands change the engine model and the tree together, then mark the
 * engine modified. Selecting a node passes its object to ITrackSelection so the Properties window
 * can edit it. The host must set DTEObject before project-level load or save, which read and write
 * a SkinFiles.xml list of skin paths in the solution folder. The list is also written by a
 * 5-second one-shot timer that runs after open, new and clear.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using DORLAVIO.Engine;
using System.Collections;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE80;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.Diagnostics;
using System.IO;
using System.Xml.XPath;
using SelectionContainer = Microsoft.VisualStudio.Shell.SelectionContainer;

namespace DORLAVIO.SkinEditor
{
	/// <summary>
	/// Engine notifications keep node captions in step, or rebuild the tree when the engine is
	/// cleared.
	/// </summary>
	public class Editor : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Labels for states by position. A state at position 5 or higher shares the last label,
		/// "Undefined".
		/// </summary>
		private static readonly string[] itemState = {"Normal","Hot","Pressed","Disabled","Focused","Undefined"};
		/// <summary>
		/// Number of named states, which is also the index of the fallback label in itemState.
		/// </summary>
		private static readonly int definedStateNum = 5;
		private static readonly string skinFileFilter = "Skin File(*.xml)|*.xml";
		private static readonly string SaveSkinDialogTitle = "保存皮肤文件";
		/// <summary>
		/// File name of the skin list, placed next to the solution file.
		/// </summary>
		private static readonly string SkinFiles = "SkinFiles.xml";
		/// <summary>
		/// The low word of WParam in WM_PARENTNOTIFY holds the child's message, which WndProc
		/// compares with WM_LBUTTONDOWN.
		/// </summary>
		private const int WM_PARENTNOTIFY = 0x0210;
		private const int WM_LBUTTONDOWN = 0x0201;
		/// <summary>
		/// Target path chosen in NewSkinFile and read later by the OnNewSkin callback, which takes
		/// no path argument.
		/// </summary>
		private string saveSkinFile;
		/// <summary>
		/// True while RefreshNodes rebuilds the tree, so selection events raised during the rebuild
		/// are not passed to the Properties window.
		/// </summary>
		private bool updatingTree;
		/// <summary>
		/// Handle returned by RegisterNotification; Dispose hands it back to unregister.
		/// </summary>
		private int skinNotiIdx;
		/// <summary>
		/// Cached directory for file dialogs. Once non-empty, GetDefaultSkinDir returns it without
		/// asking the IDE again.
		/// </summary>
		private string skinFilePath = string.Empty;
		/// <summary>
		/// Startup project name from the last lookup. The project is queried again only when this
		/// name changes.
		/// </summary>
		private string curStartupProjectName = string.Empty;
		/// <summary>
		/// Reused list that holds the single selected object and is assigned to the selection
		/// container.
		/// </summary>
		private ArrayList selectionItems = new ArrayList();
		private SelectionContainer selectionContainer = new SelectionContainer();
		/// <summary>
		/// Set after LoadProjectSkinFiles reads the list, and cleared by SaveProjectSkinFiles so
		/// the next load reads the file again.
		/// </summary>
		private bool loaded;
		/// <summary>
		/// Created in Editor_Load and null before then, so EnableAutoSave checks for null.
		/// </summary>
		private Timer autoSave;
		/// <summary>
		/// Level-0 "SkinEngine" node created by RefreshNodes; null until the first rebuild.
		/// </summary>
		private TreeNode rootNode;

		/// <summary>
		/// Clears the engine's preload list, turns off automatic full loading and subscribes to
		/// engine notifications. The host properties start null until the host assigns them.
		/// </summary>
		public Editor()
		{
			InitializeComponent();
			DORLAVIO.Engine.SkinEngine.PreloadSkins.Clear();
			DORLAVIO.Engine.SkinEngine.AutoFullLoad = false;
			skinNotiIdx = DORLAVIO.Engine.SkinEngine.RegisterNotification( new SkinNotifyEvent(OnSkinNotification) );
			TrackSelection = null;
			AddInWindow = null;
			DTEObject = null;
			PropertiesWinFrame = null;
		}

		/// <summary>
		/// Offers Yes/No only when the engine reports changes. If the engine is unmodified,
		/// AskSaveSkinFiles returns No without prompting, so nothing is saved.
		/// </summary>
		public void Shutingdown()
		{
            DialogResult answer = AskSaveSkinFiles(MessageBoxButtons.YesNo);
            if (answer == DialogResult.Yes)
            {
                DORLAVIO.Engine.SkinEngine.SaveAllSkinFile();
            }
		}

		/// <summary>
		/// snClear rebuilds the tree only while the control is visible. snRename finds the node
		/// whose Tag is the sender and copies its Caption. Other notification types are ignored.
		/// </summary>
		private void OnSkinNotification(object Sender, SkinNotifyType notifyType )
		{
			switch(notifyType)
			{
				case SkinNotifyType.snClear:
					if( this.Visible )
						RefreshNodes();
					break;
				case SkinNotifyType.snRename:
					// The lookup compares references, so only the exact sender object's node is
					// renamed.
					TreeNode touchNode = FindTreeNodeByObj(Sender);
					if( touchNode != null )
					{
						if( Sender is DORLAVIO.Engine.SkinFile )
							touchNode.Text = ((DORLAVIO.Engine.SkinFile)Sender).Caption;
						else if( Sender is DORLAVIO.Engine.SkinItem )
							touchNode.Text = ((DORLAVIO.Engine.SkinItem)Sender).Caption;
						else if( Sender is DORLAVIO.Engine.SkinItemPart )
							touchNode.Text = ((DORLAVIO.Engine.SkinItemPart)Sender).Caption;
						else if( Sender is DORLAVIO.Engine.SkinItemSlice )
							touchNode.Text = ((DORLAVIO.Engine.SkinItemSlice)Sender).Caption;
					}
					break;
			}
		}

		/// <summary>
		/// Lookup order: the cached path, then the startup project's output folder, then the
		/// application folder or its Skin subfolder. For example, C:\P\App.csproj with OutputPath
		/// bin\Debug\ gives C:\P\bin\Debug\.
		/// </summary>
		private string GetDefaultSkinDir()
		{
			if( skinFilePath != "" )
				return skinFilePath;
			string curProjectName = GetStartupProjectName();
			// When the name is unchanged and the cache is still empty, the project branch is
			// skipped and the application folder is used.
			if( curStartupProjectName != curProjectName )
			{
				curStartupProjectName = curProjectName;
				EnvDTE.Project proj = GetStartupProject();
				if( proj != null )
				{
					// The project folder is kept even when no OutputPath property exists.
					skinFilePath = Path.GetDirectoryName(proj.FileName);
			        EnvDTE.Configuration configuration = proj.ConfigurationManager.ActiveConfiguration;
			        EnvDTE.Properties configurationProperties = configuration.Properties;
			        EnvDTE.Property prop = configurationProperties.Item("OutputPath");
			        if (prop != null)
				        skinFilePath = System.IO.Path.Combine(skinFilePath, (string)prop.Value);
				}
			}
			if( skinFilePath != "" )
				return skinFilePath;

			// Fallback when no startup project gives a path: the Skin subfolder if it exists,
			// otherwise the application folder itself.
			string dir = Application.StartupPath;
			if( Directory.Exists(dir) )
			{
				string skinDir = Path.Combine(dir, "Skin");
				if( Directory.Exists(skinDir) )
					return skinDir;
			}
			return dir;
		}

		/// <summary>
		/// Collects the .xml files from a fixed folder, loads them through the same SendSkinChanged
		/// callback that Open uses, then adds file nodes under the existing root.
		/// </summary>
		private void DebugAutoLoad()
		{
			string dir = @"e:\Source\SkinLibrary\Trunk\Src\Bin\Debug\Skin\Default\";
			DirectoryInfo dinfo = new DirectoryInfo(dir);
			List<string> list = new List<string>();
			if( dinfo != null )
			{
				FileSystemInfo[] infos = dinfo.GetFileSystemInfos();
				foreach( FileSystemInfo item in infos )
				{
					FileInfo info = item as FileInfo;
					if( info != null )
					{
						if( Path.GetExtension(info.Name) == ".xml" )
							list.Add( dir + info.Name );
					}
				}
				// The list is copied into an array because BeforeSendChangeEvent only loads when
				// its source is a string[].
				string[] files = new string[list.Count];
				for( int i = 0; i < list.Count; i++ )
					files[i] = list[i];
				rootNode.Nodes.Clear();
				skinFilePath = Path.GetDirectoryName(files[0]);
				DORLAVIO.Engine.SkinEngine.SendSkinChanged( new BeforeSendChangeEvent(BeforeSendChangeEvent), files, 0, false );
				LoadSkinFiles(rootNode);			
				rootNode.Expand();
				foreach( TreeNode node in rootNode.Nodes )
				{
					rootNode.Expand();
				}
			}
		}

		/// <summary>
		/// FileName holds the first selected path, and its folder becomes the default for later
		/// dialogs. The files themselves are loaded by the BeforeSendChangeEvent callback passed to
		/// SendSkinChanged.
		/// </summary>
		private void openToolStripButton_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Multiselect = true;
			dlg.Filter = skinFileFilter;
			dlg.InitialDirectory = GetDefaultSkinDir();
			dlg.RestoreDirectory = true;
			if( dlg.ShowDialog() == DialogResult.OK )
			{
				skinFilePath = Path.GetDirectoryName(dlg.FileName);
				DORLAVIO.Engine.SkinEngine.SendSkinChanged( new BeforeSendChangeEvent(BeforeSendChangeEvent), dlg.FileNames, 0, false );
                EnableAutoSave();
			}
		}

		/// <summary>
		/// A non-empty name makes NewSkinFile take the template route rather than create an empty
		/// file.
		/// </summary>
		private void newToolStripButton_Click(object sender, System.EventArgs e)
		{
			NewSkinFile(null,"Controls.xml");
            EnableAutoSave();
		}

		/// <summary>
		/// Callback for SendSkinChanged. It loads each path when the source is a string array and
		/// ignores any other source, such as the null that NewSkinFile passes.
		/// </summary>
		private void BeforeSendChangeEvent(object Sender, object Src, int Param)
		{
			if( Src is string[] )
			{
				string[] skinFiles = (string[])Src;
				foreach( string fileName in skinFiles )
				{
					DORLAVIO.Engine.SkinEngine.LoadSkin( fileName ); 
				}
			}
		}

		/// <summary>
		/// Searches the whole tree, starting from the top-level nodes.
		/// </summary>
		private TreeNode FindTreeNodeByObj(Object obj)
		{
			return FindTreeNodeByObj(tvSkinItems.Nodes, obj);
		}

		/// <summary>
		/// Depth-first preorder search that matches Tag by reference. It returns the first match,
		/// or null when nothing matches.
		/// </summary>
		private TreeNode FindTreeNodeByObj(TreeNodeCollection nodes, Object obj)
		{
			foreach( TreeNode item in nodes  )
			{
				if( item.Tag == obj )
					return item;
				TreeNode found = FindTreeNodeByObj(item.Nodes, obj);
				if( found != null )
					return found;
			}
			return null;
		}

		private void RefreshNodes()
		{
			// Clearing happens before BeginUpdate. The root's Tag is SkinReader, which the context
			// menu and the Add command recognise as the root.
			tvSkinItems.Nodes.Clear();
			tvSkinItems.BeginUpdate();
			try
			{
				updatingTree = true;
                rootNode = tvSkinItems.Nodes.Add("SkinEngine");
                rootNode.Tag = DORLAVIO.Engine.SkinEngine.SkinReader;
				LoadSkinFiles(rootNode);			
				rootNode.Expand();
			}
			finally
			{
				// The finally block resets updatingTree even if loading throws, so selection
				// tracking does not stay off.
				tvSkinItems.EndUpdate();			
				updatingTree = false;
			}
		}

		/// <summary>
		/// Builds one node per engine file, captioned with the file's Caption, then fills in its
		/// items.
		/// </summary>
		void LoadSkinFiles( TreeNode parentNode )
		{
			foreach( DORLAVIO.Engine.SkinFile item in DORLAVIO.Engine.SkinEngine.Files )
			{
				TreeNode node = new TreeNode(item.Caption);
				node.Tag = item;
				parentNode.Nodes.Add( node );	
				LoadSkinItems(node,item);
			}
		}

		/// <summary>
		/// Parts are added before slices, so under each item node the slices come after all part
		/// nodes.
		/// </summary>
		void LoadSkinItems( TreeNode parentNode, DORLAVIO.Engine.SkinFile skinFile )
		{
			foreach( DORLAVIO.Engine.SkinItem item in skinFile.Items )
			{
				TreeNode node = new TreeNode(item.Name);
				node.Tag = item;
				parentNode.Nodes.Add( node );	
				LoadSkinParts(node,item);
				LoadSkinSlices(node,item);
			}
		}

		void LoadSkinSlices( TreeNode parentNode, DORLAVIO.Engine.SkinItem skinItem )
		{
			DORLAVIO.Engine.SkinItemSlice slice = null;
			for( int i = 0; i < skinItem.Slices.Count; i++ )
			{
				slice = skinItem.Slices[i];
				// A slice with an empty Id is labelled with its index, so the third slice without
				// an Id shows "2".
				string caption = (slice.Id != "" ? slice.Id : string.Format("{0:d}",i));
				TreeNode node = new TreeNode(caption);
				node.Tag = slice;
				parentNode.Nodes.Add( node );	
			}
		}

		void LoadSkinParts(TreeNode parentNode, DORLAVIO.Engine.SkinItem skinItem )
		{
			foreach( DORLAVIO.Engine.SkinItemPart item in skinItem.Parts )
			{
				// Caption is "Name(Id)", for example "Border(0)".
				TreeNode node = new TreeNode(item.Name + "("+item.Id.ToString()+")");
				node.Tag = item;
				parentNode.Nodes.Add( node );	
				LoadSkinStates(node,item);
			}
		}

		/// <summary>
		/// Labels come from position and not from the state. Seven states give Normal, Hot,
		/// Pressed, Disabled, Focused, Undefined, Undefined.
		/// </summary>
		void LoadSkinStates(TreeNode parentNode, DORLAVIO.Engine.SkinItemPart skinPart )
		{
			int idx = 0;
			foreach( DORLAVIO.Engine.SkinItemState item in skinPart.States )
			{
				TreeNode node = null;
				if( idx < definedStateNum )
					node = new TreeNode(itemState[idx++]);
				else
					node = new TreeNode(itemState[definedStateNum]);
				node.Tag = item;
				parentNode.Nodes.Add( node );	
			}
		}

		/// <summary>
		/// Returns No without a prompt when nothing is modified. Otherwise it returns the user's
		/// choice from the given buttons.
		/// </summary>
		private DialogResult AskSaveSkinFiles(MessageBoxButtons buttons)
		{
			DialogResult answer = DialogResult.No;
            if (DORLAVIO.Engine.SkinEngine.Modified)
            {
                answer = MessageBox.Show("是否保存修改的皮肤文件?", "保存", buttons, MessageBoxIcon.Question);
            }
            return answer;
		}

		/// <summary>
		/// Cancel stops everything. Yes saves first. The tree and engine are then emptied, and
		/// autosave is armed so the now-empty list is written to SkinFiles.xml.
		/// </summary>
		private void ClearToolStripButton_Click(object sender, System.EventArgs e)
		{
            DialogResult answer = AskSaveSkinFiles(MessageBoxButtons.YesNoCancel);
            if (answer == DialogResult.Cancel)
                return;
            if (answer == DialogResult.Yes)
                DORLAVIO.Engine.SkinEngine.SaveAllSkinFile();
            if (rootNode!=null)
                rootNode.Nodes.Clear();

            DORLAVIO.Engine.SkinEngine.SkinPath = "";
            DORLAVIO.Engine.SkinEngine.Clear();
            DORLAVIO.Engine.SkinEngine.RefreshUI();
            EnableAutoSave();
		}

		private void RefreshToolStripButton_Click(object sender, System.EventArgs e)
		{
			DORLAVIO.Engine.SkinEngine.RefreshUI();
		}

		/// <summary>
		/// When a child control gets a left mouse-down while another IDE window is active, the
		/// add-in window is activated first. Every message still goes to the base handler.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			//在子控件上按下鼠标左键时激活加载项窗口
			if( m.Msg == WM_PARENTNOTIFY )
			{
				// DTEObject is checked first, so nothing is activated before the host has assigned
				// it.
				if( DTEObject != null && DTEObject.ActiveWindow != AddInWindow )
				{
					if( (((int) m.WParam) & 0xffff) == WM_LBUTTONDOWN )
						AddInWindow.Activate();
				}
			}
			base.WndProc (ref m);
		}

		private void tvSkinItems_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			TrackSelectChange();
		}

		private void TrackSelectChange()
		{
			// Skipped while the tree is rebuilding or when nothing is selected. Only one object is
			// ever offered to the Properties window.
			if( !updatingTree && tvSkinItems.SelectedNode != null )
			{
				selectionItems.Clear();
				selectionItems.Add( tvSkinItems.SelectedNode.Tag );
				selectionContainer.SelectedObjects = selectionItems;
				//在选择更改后先显示再通知为了使更新及时否则属性上一个会为空
				if( PropertiesWinFrame !=null )
				{
					PropertiesWinFrame.ShowNoActivate();
				}
				if( TrackSelection != null )
				{
					TrackSelection.OnSelectChange( selectionContainer );
				}
			}
		}

		/// <summary>
		/// Saves the skin files themselves, then the list of their paths.
		/// </summary>
		private void saveToolStripButton_Click(object sender, System.EventArgs e)
		{
			DORLAVIO.Engine.SkinEngine.SaveAllSkinFile();
            SaveProjectSkinFiles();
		}

        /// <summary>
        /// Runs only when not already loaded. It reads SkinFiles.xml from the solution folder and
        /// loads each listed path that exists on disk. The finally block rebuilds the tree on every
        /// path, including an early return or an error.
        /// </summary>
        public void LoadProjectSkinFiles()
        {
            try
            {
                if (!loaded)
                {
                    // The engine is cleared only when the tree has already been built; on the
                    // first call nothing is reset.
                    if (rootNode != null)
                    {
                        rootNode.Nodes.Clear();
                        DORLAVIO.Engine.SkinEngine.SkinPath = "";
                        DORLAVIO.Engine.SkinEngine.Clear();
                    }

                    //加载项目皮肤文件列表
                    XmlDocument doc = new XmlDocument();
                    // A null resolver stops the list file from fetching external DTDs or entities.
                    doc.XmlResolver = null;
                    string startpath = System.IO.Path.GetDirectoryName(DTEObject.Solution.FullName) + @"\" + SkinFiles;
                    if (!File.Exists(startpath))
                        return;

                    doc.Load(startpath);
                    XmlNode root = doc.FirstChild;
                    string skfile = null;
                    // Each child element's text is one skin file path. skfile records the last
                    // entry even when that file is missing.
                    foreach (XmlElement el in root.ChildNodes)
                    {
                        skfile = el.InnerText;
                        if (System.IO.File.Exists(el.InnerText))
                        {
                            DORLAVIO.Engine.SkinEngine.LoadSkin(el.InnerText);
                        }
                    }
                    //将默认皮肤搜索路径指向最后一个皮肤文件所在目录
                    if (skfile != null)
                        skinFilePath = Path.GetDirectoryName(Path.GetFullPath(skfile));
                    // Set only after the whole list has been read; an exception leaves it false.
                    loaded = true;
                    DORLAVIO.Engine.SkinEngine.RefreshUI();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
            finally
            {
                RefreshNodes();
            }
        }

        /// <summary>
        /// Writes the engine's Files, in order, as SkinFile elements under a SkinFiles root,
        /// replacing the old list. Null entries are skipped. Any failure, such as no solution, is
        /// traced and swallowed.
        /// </summary>
        public void SaveProjectSkinFiles()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                string filepath = System.IO.Path.GetDirectoryName(DTEObject.Solution.FullName) + @"\" + SkinFiles;
                //创建根
                XmlNode root = doc.CreateElement("SkinFiles");
                doc.AppendChild(root);
                for (int i = 0; i < DORLAVIO.Engine.SkinEngine.Files.Count; i++)
                {
                    DORLAVIO.Engine.SkinFile file = DORLAVIO.Engine.SkinEngine.Files[i];
                    if (file != null)
                    {
                        XmlElement el = doc.CreateElement("SkinFile");
                        root.AppendChild(el);
                        el.InnerText = file.FileName;
                    }
                }

                doc.Save(filepath);
                // Clearing loaded lets the next LoadProjectSkinFiles read the list again.
                loaded = false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }

        private void tvSkinItems_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Shows the menu at the cursor; tvSkinItems_MouseDown has already selected the
                // node under it.
                contextMenuStrip.Show(tvSkinItems, tvSkinItems.PointToClient(Cursor.Position));
            }
        }

        /// <summary>
        /// Only for skin file nodes. It copies a template item chosen in the dialog into a new item
        /// of that file. If the name already exists in the engine, "2" is added, so "Button"
        /// becomes "Button2".
        /// </summary>
        private void AddFromTemplateStrip_Click(object sender, EventArgs e)
        {
            TreeNode node = tvSkinItems.SelectedNode;
            if (node != null && node.Tag != null)
            {
                object obj = node.Tag;
                //添加皮肤模版
                if (obj is DORLAVIO.Engine.SkinFile)
                {
                    using (AddSkinTempForm frm = new AddSkinTempForm())
                    {
                        DORLAVIO.Engine.SkinFile skinFile = (DORLAVIO.Engine.SkinFile)obj;
                        if (frm.ShowDialog() == DialogResult.OK)
                        {
                            string itemName = frm.ItemName;
                            if (DORLAVIO.Engine.SkinEngine.GetSkinItem(frm.ItemName) != null)
                            {
                                itemName = string.Format("{0}{1:d}", frm.ItemName, 2);
                            }
                            else
                            {
                                itemName = frm.ItemName;
                            }
                            DORLAVIO.Engine.SkinItem skinItem = new DORLAVIO.Engine.SkinItem(skinFile);
                            // Assign copies the template's content; Name is set afterwards so the
                            // chosen name replaces the template's name.
                            skinItem.Assign(frm.SelectedSkinItem);
                            skinItem.Name = itemName;
                            skinFile.Items.Add(skinItem);
                            tvSkinItems.BeginUpdate();
                            try
                            {
                                TreeNode parent = new TreeNode(itemName);
                                parent.Tag = skinItem;
                                node.Nodes.Add(parent);
                                // Only parts and their states are added as child nodes here.
                                LoadSkinParts(parent, skinItem);
                                tvSkinItems.SelectedNode = parent;
                                parent.Expand();
                            }
                            finally
                            {
                                tvSkinItems.EndUpdate();
                            }
                            DORLAVIO.Engine.SkinEngine.MarkModified();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only for item nodes. It adds a slice whose Id is the entered name, both to the model and
        /// as the item node's last child.
        /// </summary>
        private void AddSlicetoolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            TreeNode node = tvSkinItems.SelectedNode;
            if (node != null && node.Tag != null)
            {
                object obj = node.Tag;

                if (obj is DORLAVIO.Engine.SkinItem)
                {
                    DORLAVIO.Engine.SkinItem skinItem = (DORLAVIO.Engine.SkinItem)obj;
                    using (AddSkinForm frm = new AddSkinForm())
                    {
                        frm.Text = "Input new slice name";
                        if (DialogResult.OK == frm.ShowDialog())
                        {
                            DORLAVIO.Engine.SkinItemSlice skinSlice = new DORLAVIO.Engine.SkinItemSlice(skinItem);
                            skinSlice.Id = frm.ItemName;
                            TreeNode stateNode = new TreeNode(frm.ItemName);
                            stateNode.Name = frm.ItemName;
                            skinItem.Slices.Add(skinSlice);
                            stateNode.Tag = skinSlice;
                            node.Nodes.Add(stateNode);
                            tvSkinItems.SelectedNode = stateNode;
                            stateNode.Expand();
                            DORLAVIO.Engine.SkinEngine.MarkModified();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acts on the type of the selected Tag. A state adds a sibling state, an item adds a part,
        /// a part adds a state, a file adds an item, and the root starts a new empty skin file.
        /// </summary>
        private void AddtoolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            TreeNode node = tvSkinItems.SelectedNode;
            if (node != null && node.Tag != null)
            {
                object obj = node.Tag;
                if (obj is DORLAVIO.Engine.SkinItemState)
                {
                    DORLAVIO.Engine.SkinItemState skinState = (DORLAVIO.Engine.SkinItemState)obj;
                    DORLAVIO.Engine.SkinItemState newState = new DORLAVIO.Engine.SkinItemState(skinState.Owner);
                    // The label uses the count before adding. A part with 3 states gets "Disabled"
                    // (index 3), and one with 5 or more gets "Undefined".
                    string stateName = itemState[definedStateNum];
                    if (newState.Owner.States.Count < definedStateNum)
                        stateName = itemState[newState.Owner.States.Count];
                    newState.Owner.States.Add(newState);
                    TreeNode stateNode = new TreeNode(stateName);
                    stateNode.Tag = newState;
                    // The new node goes under the state's parent, making it a sibling of the
                    // selected state.
                    node.Parent.Nodes.Add(stateNode);
                    tvSkinItems.SelectedNode = stateNode;
                    stateNode.Expand();
                    DORLAVIO.Engine.SkinEngine.MarkModified();
                }
                else if (obj is DORLAVIO.Engine.SkinItem)
                {
                    using (AddSkinForm frm = new AddSkinForm())
                    {
                        DORLAVIO.Engine.SkinItem skinItem = (DORLAVIO.Engine.SkinItem)obj;
                        if (DialogResult.OK == frm.ShowDialog())
                        {
                            // The new part's index is the current part count, so the third part
                            // gets 2. Its node shows only the name, while a rebuild shows
                            // "Name(Id)".
                            DORLAVIO.Engine.SkinItemPart skinPart = new DORLAVIO.Engine.SkinItemPart(skinItem, skinItem.Parts.Count);
                            skinPart.Name = frm.ItemName;
                            TreeNode partNode = new TreeNode(frm.ItemName);
                            partNode.Name = frm.ItemName;
                            skinItem.Parts.Add(skinPart);
                            partNode.Tag = skinPart;
                            node.Nodes.Add(partNode);
                            tvSkinItems.SelectedNode = partNode;
                            partNode.Expand();
                            DORLAVIO.Engine.SkinEngine.MarkModified();
                        }
                    }
                }
                else if (obj is DORLAVIO.Engine.SkinItemPart)
                {
                    DORLAVIO.Engine.SkinItemPart part = (DORLAVIO.Engine.SkinItemPart)obj;
                    DORLAVIO.Engine.SkinItemState newState = new DORLAVIO.Engine.SkinItemState(part);
                    string stateName = itemState[definedStateNum];
                    if (newState.Owner.States.Count < definedStateNum)
                        stateName = itemState[newState.Owner.States.Count];
                    newState.Owner.States.Add(newState);
                    TreeNode stateNode = new TreeNode(stateName);
                    stateNode.Tag = newState;
                    node.Nodes.Add(stateNode);
                    tvSkinItems.SelectedNode = stateNode;
                    stateNode.Expand();
                    DORLAVIO.Engine.SkinEngine.MarkModified();
                }
                else if (obj is DORLAVIO.Engine.SkinFile)
                {
                    using (AddSkinForm frm = new AddSkinForm())
                    {
                        if (DialogResult.OK == frm.ShowDialog())
                        {
                            DORLAVIO.Engine.SkinFile skinFile = (DORLAVIO.Engine.SkinFile)obj;
                            DORLAVIO.Engine.SkinItem skinItem = new DORLAVIO.Engine.SkinItem(skinFile);
                            skinItem.Name = frm.ItemName;
                            TreeNode itemNode = new TreeNode(frm.ItemName);
                            itemNode.Tag = skinItem;
                            skinFile.Items.Add(skinItem);
                            node.Nodes.Add(itemNode);
                            tvSkinItems.SelectedNode = itemNode;
                            itemNode.Expand();
                            DORLAVIO.Engine.SkinEngine.MarkModified();
                        }
                    }
                }
                else if (obj is DORLAVIO.Engine.SkinReader)
                {
                    // The empty name makes NewSkinFile create a blank file under rootNode rather
                    // than load the template.
                    NewSkinFile(rootNode,"");
                }
            }
        }

        /// <summary>
        /// Finds the owning skin file by walking Owner links: state to part to item to file, and
        /// part or slice to item to file. Notepad then opens that path; for the root node it opens
        /// with no argument.
        /// </summary>
        private void OpenFiletoolStripMenuItem_Click(object sender, EventArgs e)
        {
            TreeNode node = tvSkinItems.SelectedNode;
            if (node != null && node.Tag != null)
            {
                string fileName = null;
                object obj = node.Tag;
                if (obj is DORLAVIO.Engine.SkinItemState)
                {
                    DORLAVIO.Engine.SkinItemState skinState = (DORLAVIO.Engine.SkinItemState)obj;
                    fileName = skinState.Owner.Owner.Owner.FileName;
                }
                else if (obj is DORLAVIO.Engine.SkinItem)
                {
                    DORLAVIO.Engine.SkinItem skinItem = (DORLAVIO.Engine.SkinItem)obj;
                    fileName = skinItem.Owner.FileName;
                }
                else if (obj is DORLAVIO.Engine.SkinItemPart)
                {
                    DORLAVIO.Engine.SkinItemPart skinPart = (DORLAVIO.Engine.SkinItemPart)obj;
                    fileName = skinPart.Owner.Owner.FileName;
                }
                else if (obj is DORLAVIO.Engine.SkinFile)
                {
                    DORLAVIO.Engine.SkinFile skinFile = (DORLAVIO.Engine.SkinFile)obj;
                    // For file nodes the extension is changed to .xml before opening.
                    fileName = Path.ChangeExtension(skinFile.FileName, ".xml");
                }
                else if (obj is DORLAVIO.Engine.SkinItemSlice)
                {
                    DORLAVIO.Engine.SkinItemSlice skinItem = (DORLAVIO.Engine.SkinItemSlice)obj;
                    fileName = skinItem.Owner.Owner.FileName;
                }
                using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                {
                    p.StartInfo.FileName = "notepad.exe";
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardInput = true;
                    p.StartInfo.RedirectStandardOutput = true;
                    // Quotes are removed from the path and the result is wrapped in quotes so
                    // paths with spaces stay one argument.
                    p.StartInfo.Arguments = (fileName != null ? "\"" + fileName.Replace("\"", "") + "\"" : null);
                    // Disposing the Process object afterwards releases only the handle; Notepad
                    // keeps running.
                    p.Start();
                }
            }
        }

        private void SelectNone()
        {
        }

        private void MarkSkinEngineModified()
        {
            DORLAVIO.Engine.SkinEngine.MarkModified();
        }

        /// <summary>
        /// Level 0 is the root node, so the root can never be deleted. TreeNode.Remove detaches the
        /// node from whatever parent it has, so nested nodes leave the tree too. The tree node goes
        /// first and the model object second. Then the UI is refreshed and the engine marked
        /// modified.
        /// </summary>
        private void DeleteSelectItem()
        {
            // The Level check protects the root. No change happens unless the user confirms.
            TreeNode node = tvSkinItems.SelectedNode;
            if (node != null && node.Tag != null && node.Level > 0)
            {
                if (MessageBox.Show(this, "Are you sure to delete this item?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    object obj = node.Tag;
                    if (obj is DORLAVIO.Engine.SkinItemSlice)
                    {
                        SelectNone();
                        node.Remove();
                        ((DORLAVIO.Engine.SkinItemSlice)obj).Owner.Slices.Remove((DORLAVIO.Engine.SkinItemSlice)obj);
                        DORLAVIO.Engine.SkinEngine.RefreshUI();
                        MarkSkinEngineModified();
                    }
                    else if (obj is DORLAVIO.Engine.SkinItemState)
                    {
                        SelectNone();
                        node.Remove();
                        ((DORLAVIO.Engine.SkinItemState)obj).Owner.States.Remove((DORLAVIO.Engine.SkinItemState)obj);
                        DORLAVIO.Engine.SkinEngine.RefreshUI();
                        MarkSkinEngineModified();
                    }
                    else if (obj is DORLAVIO.Engine.SkinItemPart)
                    {
                        SelectNone();
                        node.Remove();
                        ((DORLAVIO.Engine.SkinItemPart)obj).Owner.Parts.Remove((DORLAVIO.Engine.SkinItemPart)obj);
                        DORLAVIO.Engine.SkinEngine.RefreshUI();
                        MarkSkinEngineModified();
                    }
                    else if (obj is DORLAVIO.Engine.SkinItem)
                    {
                        SelectNone();
                        node.Remove();
                        ((DORLAVIO.Engine.SkinItem)obj).Owner.Items.Remove((DORLAVIO.Engine.SkinItem)obj);
                        DORLAVIO.Engine.SkinEngine.RefreshUI();
                        MarkSkinEngineModified();
                    }
                    else if (obj is DORLAVIO.Engine.SkinFile)
                    {
                        SelectNone();
                        node.Remove();
                        // Files are removed from the engine's global list, so the next
                        // SaveProjectSkinFiles no longer lists them. The other types are removed
                        // from their owner's collection.
                        DORLAVIO.Engine.SkinEngine.Files.Remove((DORLAVIO.Engine.SkinFile)obj);
                        DORLAVIO.Engine.SkinEngine.RefreshUI();
                        MarkSkinEngineModified();
                    }
                }
            }
        }

        private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DeleteSelectItem();
        }

        /// <summary>
        /// A right-click selects the node under the pointer so the menu's Opening handler and
        /// commands act on it.
        /// </summary>
        private void tvSkinItems_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                TreeNode nodeHitTest = tvSkinItems.GetNodeAt(e.X, e.Y);
                if (nodeHitTest != null)
                {
                    tvSkinItems.SelectedNode = nodeHitTest;
                }
            }
        }

        /// <summary>
        /// Opens the slice editor for states or slices. The engine UI is refreshed only when the
        /// dialog returns OK.
        /// </summary>
        private void tvSkinItems_DoubleClick(object sender, EventArgs e)
        {
            TreeNode node = tvSkinItems.SelectedNode;
            if (node != null && node.Tag != null)
            {
                if (node.Tag is DORLAVIO.Engine.SkinItemState)
                {
                    using (SliceEditorForm dlg = new SliceEditorForm())
                    {
                        dlg.LoadFromState((DORLAVIO.Engine.SkinItemState)node.Tag);
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            DORLAVIO.Engine.SkinEngine.RefreshUI();
                        }
                    }
                }
                else if (node.Tag is DORLAVIO.Engine.SkinItemSlice)
                {
                    using (SliceEditorForm dlg = new SliceEditorForm())
                    {
                        dlg.LoadFromSlice((DORLAVIO.Engine.SkinItemSlice)node.Tag);
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            DORLAVIO.Engine.SkinEngine.RefreshUI();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets item visibility from the selected Tag type. The root hides Open File but keeps Add,
        /// which creates a file. Slices hide Add. With no usable selection the previous visibility
        /// stays.
        /// </summary>
        private void contextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            TreeNode node = tvSkinItems.SelectedNode;
            if (node != null && node.Tag != null)
            {
                object obj = node.Tag;
                AddFromTemplateStrip.Visible = (obj is DORLAVIO.Engine.SkinFile);
                OpenFiletoolStripMenuItem.Visible = (!(obj is DORLAVIO.Engine.SkinReader));
                AddtoolStripMenuItem.Visible = (!(obj is DORLAVIO.Engine.SkinItemSlice));
                AddSlicetoolStripMenuItem.Visible = (obj is DORLAVIO.Engine.SkinItem);
            }
        }

        /// <summary>
        /// A non-empty name loads the template into the chosen path through SendSkinChanged and
        /// OnNewSkin. An empty name adds a blank SkinFile node under parentNode, so that caller
        /// must pass a node.
        /// </summary>
        private void NewSkinFile(TreeNode parentNode, string skinFileName)
        {
            using (System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog())
            {
                dlg.Title = SaveSkinDialogTitle;
                dlg.InitialDirectory = GetDefaultSkinDir();
                dlg.DefaultExt = ".xml";
                dlg.RestoreDirectory = true;
                // An empty name offers "NewFile.xml" as the default in the dialog.
                if (skinFileName != "")
                    dlg.FileName = skinFileName;
                else
                    dlg.FileName = "NewFile.xml";
                dlg.Filter = skinFileFilter;
                if (DialogResult.OK == dlg.ShowDialog())
                {
                    skinFilePath = Path.GetDirectoryName(dlg.FileName);
                    if (!string.IsNullOrEmpty(skinFileName))
                    {
                        saveSkinFile = dlg.FileName;
                        DORLAVIO.Engine.SkinEngine.SendSkinChanged(new DORLAVIO.Engine.BeforeSendChangeEvent(OnNewSkin), null, 0, false);
                    }
                    else
                    {
                        DORLAVIO.Engine.SkinFile skinFile = new DORLAVIO.Engine.SkinFile();
                        skinFile.FileName = dlg.FileName;
                        DORLAVIO.Engine.SkinEngine.Files.Add(skinFile);
                        TreeNode fileNode = new TreeNode(Path.GetFileName(dlg.FileName));
                        fileNode.Tag = skinFile;
                        parentNode.Nodes.Add(fileNode);
                        tvSkinItems.SelectedNode = fileNode;                        
                        LoadSkinItems(fileNode, skinFile);
                        fileNode.Expand();
                        DORLAVIO.Engine.SkinEngine.MarkModified();
                    }
                }
            }
        }

        /// <summary>
        /// Parses the Controls resource as the new file. ResName is used only as the file name when
        /// NewFile is empty. Returns null if the resource is empty or fails to parse; only a parsed
        /// file is added to the engine.
        /// </summary>
        public static SkinFile LoadResSkinTemplate(string ResName, string NewFile)
        {
            string res = Resources.Controls;
            if (!string.IsNullOrEmpty(res))
            {
                SkinFile file = new SkinFile();
                if (file.LoadFromXml(res))
                {
                    if (string.IsNullOrEmpty(NewFile))
                        NewFile = ResName;
                    file.FileName = NewFile;
                    DORLAVIO.Engine.SkinEngine.Files.Add(file);
                }
                else
                    file = null;
                return file;
            }
            return null;
        }

        /// <summary>
        /// Ignores its arguments and reads the target path stored in saveSkinFile by NewSkinFile.
        /// </summary>
        void OnNewSkin(object Sender, object Src, int Param)
        {
            LoadResSkinTemplate("Controls", saveSkinFile);
        }

        /// <summary>
        /// The timer starts disabled with a 5000 ms interval. Its tick handler disables it, so each
        /// enable leads to at most one save.
        /// </summary>
        private void Editor_Load(object sender, EventArgs e)
        {
            this.autoSave = new Timer();
            autoSave.Enabled = false;
            autoSave.Interval = 5000;
            autoSave.Tick += new EventHandler(autoSave_Tick);
        }

        /// <summary>
        /// Does nothing before Editor_Load has created the timer.
        /// </summary>
        private void EnableAutoSave()
        {
            if (autoSave != null)
                autoSave.Enabled = true;
        }

        void autoSave_Tick(object sender, EventArgs e)
        {
            // Disabling before saving makes the timer one-shot even if the save is slow or fails.
            autoSave.Enabled = false;
            SaveProjectSkinFiles();
        }

        /// <summary>
        /// Writes the path list while the solution path is still available.
        /// </summary>
        public void SolutionEvents_BeforeClosing()
        {
            SaveProjectSkinFiles();
        }

        private void tvSkinItems_KeyDown(object sender, KeyEventArgs e)
        {
            // The Delete key uses the same confirmed delete as the context menu.
            if (e.KeyCode == Keys.Delete)
                DeleteSelectItem();
        }

        private void refreshToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RefreshNodes();
        }

        /// <summary>
        /// Shows the host's Properties frame without taking focus. This frame is separate from
        /// PropertiesWinFrame, which TrackSelectChange uses.
        /// </summary>
        private void propertiesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (PropertiesWinIDE != null)
                PropertiesWinIDE.ShowNoActivate();
        }

		#region properties

		/// <summary>
		/// IDE automation object set by the host. WndProc, project list load and save, and the
		/// environment helpers all use it.
		/// </summary>
		public EnvDTE80.DTE2 DTEObject
		{
			get
			{
				return dteObj;
			}
			set
			{
				dteObj = value;
			}
		}

		/// <summary>
		/// The tool window hosting this control; WndProc activates it on clicks inside it.
		/// </summary>
		public EnvDTE.Window AddInWindow
		{
			get
			{
				return addInWnd;
			}
			set
			{
				addInWnd = value;
			}
		}

		/// <summary>
		/// Receives the selection container on every tracked tree selection.
		/// </summary>
		public ITrackSelection TrackSelection
		{
			get
			{
				return trackSelection;
			}
			set
			{
				trackSelection = value;
			}
		}

		Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame propertiesWinIDE;		
		
		public IVsWindowFrame PropertiesWinIDE
		{
			get
			{
				return propertiesWinIDE;
			}
			set
			{
				propertiesWinIDE = value;
			}
		}

		Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame propertiesWinFrame;

		/// <summary>
		/// Frame shown without activation just before a selection change is reported.
		/// </summary>
		public Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame PropertiesWinFrame
		{
			get
			{
				return propertiesWinFrame;
			}
			set
			{
				propertiesWinFrame = value;
			}
		}
		#endregion

		#region Environment methods
		/// <summary>
		/// 获取EnvDTE.Solution2
		/// </summary>
		public EnvDTE80.Solution2 GetSolution()
		{
			// Null when no DTE is set or the solution is not a Solution2.
			return (dteObj != null ? (dteObj.Solution as Solution2) : null);
		}
		/// <summary>
		/// 获取EnvDTE.Document
		/// </summary>
		public EnvDTE.Document GetIDEActiveDocument()
		{
			// Null when no DTE is set.
			return (dteObj != null ? dteObj.ActiveDocument : null);
		}

		/// <summary>
		/// 获取IDE当前显示的文档
		/// </summary>
		public string GetIDEActiveDocumentName()
		{
			EnvDTE.Document doc = GetIDEActiveDocument();
			// Name without folder or extension, or null when no document is active.
			return (doc != null ? Path.GetFileNameWithoutExtension(doc.FullName) : null);
		}

		/// <summary>
		/// 获取EnvDTE.SolutionBuild2接口
		/// </summary>
		EnvDTE80.SolutionBuild2 GetSolutionBuild()
		{
			EnvDTE80.Solution2 soln = GetSolution();
			// Null when no solution is available.
			return (soln != null ? (EnvDTE80.SolutionBuild2)soln.SolutionBuild : null);
		}

		EnvDTE.Project GetStartupProject()
		{
			// A non-empty name requires GetSolutionBuild to have succeeded, which means
			// GetSolution was non-null, so dereferencing it below is guarded.
			string startup = GetStartupProjectName();
			EnvDTE.Project ret = null;
			if (!string.IsNullOrEmpty(startup))
			{
				// Returns the first project whose Name equals the startup name, or null if none
				// matches.
				foreach (EnvDTE.Project p in GetSolution().Projects)
				{
					if (p.Name == startup)
					{
						ret = p;
						break;
					}
				}
			}
			return ret;
		}

		string GetStartupProjectName()
		{
			EnvDTE80.SolutionBuild2 build = GetSolutionBuild();
			string startup = null;
			if (build != null)
			{
				// StartupProjects is a COM array of project paths. Only the first entry is used,
				// stripped to its bare name, so "App\App.csproj" becomes "App".
				Array startupProjects = build.StartupProjects as Array;
				if (startupProjects != null && startupProjects.Length > 0)
					startup = Path.GetFileNameWithoutExtension( (string)startupProjects.GetValue(0) ) ;
			}
			return startup;
		}

		#endregion
		#region Component Designer generated code
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Unregistering stops the engine from calling OnSkinNotification on a disposed
				// control.
				DORLAVIO.Engine.SkinEngine.UnregisterNotification(skinNotiIdx);
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Designer-built layout. It creates the toolbar, the tree filling the rest of the control,
		/// and the context menu whose Opening handler sets item visibility, and wires their events
		/// to the handlers above.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Editor));
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.OpenFiletoolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.AddFromTemplateStrip = new System.Windows.Forms.ToolStripMenuItem();
            this.AddtoolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.AddSlicetoolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.refreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.propertiesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStrip = new System.Windows.Forms.ToolStrip();
            this.btnNew = new System.Windows.Forms.ToolStripButton();
            this.btnOpen = new System.Windows.Forms.ToolStripButton();
            this.btnSave = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.btnRefresh = new System.Windows.Forms.ToolStripButton();
            this.btnClear = new System.Windows.Forms.ToolStripButton();
            this.tvSkinItems = new System.Windows.Forms.TreeView();
            this.contextMenuStrip.SuspendLayout();
            this.toolStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.OpenFiletoolStripMenuItem,
            this.AddFromTemplateStrip,
            this.AddtoolStripMenuItem,
            this.AddSlicetoolStripMenuItem,
            this.deleteToolStripMenuItem,
            this.toolStripMenuItem1,
            this.refreshToolStripMenuItem,
            this.propertiesToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.ShowImageMargin = false;
            this.contextMenuStrip.Size = new System.Drawing.Size(184, 186);
            this.contextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Opening);
            // 
            // OpenFiletoolStripMenuItem
            // 
            this.OpenFiletoolStripMenuItem.Name = "OpenFiletoolStripMenuItem";
            this.OpenFiletoolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.OpenFiletoolStripMenuItem.Text = "&Open File";
            this.OpenFiletoolStripMenuItem.Click += new System.EventHandler(this.OpenFiletoolStripMenuItem_Click);
            // 
            // AddFromTemplateStrip
            // 
            this.AddFromTemplateStrip.Name = "AddFromTemplateStrip";
            this.AddFromTemplateStrip.Size = new System.Drawing.Size(183, 22);
            this.AddFromTemplateStrip.Text = "Add &control by template";
            this.AddFromTemplateStrip.Click += new System.EventHandler(this.AddFromTemplateStrip_Click);
            // 
            // AddtoolStripMenuItem
            // 
            this.AddtoolStripMenuItem.Name = "AddtoolStripMenuItem";
            this.AddtoolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.AddtoolStripMenuItem.Text = "&Add SubItem";
            this.AddtoolStripMenuItem.Click += new System.EventHandler(this.AddtoolStripMenuItem_Click);
            // 
            // AddSlicetoolStripMenuItem
            // 
            this.AddSlicetoolStripMenuItem.Name = "AddSlicetoolStripMenuItem";
            this.AddSlicetoolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.AddSlicetoolStripMenuItem.Text = "Add &Slice";
            this.AddSlicetoolStripMenuItem.Click += new System.EventHandler(this.AddSlicetoolStripMenuItem_Click);
            // 
            // deleteToolStripMenuItem
            // 
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.deleteToolStripMenuItem.Text = "&Delete";
            this.deleteToolStripMenuItem.Click += new System.EventHandler(this.deleteToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(180, 6);
            // 
            // refreshToolStripMenuItem
            // 
            this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
            this.refreshToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.refreshToolStripMenuItem.Text = "Refresh";
            this.refreshToolStripMenuItem.Click += new System.EventHandler(this.refreshToolStripMenuItem_Click);
            // 
            // propertiesToolStripMenuItem
            // 
            this.propertiesToolStripMenuItem.Name = "propertiesToolStripMenuItem";
            this.propertiesToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.propertiesToolStripMenuItem.Text = "&Properties";
            this.propertiesToolStripMenuItem.Click += new System.EventHandler(this.propertiesToolStripMenuItem_Click);
            // 
            // toolStrip
            // 
            this.toolStrip.AutoSize = false;
            this.toolStrip.GripMargin = new System.Windows.Forms.Padding(0);
            this.toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btnNew,
            this.btnOpen,
            this.btnSave,
            this.toolStripSeparator,
            this.btnRefresh,
            this.btnClear});
            this.toolStrip.Location = new System.Drawing.Point(0, 0);
            this.toolStrip.Name = "toolStrip";
            this.toolStrip.Padding = new System.Windows.Forms.Padding(0);
            this.toolStrip.Size = new System.Drawing.Size(180, 25);
            this.toolStrip.TabIndex = 23;
            this.toolStrip.Text = "toolStrip";
            // 
            // btnNew
            // 
            this.btnNew.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btnNew.Image = ((System.Drawing.Image)(resources.GetObject("btnNew.Image")));
            this.btnNew.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnNew.Name = "btnNew";
            this.btnNew.Size = new System.Drawing.Size(23, 22);
            this.btnNew.Text = "&New";
            this.btnNew.Click += new System.EventHandler(this.newToolStripButton_Click);
            // 
            // btnOpen
            // 
            this.btnOpen.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btnOpen.Image = ((System.Drawing.Image)(resources.GetObject("btnOpen.Image")));
            this.btnOpen.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnOpen.Name = "btnOpen";
            this.btnOpen.Size = new System.Drawing.Size(23, 22);
            this.btnOpen.Text = "&Open";
            this.btnOpen.Click += new System.EventHandler(this.openToolStripButton_Click);
            // 
            // btnSave
            // 
            this.btnSave.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btnSave.Image = ((System.Drawing.Image)(resources.GetObject("btnSave.Image")));
            this.btnSave.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(23, 22);
            this.btnSave.Text = "&Save";
            this.btnSave.Click += new System.EventHandler(this.saveToolStripButton_Click);
            // 
            // toolStripSeparator
            // 
            this.toolStripSeparator.Name = "toolStripSeparator";
            this.toolStripSeparator.Size = new System.Drawing.Size(6, 25);
            // 
            // btnRefresh
            // 
            this.btnRefresh.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btnRefresh.Image = ((System.Drawing.Image)(resources.GetObject("btnRefresh.Image")));
            this.btnRefresh.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(23, 22);
            this.btnRefresh.Text = "&RefalshUI";
            this.btnRefresh.Click += new System.EventHandler(this.RefreshToolStripButton_Click);
            // 
            // btnClear
            // 
            this.btnClear.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btnClear.Image = ((System.Drawing.Image)(resources.GetObject("btnClear.Image")));
            this.btnClear.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(23, 22);
            this.btnClear.Text = "&Clear";
            this.btnClear.Click += new System.EventHandler(this.ClearToolStripButton_Click);
            // 
            // tvSkinItems
            // 
            this.tvSkinItems.ContextMenuStrip = this.contextMenuStrip;
            this.tvSkinItems.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tvSkinItems.Location = new System.Drawing.Point(0, 25);
            this.tvSkinItems.Name = "tvSkinItems";
            this.tvSkinItems.Size = new System.Drawing.Size(180, 395);
            this.tvSkinItems.TabIndex = 25;
            this.tvSkinItems.MouseClick += new System.Windows.Forms.MouseEventHandler(this.tvSkinItems_MouseClick);
            this.tvSkinItems.DoubleClick += new System.EventHandler(this.tvSkinItems_DoubleClick);
            this.tvSkinItems.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvSkinItems_AfterSelect);
            this.tvSkinItems.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tvSkinItems_MouseDown);
            this.tvSkinItems.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tvSkinItems_KeyDown);
            // 
            // Editor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.tvSkinItems);
            this.Controls.Add(this.toolStrip);
            this.Name = "Editor";
            this.Size = new System.Drawing.Size(180, 420);
            this.Load += new System.EventHandler(this.Editor_Load);
            this.contextMenuStrip.ResumeLayout(false);
            this.toolStrip.ResumeLayout(false);
            this.toolStrip.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion

        /// <summary>
        /// Container created in InitializeComponent; it owns the context menu and is disposed in
        /// Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem AddtoolStripMenuItem;
        private ToolStripMenuItem deleteToolStripMenuItem;
        private ToolStripMenuItem AddFromTemplateStrip;
        private ToolStrip toolStrip;
        private ToolStripButton btnNew;
        private ToolStripButton btnOpen;
        private ToolStripButton btnSave;
        private ToolStripSeparator toolStripSeparator;
        private ToolStripButton btnRefresh;
        private ToolStripButton btnClear;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem refreshToolStripMenuItem;
        private EnvDTE80.DTE2 dteObj;
        private EnvDTE.Window addInWnd;
        private ITrackSelection trackSelection;
        private TreeView tvSkinItems;

        private ToolStripMenuItem OpenFiletoolStripMenuItem;
        private ToolStripMenuItem AddSlicetoolStripMenuItem;
        private ToolStripMenuItem propertiesToolStripMenuItem;
 	}
}
