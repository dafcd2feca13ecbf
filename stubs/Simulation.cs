// Stands in for the Melmedex workbench host's simulation core add-in (Melmedex.Simulation.Core.*,
// Melmedex.Simulation.GUI.Common.Utilities): system types, the editor connection of each system,
// and the editor and solver commands. Those commands add one line to the journal and change only
// the state that the add-in reads back (an editor started for a model runs, with UI or not,
// read-only or not, as asked; exit stops it). Not the real workbench.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.DataSpecs;
using Melmedex.Host;
using Melmedex.Simulation.Core.DataModel;
using Melmedex.UI;

namespace Melmedex.Simulation.Core
{
    /// <summary>How a running editor shows the model: normally, read-only, or not at all.</summary>
    public enum SimulationStartMode
    {
        DisplayInMechanical,
        DisplayAsReadOnly,
        DoNotDisplay
    }

    public sealed class ProcessConnection
    {
        public SimulationStartMode SimulationStartMode { get; internal set; }
        public bool StartAsReadOnly { get; internal set; }
        public bool IsHidden { get; internal set; }
    }

    /// <summary>The editor of one system: running or not, with UI or not, and busy or not.</summary>
    public sealed class SimulationConnection
    {
        bool running, ui;

        public bool Busy { get; set; }
        public ProcessConnection ProcessConnection { get; } = new ProcessConnection();
        public MechanicalApplicationApi MechanicalApplicationApi => running ? new MechanicalApplicationApi(this) : null;

        public bool IsRunning() => running;

        public bool IsRunningUI() => running && ui;

        internal void Start(bool showUI, bool hidden, bool readOnly)
        {
            running = true;
            ui = showUI && !hidden;
            ProcessConnection.IsHidden = hidden;
            ProcessConnection.StartAsReadOnly = readOnly;
            ProcessConnection.SimulationStartMode = !ui ? SimulationStartMode.DoNotDisplay : readOnly ? SimulationStartMode.DisplayAsReadOnly : SimulationStartMode.DisplayInMechanical;
        }

        internal void Stop()
        {
            running = ui = false;
            ProcessConnection.IsHidden = ProcessConnection.StartAsReadOnly = false;
        }
    }

    public sealed class MechanicalApplicationApi
    {
        readonly SimulationConnection connection;

        internal MechanicalApplicationApi(SimulationConnection connection) => this.connection = connection;

        public void ThrowBusyExceptionIfMechanicalEditorBusy()
        {
            if (connection.Busy)
                throw new ApplicationBusyException();
        }
    }

    public class ApplicationBusyException : Exception
    {
        public ApplicationBusyException() : base("The Mechanical editor is busy.")
        {
        }
    }

    /// <summary>Holds the editor of the container's system for the lifetime of a using block.</summary>
    public sealed class EditorLocker : IDisposable
    {
        readonly SimulationConnection editor;

        public EditorLocker(IProtectedContext context, DataContainerReference container)
        {
            editor = Workbench.SystemOf(container).Editor;
            Monitor.Enter(editor);
        }

        public void Dispose() => Monitor.Exit(editor);
    }

    /// <summary>Refilters the analyses shown in the system's editor; there is nothing to filter unless it runs.</summary>
    public sealed class FilterAnalysisEvent
    {
        readonly DataReference system;

        public FilterAnalysisEvent(IProtectedContext context, DataReference system) => this.system = system;

        public bool FilterAnalysis() => Workbench.Project.Systems.FirstOrDefault(s => s.Ref == system)?.Editor.IsRunning() ?? false;
    }

    public sealed class ApplicationClient
    {
        public void CloseAllHiddenMechanicalEditors(bool force)
        {
            foreach (var sys in Workbench.Project.Systems.Where(s => s.Editor.IsRunning() && s.Editor.ProcessConnection.IsHidden))
            {
                sys.Editor.Stop();
                Workbench.Log("CloseHiddenMechanicalEditor " + sys.Label);
            }
        }
    }

    public sealed class SolveHandlers
    {
        /// <summary>The DefaultSolveHandler setting; null when the host has none.</summary>
        public string DefaultSolveHandlerName => Workbench.Settings["DefaultSolveHandler"] is var name && name != "" ? name : null;

        /// <summary>The RemoteSolveHandlers setting, a comma list.</summary>
        public IEnumerable<string> RemoteSolveManagerSolveHandlerNames
            => Workbench.Settings["RemoteSolveHandlers"].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public static class Addin
    {
        public static class StaticHelper
        {
            public static bool _deletingSolutionCell;
            public static readonly object SolveHandlersLock = new object();

            public static ApplicationClient ApplicationClient { get; } = new ApplicationClient();
            public static SolveHandlers SolveHandlers { get; } = new SolveHandlers();
        }

        public static T GetDataObject<T>(DataObjectContainer container) where T : DataObject
            => container?.GetAllDataObjects().OfType<T>().FirstOrDefault();

        public static DataContainerReference GetModelContainer(IQueryContext context, DataContainerReference container)
            => new DataSourceHelper(context).GetSourceContainer(container, Workbench.SimulationPrefix + "SimulationModel", true);

        public static SystemTypeObject GetSystemType(IQueryContext context, DataContainerReference container) => Workbench.SystemOf(container).Type;

        public static DataReference GetSystemFromCell(IProtectedContext context, DataReference cell)
            => Workbench.Project.Systems.FirstOrDefault(s => s.Cells.Any(c => c.Component == cell))?.Ref;

        public static string GetLatestGeometryFromDesignModeler(IProtectedContext context, DataContainerReference container, out string assemblyPath)
        {
            var geometry = new DataSourceHelper(context).GetEntity(container, "Geometry");
            assemblyPath = (string)geometry?.Properties["AssemblyPath"];
            return (string)geometry?.Properties["FilePath"];
        }

        public static bool IsRunningDesignPointUpdate(IQueryContext context, DataContainerReference container) => Workbench.Of(container).DesignPointUpdate;

        public static void ThrowBusyExceptionIfMechanicalEditorBusy(IProtectedContext context, DataContainerReference container)
            => new MechanicalApplicationApi(Workbench.SystemOf(container).Editor).ThrowBusyExceptionIfMechanicalEditorBusy();

        public static SimulationConnection GetSimulationConnectionObject(IQueryContext context, DataReference connection)
            => Workbench.SystemOf(connection.Container).Editor;

        public static SimulationConnection GetSimulationConnectionObject(IQueryContext context, DataReference system, DataContainerReference container)
            => Workbench.Project.Systems.First(s => s.Ref == system).Editor;

        public static bool IsReadOnlyMode(SimulationStartMode mode, bool startAsReadOnly, bool isHidden)
            => startAsReadOnly || mode == SimulationStartMode.DisplayAsReadOnly || (isHidden && mode == SimulationStartMode.DoNotDisplay);

        public static string GetPreferenceForReleasingLicenseForPendingJobs() => Workbench.Settings["ReleaseLicenseForPendingJobs"];
    }
}

namespace Melmedex.Simulation.Core.DataModel
{
    public sealed class SystemTypeObject : DataObject
    {
        public string AnalysisType { get; set; }
        public string PhysicsType { get; set; }
        public string SolverType { get; set; }
    }

    public sealed class DummyModelDataObject : DataObject
    {
    }

    public sealed class MonitorDCSJobSpec : DataSpec
    {
    }

    public static class ModelComponentProperties
    {
        public const string LicensePropertyName = "License";
    }

    /// <summary>Which solution outputs a system gives downstream, by its analysis, physics and solver.</summary>
    public static class SimulationSolutionOutputProviderHelper
    {
        static bool Is(string a, string p, string s, string analysis, string physics, string solver) => a == analysis && p == physics && s == solver;

        public static bool IsStaticStructuralMelmedex(string a, string p, string s) => Is(a, p, s, "Static", "Structural", "MELMEDEX");
        public static bool IsTransientStructuralMelmedex(string a, string p, string s) => Is(a, p, s, "Transient", "Structural", "MELMEDEX");
        public static bool IsExplicitStructuralAutodyn(string a, string p, string s) => Is(a, p, s, "Explicit", "Structural", "AUTODYN");
        public static bool IsExplicitStructuralLsdyna(string a, string p, string s) => Is(a, p, s, "Explicit", "Structural", "LSDYNA");
        public static bool IsModalStructuralMelmedex(string a, string p, string s) => Is(a, p, s, "Modal", "Structural", "MELMEDEX");
        public static bool IsModalMultiphysicsMelmedex(string a, string p, string s) => Is(a, p, s, "Modal", "Multiphysics", "MELMEDEX");
        public static bool IsBucklingStructuralMelmedex(string a, string p, string s) => Is(a, p, s, "Buckling", "Structural", "MELMEDEX");
        public static bool IsRigidBodyDynamics(string a, string p, string s) => Is(a, p, s, "Transient", "Structural", "RBD");

        public static void CreateObjectsForDownstream(IFullContext context, DataObjectContainer originator, bool structural, bool harmonic, bool rigidBody, DataContainerReference downstream)
            => Workbench.Log("CreateObjectsForDownstream", originator.Owner, "to", downstream.Name, Flags(structural, harmonic, rigidBody));

        public static void RemoveObjectsForDownstream(IFullContext context, DataObjectContainer originator, bool structural, bool harmonic, bool rigidBody, DataContainerReference downstream)
            => Workbench.Log("RemoveObjectsForDownstream", originator.Owner, "from", downstream.Name, Flags(structural, harmonic, rigidBody));

        static string Flags(bool structural, bool harmonic, bool rigidBody) => "structural=" + structural + " harmonic=" + harmonic + " rigid-body=" + rigidBody;
    }
}

namespace Melmedex.Simulation.Core.DataModel.StringConstants
{
    public static class SimulationStringConstants
    {
        public const string szMagicKey = "SimulationSystemData";
    }
}

namespace Melmedex.Simulation.Core.DataModel.Setup
{
    public static class SetDesignAssessmentFileCommand
    {
        public static void InvokeAndWait(IProtectedContext context, DataContainerReference container, string file)
            => Workbench.Log("SetDesignAssessmentFile", container, file);
    }
}

namespace Melmedex.Simulation.Core.Queries
{
    /// <summary>The system type entity (its Id names the kind of system) of the container's system.</summary>
    public static class GetSystemType
    {
        public static IEnumerable<DataReference> InvokeAndWait(IQueryContext context, DataContainerReference container)
            => Workbench.SystemOf(container).Cells.SelectMany(c => c.Entities).Where(e => e.Type == "SystemType").ToList();
    }
}

namespace Melmedex.Simulation.Core.Commands
{
    static class Editor
    {
        internal static void Start(string command, DataContainerReference container, bool showUI, bool hidden, bool readOnly)
        {
            Workbench.SystemOf(container).Editor.Start(showUI, hidden, readOnly);
            Workbench.Log(command, container, hidden ? "hidden" : showUI ? "with UI" : "without UI", readOnly ? "read-only" : "");
        }
    }

    public static class EditModel
    {
        public static void InvokeAndWait(IProtectedContext context, DataContainerReference container, bool showUI, bool hidden = false, bool readOnly = false)
            => Editor.Start("EditModel", container, showUI, hidden, readOnly);
    }

    public static class EditEnhancedModel
    {
        public static void InvokeAndWait(IProtectedContext context, DataContainerReference container, bool showUI, bool hidden = false, bool readOnly = false)
            => Editor.Start("EditEnhancedModel", container, showUI, hidden, readOnly);
    }

    public static class EditSetup
    {
        public static void InvokeAndWait(IProtectedContext context, DataContainerReference container, bool showUI, bool hidden, bool readOnly)
            => Editor.Start("EditSetup", container, showUI, hidden, readOnly);
    }

    public static class EditSolution
    {
        public static void InvokeAndWait(IProtectedContext context, DataContainerReference container, bool showUI, bool hidden, bool readOnly)
            => Editor.Start("EditSolution", container, showUI, hidden, readOnly);
    }

    public static class EditResult
    {
        public static void InvokeAndWait(IProtectedContext context, DataContainerReference container, bool showUI, bool hidden, bool readOnly, bool postMode)
            => Editor.Start("EditResult", container, showUI, hidden, readOnly);
    }

    public static class EditPostResult
    {
        public static void InvokeAndWait(IProtectedContext context, DataContainerReference container)
            => Editor.Start("EditPostResult", container, true, false, false);
    }

    public static class StartSimulationEditor
    {
        public static void InvokeAndWait(IProtectedContext context, DataContainerReference container, bool showUI, bool hidden, bool readOnly = false)
            => Editor.Start("StartSimulationEditor", container, showUI, hidden, readOnly);
    }

    public static class ExitSimulationEditor
    {
        public static void InvokeAndWait(IProtectedContext context, DataContainerReference container, bool save)
        {
            Workbench.SystemOf(container).Editor.Stop();
            Workbench.Log("ExitSimulationEditor", container);
        }
    }

    /// <summary>Previews the assembled geometry; a model set to fail (Workbench "fail preview") fails.</summary>
    public static class PreviewGeometry
    {
        public static void InvokeAndWait(IProtectedContext context, DataContainerReference container)
        {
            if (Workbench.Of(container).FailPreview)
                throw new CommandFailedException("Preview failed", new InvalidOperationException("The geometry of " + container.Name + " can't be assembled."));
            Workbench.Log("PreviewGeometry", container);
        }
    }

    public static class ReleaseLicense
    {
        public static void InvokeAndWait(IProtectedContext context, DataContainerReference container) => Workbench.Log("ReleaseLicense", container);
    }

    public static class MigrateLegacyACPWorkFlow
    {
        public static void InvokeAndWait(IProtectedContext context, ProgressMonitor monitor, DataContainerReference container) => Workbench.Log("MigrateLegacyACPWorkFlow", container);
    }

    /// <summary>Writes the model to a file, here a text file that names it.</summary>
    public static class Export
    {
        public static void InvokeAndWait(IProtectedContext context, DataContainerReference container, string path)
        {
            File.WriteAllText(path, container.Name);
            Workbench.Log("Export", container, "to", path);
        }
    }

    public static class ImportLegacyDatabase
    {
        public static void InvokeAndWait(IProtectedContext context, string path, bool append, string systemName, DataContainerReference target)
            => Workbench.Log("ImportLegacyDatabase " + path + " (model of " + File.ReadAllText(path) + ")");
    }

    public static class SetIsSetupOnly
    {
        public static void InvokeAndWait(IProtectedContext context, DataReference entity, bool setupOnly) => Workbench.SetValue(entity, "IsSetupOnly", setupOnly);
    }
}

namespace Melmedex.Simulation.Core.Commands.ApplicationControl
{
    public static class UpdateCADUnitSystem
    {
        public static void InvokeAndWait(IProtectedContext context, ProgressMonitor monitor, DataContainerReference container) => Workbench.Log("UpdateCADUnitSystem", container);
    }
}

namespace Melmedex.Simulation.Core.Commands.Duplicate
{
    /// <summary>Duplicates the system of each environment into a new system of the same type.</summary>
    public static class InternalMultiSystemDuplicate
    {
        public static List<DataReference> InvokeAndWait(IProtectedContext context, ProgressMonitor monitor, DataContainerReference model, List<int> environmentIds,
            List<DataReference> references, Dictionary<DataContainerReference, DataContainerReference> containerMap, Dictionary<DataContainerReference, DataContainerReference> sourceMap)
        {
            var created = new List<DataReference>();
            foreach (int id in environmentIds)
            {
                var source = Workbench.Project.Systems.First(s => s.Cell("Setup")?.Entities.Any(e => e.Type == "SimulationSetup" && (int)e.Properties["EnvironmentId"] == id) == true);
                string label = source.Label + " Copy";
                for (int n = 2; Workbench.Project.Systems.Any(s => s.Label == label); n++)
                    label = source.Label + " Copy " + n;
                var copy = Workbench.AddSystem(label, source.Type.AnalysisType, source.Type.PhysicsType, source.Type.SolverType);
                Workbench.Log("InternalMultiSystemDuplicate", model, "environment " + id, "to", label);
                created.Add(copy.Ref);
            }
            return created;
        }
    }
}

namespace Melmedex.Simulation.Core.Commands.Duplicate.DuplicateMultiSystemHelpers
{
    public static class MultiSystemDuplicateCommand
    {
        /// <summary>The environment ids of the solutions' setups whose system shares its model with another system.</summary>
        public static List<int> GetEnvironmentIdsFromSolutionContainers(IEnumerable<DataContainerReference> solutions, IQueryContext context)
        {
            var ids = new List<int>();
            foreach (var sys in solutions.Select(Workbench.SystemOf))
            {
                var model = sys.Cell("Model").Component;
                bool shared = model.Properties["DataSharedFrom"] != null
                    || Workbench.Project.Containers.Any(c => c.Component.Properties["DataSharedFrom"] == model);
                if (shared)
                    ids.Add((int)sys.Cell("Setup").Entities.First(e => e.Type == "SimulationSetup").Properties["EnvironmentId"]);
            }
            return ids;
        }
    }
}

namespace Melmedex.Simulation.GUI.Common.Utilities
{
    public static class ModelSourceHelper
    {
        public static DummyModelDataObject GetDummyModelDataObject(IQueryContext context, DataContainerReference model)
            => model == null ? null : Core.Addin.GetDataObject<DummyModelDataObject>(context.Project.GetContainerObject(model, Core.DataModel.StringConstants.SimulationStringConstants.szMagicKey));
    }
}
