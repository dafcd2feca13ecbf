/*
 * Answers whether the read-only and normal edit operations on model, enhanced-model, setup,
 * solution and result containers are shown and enabled. Each container kind has a selection test,
 * an editing test that rejects containers under a design-point update, and read-only and
 * normal-mode tests. The read-only and normal-mode tests resolve the container from the view and
 * call one of two shared private checks. Both shared checks walk from the container to its
 * system's SimulationModel container, then to the MechanicalModel entity and its
 * SimulationConnection. They decide from whether that connection is running with a UI and whether
 * its start settings count as read-only.
 */
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;

using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.Commands;

namespace Melmedex.Simulation.GUI;

/// <summary>
/// Holds no state. Every member is static, and each query resolves its container from the view
/// again on every call.
/// </summary>
public class ReadOnlyModeHelpers
{
    /// <summary>
    /// Check if model can be started in read-only mode.
    /// </summary>
    /// <param name="context">Context for querying.</param>
    /// <param name="containerReference">Data container reference.</param>
    /// <returns>true if model can be started in read-only mode otherwise false.</returns>
    private static bool AllowEditInReadOnlyModeForContainer(IQueryContext context, DataContainerReference containerReference)
    {
        var modelState = StateHelper.GetCellState(context, containerReference);
        // A stale or unknown cell state refuses read-only mode before any lookup. Every other
        // state goes on to the connection checks.
        if (modelState == ProjectSchematic.State.Stale || modelState == ProjectSchematic.State.Unknown)
        {
            return false;
        }

        DataContainerReference dcr = null;
        // A SimulationModel container is used as it is. Any other container is mapped to its
        // owning system and then to that system's SimulationModel container.
        if (context.Project.GetContainerType(containerReference) != "Melmedex.Simulation.Core.Addin:SimulationModel")
        {
            var systemDataReference = ProjectHierarchyHelpers.GetSystemForContainer(context, containerReference);
            if (systemDataReference != null)
            {
                dcr = ProjectHierarchyHelpers.GetDataContainerReferenceByContainerType("Melmedex.Simulation.Core.Addin:SimulationModel", context,
                    systemDataReference);
            }
            // A container with no owning system, or a system with no SimulationModel container,
            // ends here with false.
            if (dcr == null)
            {
                return false;
            }
        }
        else
        {
            dcr = containerReference;
        }

        // The helper is built on the ambient command context from CurrentContext, not on the query
        // context passed in. It finds the MechanicalModel entity in the SimulationModel container,
        // then the SimulationConnection entity in that entity's container.
        var dataSourceHelper = new DataSourceHelper(CurrentContext.AsCommandContext);
        var model = dataSourceHelper.GetEntity(dcr, "MechanicalModel");
        if (model == null)
        {
            return false;
        }

        var connectionDataReference = dataSourceHelper.GetEntity(model.Container, "SimulationConnection");
        if (connectionDataReference == null)
        {
            return false;
        }

        // If the model entity, the connection entity or the connection object is missing,
        // read-only mode is refused. The normal-mode check treats the same gaps as allowed.
        var connection = Core.Addin.GetSimulationConnectionObject(context, connectionDataReference);
        if (connection == null)
        {
            return false;
        }
        //If model is not running we can start in read-only mode.
        if (connection.IsRunning())
        {
            //If the model is running in command line mode we cannot connect to it.
            if (!connection.IsRunningUI())
            {
                // A session that runs without a UI refuses read-only mode.
                return false;
            }

            //  Display in Mechanical -> Use Normal Mode
            //  Display as Read-Only in Mechanical -> Use Read-Only Mode
            //  Do not display in Mechanical -> Use Read-Only Mode

            var processConnection = connection.ProcessConnection;
            // A running UI session passes only when IsReadOnlyMode classifies its start mode,
            // read-only flag and hidden flag as read-only.
            if (!Core.Addin.IsReadOnlyMode(processConnection.SimulationStartMode, processConnection.StartAsReadOnly, processConnection.IsHidden))
            {
                return false;
            }
        }

        // Reached when the connection is stopped, or when it runs with a UI in a read-only start
        // mode. Example: a stale cell returns false at once, while a current cell whose connection
        // is stopped arrives here and returns true.
        return true;
    }
    /// <summary>
    /// Counterpart for the normal-mode operation. It returns false only when no SimulationModel
    /// container is found through the owning system, or when a connection runs with a UI in a
    /// read-only start mode. It skips the cell-state test and always goes through the system, even
    /// when given a SimulationModel container.
    /// </summary>
    private static bool AllowEditInNormalModeForContainer(IQueryContext context, DataContainerReference containerReference)
    {
        DataContainerReference dcr = null;
        var systemDataReference = ProjectHierarchyHelpers.GetSystemForContainer(context, containerReference);
        if (systemDataReference != null)
        {
            dcr = ProjectHierarchyHelpers.GetDataContainerReferenceByContainerType("Melmedex.Simulation.Core.Addin:SimulationModel", context,
                systemDataReference);
        }
        if (dcr == null)
        {
            return false;
        }

        var dataSourceHelper = new DataSourceHelper(CurrentContext.AsCommandContext);
        var model = dataSourceHelper.GetEntity(dcr, "MechanicalModel");
        // A missing model entity, connection entity or connection object falls through to true
        // instead of refusing.
        if (model != null)
        {
            var connectionDataReference = dataSourceHelper.GetEntity(model.Container, "SimulationConnection");
            if (connectionDataReference != null)
            {
                var connection = Core.Addin.GetSimulationConnectionObject(context, connectionDataReference);
                // Only a live UI session is inspected, so a stopped or command-line session never
                // blocks normal mode.
                if (connection != null && connection.IsRunning() && connection.IsRunningUI())
                {
                    //  Use normal mode if already running in Read-Only mode for:
                    //  Display in Mechanical -> Use Normal Mode
                    //  Display as Read-Only in Mechanical -> Use Read-Only Mode
                    //  Do not display in Mechanical -> Use Read-Only Mode

                    var processConnection = connection.ProcessConnection;
                    // A UI session already started read-only refuses normal mode, the reverse of
                    // the test in the read-only check.
                    if (Core.Addin.IsReadOnlyMode(processConnection.SimulationStartMode, processConnection.StartAsReadOnly, processConnection.IsHidden))
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }


    /// <summary>
    /// Selection tests only drive visibility. Each one reports whether the view's selection is a
    /// container of one kind.
    /// </summary>
    internal static bool IsResultContainerSelected(GuiInformationContext guiInformation)
    {
        return (Addin.IsSimulationResultsContainerSelected(guiInformation.View, guiInformation.QueryContext.Project));
    }

    /// <summary>
    /// An unresolvable container, or one whose design-point update is running, disables editing.
    /// The solution and setup variants below follow the same rule.
    /// </summary>
    internal static bool IsEditingAllowedForResult(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var container = Addin.GetResultDataContainer(guiInformation.View, context.Project);
        if (container == null)
        {
            return false;
        }
        return !Core.Addin.IsRunningDesignPointUpdate(context, container);
    }

    /// <summary>
    /// Determines if it is allowed to edit in Read-Only mode.
    /// </summary>
    internal static bool AllowEditInReadOnlyForResult(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        // The container is resolved again here, so a null container also yields false, although in
        // the shown operations the editing test has already returned on null.
        var srcContainer = Addin.GetResultDataContainer(guiInformation.View, context.Project);
        if (srcContainer == null)
        {
            return false;
        }
        return AllowEditInReadOnlyModeForContainer(context, srcContainer);
    }

    /// <summary>
    /// Normal-mode counterpart for results. It is false when no SimulationModel container is
    /// reachable or when the session runs read-only.
    /// </summary>
    internal static bool AllowEditInNormalModeForResult(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var container = Addin.GetResultDataContainer(guiInformation.View, context.Project);
        if (container == null)
        {
            return false;
        }
        return AllowEditInNormalModeForContainer(context, container);
    }

    internal static bool IsSolutionContainerSelected(GuiInformationContext guiInformation)
    {
        return (Addin.IsSimulationSolutionContainerSelected(guiInformation.View, guiInformation.QueryContext.Project));
    }
    internal static bool IsEditingAllowedForSolution(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var container = Addin.GetSolutionDataContainer(guiInformation.View, context.Project);
        if (container == null)
        {
            return false;
        }
        return !Core.Addin.IsRunningDesignPointUpdate(context, container);
    }

    /// <summary>
    /// Same pattern as the result variant: resolve the solution container, return false on null,
    /// otherwise ask the shared read-only check.
    /// </summary>
    internal static bool AllowEditInReadOnlyForSolution(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var srcContainer = Addin.GetSolutionDataContainer(guiInformation.View, context.Project);
        if (srcContainer == null)
        {
            return false;
        }
        return AllowEditInReadOnlyModeForContainer(context, srcContainer);
    }

    internal static bool AllowEditInNormalModeForSolution(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var container = Addin.GetSolutionDataContainer(guiInformation.View, context.Project);
        if (container == null)
        {
            return false;
        }
        return AllowEditInNormalModeForContainer(context, container);
    }


    internal static bool IsSetupContainerSelected(GuiInformationContext guiInformation)
    {
        return (Addin.IsSimulationSetupContainerSelected(guiInformation.View, guiInformation.QueryContext.Project));
    }
    internal static bool IsEditingAllowedForSetup(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var container = Addin.GetSetupDataContainer(guiInformation.View, context.Project);
        if (container == null)
        {
            return false;
        }
        return !Core.Addin.IsRunningDesignPointUpdate(context, container);
    }

    /// <summary>
    /// Setup variant of the same pattern. The shared check decides, and only a missing container
    /// short-circuits.
    /// </summary>
    internal static bool AllowEditInReadOnlyForSetup(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var srcContainer = Addin.GetSetupDataContainer(guiInformation.View, context.Project);
        if (srcContainer == null)
        {
            return false;
        }
        return AllowEditInReadOnlyModeForContainer(context, srcContainer);
    }

    internal static bool AllowEditInNormalModeForSetup(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var container = Addin.GetSetupDataContainer(guiInformation.View, context.Project);
        if (container == null)
        {
            return false;
        }
        return AllowEditInNormalModeForContainer(context, container);
    }

    internal static bool IsEnhancedModelContainerSelected(GuiInformationContext guiInformation)
    {
        return (Addin.IsSimulationEnhancedModelContainerSelected(guiInformation.View, guiInformation.QueryContext.Project));
    }
    /// <summary>
    /// Adds one rule to the design-point test. When the view yields a single selected DataReference
    /// that the project schematic reports as a shared component, editing is disabled.
    /// </summary>
    internal static bool IsEditingAllowedForEnhancedModel(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var container = Addin.GetEnhancedModelContainer(guiInformation.View, context.Project);
        if (container == null)
        {
            return false;
        }
        if (Core.Addin.IsRunningDesignPointUpdate(context, container))
        {
            return false;
        }

        // When no DataReference is returned, the shared-component query is skipped and editing is
        // allowed.
        var dataReference = guiInformation.View.GetSingleUISelection<DataReference>();
        if (dataReference != null)
        {
            if (ProjectSchematic.Queries.IsComponentSharedQuery.InvokeAndWait(context, dataReference))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Feeds the enhanced-model container into the shared read-only check, including its cell-state
    /// and connection tests.
    /// </summary>
    internal static bool AllowEditInReadOnlyForEnhancedModel(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var srcContainer = Addin.GetEnhancedModelContainer(guiInformation.View, context.Project);
        if (srcContainer == null)
        {
            return false;
        }
        return AllowEditInReadOnlyModeForContainer(context, srcContainer);
    }

    internal static bool AllowEditInNormalModeForEnhancedModel(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var container = Addin.GetEnhancedModelContainer(guiInformation.View, context.Project);
        if (container == null)
        {
            return false;
        }
        return AllowEditInNormalModeForContainer(context, container);
    }


    internal static bool IsModelContainerSelected(GuiInformationContext guiInformation)
    {
        return (Addin.IsSimulationModelContainerSelected(guiInformation.View, guiInformation.QueryContext.Project));
    }
    /// <summary>
    /// Same rule as the enhanced-model variant: a missing container, a running design-point update
    /// or a shared selected component returns false.
    /// </summary>
    internal static bool IsEditingAllowedForModel(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var container = Addin.GetModelDataContainer(guiInformation.View, context.Project);
        if (container == null)
        {
            return false;
        }
        if (Core.Addin.IsRunningDesignPointUpdate(context, container))
        {
            return false;
        }

        // The shared-component query runs only for a non-null single selection.
        var dataReference = guiInformation.View.GetSingleUISelection<DataReference>();
        if (dataReference != null)
        {
            if (ProjectSchematic.Queries.IsComponentSharedQuery.InvokeAndWait(context, dataReference))
            {
                return false;
            }
        }

        return true;
    }

    internal static bool AllowEditInReadOnlyForModel(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var srcContainer = Addin.GetModelDataContainer(guiInformation.View, context.Project);
        if (srcContainer == null)
        {
            return false;
        }
        return AllowEditInReadOnlyModeForContainer(context, srcContainer);
    }

    /// <summary>
    /// Normal-mode counterpart for model containers, built on the shared normal-mode check.
    /// </summary>
    internal static bool AllowEditInNormalModeForModel(GuiInformationContext guiInformation)
    {
        var context = guiInformation.QueryContext;
        var container = Addin.GetModelDataContainer(guiInformation.View, context.Project);
        if (container == null)
        {
            return false;
        }
        return AllowEditInNormalModeForContainer(context, container);
    }
}
