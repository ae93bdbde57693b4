namespace DORLAVIO.Example
{
	using System;
	using System.IO;
	using System.Windows.Forms;
	using DORLAVIO.SkinEditor;
	using DORLAVIO.Stubs;

	/// <summary>
	/// Does the add-in's part: the skin editor's tool window in a window of its own, with a
	/// property grid as the Properties window, for the solution named on the command line.
	/// </summary>
	public class EditorHost : Form
	{
		public readonly Editor Editor = new Editor();
		public readonly PropertyGrid PropertyGrid = new PropertyGrid();
		public readonly VisualStudio VisualStudio;

		public EditorHost( string solutionPath, string startupProject, string outputPath )
		{
			Text = "Skin Editor - " + Path.GetFileName(solutionPath);
			ClientSize = new System.Drawing.Size(600, 500);
			PropertyGrid.Dock = DockStyle.Right;
			PropertyGrid.Width = 320;
			PropertyGrid.Visible = false;
			Editor.Dock = DockStyle.Fill;
			Controls.Add(Editor);
			Controls.Add(PropertyGrid);
			VisualStudio = new VisualStudio(solutionPath, startupProject, outputPath, this, PropertyGrid);
			Editor.DTEObject = VisualStudio.DTE;
			Editor.AddInWindow = VisualStudio.AddInWindow;
			Editor.TrackSelection = VisualStudio.TrackSelection;
			Editor.PropertiesWinFrame = VisualStudio.PropertiesWindow;
			Editor.PropertiesWinIDE = VisualStudio.PropertiesWindow;
		}

		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad(e);
			Editor.LoadProjectSkinFiles();
		}

		protected override void OnFormClosing( FormClosingEventArgs e )
		{
			Editor.SolutionEvents_BeforeClosing();
			Editor.Shutingdown();
			base.OnFormClosing(e);
		}

		/// <summary>
		/// Arguments: the solution file, its startup project (the solution's name by default) and
		/// that project's output path (bin/Debug/ by default).
		/// </summary>
		[STAThread]
		static void Main( string[] args )
		{
			if( args.Length == 0 )
			{
				Console.Error.WriteLine("usage: SkinEditorHost.exe SOLUTION.sln [STARTUP-PROJECT [OUTPUT-PATH]]");
				return;
			}
			string project = args.Length > 1 ? args[1] : Path.GetFileNameWithoutExtension(args[0]);
			string output = args.Length > 2 ? args[2] : "bin/Debug/";
			Application.EnableVisualStyles();
			Application.Run(new EditorHost(args[0], project, output));
		}
	}
}
