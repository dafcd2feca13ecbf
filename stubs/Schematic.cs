// Stands in for the Melmedex workbench host's project schematic (Melmedex.ProjectSchematic.*):
// cell states, the schematic view, and the component commands and queries over the in-memory
// project of Workbench.cs. Commands that drive the solver or editor add a journal line. Not the
// real workbench.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Host;
using Melmedex.UI;

namespace Melmedex.ProjectSchematic
{
    public enum State
    {
        UpToDate,
        RefreshRequired,
        ParameterSendNeeded,
        Updating,
        UpstreamPending,
        AttentionRequired,
        Stale,
        Unknown
    }
}

namespace Melmedex.ProjectSchematic.View
{
    public sealed class ProjectSchematicView : Melmedex.UI.Views.View
    {
        /// <summary>The column letter of each system; cell IDs are the letter and the row.</summary>
        public readonly Dictionary<DataReference, string> CoordinateMap = new Dictionary<DataReference, string>();

        public ImageCollection Images { get; } = new ImageCollection();
    }

    /// <summary>Images by name; the headless stand-in hands on the name itself.</summary>
    public sealed class ImageCollection
    {
        public string this[string name] => name;
    }

    /// <summary>The cell IDs shown in the schematic ("A3") and the cache of containers that carry one.</summary>
    public static class CellUIDisplayHelper
    {
        public static void UpdateCellIdProperties(IProtectedContext context, ProjectSchematicView view, DataContainerReference container)
        {
            if (view == null)
                return;
            foreach (var sys in Workbench.Project.Systems)
                for (int row = 0; row < sys.Cells.Count; row++)
                {
                    var c = sys.Cells[row];
                    if (container != null && c.Ref != container)
                        continue;
                    c.Component.Properties["CellId"] = view.CoordinateMap[sys.Ref] + (row + 2);
                    Workbench.CellIdCache[c.Name] = c.Ref;
                }
        }

        public static DataContainerReference GetContainerRefForCellID(string name)
            => Workbench.CellIdCache.TryGetValue(name, out var dcr) ? dcr : null;

        public static void RemoveCellID(DataContainerReference container) => Workbench.CellIdCache.Remove(container.Name);
    }
}

namespace Melmedex.ProjectSchematic.Commands
{
    public static class CreateSchematicCommand
    {
        public const string StaticID = "ProjectSchematic";
    }

    public static class RemoveComponentFromProjectCommand
    {
        public static void InvokeAndWait(IProtectedContext context, DataReference component, DataReference system) => Workbench.RemoveComponent(component);
    }

    public static class UpdateComponentCommand
    {
        public static void InvokeAndWait(IProtectedContext context, DataReference component, bool force, object options)
        {
            var c = Workbench.OfComponent(component);
            Workbench.Log("UpdateComponent", c.Ref);
            c.State = State.UpToDate;
        }
    }

    /// <summary>
    /// Refreshes a cell from its sources. A cell set to fail (Workbench "fail refresh") throws the
    /// failure that the workbench reports: a refresh failure with a user-readable reason.
    /// </summary>
    public static class RefreshComponentCommand
    {
        public static void InvokeAndWait(IProtectedContext context, DataReference component)
        {
            var c = Workbench.OfComponent(component);
            if (c.FailRefresh)
            {
                string reason = "The refresh of " + c.Name + " failed.";
                throw new CommandFailedException(reason, new CommandFailedException(reason,
                    new RefreshFailedException(reason, new UserReadableFailureException(reason))));
            }
            Workbench.Log("RefreshComponent", c.Ref);
            if (c.State == State.RefreshRequired || c.State == State.ParameterSendNeeded)
                c.State = State.UpToDate;
        }
    }

    public static class ResetComponentCommand
    {
        public static void InvokeAndWait(DataReference component)
        {
            var c = Workbench.OfComponent(component);
            Workbench.Log("ResetComponent", c.Ref);
            c.State = State.UpToDate;
        }
    }

    /// <summary>Removes the sources that reach the container from other systems.</summary>
    public static class DeleteExternalTransferConnectionsCommand
    {
        public static void InvokeAndWait(DataContainerReference container)
        {
            var c = Workbench.Of(container);
            c.Sources.RemoveAll(s => s.Value.System != c.System);
        }
    }

    public static class AddSourceToComponentCommand
    {
        public static void InvokeAndWait(IProtectedContext context, ProgressMonitor monitor, DataReference source, DataReference target)
        {
            var from = Workbench.OfComponent(source);
            var to = Workbench.OfComponent(target);
            to.Sources.Add(new KeyValuePair<string, Container>(from.Cell + "Data", from));
        }
    }
}

namespace Melmedex.ProjectSchematic.Queries
{
    public static class IsComponentSharedQuery
    {
        public static bool InvokeAndWait(IQueryContext context, DataReference component)
            => component.Properties.TryGetValue("DataSharedFrom", out var from) && from != null;
    }

    public static class IsComponentPendingQuery
    {
        public static bool InvokeAndWait(IQueryContext context, DataReference component)
            => Workbench.OfComponent(component).Pending;
    }

    public static class GetComponentsForContainerQuery
    {
        public static ReadOnlyCollection<DataReference> InvokeAndWait(IQueryContext context, DataContainerReference container, bool includeShared)
            => Workbench.Project.Containers.Where(c => c.Ref == container).Select(c => c.Component).ToList().AsReadOnly();
    }

    public static class GetMasterComponentForContainerQuery
    {
        public static DataReference InvokeAndWait(DataContainerReference container) => Workbench.Of(container).Component;
    }

    /// <summary>The sources of a container, grouped by the kind of data they transfer.</summary>
    public static class GetSourcesForContainerQuery
    {
        public static Dictionary<string, List<DataContainerReference>> InvokeAndWait(IQueryContext context, DataContainerReference container)
            => Workbench.Of(container).Sources.GroupBy(s => s.Key).ToDictionary(g => g.Key, g => g.Select(s => s.Value.Ref).ToList());
    }

    /// <summary>The in-memory project holds no system coupling, so no container is coupled to a server.</summary>
    public static class GetCoupledServerContainerQuery
    {
        public static DataContainerReference InvokeAndWait(IQueryContext context, DataContainerReference container) => null;
    }

    public static class ProjectHierarchyHelper
    {
        public static DataReference GetSystemForContainer(IQueryContext context, DataContainerReference container)
            => Workbench.SystemOf(container)?.Ref;
    }
}

namespace Melmedex.ParameterManager.Queries
{
    public static class GetActiveDesignPointQuery
    {
        public static DataReference InvokeAndWait(IQueryContext context)
            => context.Project.GetDataReferencesByType(Workbench.Project.Schematic.Ref, "DesignPoint").First();
    }
}
