// Stands in for the Melmedex workbench host: a plain in-memory project (systems, cells, entities),
// the host settings, the journal of editor and solver commands, and the UI parts that the add-in
// plugs into (selection, context menu, property view, dialogs answered on standard input).
// It is not the real workbench; it only lets the simulation GUI add-in run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Melmedex.Addins.Infrastructure.Events;
using Melmedex.Core;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Events;
using Melmedex.Core.FileManagement;
using Melmedex.ProjectSchematic;
using Melmedex.ProjectSchematic.View;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.DataModel;
using Melmedex.Simulation.Core.DataModel.StringConstants;
using Melmedex.UI;
using Melmedex.UI.Attributes;
using Melmedex.UI.Interfaces;
using Melmedex.UI.Views;
using Melmedex.Utilities;
using static Melmedex.UI.Views.DataReferenceTableModel;

namespace Melmedex.Host
{
    /// <summary>One cell's data container: its entities, container objects, sources and state.</summary>
    public sealed class Container
    {
        public DataContainerReference Ref;
        public string Cell;
        public SystemInfo System;
        public DataReference Component;
        public readonly List<DataReference> Entities = new List<DataReference>();
        public DataObjectContainer Objects;
        public readonly List<KeyValuePair<string, Container>> Sources = new List<KeyValuePair<string, Container>>();
        public State State = State.UpToDate;
        public bool Pending, DesignPointUpdate, FailRefresh, FailPreview;

        public string Name => Ref.Name;

        /// <summary>The containers that feed this one, directly or further up, nearest source first.</summary>
        public IEnumerable<Container> Upstream(bool includeSelf)
        {
            if (includeSelf)
                yield return this;
            foreach (var s in Sources)
                foreach (var u in s.Value.Upstream(true))
                    yield return u;
        }
    }

    /// <summary>A system of the schematic: its type, its cells and its editor.</summary>
    public sealed class SystemInfo
    {
        public DataReference Ref;
        public string Label;
        public SystemTypeObject Type;
        public readonly List<Container> Cells = new List<Container>();
        public readonly SimulationConnection Editor = new SimulationConnection();

        public Container Cell(string name) => Cells.FirstOrDefault(c => c.Cell.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class MenuEntry
    {
        public string Name, Location, Image, ClassName;
        public float Priority;
        public bool Enabled;
        public IGuiOperation Operation;
    }

    public static class Workbench
    {
        public const string SimulationPrefix = "Melmedex.Simulation.Core.Addin:";
        static readonly string[] CellKinds = { "Geometry", "Model", "EnhancedModel", "Setup", "Solution", "Results" };

        public static Dictionary<string, string> Settings;
        public static readonly List<string> Journal = new List<string>();
        public static readonly List<string> Messages = new List<string>();
        public static TextReader Input = Console.In;
        public static TextWriter Output = Console.Out;
        public static Project Project;
        public static HostContext Context;
        public static ProjectSchematicView SchematicView;
        public static readonly List<Type> Operations = new List<Type>();
        public static readonly List<string> ImageDirectories = new List<string>();
        public static readonly Dictionary<string, Type> EditActions = new Dictionary<string, Type>();
        public static readonly Dictionary<string, List<string>> RecentFiles = new Dictionary<string, List<string>>();
        public static readonly Dictionary<string, DataContainerReference> CellIdCache = new Dictionary<string, DataContainerReference>();
        public static readonly List<SystemTemplate> Templates = new List<SystemTemplate>();
        public static List<MenuEntry> LastMenu = new List<MenuEntry>();
        public static int PropertyViewRefreshes;
        internal static bool Recording = true;
        static int environmentCounter, modelCounter;

        /// <summary>Starts a fresh host: new project, default settings, no add-in loaded.</summary>
        public static void Start()
        {
            Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ShowBetaOptions"] = "false",
                ["ReleaseLicenseForPendingJobs"] = "Automatic",
                ["Framework.NoPortalSubmission"] = "false",
                ["DefaultSolveHandler"] = "",
                ["RemoteSolveHandlers"] = "",
                ["LicenseFeatures"] = "",
                ["Interactive"] = "true",
                ["IsUnix"] = (!OperatingSystem.IsWindows()).ToString(),
                ["ModuleRoot"] = AppContext.BaseDirectory,
                ["InstallRoot"] = Environment.GetEnvironmentVariable(ApplicationConfiguration.AwpRootVariable) ?? "",
                ["Layout"] = "Schematic",
            };
            foreach (var list in new System.Collections.IList[] { Journal, Messages, Operations, ImageDirectories, Templates })
                list.Clear();
            EditActions.Clear();
            RecentFiles.Clear();
            CellIdCache.Clear();
            LastMenu = new List<MenuEntry>();
            PropertyViewRefreshes = 0;
            Recording = true;
            environmentCounter = modelCounter = 0;
            Templates.AddRange(new[]
            {
                new SystemTemplate("Static Structural", "static_structural", "Static", "Structural", "MELMEDEX"),
                new SystemTemplate("Transient Structural", "transient_structural", "Transient", "Structural", "MELMEDEX"),
                new SystemTemplate("Modal", "modal", "Modal", "Structural", "MELMEDEX"),
                new SystemTemplate("Design Assessment", "design_assessment", "DesignAssessment", "Customizable", "MELMEDEX"),
                new SystemTemplate("Structural Optimization", "structural_optimization", "StructuralOptimization", "Structural", "MELMEDEX"),
            });
            FrameworkEvents.Instance = new FrameworkEvents();
            EventManager.FrameworkInstance = new EventManager();
            UIManager.Instance = new UIManager();
            DataReferenceTableModel.Instance = new DataReferenceTableModel();
            DataReferenceTableModel.Instance.Observers += e => PropertyViewRefreshes++;
            Utilities.Registry.Registry.Keys.Clear();
            Project = new Project();
            Context = new HostContext(Project);
            SchematicView = new ProjectSchematicView();
        }

        /// <summary>Changes a host setting; the install root also sets its environment variable.</summary>
        public static void Set(string name, string value)
        {
            if (!Settings.ContainsKey(name))
                throw new ArgumentException("unknown setting " + name + "; known: " + string.Join(", ", Settings.Keys));
            Settings[name] = value;
            if (name.Equals("InstallRoot", StringComparison.OrdinalIgnoreCase))
                Environment.SetEnvironmentVariable(ApplicationConfiguration.AwpRootVariable, value);
        }

        public static bool Flag(string name) => Settings.TryGetValue(name, out var v) && bool.TryParse(v, out var b) && b;

        /// <summary>Adds a line to the journal; lines written while recording is disabled are marked.</summary>
        public static void Log(string line)
        {
            Journal.Add(Recording ? line : line + " (not recorded)");
        }

        public static void Log(string command, DataContainerReference dcr, params string[] words)
        {
            Log(string.Join(" ", new[] { command, dcr?.Name ?? "(none)" }.Concat(words.Where(w => !string.IsNullOrEmpty(w)))));
        }

        /// <summary>Prints a prompt and reads the answer from standard input; end of input answers "".</summary>
        public static string Ask(string prompt)
        {
            Output.WriteLine(prompt);
            return (Input.ReadLine() ?? "").Trim();
        }

        public static SystemInfo System(string label)
        {
            return Project.Systems.FirstOrDefault(s => s.Label.Equals(label, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("no system " + label);
        }

        public static Container Cell(string system, string cell)
        {
            return System(system).Cell(cell) ?? throw new ArgumentException("system " + system + " has no cell " + cell);
        }

        internal static Container Of(DataContainerReference dcr) => dcr?.Data;

        internal static SystemInfo SystemOf(DataContainerReference dcr) => dcr?.Data?.System;

        internal static Container OfComponent(DataReference component) => Of((DataContainerReference)component.Properties["DataContainer"]);

        // ----- building the project -----

        /// <summary>
        /// Adds a system with a Geometry, Model, (EnhancedModel,) Setup, Solution and Results cell,
        /// each the source of the next, and the entities that the add-in reads.
        /// </summary>
        public static SystemInfo AddSystem(string label, string analysis, string physics, string solver, bool enhanced = false, bool assembly = false)
        {
            if (Project.Systems.Any(s => s.Label.Equals(label, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("a system named " + label + " exists");
            var sys = new SystemInfo { Label = label, Type = new SystemTypeObject { AnalysisType = analysis, PhysicsType = physics, SolverType = solver } };
            int index = Project.Systems.Count;
            sys.Ref = Project.NewEntity(Project.Schematic, "System", "SYS");
            var components = new List<DataReference>();
            sys.Ref.Properties["Components"] = components;
            sys.Ref.Properties["UniqueSystemDirectoryName"] = sys.Ref.DataIdentifier.Replace(' ', '-');
            sys.Ref.Properties["DisplayText"] = label;
            Project.Systems.Add(sys);
            SchematicView.CoordinateMap[sys.Ref] = ((char)('A' + index)).ToString();
            var template = Templates.FirstOrDefault(t => t.Matches(analysis, physics, solver));
            string typeId = (template?.Name ?? analysis + " " + physics) + " (" + solver + ")";

            Container previous = null;
            foreach (var kind in CellKinds)
            {
                if (kind == "EnhancedModel" && !enhanced)
                    continue;
                string type = kind == "Geometry" ? "Melmedex.DesignModeler.Core.Addin:Geometry" : SimulationPrefix + "Simulation" + kind;
                var c = Project.NewContainer(type, label + "/" + kind);
                c.Cell = kind;
                c.System = sys;
                c.Objects.Add(sys.Type);
                if (previous != null)
                    c.Sources.Add(new KeyValuePair<string, Container>(previous.Cell + "Data", previous));
                c.Component = Project.NewEntity(Project.Schematic, "Component", kind);
                c.Component.Properties["DataContainer"] = c.Ref;
                c.Component.Properties["DataSharedFrom"] = null;
                c.Component.Properties["Name"] = kind;
                c.Component.Properties["CellId"] = "";
                components.Add(c.Component);
                sys.Cells.Add(c);
                var created = new DataReferenceSet();
                switch (kind)
                {
                    case "Geometry":
                        created.Add(Project.NewEntity(c, "Geometry", props: new object[] { "FilePath", "", "AssemblyPath", "" }));
                        break;
                    case "Model":
                        created.Add(Project.NewEntity(c, "MechanicalModel", props: new object[] { "ModelId", ++modelCounter }));
                        created.Add(Project.NewEntity(c, "SimulationConnection"));
                        created.Add(Project.NewEntity(c, "ModelComponentProperties", props: new object[] { ModelComponentProperties.LicensePropertyName, "" }));
                        created.Add(Project.NewEntity(c, "SystemType", props: new object[] { "Id", typeId }));
                        if (assembly)
                            created.Add(Project.NewEntity(c, "GeneralModelAssemblyProperties"));
                        break;
                    case "Setup":
                        created.Add(Project.NewEntity(c, "SimulationSetup", props: new object[] { "EnvironmentId", ++environmentCounter, "SolveHandlerName", "", "IsSetupOnly", false }));
                        if (analysis == "DesignAssessment")
                            created.Add(Project.NewEntity(c, "DesignAssessmentSetupSettingsType", props: new object[] { "SolverTarget", "", "UserAttributeFile", "" }));
                        break;
                    case "Solution":
                        created.Add(Project.NewEntity(c, "SimulationSolutionSettings", props: new object[] { "UpdateOption", "Use application default", "SolveProcessSetting", "",
                            "SolveManager", "", "Queue", "", "ServerUrl", "", "UserName", "", "SolutionExecutionTarget", "" }));
                        break;
                    case "Results":
                        created.Add(Project.NewEntity(c, "SimulationResults"));
                        break;
                }
                FrameworkEvents.Instance.Raise(nameof(FrameworkEvents.EntitiesCreated),
                    new Event("EntitiesCreated").Set("CommandContext", Context).Set("Container", c.Ref).Set("Entities", created));
                previous = c;
            }
            return sys;
        }

        /// <summary>Links one system's solution into another's setup, as the schematic does on a drag.</summary>
        public static void Link(string from, string to)
        {
            var solution = Cell(from, "Solution");
            var setup = Cell(to, "Setup");
            setup.Sources.Add(new KeyValuePair<string, Container>("SimulationSolutionDataInternal", solution));
            Publish(new Event("DownstreamContainerAdded", "DownstreamContainerAdded", "Infrastructure")
                .Set("Container", solution.Ref).Set("DownstreamContainer", setup.Ref));
        }

        /// <summary>Makes the Geometry and Model cells of <paramref name="to"/> shared from those of <paramref name="from"/>.</summary>
        public static void Share(string from, string to)
        {
            foreach (var kind in new[] { "Geometry", "Model" })
                Cell(to, kind).Component.Properties["DataSharedFrom"] = Cell(from, kind).Component;
        }

        /// <summary>Gives the system's model a dummy model data object, as a model read from a results file has.</summary>
        public static void AddDummyModel(string system) => Cell(system, "Model").Objects.Add(new DummyModelDataObject());

        /// <summary>Removes a cell: its component leaves the system and its container is deleted.</summary>
        public static void RemoveComponent(DataReference component)
        {
            var c = Project.Containers.FirstOrDefault(x => x.Component == component);
            if (c == null)
                return;
            ((List<DataReference>)c.System.Ref.Properties["Components"]).Remove(component);
            c.System.Cells.Remove(c);
            Project.Containers.Remove(c);
            foreach (var other in Project.Containers)
                other.Sources.RemoveAll(s => s.Value == c);
            FrameworkEvents.Instance.Raise(nameof(FrameworkEvents.ContainerDeleted),
                new Event("ContainerDeleted").Set("Container", new ProtectedContainerAccessor(c.Ref)));
        }

        // ----- UI -----

        /// <summary>Selects a system, one of its cells, or nothing (null) in the schematic and raises the selection events.</summary>
        public static void Select(string system, string cell = null)
        {
            var selection = SchematicView.Selection;
            selection.Clear();
            if (system != null)
            {
                var sys = System(system);
                if (cell == null)
                    selection.Add(sys.Ref);
                else
                {
                    var c = Cell(system, cell);
                    selection.Add(c.Component);
                    selection.Add(c.Ref);
                }
                selection.Add(new ComponentSelection(sys));
            }
            var e = new UISelectionEvent(SchematicView);
            FrameworkEvents.Instance.UIEvents.Raise(nameof(UIEventSource.SelectionChanged), e);
            UIManager.Instance.EventManager.Publish(e);
        }

        public static void RegisterOperations(Assembly assembly)
        {
            foreach (var t in assembly.GetTypes())
                if (!t.IsAbstract && typeof(IGuiOperation).IsAssignableFrom(t) && t.GetCustomAttribute<GuiOperationAttribute>() != null
                    && t.GetConstructor(Type.EmptyTypes) != null && !Operations.Contains(t))
                    Operations.Add(t);
        }

        /// <summary>
        /// The context menu of the selection: every registered context-menu operation that its
        /// GuiItemCallBack leaves visible (enabled or not), then the entries added while
        /// ContextMenuShown ran.
        /// </summary>
        public static List<MenuEntry> ShowContextMenu()
        {
            var entries = new List<MenuEntry>();
            foreach (var t in Operations)
            {
                var menu = t.GetCustomAttribute<ContextMenuAttribute>();
                if (menu == null)
                    continue;
                var op = (IGuiOperation)Activator.CreateInstance(t);
                var attribute = t.GetCustomAttribute<GuiOperationAttribute>();
                var info = new GuiInformationContext(SchematicView, Context) { Image = attribute.ImageName };
                op.GuiItemCallBack(info);
                if (info.Visible)
                    entries.Add(new MenuEntry { Name = attribute.Name, Location = menu.MenuLocationString, Image = info.Image, Priority = menu.Priority, Enabled = info.Enabled, Operation = op, ClassName = t.Name });
            }
            entries = entries.OrderBy(e => e.Priority).ToList();
            var manager = UIManager.Instance.ContextMenuManager;
            manager.Entries.Clear();
            FrameworkEvents.Instance.UIEvents.Raise(nameof(UIEventSource.ContextMenuShown), new UIContextMenuManagerEvent("Context Menu Shown", SchematicView));
            entries.AddRange(manager.Entries);
            return LastMenu = entries;
        }

        /// <summary>
        /// Runs an operation by its class name (any registered operation, shown or not), or else an
        /// enabled entry of the last context menu by its name.
        /// </summary>
        public static void Run(string name)
        {
            IGuiOperation op;
            var type = Operations.FirstOrDefault(t => t.Name == name);
            if (type != null)
                op = (IGuiOperation)Activator.CreateInstance(type);
            else
            {
                var entry = LastMenu.FirstOrDefault(e => e.Name == name) ?? throw new ArgumentException("no operation or menu entry " + name);
                if (!entry.Enabled)
                    throw new InvalidOperationException(name + " is disabled");
                op = entry.Operation;
            }
            op.Invoke(new GuiOperationContext(SchematicView, Context));
        }

        /// <summary>Presses the edit button of a property whose spec has the given type, in a table view.</summary>
        public static void PressEditButton(string specType, string focusedText)
        {
            if (!EditActions.TryGetValue(specType, out var action))
                throw new ArgumentException("no edit action for " + specType);
            var view = new TableView();
            view.GridView.FocusedCell.Text = focusedText;
            ((IGuiOperation)Activator.CreateInstance(action)).Invoke(new GuiOperationContext(view, Context));
        }

        static Container SelectedContainer()
        {
            return Of(SchematicView.GetSingleUISelection<DataContainerReference>()) ?? throw new InvalidOperationException("select a cell first");
        }

        /// <summary>
        /// The property view of the selected cell: for each entity property, the first translator
        /// registered for the container that makes it available gives the row.
        /// </summary>
        public static List<PropertyRecord> PropertyRows()
        {
            var rows = new List<PropertyRecord>();
            var c = SelectedContainer();
            var translators = DataReferenceTableModel.Instance.TranslatorsFor(c.Ref);
            foreach (var entity in c.Entities)
                foreach (var property in entity.Properties.ToList())
                    foreach (var t in translators)
                    {
                        if (!t.IsPropertyAvailable(Context, entity, property.Key, property.Value))
                            continue;
                        var record = t.GetPropertyRecord(Context, entity, property.Key, property.Value, rows.Count);
                        if (record != null)
                        {
                            rows.Add(record);
                            break;
                        }
                    }
            return rows;
        }

        /// <summary>
        /// Sets a property through the property view: the translators of the container first, the
        /// entity's own property when none of them handles it.
        /// </summary>
        public static void SetProperty(string member, string value)
        {
            var c = SelectedContainer();
            var entity = c.Entities.FirstOrDefault(e => e.Properties.ContainsKey(member)) ?? throw new ArgumentException(c.Name + " has no property " + member);
            foreach (var t in DataReferenceTableModel.Instance.TranslatorsFor(c.Ref))
                if (t.OnPropertyMemberSetValue(Context, entity, member, value))
                    return;
            SetValue(entity, member, value);
        }

        internal static void SetValue(DataReference entity, string member, object value)
        {
            if (!entity.Properties.TryGetValue(member, out var old))
                throw new ArgumentException(entity.DataIdentifier + " has no property " + member);
            entity.Properties[member] = old != null && value is string s && old.GetType() != typeof(string)
                ? Convert.ChangeType(s, old.GetType(), CultureInfo.InvariantCulture) : value;
        }

        public static void Publish(IEvent e) => EventManager.FrameworkInstance.Publish(e);

        /// <summary>Moves a system to another column of the schematic and raises the map change.</summary>
        public static void MoveSystem(string system, string column)
        {
            SchematicView.CoordinateMap[System(system).Ref] = column;
            FrameworkEvents.Instance.UIEvents.Raise(nameof(UIEventSource.ViewCoordinateMapChanged), new ViewCoordinateMapChangedEvent(SchematicView));
        }

        // ----- describing the state -----

        /// <summary>One line per fact of the project and the host, so that a change shows as a line diff.</summary>
        public static List<string> Describe()
        {
            var lines = new List<string>();
            foreach (var sys in Project.Systems)
            {
                var ed = sys.Editor;
                lines.Add(sys.Label + " editor: " + (!ed.IsRunning() ? "not running" : "running" + (ed.IsRunningUI() ? " with UI" : " without UI")
                    + (ed.ProcessConnection.StartAsReadOnly ? ", read-only" : "") + (ed.ProcessConnection.IsHidden ? ", hidden" : "")) + (ed.Busy ? ", busy" : ""));
                foreach (var c in sys.Cells)
                {
                    var shared = c.Component.Properties["DataSharedFrom"] as DataReference;
                    lines.Add(c.Name + ": " + c.State + (c.Pending ? ", pending" : "") + (c.DesignPointUpdate ? ", design point update" : "")
                        + (c.Component.Properties["CellId"] is string id && id != "" ? " id " + id : "") + (shared != null ? ", shared from " + Project.Containers.First(x => x.Component == shared).Name : "")
                        + (c.Sources.Count > 0 ? ", sources " + string.Join(" ", c.Sources.Select(s => s.Value.Name)) : ""));
                    foreach (var e in c.Entities)
                        foreach (var p in e.Properties)
                            lines.Add(c.Name + " " + e.Type + "." + p.Key + " = " + p.Value);
                    foreach (var o in c.Objects.GetAllDataObjects().Where(o => !(o is SystemTypeObject)))
                        lines.Add(c.Name + " holds " + o.GetType().Name);
                }
            }
            foreach (var r in DataReferenceTableModel.Instance.Added)
                lines.Add("property table shows " + r.DataIdentifier);
            lines.Add("property view refreshed " + PropertyViewRefreshes + " time(s)");
            foreach (var name in CellIdCache.Keys)
                lines.Add("cell ID cache holds " + name);
            foreach (var list in RecentFiles)
                foreach (var f in list.Value)
                    lines.Add("recent " + list.Key + ": " + f);
            return lines;
        }
    }

    public sealed class SystemTemplate
    {
        public SystemTemplate(string name, string image, string analysis, string physics, string solver)
        {
            Name = name;
            Image = image;
            Attributes = new Dictionary<string, string> { ["AnalysisType"] = analysis, ["PhysicsType"] = physics, ["SolverType"] = solver };
        }

        public string Name { get; }
        public string Image { get; }
        public Dictionary<string, string> Attributes { get; }

        public bool Matches(string analysis, string physics, string solver)
            => Attributes["AnalysisType"] == analysis && Attributes["PhysicsType"] == physics && Attributes["SolverType"] == solver;
    }

    /// <summary>The selection item that tells the system properties of a selected system or cell.</summary>
    sealed class ComponentSelection : IComponentSelection
    {
        readonly SystemInfo system;

        public ComponentSelection(SystemInfo system) => this.system = system;

        public Dictionary<string, List<string>> GetSystemProperties() => new Dictionary<string, List<string>>
        {
            ["PhysicsType"] = new List<string> { system.Type.PhysicsType },
            ["AnalysisType"] = new List<string> { system.Type.AnalysisType },
            ["SolverType"] = new List<string> { system.Type.SolverType },
        };
    }

    /// <summary>The in-memory project: the schematic's static container and the cell containers.</summary>
    public sealed class Project : IReadDataModel
    {
        public readonly Container Schematic;
        public readonly List<SystemInfo> Systems = new List<SystemInfo>();
        public readonly List<Container> Containers = new List<Container>();
        readonly Dictionary<string, int> names = new Dictionary<string, int>();

        public Project()
        {
            Schematic = new Container { Cell = "Schematic" };
            Schematic.Ref = new DataContainerReference("Melmedex.ProjectSchematic.Addin:Schematic", "Schematic", Schematic);
            Schematic.Objects = new DataObjectContainer(Schematic.Ref);
            FileManager = new FileManager(Path.Combine(Path.GetTempPath(), "melmedex-project-" + Guid.NewGuid().ToString("N")));
            NewEntity(Schematic, "DesignPoint", props: new object[] { "Name", "0" });
        }

        public FileManager FileManager { get; }

        internal Container NewContainer(string type, string name)
        {
            var c = new Container();
            c.Ref = new DataContainerReference(type, name, c);
            c.Objects = new DataObjectContainer(c.Ref);
            Containers.Add(c);
            return c;
        }

        /// <summary>Creates an entity with a unique identifier such as "SYS", "SYS 1", ….</summary>
        internal DataReference NewEntity(Container c, string type, string baseName = null, object[] props = null)
        {
            baseName = baseName ?? type;
            names.TryGetValue(baseName, out int n);
            names[baseName] = n + 1;
            var e = new DataReference(type, c.Ref, n == 0 ? baseName : baseName + " " + n, baseName);
            for (int i = 0; props != null && i < props.Length; i += 2)
                e.Properties[(string)props[i]] = props[i + 1];
            c.Entities.Add(e);
            return e;
        }

        public string GetContainerType(DataContainerReference container) => container.Type;

        public DataObjectContainer GetContainerObject(DataContainerReference container, string key)
            => key == SimulationStringConstants.szMagicKey ? container.Data.Objects : null;

        public IEnumerable<DataReference> GetDataReferencesByType(DataContainerReference container, string type)
            => container.Data.Entities.Where(e => e.Type == type).ToList();

        public System.Collections.ObjectModel.ReadOnlyCollection<DataContainerReference> GetContainersByType(string type)
            => Containers.Where(c => c.Ref.Type == type).Select(c => c.Ref).ToList().AsReadOnly();

        public DataContainerReference GetStaticContainer(string id)
            => id == ProjectSchematic.Commands.CreateSchematicCommand.StaticID ? Schematic.Ref : throw new ArgumentException("no static container " + id);
    }
}
