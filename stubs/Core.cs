// Stands in for the Melmedex workbench host's core (Melmedex.Core.*): data model references,
// contexts, named commands, events, locale, specs and file management, over the in-memory
// project of Workbench.cs. Not the real workbench.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Core;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Host;

namespace Melmedex.Core
{
    public sealed class Session
    {
        public TemplateRepository TemplateRepository { get; } = new TemplateRepository();
    }

    public sealed class TemplateRepository
    {
        public IEnumerable<SystemTemplate> SystemTemplates => Workbench.Templates;
    }
}

namespace Melmedex.Core.DataModel.ProjectSystem
{
    public sealed class DataContainerReference
    {
        internal DataContainerReference(string type, string name, Container data)
        {
            Type = type;
            Name = name;
            Data = data;
        }

        public string Type { get; }
        internal string Name { get; }
        internal Container Data { get; }

        public IEnumerable<DataReference> GetDataReferencesByType(IQueryContext context, string type)
            => context.Project.GetDataReferencesByType(this, type);

        public override string ToString() => Name;
    }

    public interface IReadDataModel
    {
        FileManagement.FileManager FileManager { get; }
        string GetContainerType(DataContainerReference container);
        DataObjectContainer GetContainerObject(DataContainerReference container, string key);
        IEnumerable<DataReference> GetDataReferencesByType(DataContainerReference container, string type);
        System.Collections.ObjectModel.ReadOnlyCollection<DataContainerReference> GetContainersByType(string type);
        DataContainerReference GetStaticContainer(string id);
    }

    /// <summary>What a ContainerDeleted event hands on: access to the deleted container's name.</summary>
    public sealed class ProtectedContainerAccessor
    {
        readonly DataContainerReference container;

        public ProtectedContainerAccessor(DataContainerReference container) => this.container = container;

        public string GetName() => container.Name;
    }
}

namespace Melmedex.Core.DataModel
{
    /// <summary>An entity of the project: a type, its container and a bag of properties.</summary>
    public sealed class DataReference
    {
        internal DataReference(string type, DataContainerReference container, string id, string baseName)
        {
            Type = type;
            Container = container;
            DataIdentifier = id;
            BaseName = baseName;
        }

        public string Type { get; }
        public DataContainerReference Container { get; }
        public string DataIdentifier { get; }
        public string BaseName { get; }
        public string Name => DataIdentifier;
        internal Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public override string ToString() => DataIdentifier;
    }

    public sealed class DataReferenceSet : List<DataReference>
    {
    }
}

namespace Melmedex.Core.DataModel.DataObjects
{
    public abstract class DataObject
    {
    }

    public sealed class DataObjectContainer
    {
        readonly List<DataObject> objects = new List<DataObject>();

        internal DataObjectContainer(DataContainerReference owner) => Owner = owner;

        internal DataContainerReference Owner { get; }

        public IEnumerable<DataObject> GetAllDataObjects() => objects.ToList();

        internal void Add(DataObject o) => objects.Add(o);
    }
}

namespace Melmedex.Core.Commands
{
    public interface IQueryContext
    {
        IReadDataModel Project { get; }
        Session Session { get; }
        IDisposable ContainerReadLock(DataContainerReference container);
        void InvokeWithValidArgs(string name, ArgumentDictionary arguments);
    }

    public interface IProtectedContext : IQueryContext
    {
    }

    public interface IFullContext : IProtectedContext
    {
        IDisposable DisableRecording();
        Task InvokeAsync(string name, ArgumentDictionary arguments);
    }

    public class ArgumentDictionary : Dictionary<string, object>
    {
    }

    public static class CommandManager
    {
        public class ArgDictionary : ArgumentDictionary
        {
        }
    }

    public sealed class Output<T>
    {
        T value;

        public T Get() => value;

        public void Set(T v) => value = v;
    }

    public class CommandFailedException : Exception
    {
        public CommandFailedException(string message, Exception inner) : base(message, inner)
        {
            InnerExceptions = new List<Exception> { inner };
        }

        public IReadOnlyList<Exception> InnerExceptions { get; }
    }

    public class RefreshFailedException : Exception
    {
        public RefreshFailedException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>A failure whose message is meant for the user.</summary>
    public class UserReadableFailureException : Exception
    {
        public UserReadableFailureException(string message, Exception inner = null) : base(message, inner)
        {
        }

        public Messaging.MessageType Visibility { get; private set; } = Messaging.MessageType.Error;

        public UserReadableFailureException OverrideVisibility(Messaging.MessageType type)
        {
            Visibility = type;
            return this;
        }
    }
}

namespace Melmedex.Core.Messaging
{
    public enum MessageType
    {
        Information,
        Error
    }
}

namespace Melmedex.Core.Events
{
    public interface IEvent
    {
        string Name { get; }
        string Topic { get; }
        string Source { get; }
        object GetData(string key);
    }

    public interface IEventObserver
    {
        void Receive(IEvent eventInfo);
    }

    public interface IEventFilter
    {
        bool IsMatch(IEvent eventInfo);
    }

    /// <summary>A named event with its data.</summary>
    public class Event : IEvent
    {
        readonly Dictionary<string, object> data = new Dictionary<string, object>();

        public Event(string name, string topic = null, string source = null)
        {
            Name = name;
            Topic = topic;
            Source = source;
        }

        public string Name { get; }
        public string Topic { get; }
        public string Source { get; }

        public object GetData(string key) => data.TryGetValue(key, out var v) ? v : null;

        public Event Set(string key, object value)
        {
            data[key] = value;
            return this;
        }
    }

    /// <summary>
    /// Hands published events to its observers. A named event reaches an IEventFilter observer
    /// only when IsMatch admits it; UI selection events and infrastructure events reach every
    /// observer.
    /// </summary>
    public class EventManager
    {
        readonly List<IEventObserver> observers = new List<IEventObserver>();

        public static EventManager FrameworkInstance { get; internal set; }

        public void Subscribe(IEventObserver observer) => observers.Add(observer);

        public void Unsubscribe(IEventObserver observer) => observers.Remove(observer);

        public void Publish(IEvent e)
        {
            foreach (var o in observers.ToList())
                if (e is UI.UISelectionEvent || e.Source == "Infrastructure" || !(o is IEventFilter f) || f.IsMatch(e))
                    o.Receive(e);
        }
    }
}

namespace Melmedex.Core.Locale
{
    public static class Message
    {
        public static string Format(string text, params object[] args)
            => args == null || args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }

    /// <summary>The stand-in ships no translations: loading one records the module, texts stay as written.</summary>
    public static class TranslationFile
    {
        public static readonly List<string> LoadedModules = new List<string>();

        public static void LoadTranslation(string module) => LoadedModules.Add(module);
    }
}

namespace Melmedex.Core.DataSpecs
{
    public enum SpecAccess
    {
        ReadWrite,
        ReadOnly
    }

    public abstract class DataSpec
    {
        public string Group { get; set; }
        public string Label { get; set; }
        public SpecAccess Access { get; set; }
        public string TypeString => GetType().Name;
    }

    public class OptionSpec : DataSpec
    {
        public string[] Options { get; set; } = new string[0];
        public string[] OptionLabels { get; set; } = new string[0];
        public string[] OptionFeatureFlags { get; set; }
        public string[] Default { get; set; }
        public bool ShouldTranslateOptionLabels { get; set; } = true;
    }

    public class StringSpec : DataSpec
    {
    }
}

namespace Melmedex.Core.FileManagement
{
    /// <summary>The project's files, under a folder of its own in the temp directory.</summary>
    public sealed class FileManager
    {
        public FileManager(string root) => ProjectDirectory = root;

        public string ProjectDirectory { get; }

        public string GetGlobalAddinWorkDirectoryPath(string addin)
            => Directory.CreateDirectory(Path.Combine(ProjectDirectory, "dp0", "global", addin)).FullName;

        public string GetSystemDirectoryPath(string designPointFolder, string systemDirectory, bool create)
        {
            string path = Path.Combine(ProjectDirectory, designPointFolder, systemDirectory);
            if (create)
                Directory.CreateDirectory(path);
            return path;
        }
    }

    public static class RecentlyUsedFilesManager
    {
        public static void AddFile(string path, string type)
        {
            if (!Workbench.RecentFiles.TryGetValue(type, out var list))
                Workbench.RecentFiles[type] = list = new List<string>();
            list.Remove(path);
            list.Insert(0, path);
        }

        public static string GetLastDirectory(string type)
            => Workbench.RecentFiles.TryGetValue(type, out var list) && list.Count > 0 ? Path.GetDirectoryName(list[0]) : "";
    }
}

namespace Melmedex.Core.Commands.Standard
{
    public static class SetEntityPropertyCommand
    {
        public static void InvokeAndWait(IProtectedContext context, DataReference entity, string name, object value)
            => Workbench.SetValue(entity, name, value);
    }
}

namespace Melmedex.Core.Preference.Queries
{
    public static class GetPreferenceValueQuery
    {
        public static object InvokeAndWait(IQueryContext context, string name)
        {
            string value = Workbench.Settings[name];
            return bool.TryParse(value, out var b) ? b : value;
        }
    }
}

namespace Melmedex.Core.Addins
{
    public sealed class AddinLoadContext
    {
    }

    public sealed class AddinUnloadContext
    {
    }

    public abstract class AddinBase
    {
        public abstract void Load(AddinLoadContext context);
        public abstract void Unload(AddinUnloadContext context);
    }
}

namespace Melmedex.Host
{
    /// <summary>The one context of the in-memory project: queries, commands and writes.</summary>
    public sealed class HostContext : IFullContext
    {
        public HostContext(Project project) => Project = project;

        public IReadDataModel Project { get; }
        public Session Session { get; } = new Session();

        public IDisposable ContainerReadLock(DataContainerReference container) => new Scope(container.Data, null);

        public IDisposable DisableRecording()
        {
            bool before = Workbench.Recording;
            Workbench.Recording = false;
            return new Scope(null, () => Workbench.Recording = before);
        }

        /// <summary>Named host queries: Mechanical.GetSystemType answers the system type entities of a container.</summary>
        public void InvokeWithValidArgs(string name, ArgumentDictionary arguments)
        {
            if (name != "Mechanical.GetSystemType")
                throw new CommandFailedException("Unknown query " + name, new ArgumentException(name));
            var set = new DataReferenceSet();
            set.AddRange(Simulation.Core.Queries.GetSystemType.InvokeAndWait(this, (DataContainerReference)arguments["Container"]));
            ((Output<DataReferenceSet>)arguments["PropertiesEntities"]).Set(set);
        }

        /// <summary>Named host commands: DesignModeler.CopyGeometryPreferences copies from one geometry to another.</summary>
        public Task InvokeAsync(string name, ArgumentDictionary arguments)
        {
            if (name != "DesignModeler.CopyGeometryPreferences")
                throw new CommandFailedException("Unknown command " + name, new ArgumentException(name));
            Workbench.Log("CopyGeometryPreferences", (DataContainerReference)arguments["SourceContainer"], "to", ((DataContainerReference)arguments["TargetContainer"]).Name);
            return Task.CompletedTask;
        }

        sealed class Scope : IDisposable
        {
            readonly object locked;
            readonly Action onDispose;

            public Scope(object locked, Action onDispose)
            {
                this.locked = locked;
                this.onDispose = onDispose;
                if (locked != null)
                    Monitor.Enter(locked);
            }

            public void Dispose()
            {
                if (locked != null)
                    Monitor.Exit(locked);
                onDispose?.Invoke();
            }
        }
    }
}
