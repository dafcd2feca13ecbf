/*
 * Runs the shared flow for editing a setup container. Invoke takes the container from
 * GetContainer, by default the selected setup container, and passes it to EditSetupOperation. That
 * method checks the system for pending upstream refreshes, may ask the user, and locks the setup
 * container. It then starts the editor and refreshes the first component of the upstream model
 * container and then of the setup container, before calling the subclass's InvokeCommand. Finally
 * it filters the system on the schematic and updates cell IDs for the setup container.
 */
using System;
using System.Collections.Generic;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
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
    /// Represents the implementation of the edit setup command.
    /// </summary>
    public abstract class EditSetupBase : IGuiOperation, IGuiOperationContainer
    {
        /// <summary>
        /// Text shown in the status bar while EditSetupOperation runs.
        /// </summary>
        protected abstract string GetStatusbarMessage();
        /// <summary>
        /// Performs the edit inside the editor lock on the setup container.
        /// </summary>
        protected abstract void InvokeCommand(GuiOperationContext context, DataContainerReference containerReference);

        /// <summary>
        /// Gets called when the Gui is updated for this context.
        /// </summary>
        protected abstract void UpdateGuiInformation(GuiInformationContext guiInformation);


        /// <summary>
        /// Has no early return: for any non-null setup container the lock, any refresh and
        /// InvokeCommand all run. Being virtual, it can be replaced entirely by a subclass.
        /// </summary>
        protected virtual void EditSetupOperation(GuiOperationContext context, DataContainerReference setupContainer, IGuiOperation operation)
        {
            string statusbarMessage = GetStatusbarMessage();
            using (new StatusBarMessageHelper(context, operation, statusbarMessage))
            {
                var dataSource = new DataSourceHelper(context.CommandContext);

                var system = ProjectHierarchyHelpers.GetSystemForContainer(context.CommandContext, setupContainer);
                var containers = ProjectHierarchyHelpers.GetAllMechanicalContainersInSystem(context.CommandContext, system);
                bool isRefreshNeeded = false;
                // A refresh is needed only if an upstream container requires one; declining the
                // prompt clears the flag and the edit goes ahead without refreshing.
                if (StateHelper.IsAnyUpstreamContainerRefreshRequired(context.CommandContext, containers, setupContainer))
                {
                    isRefreshNeeded = true;

                    if (UIHelpers.ShouldPromptUserToRefreshContainers(context, Addin.ParameterValueRefreshPending, containers) &&
                        !UIHelpers.PromptToRefreshUpstreamData())
                    {
                        isRefreshNeeded = false;
                    }
                }
                using (new EditorLocker(context.CommandContext, setupContainer))
                {
                    if (isRefreshNeeded)
                    {
                        // The model container is found only when refreshing; it is validated,
                        // refreshed before the setup container, and is the editor exited if a
                        // refresh fails.
                        var dcr = dataSource.GetSourceContainer(setupContainer, "Melmedex.Simulation.Core.Addin:SimulationModel", false);
                        Addin.VerifyUpstreamContainerStatesValidForRefreshForMultipleDownstreamContainers(
                            context.CommandContext, new List<DataContainerReference>() { dcr });


                        // opening/closing Mechanical using 'Start..' and 'Exit..' cnnot be recorded in session command file(.wbjn).
                        using (context.CommandContext.DisableRecording())
                        {
                            StartSimulationEditor.InvokeAndWait(context.CommandContext, setupContainer, false, true, false);
                        }
                        // The model is refreshed before the setup. For each, only the first
                        // component is refreshed, and an empty list is skipped.
                        try
                        {
                            var components = GetComponentsForContainerQuery.InvokeAndWait(context.CommandContext, dcr, false);
                            if (components.Count > 0)
                            {
                                RefreshComponentCommand.InvokeAndWait(context.CommandContext, components[0]);
                            }

                            components = GetComponentsForContainerQuery.InvokeAndWait(context.CommandContext, setupContainer, false);
                            if (components.Count > 0)
                            {
                                RefreshComponentCommand.InvokeAndWait(context.CommandContext, components[0]);
                            }
                        }
                        catch (CommandFailedException ex)
                        {
                            // Exits the editor at the first inner exception that wraps a
                            // RefreshFailedException. The failure is rethrown in every case, so
                            // InvokeCommand and the schematic update are skipped.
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

                    InvokeCommand(context, setupContainer);
                }

                // Runs after the lock is released, filtering the system found at the start.
                var filter = new FilterAnalysisEvent(context.CommandContext, system);
                filter.FilterAnalysis();
                CellUIDisplayHelper.UpdateCellIdProperties(context.CommandContext, context.View as ProjectSchematicView, setupContainer);
            }
        }

        /// <summary>
        /// Virtual so a subclass can choose another container; a null result makes Invoke return
        /// without doing anything.
        /// </summary>
        protected virtual DataContainerReference GetContainer(GuiOperationContext context)
        {
            return Addin.GetSetupDataContainer(context.View, context.Project);
        }

        #region IGuiOperation Implementation

        /// <summary>
        /// Invokes this operation with the specified context.
        /// </summary>
        /// <param name="context">The context.</param>
        public void Invoke(GuiOperationContext context)
        {
            DataContainerReference setupContainer = GetContainer(context);

            if (setupContainer == null)
            {
                return;
            }

            EditSetupOperation(context, setupContainer, this);
        }

        /// <summary>
        /// Gets called when the UI is updated for this item.
        /// </summary>
        public void GuiItemCallBack(GuiInformationContext guiInformation)
        {
            UpdateGuiInformation(guiInformation);
        }

        #endregion
    }
}
