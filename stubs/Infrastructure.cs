// Stands in for the Melmedex workbench host's add-in infrastructure and utilities
// (Melmedex.Addins.Infrastructure.*, Melmedex.Utilities.*): framework events, data source and
// state helpers, host settings (configuration, preferences, feature flags, licenses) and an
// in-memory registry, answering from the in-memory project of Workbench.cs. Not the real workbench.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Events;
using Melmedex.Host;
using Melmedex.ProjectSchematic;

namespace Melmedex.Addins.Infrastructure.Events
{
    public class FrameworkEventArgs : EventArgs
    {
        public FrameworkEventArgs(IEvent information) => EventInformation = information;

        public IEvent EventInformation { get; }
    }

    public sealed class UIEventSource
    {
        public event EventHandler<FrameworkEventArgs> ViewCoordinateMapChanged;
        public event EventHandler<FrameworkEventArgs> SelectionChanged;
        public event EventHandler<FrameworkEventArgs> ContextMenuShown;

        internal void Raise(string name, IEvent e)
        {
            var handler = name == nameof(SelectionChanged) ? SelectionChanged : name == nameof(ContextMenuShown) ? ContextMenuShown : ViewCoordinateMapChanged;
            handler?.Invoke(this, new FrameworkEventArgs(e));
        }
    }

    public sealed class FrameworkEvents
    {
        public static FrameworkEvents Instance { get; internal set; }

        public UIEventSource UIEvents { get; } = new UIEventSource();

        public event EventHandler<FrameworkEventArgs> ContainerDeleted;
        public event EventHandler<FrameworkEventArgs> EntitiesCreated;

        internal void Raise(string name, IEvent e)
        {
            (name == nameof(ContainerDeleted) ? ContainerDeleted : EntitiesCreated)?.Invoke(this, new FrameworkEventArgs(e));
        }
    }
}

namespace Melmedex.Addins.Infrastructure.Exceptions
{
    public class AddinUserException : Exception
    {
        public AddinUserException(string message) : base(message)
        {
        }
    }
}

namespace Melmedex.Addins.Infrastructure.StaticHelpers
{
    public static class AddinTracing
    {
        public static void WriteLineIf(bool condition, string text) => System.Diagnostics.Trace.WriteLineIf(condition, text);

        public static class ExceptionTracing
        {
            public static bool TraceExceptions = true;
        }

        public static class MessageTracing
        {
            public static bool Info = true;
        }
    }

    public static class CurrentContext
    {
        public static IQueryContext AsQueryContext => Workbench.Context;
        public static IFullContext AsCommandContext => Workbench.Context;
        public static IFullContext AsWriteContext => Workbench.Context;
    }

    public static class DataModelHelper
    {
        public static T GetProperty<T>(IQueryContext context, DataReference entity, string name)
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity), "no entity to read " + name + " from");
            if (!entity.Properties.TryGetValue(name, out var value))
                throw new KeyNotFoundException(entity.DataIdentifier + " has no property " + name);
            return (T)value;
        }

        public static void SetProperty<T>(IProtectedContext context, DataReference entity, string name, T value) => Workbench.SetValue(entity, name, value);
    }

    /// <summary>Finds entities and containers in a container or further up its sources.</summary>
    public sealed class DataSourceHelper
    {
        public DataSourceHelper(IQueryContext context)
        {
        }

        public DataReference GetEntity(DataContainerReference container, string type)
        {
            return Workbench.Of(container).Upstream(true).SelectMany(c => c.Entities).FirstOrDefault(e => e.Type == type);
        }

        public DataContainerReference GetSourceContainer(DataContainerReference container, string type, bool includeSelf)
        {
            return Workbench.Of(container).Upstream(includeSelf).FirstOrDefault(c => c.Ref.Type == type)?.Ref;
        }

        /// <summary>The type of the setup entity that the container's setup holds.</summary>
        public string GetSimulationSetupEntityType(DataContainerReference container)
        {
            var setup = Workbench.Of(container).Upstream(true).FirstOrDefault(c => c.Ref.Type == Workbench.SimulationPrefix + "SimulationSetup");
            return setup?.Entities.First().Type;
        }
    }

    public static class StateHelper
    {
        public static State GetCellState(IQueryContext context, DataContainerReference container) => Workbench.Of(container).State;

        /// <summary>True when the target, or one of the given containers upstream of it, waits for a refresh.</summary>
        public static bool IsAnyUpstreamContainerRefreshRequired(IQueryContext context, List<DataContainerReference> containers, DataContainerReference target)
        {
            var t = Workbench.Of(target);
            return containers.Select(Workbench.Of).Any(c => t.Upstream(true).Contains(c)
                && (c.State == State.RefreshRequired || c.State == State.ParameterSendNeeded));
        }
    }

    public static class ProjectHierarchyHelpers
    {
        public static DataReference GetSystemForContainer(IQueryContext context, DataContainerReference container) => Workbench.SystemOf(container)?.Ref;

        static SystemInfo Find(DataReference system) => Workbench.Project.Systems.FirstOrDefault(s => s.Ref == system);

        /// <summary>The system's simulation containers, upstream first, without its enhanced model.</summary>
        public static List<DataContainerReference> GetAllMechanicalContainersInSystem(IQueryContext context, DataReference system)
            => Find(system).Cells.Where(c => c.Ref.Type.StartsWith(Workbench.SimulationPrefix) && c.Cell != "EnhancedModel").Select(c => c.Ref).ToList();

        /// <summary>The same containers with the given one (an enhanced model) in its place.</summary>
        public static List<DataContainerReference> GetAllMechanicalContainersInSystem2(IQueryContext context, DataReference system, DataContainerReference container)
            => Find(system).Cells.Where(c => c.Ref.Type.StartsWith(Workbench.SimulationPrefix) && (c.Cell != "EnhancedModel" || c.Ref == container)).Select(c => c.Ref).ToList();

        public static DataContainerReference GetDataContainerReferenceByContainerType(string type, IQueryContext context, DataReference system)
            => Find(system)?.Cells.FirstOrDefault(c => c.Ref.Type == type)?.Ref;

        public static DataReference GetSimulationDataReference(string type, IQueryContext context, DataReference system)
            => Find(system)?.Cells.SelectMany(c => c.Entities).FirstOrDefault(e => e.Type == type);
    }

    public static class ProjectSchematicHelper
    {
        /// <summary>The containers upstream of this one that are not up to date.</summary>
        public static List<DataContainerReference> GetModifiedUpstreamContainers(IQueryContext context, DataContainerReference container)
            => Workbench.Of(container).Upstream(false).Where(c => c.State != State.UpToDate).Select(c => c.Ref).Distinct().ToList();

        public static IEnumerable<DataReference> GetDataReferencesByType(IQueryContext context, DataContainerReference container, string type)
            => context.Project.GetDataReferencesByType(container, type);

        public static DataReference GetProjectSchematicCell(IQueryContext context, DataContainerReference container) => Workbench.Of(container).Component;
    }

    public static class RefreshHelper
    {
        /// <summary>A cell that needs attention or whose state is unknown can't feed a refresh.</summary>
        public static void VerifyUpstreamContainerStatesValidForRefresh(IQueryContext context, IEnumerable<DataContainerReference> sources, DataContainerReference target)
        {
            foreach (var c in sources.Select(Workbench.Of))
                if (c.State == State.AttentionRequired || c.State == State.Unknown)
                    throw new Exceptions.AddinUserException("The upstream cell " + c.Name + " is in the state " + c.State + " and can't be refreshed.");
        }
    }

    public static class OptionsHelper
    {
        public static bool ShowBetaOptions => Workbench.Flag("ShowBetaOptions");
    }

    public static class LicenseHelper
    {
        /// <summary>The license features the host offers ("name=Label;…" in the LicenseFeatures setting).</summary>
        public static Dictionary<string, string> GetFeatureNames(IQueryContext context, DataContainerReference container)
        {
            return Workbench.Settings["LicenseFeatures"].Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(f => f.Split('=', 2)).ToDictionary(p => p[0].Trim(), p => p.Length > 1 ? p[1].Trim() : p[0].Trim());
        }
    }

    public static class ErrorHelper
    {
        public static void PublishErrorMessage(string message, string details, Exception exception, DataContainerReference container)
            => Workbench.Messages.Add("Error: " + message);

        public static void PublishInfoMessage(string message) => Workbench.Messages.Add("Information: " + message);
    }
}

namespace Melmedex.Utilities
{
    public static class ListOperations
    {
        public static T TryFirst<T>(this IEnumerable<T> items) => items == null ? default : items.FirstOrDefault();

        public static int Count<T>(IEnumerable<T> items) => items.Count();

        public static List<T> Create<T>(params T[] items) => items.ToList();
    }

    /// <summary>Host configuration from the settings: module root, install root variable, platform.</summary>
    public sealed class ApplicationConfiguration
    {
        public const string AwpRootVariable = "MELMEDEX_ROOT";

        public static ApplicationConfiguration DefaultConfiguration { get; } = new ApplicationConfiguration();

        public string AwpRootEnvironmentVariableName => AwpRootVariable;

        public bool IsUnix => Workbench.Flag("IsUnix");

        public string GetModuleRoot(string module) => Path.Combine(Workbench.Settings["ModuleRoot"], module);
    }

    public static class PathHelper
    {
        public static string AddinsBaseDirectory => Path.Combine(Workbench.Settings["ModuleRoot"], "Addins");
    }

    public sealed class Features
    {
        public static Features Current { get; } = new Features();

        public FeatureState GetFeatureState(string name) => new FeatureState(Workbench.Flag(name));
    }

    public sealed class FeatureState
    {
        public FeatureState(bool enabled) => IsEnabled = enabled;

        public bool IsEnabled { get; }
    }

    public static class FileSystem
    {
        public static void OpenContainingFolder(string path) => Workbench.Log("OpenContainingFolder " + path);
    }
}

namespace Melmedex.Utilities.Registry
{
    /// <summary>An in-memory registry that lives as long as the process.</summary>
    public static class Registry
    {
        internal static readonly Dictionary<string, RegistryKey> Keys = new Dictionary<string, RegistryKey>();

        public static RegistryKey OpenKey(string name) => Keys.TryGetValue(name, out var key) ? key : throw new KeyNotFoundException(name);

        public static RegistryKey CreateKey(string name) => Keys.TryGetValue(name, out var key) ? key : Keys[name] = new RegistryKey();

        public static void Save()
        {
        }
    }

    public sealed class RegistryKey
    {
        readonly Dictionary<string, RegistryKey> subKeys = new Dictionary<string, RegistryKey>();
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public RegistryKey OpenSubKey(string name) => subKeys.TryGetValue(name, out var key) ? key : throw new KeyNotFoundException(name);

        public RegistryKey CreateSubKey(string name) => subKeys.TryGetValue(name, out var key) ? key : subKeys[name] = new RegistryKey();

        public string GetStringValue(string name) => values.TryGetValue(name, out var v) ? v : throw new KeyNotFoundException(name);

        public void SetValue(string name, string value) => values[name] = value;

        public void Close()
        {
        }
    }
}
