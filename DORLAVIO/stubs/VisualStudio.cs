// Stand-in for Visual Studio, which hosts the skin editor's tool window and cannot run here: the
// automation objects (EnvDTE) the editor reads, the Properties window frame, and its selection
// tracking, just enough for the editor's own code to run in the example host.
namespace DORLAVIO.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Remoting.Proxies;
    using System.Windows.Forms;
    using EnvDTE;
    using EnvDTE80;
    using Microsoft.VisualStudio.Shell.Interop;

    /// <summary>
    /// An object of any of Visual Studio's interfaces whose members are answered from a table by
    /// name ("get_FullName", "Item", ...); a member not in the table throws NotSupportedException.
    /// </summary>
    public class VsObject : RealProxy, IRemotingTypeInfo
    {
        private readonly Dictionary<string, Func<object[], object>> members;

        private VsObject(Type type, Dictionary<string, Func<object[], object>> members)
            : base(type)
        {
            this.members = members;
        }

        public static T Create<T>(Dictionary<string, Func<object[], object>> members)
        {
            return (T)new VsObject(typeof(T), members).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            Func<object[], object> member;
            if (!members.TryGetValue(call.MethodName, out member))
                return new ReturnMessage(new NotSupportedException(call.MethodName), call);
            return new ReturnMessage(member(call.Args), null, 0, call.LogicalCallContext, call);
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.IsInterface;
        }
    }

    /// <summary>
    /// The Visual Studio side of the example host.
    /// </summary>
    public class VisualStudio
    {
        private Window activeWindow;

        /// <summary>
        /// A solution at solutionPath whose startup project, named startupProject, lies in a
        /// folder of that name beside the solution and builds to outputPath.
        /// </summary>
        public VisualStudio(string solutionPath, string startupProject, string outputPath, Form toolWindow, PropertyGrid propertyGrid)
        {
            string projectFile = Path.Combine(startupProject, startupProject + ".csproj");
            Property output = VsObject.Create<Property>(new Dictionary<string, Func<object[], object>> {
                { "get_Value", a => outputPath } });
            Properties properties = VsObject.Create<Properties>(new Dictionary<string, Func<object[], object>> {
                { "Item", a => "OutputPath".Equals(a[0]) ? output : null } });
            Configuration configuration = VsObject.Create<Configuration>(new Dictionary<string, Func<object[], object>> {
                { "get_Properties", a => properties } });
            ConfigurationManager manager = VsObject.Create<ConfigurationManager>(new Dictionary<string, Func<object[], object>> {
                { "get_ActiveConfiguration", a => configuration } });
            Project project = VsObject.Create<Project>(new Dictionary<string, Func<object[], object>> {
                { "get_Name", a => startupProject },
                { "get_FileName", a => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(solutionPath)), projectFile) },
                { "get_ConfigurationManager", a => manager } });
            SolutionBuild2 build = VsObject.Create<SolutionBuild2>(new Dictionary<string, Func<object[], object>> {
                { "get_StartupProjects", a => new object[] { projectFile } } });
            Projects projects = VsObject.Create<Projects>(new Dictionary<string, Func<object[], object>> {
                { "GetEnumerator", a => new Project[] { project }.GetEnumerator() } });
            Solution2 solution = VsObject.Create<Solution2>(new Dictionary<string, Func<object[], object>> {
                { "get_FullName", a => Path.GetFullPath(solutionPath) },
                { "get_SolutionBuild", a => build },
                { "get_Projects", a => projects } });
            AddInWindow = VsObject.Create<Window>(new Dictionary<string, Func<object[], object>> {
                { "Activate", a => { activeWindow = AddInWindow; toolWindow.Activate(); return null; } } });
            DTE = VsObject.Create<DTE2>(new Dictionary<string, Func<object[], object>> {
                { "get_Solution", a => solution },
                { "get_ActiveWindow", a => activeWindow },
                { "get_ActiveDocument", a => null } });
            PropertiesWindow = VsObject.Create<IVsWindowFrame>(new Dictionary<string, Func<object[], object>> {
                { "ShowNoActivate", a => { propertyGrid.Visible = true; return 0; } } });
            TrackSelection = VsObject.Create<ITrackSelection>(new Dictionary<string, Func<object[], object>> {
                { "OnSelectChange", a => { propertyGrid.SelectedObjects = Selected((ISelectionContainer)a[0]); return 0; } } });
        }

        public DTE2 DTE { get; private set; }
        public Window AddInWindow { get; private set; }
        public IVsWindowFrame PropertiesWindow { get; private set; }
        public ITrackSelection TrackSelection { get; private set; }

        private static object[] Selected(ISelectionContainer container)
        {
            const uint selected = 2;
            uint count;
            container.CountObjects(selected, out count);
            object[] objects = new object[count];
            container.GetObjects(selected, count, objects);
            return objects;
        }
    }
}
