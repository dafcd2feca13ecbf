/*
 * Creates Design Validation Systems from the result cell of a "Structural Optimization (MELMEDEX)"
 * system. Invoke collects the solution containers of upstream systems by walking sources
 * recursively, and asks the multi-system duplicate helper for the environment ids they share. It
 * duplicates the model's simulations for those environments, then links the new system's geometry
 * or model component to the optimization component as a source. Subclasses pick the transfer mode
 * by calling the protected Invoke with transferLinkGeometry; the public Invoke does nothing.
 * GuiItemCallBack repeats the lookup for the first upstream solution only and enables the item
 * only when the upstream editor is not busy.
 */
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Locale;
using Melmedex.Simulation.Core;
using Melmedex.UI;
using Melmedex.UI.Interfaces;
using System.Linq;
using System.Collections.Generic;
using Melmedex.ProjectSchematic.Queries;
using Melmedex.ProjectSchematic.Commands;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core.DataModel;
using Melmedex.Simulation.Core.Queries;
using Melmedex.Utilities;

namespace Melmedex.Simulation.GUI
{
    /// <summary>
    /// TransferToDesignValidationSystem Gui Operation class. Transfers model information and materials from an upstream Mechanical cell
    /// into a new Design Validation System cell.
    /// </summary>

    public class TransferToDesignValidationSystem : IGuiOperation
    {
        public virtual void Invoke(GuiOperationContext context)
        {
        }

        protected void Invoke(GuiOperationContext context, bool transferLinkGeometry)
        {
            // The progress monitor cannot be interrupted or aborted, and both the duplicate and
            // add-source commands share it.
            var progressMonitor = new UI.ProgressMonitor
            {
                CanInterrupt = false,
                CanAbort = false,
                CommandContext = context.CommandContext,
                TaskStatus = Message.Format("Creating Design Validation Systems")
            };

            // Duplicate simulations on Environments only containing upstream setups
            var resultsContainer = Melmedex.Simulation.GUI.Addin.GetResultDataContainer(context.View, context.View.Project);
            // The model container and the owning system both come from the selected results
            // container. The system's name keeps the optimization system itself out of the
            // upstream search.
            var modelSemContainer = Melmedex.Simulation.Core.Addin.GetModelContainer(context.CommandContext, resultsContainer);
            var structuralOptimizationSystem = ProjectHierarchyHelper.GetSystemForContainer(context.CommandContext, resultsContainer);

            var solutionContainers = GetAllSolutionContainersOfUpstreamSystems(context.CommandContext, resultsContainer, structuralOptimizationSystem.Name);

            var environmentIdsIntersecting = Melmedex.Simulation.Core.Commands.Duplicate.DuplicateMultiSystemHelpers.MultiSystemDuplicateCommand.GetEnvironmentIdsFromSolutionContainers(solutionContainers.ToList(), context.CommandContext);

            // With no shared environments, or when duplication returns null, an informational
            // message is published and nothing is created.
            if (environmentIdsIntersecting.Count == 0)
            {
                ThrowInformationalMessageForFailure();
                return;
            }

            // Duplicates from the model container for the shared environment ids. The first
            // element of the returned list is treated as the new analysis.
            var newManualSims = Melmedex.Simulation.Core.Commands.Duplicate.InternalMultiSystemDuplicate.InvokeAndWait(
                context.CommandContext,
                progressMonitor,
                modelSemContainer,
                environmentIdsIntersecting,
                new List<DataReference>(),
                new Dictionary<DataContainerReference, DataContainerReference>(),
                new Dictionary<DataContainerReference, DataContainerReference>()
                );


            if (newManualSims == null)
            {
                ThrowInformationalMessageForFailure();
                return;
            }
            // The optimization system's own geometry, used only as the preference source in
            // geometry mode; it may be null.
            var linkedGeom = ProjectHierarchyHelpers.GetSimulationDataReference("Geometry", context.CommandContext, structuralOptimizationSystem);
            var newestAnalysis = newManualSims.First();

            var simGeom = ProjectHierarchyHelpers.GetSimulationDataReference("Geometry", context.CommandContext, newestAnalysis);
            var model = ProjectHierarchyHelpers.GetSimulationDataReference("MechanicalModel", context.CommandContext, newestAnalysis);

            // These are the master components for the optimization results, the new geometry and
            // the new model. Before either transfer mode runs, the new geometry component is reset
            // and its external transfer connections are removed.
            var structOptComponent = GetMasterComponentForContainerQuery.InvokeAndWait(resultsContainer);
            var simComponent = GetMasterComponentForContainerQuery.InvokeAndWait(simGeom.Container);
            var mechModelComp = GetMasterComponentForContainerQuery.InvokeAndWait(model.Container);

            ResetComponentCommand.InvokeAndWait(simComponent);
            DeleteExternalTransferConnectionsCommand.InvokeAndWait(simGeom.Container);
            // Geometry mode first copies geometry preferences from the optimization system's
            // geometry container, when there is one. It then adds the optimization component as a
            // source of the new geometry component. Model mode adds it as a source of the new
            // model component instead.
            if (transferLinkGeometry)
            {
                if (linkedGeom != null)
                {
                    var copyGeometryPreferencesArgs = new ArgumentDictionary
                    {
                        { "SourceContainer",  linkedGeom.Container },
                        { "TargetContainer",  simGeom.Container},
                    };
                    // Need to copy geometry preferences before transferring geometry
                    context.CommandContext.InvokeAsync("DesignModeler.CopyGeometryPreferences", copyGeometryPreferencesArgs).Wait();
                }
                AddSourceToComponentCommand.InvokeAndWait(context.CommandContext, progressMonitor, structOptComponent, simComponent);
            }
            else
            {
                AddSourceToComponentCommand.InvokeAndWait(context.CommandContext, progressMonitor, structOptComponent, mechModelComp);
            }
        }

        /// <summary>
        /// Visible only for a selected result container of a "Structural Optimization (MELMEDEX)"
        /// system whose first upstream solution shares environments. Enabled additionally requires
        /// the editor not to be busy.
        /// </summary>
        public virtual void GuiItemCallBack(GuiInformationContext context)
        {
            // Both flags start false, so every early return leaves the item hidden and disabled.
            context.Visible = false;
            context.Enabled = false;

            var resultsContainer = Addin.GetResultDataContainer(context.View, context.View.Project);
            if (resultsContainer == null)
                return;

            // The system type Id comes from the first result of GetSystemType for the results
            // container.
            var systemTypeId = DataModelHelper.GetProperty<string>(context.QueryContext, Melmedex.Simulation.Core.Queries.GetSystemType.InvokeAndWait(context.QueryContext, resultsContainer).TryFirst(), "Id");

            if (!ReadOnlyModeHelpers.IsResultContainerSelected(context) || systemTypeId != "Structural Optimization (MELMEDEX)")
                return;
            var structureOptSystem = ProjectHierarchyHelper.GetSystemForContainer(context.QueryContext, resultsContainer);
            var upstreamSolutions = GetSolutionContainersOfUpstreamSystems(context.QueryContext, resultsContainer, structureOptSystem.Name);

            if (!upstreamSolutions.Any())
                return;

            var upstreamSolution = upstreamSolutions.First();
            // Only the first upstream solution found is checked here, while Invoke passes all of
            // them to the same helper.
            var environmentIdsIntersecting = Melmedex.Simulation.Core.Commands.Duplicate.DuplicateMultiSystemHelpers.MultiSystemDuplicateCommand.GetEnvironmentIdsFromSolutionContainers(new[] { upstreamSolution }, context.QueryContext);
            if (environmentIdsIntersecting.Count == 0)
            {
                return;
            }
            context.Visible = true;

            // When the Mechanical is busy, cannot run the create system command
            var system = ProjectHierarchyHelpers.GetSystemForContainer(context.QueryContext, upstreamSolution);
            // The connection is looked up for the upstream solution's system. When it is running
            // and the editor signals busy by throwing ApplicationBusyException, the item stays
            // visible but disabled.
            var simConnection = Melmedex.Simulation.Core.Addin.GetSimulationConnectionObject(context.QueryContext, system, upstreamSolution);
            if (simConnection.IsRunning())
            {
                try
                {
                    simConnection.MechanicalApplicationApi.ThrowBusyExceptionIfMechanicalEditorBusy();
                }
                catch (ApplicationBusyException)
                {
                    return;
                }
            }
            context.Enabled = true;
        }

        private static List<DataContainerReference> GetAllSolutionContainersOfUpstreamSystems(IQueryContext context, DataContainerReference container, string sourceSystemName)
        {
            // Materializes the lazy enumeration into a list.
            return GetSolutionContainersOfUpstreamSystems(context, container, sourceSystemName).ToList();
        }

        /// <summary>
        /// A lazy iterator. It first yields every container of each direct source whose key is
        /// "SimulationSolutionDataInternal" and whose system name differs from sourceSystemName. It
        /// then recurses into the first container of every source, whatever its key, so deeper
        /// upstream solutions follow nearer ones. For example, with A feeding B feeding the
        /// optimization system through that key, it yields B's solution containers, then A's. The
        /// sources query uses CurrentContext.AsQueryContext, while system lookups use the passed
        /// context.
        /// </summary>
        private static IEnumerable<DataContainerReference> GetSolutionContainersOfUpstreamSystems(IQueryContext context, DataContainerReference container, string sourceSystemName)
        {
            var solutions = GetSourcesForContainerQuery.InvokeAndWait(CurrentContext.AsQueryContext, container);
            foreach (var solution in solutions)
            {
                var system = ProjectHierarchyHelper.GetSystemForContainer(context, solution.Value.TryFirst());
                if (solution.Key != "SimulationSolutionDataInternal" || system.Name == sourceSystemName)
                    continue;
                foreach (var containerReference in solution.Value)
                    yield return containerReference;
            }
            // With no sources the recursion ends here.
            if (!solutions.Any())
                yield break;
            foreach (var solution in solutions)
            {
                var sourceContainer = solution.Value.TryFirst();
                foreach (var containerReference in GetSolutionContainersOfUpstreamSystems(context, sourceContainer, sourceSystemName))
                    yield return containerReference;
            }
        }


        private static bool DoesContainingSystemContainGeometry(DataContainerReference solutionContainer, IQueryContext context)
        {
            var system = ProjectHierarchyHelper.GetSystemForContainer(context, solutionContainer);
            var geometry = ProjectHierarchyHelpers.GetSimulationDataReference("Geometry", context, system);
            return geometry != null;
        }


        /// <summary>
        /// Publishes an informational message instead of throwing; callers return right after it.
        /// </summary>
        private static void ThrowInformationalMessageForFailure()
        {
            ErrorHelper.PublishInfoMessage(Message.Format("In order to create a Validation System, the Structural Optimization system must: have an upstream system with which it shares both a Model and Geometry cell, and have the Solution cell of that upstream system link into the Structural Optimization system's Setup cell."));
        }
    }
}
