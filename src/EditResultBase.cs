/*
 * Runs the shared flow for editing a results container. Invoke gets the container from
 * GetContainer, by default the selected results container, and hands it to EditResultOperation.
 * That method checks the system for pending upstream refreshes, may ask the user, and returns
 * early when no upstream solution container is found. It then locks the results container, starts
 * the editor, and refreshes the first component of the model, setup, solution and results
 * containers in that order before running the subclass's InvokeCommand. Afterwards the whole
 * system is filtered on the schematic and cell IDs are updated for the results container.
 */
using System;
using System.Collections.Generic;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.Commands;
using Melmedex.Simulation.GUI.Common.Utilities;
using Melmedex.UI;
using Melmedex.UI.Attributes;
using Melmedex.UI.Interfaces;
using Melmedex.ProjectSchematic.Commands;
using Melmedex.ProjectSchematic.Queries;
using Melmedex.ProjectSchematic.View;
using Melmedex.Utilities;

namespace Melmedex.Simulation.GUI
{
    /// <summary>
    /// Represents the implementation of the edit results command.
    /// </summary>
    public abstract class EditResultBase : IGuiOperation, IGuiOperationContainer
    {
        /// <summary>
        /// Text shown in the status bar while EditResultOperation runs.
        /// </summary>
        protected abstract string GetStatusbarMessage();

        /// <summary>
        /// Performs the edit inside the editor lock, after any refresh has completed without
        /// throwing.
        /// </summary>
        protected abstract void InvokeCommand(GuiOperationContext context, DataContainerReference resultDataContainer);

        protected abstract void UpdateGuiInformation(GuiInformationContext guiInformation);

        /// <summary>
        /// operation only attributes the status message. The early return on a missing solution
        /// container happens before any lock and also skips the schematic update.
        /// </summary>
        public void EditResultOperation(GuiOperationContext context, DataContainerReference resultDataContainer, IGuiOperation operation)
        {
            string statusbarMessage = GetStatusbarMessage();
            using (new StatusBarMessageHelper(context, operation, statusbarMessage))
            {
                var dataSource = new DataSourceHelper(context.CommandContext);

                var system = ProjectHierarchyHelpers.GetSystemForContainer(context.CommandContext, resultDataContainer);
                var containers = ProjectHierarchyHelpers.GetAllMechanicalContainersInSystem(context.CommandContext, system);
                // A refresh is needed only if an upstream container requires one; if the prompt is
                // shown and the user declines, the flag is cleared and the edit proceeds without
                // refreshing.
                bool isRefreshNeeded = false;
                if (StateHelper.IsAnyUpstreamContainerRefreshRequired(context.CommandContext, containers, resultDataContainer))
                {
                    isRefreshNeeded = true;

                    if (UIHelpers.ShouldPromptUserToRefreshContainers(context, Addin.ParameterValueRefreshPending, containers) &&
                        !UIHelpers.PromptToRefreshUpstreamData())
                    {
                        isRefreshNeeded = false;
                    }
                }

                // Looked up after the refresh prompt, so the user may be asked before the method
                // returns here with nothing else done.
                var solutionContainer = dataSource.GetSourceContainer(resultDataContainer, "Melmedex.Simulation.Core.Addin:SimulationSolution", false);
                if (solutionContainer == null)
                {
                    return;
                }
                using (new EditorLocker(context.CommandContext, resultDataContainer))
                {
                    if (isRefreshNeeded)
                    {
                        // The model container is looked up only when a refresh will run; it is the
                        // one validated, refreshed first, and exited on failure.
                        var dcr = dataSource.GetSourceContainer(resultDataContainer, "Melmedex.Simulation.Core.Addin:SimulationModel", false);
                        Addin.VerifyUpstreamContainerStatesValidForRefreshForMultipleDownstreamContainers(
                            context.CommandContext, new List<DataContainerReference>() { dcr });

                        // opening/closing Mechanical using 'Start..' and 'Exit..' cnnot be recorded in session command file(.wbjn).
                        using (context.CommandContext.DisableRecording())
                        {
                            StartSimulationEditor.InvokeAndWait(context.CommandContext, resultDataContainer, false, true, false);
                        }

                        // Refreshes go model, setup, solution, results; each refreshes only the
                        // first component of its container and skips an empty list.
                        try
                        {
                            var components = GetComponentsForContainerQuery.InvokeAndWait(context.CommandContext, dcr, false);
                            if (components.Count > 0)
                            {
                                RefreshComponentCommand.InvokeAndWait(context.CommandContext, components[0]);
                            }

                            var setupContainer = dataSource.GetSourceContainer(resultDataContainer, "Melmedex.Simulation.Core.Addin:SimulationSetup", false);
                            components = GetComponentsForContainerQuery.InvokeAndWait(context.CommandContext, setupContainer, false);
                            if (components.Count > 0)
                            {
                                RefreshComponentCommand.InvokeAndWait(context.CommandContext, components[0]);
                            }

                            components = GetComponentsForContainerQuery.InvokeAndWait(context.CommandContext, solutionContainer, false);
                            if (components.Count > 0)
                            {
                                RefreshComponentCommand.InvokeAndWait(context.CommandContext, components[0]);
                            }
                            components = GetComponentsForContainerQuery.InvokeAndWait(context.CommandContext, resultDataContainer, false);
                            if (components.Count > 0)
                            {
                                RefreshComponentCommand.InvokeAndWait(context.CommandContext, components[0]);
                            }
                        }
                        catch (CommandFailedException ex)
                        {
                            // At the first inner exception that wraps a RefreshFailedException,
                            // the editor for the model container is exited and the loop stops. The
                            // original exception is rethrown in every case, so InvokeCommand and
                            // the schematic update are not reached.
                            foreach (Exception exception in ex.InnerExceptions)
                            {
                                if (exception.InnerException is RefreshFailedException)
                                {
                                    using (context.CommandContext.DisableRecording())
                                    {
                                        ExitSimulationEditor.InvokeAndWait(context.CommandContext, dcr, false);
                                        break;
                                    }
                                }
                            }
                            throw;
                        }
                    }

                    // Still inside the lock, so the results container stays locked while the
                    // command runs.
                    InvokeCommand(context, resultDataContainer);
                }

                // Filters by the system found at the start rather than searching the schematic for
                // a selected component.
                var filter = new FilterAnalysisEvent(context.CommandContext, system);
                filter.FilterAnalysis();
                CellUIDisplayHelper.UpdateCellIdProperties(context.CommandContext, context.View as ProjectSchematicView, resultDataContainer);
            }
        }

        /// <summary>
        /// Virtual so a subclass can target another container; a null result makes Invoke return
        /// without a status message.
        /// </summary>
        protected virtual DataContainerReference GetContainer(GuiOperationContext context)
        {
            return Addin.GetResultDataContainer(context.View, context.Project);
        }

        #region IGuiOperation Implementation

        /// <summary>
        /// Invokes this operation with the specified context.
        /// </summary>
        /// <param name="context">The context.</param>
        public void Invoke(GuiOperationContext context)
        {
            DataContainerReference resultDataContainer = GetContainer(context);

            if (resultDataContainer == null)
            {
                return;
            }

            EditResultOperation(context, resultDataContainer, this);
        }

        /// <summary>
        /// Gets called when the UI is updated for this context.
        /// </summary>
        public void GuiItemCallBack(GuiInformationContext guiInformation)
        {
            UpdateGuiInformation(guiInformation);
        }

        #endregion
    }
}
