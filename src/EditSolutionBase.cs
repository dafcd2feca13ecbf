/*
 * Base class for GUI operations that edit a solution. Invoke resolves the container through the
 * overridable GetContainer and stops on null. Otherwise InvokeEditSolutionOperation shows a status
 * bar message, decides whether stale upstream data must be refreshed, and locks the solution
 * editor. It then optionally refreshes the model, setup and solution components in that order, and
 * runs the subclass's InvokeCommand. Afterwards it refilters analyses for the system and updates
 * the cell id properties. Subclasses supply the message, the command and the menu state.
 */
using System;
using System.Collections.Generic;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.DataModel;
using Melmedex.Simulation.Core.Commands;
using Melmedex.UI;
using Melmedex.UI.Interfaces;
using Melmedex.UI.Views;
using Melmedex.Utilities;
using Melmedex.ProjectSchematic.Commands;
using Melmedex.ProjectSchematic.Queries;
using Melmedex.ProjectSchematic.View;
using Melmedex.UI.Attributes;
using Melmedex.Core.Commands.Standard;
using Melmedex.Addins.Infrastructure;
using Melmedex.Core.FileManagement;
using System.Xml.XPath;
using System.IO;
using Melmedex.Core.Locale;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Simulation.Core.DataModel.StringConstants;

namespace Melmedex.Simulation.GUI
{
    public abstract class EditSolutionBase : IGuiOperation, IGuiOperationContainer
    {
        /// <summary>
        /// Text shown in the status bar while the operation runs.
        /// </summary>
        protected abstract string GetStatusbarMessage();

        /// <summary>
        /// The subclass's edit; it runs inside the editor lock, after any upstream refresh.
        /// </summary>
        protected abstract void InvokeCommand(GuiOperationContext context,
            DataContainerReference containerReference);

        /// <summary>
        /// Called from GuiItemCallBack to set the item's visibility and enabled state.
        /// </summary>
        protected abstract void UpdateGuiInformation(GuiInformationContext guiInformation);

        public void InvokeEditSolutionOperation(GuiOperationContext context, DataContainerReference solutionContainer,
            IGuiOperation guiOperation)
        {
            string statusBarMessage = GetStatusbarMessage();
            using (new StatusBarMessageHelper(context, guiOperation, statusBarMessage))
            {
                #region Check if upstream containers need a refresh and prompt user to do so

                DataSourceHelper sourceHelper =
                    new DataSourceHelper(context.CommandContext);

                DataReference systemReference = ProjectHierarchyHelpers.GetSystemForContainer(context.CommandContext, solutionContainer);
                List<DataContainerReference> allContainersInSystem = ProjectHierarchyHelpers.GetAllMechanicalContainersInSystem(context.CommandContext, systemReference);
                
                
                // A refresh is needed when any upstream container in the system requires one. The
                // user is asked only when ShouldPromptUserToRefreshContainers says so, and
                // declining skips the refresh. When no prompt is called for, the refresh goes
                // ahead without asking.
                bool isRefreshNeeded = false;
                if (StateHelper.IsAnyUpstreamContainerRefreshRequired(context.CommandContext, allContainersInSystem, solutionContainer))
                {
                    isRefreshNeeded = true;
                    if (UIHelpers.ShouldPromptUserToRefreshContainers(context,
                        Addin.ParameterValueRefreshPending, allContainersInSystem))
                    {
                        if (!UIHelpers.PromptToRefreshUpstreamData()) isRefreshNeeded = false;
                    }
                }

                #endregion

                // The lock covers both the refresh and InvokeCommand, so the command sees the
                // refreshed upstream data.
                using (new EditorLocker(context.CommandContext, solutionContainer))
                {
                    if (isRefreshNeeded)
                    {
                        // Finds the simulation model container that feeds this solution, then
                        // checks that the upstream states allow a refresh.
                        DataContainerReference simulationContainer =
                                sourceHelper.GetSourceContainer(solutionContainer, "Melmedex.Simulation.Core.Addin:SimulationModel", false);
                        Addin.VerifyUpstreamContainerStatesValidForRefreshForMultipleDownstreamContainers(context.CommandContext, ListOperations.Create<DataContainerReference>(simulationContainer));

                        using (context.CommandContext.DisableRecording())
                        {
                            // Starts the simulation editor with recording disabled, so this step
                            // is not recorded with the user's command.
                            StartSimulationEditor.InvokeAndWait(context.CommandContext, solutionContainer, false, true, false);
                        }
                        try
                        {
                            // Only the first component of each container is refreshed, in the
                            // order model, setup, solution; empty containers are skipped.
                            var components =
                                GetComponentsForContainerQuery.InvokeAndWait(context.CommandContext,
                                    simulationContainer, false);
                            if (components.Count > 0)
                            {
                                RefreshComponentCommand.InvokeAndWait(context.CommandContext,
                                    components[0]);
                            }

                            DataContainerReference setupContainer =
                               sourceHelper.GetSourceContainer(solutionContainer, "Melmedex.Simulation.Core.Addin:SimulationSetup", false);

                            components =
                                GetComponentsForContainerQuery.InvokeAndWait(context.CommandContext,
                                    setupContainer, false);
                            if (components.Count > 0)
                            {
                                RefreshComponentCommand.InvokeAndWait(context.CommandContext,
                                    components[0]);
                            }
                            components =
                                GetComponentsForContainerQuery.InvokeAndWait(context.CommandContext,
                                    solutionContainer, false);
                            if (components.Count > 0)
                            {
                                RefreshComponentCommand.InvokeAndWait(context.CommandContext,
                                    components[0]);
                            }
                        }
                        catch (CommandFailedException exception)
                        {
                            // If any inner failure wraps a RefreshFailedException, the editor
                            // started above is closed without recording. The exception is rethrown
                            // in every case, so InvokeCommand and the steps after it do not run.
                            foreach (Exception innerException in exception.InnerExceptions)
                            {
                                if (innerException.InnerException is RefreshFailedException)
                                {
                                    using (context.CommandContext.DisableRecording())
                                    {
                                        ExitSimulationEditor.InvokeAndWait(context.CommandContext, simulationContainer, false);
                                    }
                                    break;
                                }
                            }
                            throw;
                        }
                    }

                    this.InvokeCommand(context, solutionContainer);
                }

                //We don't need the return value of calling FilterAnalysis here. We will not do anything. We just need to update the feature tree so that 
                //the analyses get either enabled or disabled. If there are any analysis features that have been disabled, the screen will be painted gray if there are any disabled features.
                new FilterAnalysisEvent(context.CommandContext, systemReference)
                    .FilterAnalysis();

                //Now update the cellid properties
                CellUIDisplayHelper.UpdateCellIdProperties(context.CommandContext, context.View as ProjectSchematicView, solutionContainer);
            }
        }

        /// <summary>
        /// Subclasses may override this to target a different container; returning null makes
        /// Invoke do nothing.
        /// </summary>
        protected virtual DataContainerReference GetContainer(GuiOperationContext context)
        {
            return Addin.GetSolutionDataContainer(context.View, context.Project);
        }

        public void Invoke(GuiOperationContext context)
        {
            DataContainerReference containerReference =
                    GetContainer(context);
            // With no container, nothing runs and no status message is shown.
            if (containerReference == null)
                return;

            InvokeEditSolutionOperation(context, containerReference, this);
        }

        public void GuiItemCallBack(GuiInformationContext guiInformation)
        {
            this.UpdateGuiInformation(guiInformation);
        }
    }
}
