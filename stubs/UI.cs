// Stands in for the Melmedex workbench host's UI (Melmedex.UI.*): operations and their
// attributes, views and selections, the context menu, the property table, and dialogs and
// message boxes that print their prompt and read the answer from standard input (an empty
// answer cancels). Not the real workbench.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.DataSpecs;
using Melmedex.Core.Events;
using Melmedex.Core.FileManagement;
using Melmedex.Host;
using Melmedex.UI.Attributes;
using Melmedex.UI.Interfaces;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Views;

namespace Melmedex.UI.Interfaces
{
    public interface IGuiOperationContainer
    {
        void GuiItemCallBack(GuiInformationContext context);
    }

    public interface IGuiOperation : IGuiOperationContainer
    {
        void Invoke(GuiOperationContext context);
    }

    public sealed class GuiOperationContext
    {
        public GuiOperationContext(View view, IFullContext context)
        {
            View = view;
            CommandContext = context;
        }

        public View View { get; }
        public IReadDataModel Project => CommandContext.Project;
        public IFullContext CommandContext { get; }
    }

    /// <summary>What a GuiItemCallBack sets: visible and enabled unless it says otherwise.</summary>
    public sealed class GuiInformationContext
    {
        public GuiInformationContext(View view, IQueryContext context)
        {
            View = view;
            QueryContext = context;
        }

        public View View { get; }
        public IQueryContext QueryContext { get; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public string Image { get; set; }
    }

    public interface IComponentSelection
    {
        Dictionary<string, List<string>> GetSystemProperties();
    }

    public interface IDefineGui
    {
        void Load(GuiDefineContext context);
    }

    public sealed class GuiDefineContext
    {
        /// <summary>Registers every operation of the calling add-in's assembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterAllFromExecutingAssembly() => Workbench.RegisterOperations(Assembly.GetCallingAssembly());

        public void RegisterImageDirectory(string directory) => Workbench.ImageDirectories.Add(directory);
    }
}

namespace Melmedex.UI.Attributes
{
    [Flags]
    public enum AttributeOptions
    {
        Visible = 1 << 0,
        InWindow = 1 << 1,
        Documents = 1 << 2,
        GuiToolbar = 1 << 3,
        RightClickContextMenu = 1 << 4,
        AnalysisSystem = 1 << 5,
        ToplevelSystem = 1 << 6,
        Component = 1 << 7,
        IsCell = 1 << 8,
        IsModelSystem = 1 << 9,
        IsSolutionCell = 1 << 10,
        IsSaveEnabled = 1 << 11,
        ProjectEditor = 1 << 12,
        Report = 1 << 13,
        Metadata = 1 << 14,
        Debugging = 1 << 15,
        BetaFeature = 1 << 16,
        OptOutBetaFeature = 1 << 17,
        MelmedexInternal = 1 << 18,
        NotForShippedConfigurations = 1 << 19,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class GuiOperationAttribute : Attribute
    {
        public GuiOperationAttribute(string name) => Name = name;

        public string Name { get; }
        public string ImageName { get; set; }
        public bool AllowNestedOperations { get; set; }
        public bool IsNestableOperation { get; set; } = true;
    }

    /// <summary>Puts an operation into the context menu, under MenuLocationString when given.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ContextMenuAttribute : Attribute
    {
        public string MenuLocationString { get; set; }
        public float Priority { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ContextMenuEntryAttribute : ContextMenuAttribute
    {
        public bool IsDefault { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class VisibilityAttribute : Attribute
    {
        public VisibilityAttribute(AttributeOptions options) => Options = options;

        public AttributeOptions Options { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RecentlyUsedFilesAttribute : Attribute
    {
        public RecentlyUsedFilesAttribute(string name) => Name = name;

        public string Name { get; }
        public string FileFilter { get; set; }
        public bool HasBrowse { get; set; }
    }
}

namespace Melmedex.UI.Toolkit
{
    public sealed class Window
    {
    }

    public enum DialogResult
    {
        Ok,
        Cancel,
        Yes,
        No
    }

    public enum MessageBoxType
    {
        Question,
        Warning
    }

    public enum MessageBoxButtons
    {
        OKCancel,
        YesNo
    }

    public static class MessageBox
    {
        public static DialogResult Show(Window owner, string text, string caption, MessageBoxType type, MessageBoxButtons buttons)
        {
            string answer = Workbench.Ask(caption + " (" + type + "): " + text + " [" + (buttons == MessageBoxButtons.YesNo ? "yes/no" : "ok/cancel") + "]").ToLowerInvariant();
            if (answer == "")
                return DialogResult.Cancel;
            if (buttons == MessageBoxButtons.YesNo)
                return answer == "yes" || answer == "y" ? DialogResult.Yes : DialogResult.No;
            return answer == "ok" || answer == "yes" || answer == "y" ? DialogResult.Ok : DialogResult.Cancel;
        }
    }

    public static class FileDialog
    {
        public static DialogResult ShowOpenDialog(Window owner, string directory, string filter, int filterIndex, out string path)
            => ShowOpenDialog(owner, directory, filter, filterIndex, out path, out _);

        public static DialogResult ShowOpenDialog(Window owner, string directory, string filter, int filterIndex, out string path, out int chosenFilterIndex)
        {
            path = Workbench.Ask("Open file (" + filter + ") from '" + directory + "' (empty cancels):");
            chosenFilterIndex = filterIndex;
            return path == "" ? DialogResult.Cancel : DialogResult.Ok;
        }
    }
}

namespace Melmedex.UI.Views
{
    public class View
    {
        internal readonly List<object> Selection = new List<object>();

        public IReadDataModel Project => Workbench.Project;
        public Workspace Workspace { get; } = new Workspace();

        public UISelection<T> GetSelection<T>() => new UISelection<T>(Selection.OfType<T>());

        /// <summary>The one selected item of that kind, or null when none or several are selected.</summary>
        public T GetSingleUISelection<T>() where T : class
        {
            var items = Selection.OfType<T>().ToList();
            return items.Count == 1 ? items[0] : null;
        }
    }

    public sealed class Workspace
    {
        public readonly Dictionary<string, string> Status = new Dictionary<string, string>();

        public string Layout => Workbench.Settings["Layout"];

        public void SetStatus(string key, string text, string image) => Status[key] = text;

        public void ClearStatus(string key) => Status.Remove(key);
    }

    public sealed class TableView : View
    {
        public GridView GridView { get; } = new GridView();
    }

    public sealed class GridView
    {
        public GridCell FocusedCell { get; } = new GridCell();
    }

    public sealed class GridCell
    {
        public string Text { get; set; }
    }

    public enum ViewModelEvent
    {
        UPDATE
    }

    /// <summary>
    /// The property table: translators registered per container, the extra entities whose
    /// properties it shows, and the observers told of updates.
    /// </summary>
    public sealed class DataReferenceTableModel
    {
        readonly Dictionary<DataContainerReference, List<IDataReferencePropertyTranslator>> translators = new Dictionary<DataContainerReference, List<IDataReferencePropertyTranslator>>();
        internal readonly List<DataReference> Added = new List<DataReference>();
        internal event Action<ViewModelEvent> Observers;

        public static DataReferenceTableModel Instance { get; internal set; }

        public static void RegisterPropertyTranslator(DataContainerReference container, IDataReferencePropertyTranslator translator)
        {
            var list = Instance.TranslatorsFor(container);
            if (!list.Contains(translator))
                list.Add(translator);
        }

        internal List<IDataReferencePropertyTranslator> TranslatorsFor(DataContainerReference container)
        {
            if (!translators.TryGetValue(container, out var list))
                translators[container] = list = new List<IDataReferencePropertyTranslator>();
            return list;
        }

        public bool HasProperties(DataReference entity) => Added.Contains(entity);

        public void AddProperties(DataReference entity) => Added.Add(entity);

        public void RemoveProperties(DataReference entity) => Added.Remove(entity);

        public void NotifyObservers(ViewModelEvent e) => Observers?.Invoke(e);

        public interface IDataReferencePropertyTranslator
        {
            PropertyRecord GetPropertyRecord(IQueryContext context, DataReference entity, string memberName, object memberValue, int position);
            bool IsPropertyAvailable(IQueryContext context, DataReference entity, string memberName, object memberValue);
            bool OnPropertyMemberSetValue(IProtectedContext context, DataReference entity, string memberName, string memberValue);
        }

        /// <summary>One row of the property view: the entity member, its spec and its shown value.</summary>
        public sealed class PropertyRecord
        {
            public PropertyRecord(DataReference entity, DataSpec spec, string memberName, object value, bool isReadOnly = false, int position = 0)
            {
                Entity = entity;
                Spec = spec;
                MemberName = memberName;
                Value = value;
                IsReadOnly = isReadOnly;
                Position = position;
            }

            public DataReference Entity { get; }
            public DataSpec Spec { get; }
            public string MemberName { get; }
            public object Value { get; }
            public bool IsReadOnly { get; }
            public int Position { get; }
        }
    }
}

namespace Melmedex.UI.Standard
{
    /// <summary>An operation on a file that the user picks; the stand-in asks for it in the file dialog.</summary>
    public abstract class RecentlyUsedFilesOperation : IGuiOperation
    {
        public abstract void Invoke(GuiOperationContext context);

        public virtual void GuiItemCallBack(GuiInformationContext context)
        {
        }

        protected string GetPath()
        {
            var files = GetType().GetCustomAttribute<RecentlyUsedFilesAttribute>();
            FileDialog.ShowOpenDialog(null, RecentlyUsedFilesManager.GetLastDirectory(files.Name), files.FileFilter, 0, out string path);
            return path;
        }
    }
}

namespace Melmedex.UI
{
    public abstract class GuiOperation : IGuiOperation
    {
        public abstract void Invoke(GuiOperationContext context);

        public virtual void GuiItemCallBack(GuiInformationContext context)
        {
        }
    }

    public sealed class UIManager
    {
        public static UIManager Instance { get; internal set; }

        public static bool IsRunningInteractively => Workbench.Flag("Interactive");

        public EventManager EventManager { get; } = new EventManager();
        public ContextMenuManager ContextMenuManager { get; } = new ContextMenuManager();
        public MainWindow MainWindow { get; } = new MainWindow();

        public void OpenURL(string url) => Workbench.Log("OpenURL " + url);
    }

    public sealed class MainWindow
    {
        public Window Window { get; } = new Window();
    }

    public enum MenuEntityType
    {
        Operation
    }

    /// <summary>Holds the entries added to the context menu while it is being shown.</summary>
    public sealed class ContextMenuManager
    {
        internal readonly List<MenuEntry> Entries = new List<MenuEntry>();

        public void AddDynamicEntity(MenuEntityType type, string name, bool separatorBefore, string imageName, string toolTip, float priority,
            string[] menuLocation, IGuiOperation operation, bool enabled, bool isDefault)
        {
            Entries.Add(new MenuEntry { Name = name, Location = string.Join(" > ", menuLocation), Image = imageName, Priority = priority, Enabled = enabled, Operation = operation });
        }
    }

    public sealed class ProgressMonitor
    {
        public bool CanInterrupt { get; set; }
        public bool CanAbort { get; set; }
        public IFullContext CommandContext { get; set; }
        public string TaskStatus { get; set; }
    }

    public sealed class UISelection<T> : IEnumerable<T>
    {
        public UISelection(IEnumerable<T> items) => Items = items.ToList();

        public List<T> Items { get; }
        public int Count => Items.Count;
        public T this[int index] => Items[index];

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class UISelectionEvent : Event
    {
        public UISelectionEvent(View view) : base("SelectionChanged", "Selection", "UI") => View = view;

        public View View { get; }

        public UISelection<T> GetSelection<T>() => View.GetSelection<T>();
    }

    public class UIContextMenuManagerEvent : Event
    {
        public UIContextMenuManagerEvent(string name, View view) : base(name, "ContextMenu", "UI") => View = view;

        public View View { get; }
    }

    public class ViewCoordinateMapChangedEvent : Event
    {
        public ViewCoordinateMapChangedEvent(View view) : base("ViewCoordinateMapChanged", "View", "UI") => View = view;

        public View View { get; }
    }

    public static class PropertyEditActionRegistry
    {
        public enum ActivationMode
        {
            ButtonClicked
        }

        public static void RegisterAction(string specType, Type action, ActivationMode mode) => Workbench.EditActions[specType] = action;
    }

    /// <summary>Refresh prompts and selection lookups shared by the edit operations.</summary>
    public static class UIHelpers
    {
        public static bool ShouldPromptUserToRefreshContainers(GuiOperationContext context, Func<IProtectedContext, DataContainerReference, bool> isPending, List<DataContainerReference> containers)
            => containers.Any(c => isPending(context.CommandContext, c));

        public static bool PromptToRefreshUpstreamData()
            => MessageBox.Show(UIManager.Instance.MainWindow.Window, "Upstream data has changed. Refresh it before editing?", "Melmedex Workbench", MessageBoxType.Question, MessageBoxButtons.YesNo) == DialogResult.Yes;

        public static DataContainerReference GetSelectedContainerByEntityType(View view, IReadDataModel project, string type)
            => view.GetSelection<DataContainerReference>().FirstOrDefault(c => project.GetContainerType(c) == type);
    }
}
