/*
 * Runs the shared flow behind edit and refresh model commands. Invoke asks the subclass for a
 * target container, and InvokeEditModelOperation then checks whether upstream data in the same
 * system needs a refresh and may ask the user. It locks the editor, starts the simulation editor
 * and refreshes components before calling the subclass's InvokeCommand. For an enhanced model, the
 * lock and the first refresh use the system's core model container, and the enhanced container is
 * refreshed after it. Afterwards the schematic system holding the selected component is filtered
 * and cell IDs in the view are updated; subclasses fill in the four abstract hooks.
 */
using System;
using System.Collections.Generic;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.Commands;
using Melmedex.Simulation.GUI.Common.Utilities;
using Melmedex.UI;
using Melmedex.UI.Interfaces;
using Melmedex.ProjectSchematic.Commands;
using Melmedex.ProjectSchematic.Queries;
using Melmedex.ProjectSchematic.View;
using Melmedex.Utilities;
using Melmedex.Core.Commands;

namespace Melmedex.Simulation.GUI
{
    /// <summary>
    /// Represents an abstract base class for edit and refresh model commands.
    /// </summary>
    public abstract class EditModelBase : IGuiOperation, IGuiOperationContainer
    {
        /// <summary>
        /// Picks the container the operation acts on; a null result makes Invoke return before any
        /// status message, lock or refresh.
        /// </summary>
        protected abstract DataContainerReference GetContainer(GuiOperationContext context);

        /// <summary>
        /// Text shown in the status bar for the whole of InvokeEditModelOperation, including the
        /// refresh and schematic update.
        /// </summary>
        protected abstract string GetStatusMessage();


        /// <summary>
        /// Performs the actual edit or refresh; called inside the editor lock, only after any
        /// upstream refresh has finished without throwing.
        /// </summary>
        protected abstract void InvokeCommand(GuiOperationContext context, DataContainerReference dcr);

        /// <summary>
        /// Sets visibility and enabled state of the GUI item; GuiItemCallBack forwards to it
        /// unchanged.
        /// </summary>
        protected abstract void UpdateGuiInformation(GuiInformationContext guiInformation);

        #region Methods

        /// <summary>
        /// Steps run in a fixed order: find the selected component for dcr, decide on refresh,
        /// lock, refresh, run InvokeCommand, then update the schematic. guiOperation is used only
        /// to attribute the status message. An exception from the refresh step propagates, so
        /// InvokeCommand and the schematic update are skipped.
        /// </summary>
        protected virtual void InvokeEditModelOperation(GuiOperationContext context, IGuiOperation guiOperation, DataContainerReference dcr)
        {
            var selection = context.View.GetSelection<DataReference>();

            DataReference componentReference = null;

            // Takes the first selected Component whose DataContainer property has the same
            // container type as dcr. With a selection of a System and two matching Components, the
            // first Component wins and the loop stops. If none match, componentReference stays
            // null.
            foreach (DataReference selectedReference in selection)
            {

                if (selectedReference.Type == "Component")
                {
                    var dataContainerRef = DataModelHelper.GetProperty<DataContainerReference>(context.CommandContext, selectedReference, "DataContainer");
                    if (context.Project.GetContainerType(dataContainerRef) == dcr.Type)
                    {
                        componentReference = selectedReference;
                        break;
                    }
                }
            }

            string message = GetStatusMessage();

            using (new StatusBarMessageHelper(context, guiOperation, message))
            {
                var system = ProjectHierarchyHelpers.GetSystemForContainer(context.CommandContext, dcr);
                // All containers of the system are candidates for the upstream-refresh check
                // below.
                var containers = ProjectHierarchyHelpers.GetAllMechanicalContainersInSystem(context.CommandContext, system);

                // if it's an enhanced model, the cache refresh should use the core model, not the referring enhanced model's container, 
                // otherwise the upstream setup container would be missing from the potential refresh containers and so the refresh data will 
                // not be passed on to the core model.
                if (dcr.Type == "Melmedex.Simulation.Core.Addin:SimulationEnhancedModel")
                {
                    containers = ProjectHierarchyHelpers.GetAllMechanicalContainersInSystem2(context.CommandContext, system, dcr);
                }

                // A refresh is needed only if some upstream container requires one. When the
                // prompt condition holds and the user declines, the flag is cleared and the
                // command runs without refreshing.
                bool isRefreshNeeded = false;
                if (StateHelper.IsAnyUpstreamContainerRefreshRequired(context.CommandContext, containers, dcr))
                {
                    isRefreshNeeded = true;

                    if (UIHelpers.ShouldPromptUserToRefreshContainers(context, Addin.ParameterValueRefreshPending, containers) &&
                        !UIHelpers.PromptToRefreshUpstreamData())
                    {
                        isRefreshNeeded = false;
                    }
                }

                // core_dcr equals dcr except for an enhanced model, where it becomes the system's
                // core model container. The lock and the published error use core_dcr, while
                // validation, start, exit and InvokeCommand use dcr.
                var core_dcr = dcr;
                if (dcr.Type == "Melmedex.Simulation.Core.Addin:SimulationEnhancedModel")
                {
                    core_dcr = ProjectHierarchyHelpers.GetDataContainerReferenceByContainerType("Melmedex.Simulation.Core.Addin:SimulationModel", context.CommandContext, system);
                }
                // The lock covers the refresh and InvokeCommand and is released before the
                // schematic update.
                using (new EditorLocker(context.CommandContext, core_dcr))
                {
                    
                    if (isRefreshNeeded)
                    {
                        Addin.VerifyUpstreamContainerStatesValidForRefreshForMultipleDownstreamContainers(
                            context.CommandContext, new List<DataContainerReference>() { dcr });


                        // opening/closing Mechanical using 'Start..' and 'Exit..' cnnot be recorded in session command file(.wbjn).
                        using (context.CommandContext.DisableRecording())
                        {
                            // Started before the try block, so a failure to start propagates
                            // without the editor-exit handling below.
                            StartSimulationEditor.InvokeAndWait(context.CommandContext, dcr, false, true, false);
                        }

                        try
                        {
                            // For an enhanced model the core model's first component is refreshed
                            // before the enhanced model's own component.
                            if (core_dcr != dcr)
                            {
                                var components = GetComponentsForContainerQuery.InvokeAndWait(context.CommandContext, core_dcr, false);
                                if (components.Count > 0)
                                {
                                    RefreshComponentCommand.InvokeAndWait(context.CommandContext, components[0]);
                                }
                            }

                            // Only the first component of a container is refreshed; an empty list
                            // skips that refresh.
                            var componentsToRefresh = GetComponentsForContainerQuery.InvokeAndWait(context.CommandContext, dcr, false);
                            if (componentsToRefresh.Count > 0)
                            {
                                RefreshComponentCommand.InvokeAndWait(context.CommandContext, componentsToRefresh[0]);              
                            }
                        }
                        catch (CommandFailedException ex)
                        {
                            // Looks for a RefreshFailedException wrapped one level inside an inner
                            // exception. On the first match the editor for dcr is exited, a
                            // UserReadableFailureException cause is published against core_dcr,
                            // and the exception is rethrown at once. Any other failure is rethrown
                            // without closing the editor.
                            foreach (Exception inner in ex.InnerExceptions)
                            {
                                if (inner.InnerException is RefreshFailedException)
                                {
                                    using (context.CommandContext.DisableRecording())
                                    {
                                        ExitSimulationEditor.InvokeAndWait(context.CommandContext, dcr, false);
                                        // publish the message if the inner-inner-exception is a user facing one.
                                        if (inner.InnerException.InnerException is UserReadableFailureException)
                                        {
                                            ErrorHelper.PublishErrorMessage(inner.InnerException.Message, null, null, core_dcr);
                                        }
                                        throw;
                                    }
                                }
                            }
                            throw;                              
                        }
                    }

                    // Reached only when no refresh was needed or every refresh completed without
                    // throwing.
                    InvokeCommand(context, dcr);
                }

                // Searches the schematic for the System that lists componentReference among its
                // Components; both loops stop at the first match.
                var schematic = context.CommandContext.Project.GetStaticContainer(CreateSchematicCommand.StaticID);
                var systems = ProjectSchematicHelper.GetDataReferencesByType(context.CommandContext, schematic, "System");

                DataReference targetSystem = null;
                foreach (DataReference foundSystem in systems)
                {
                    IEnumerable<DataReference> components = DataModelHelper.GetProperty<IEnumerable<DataReference>>(context.CommandContext, foundSystem, "Components");

                    foreach (DataReference component in components)
                    {
                        if (component.Equals(componentReference))
                        {
                            targetSystem = foundSystem;
                            break;
                        }
                    }
                    if (targetSystem != null)
                    {
                        break;
                    }
                }

                // targetSystem is still null here when componentReference was null or no System
                // listed it.
                var filter = new FilterAnalysisEvent(context.CommandContext, targetSystem);
                filter.FilterAnalysis();
                // context.View is cast with as, so a view that is not a ProjectSchematicView
                // arrives as null.
                CellUIDisplayHelper.UpdateCellIdProperties(context.CommandContext, context.View as ProjectSchematicView, dcr);                 
            }
        }

        #endregion

        #region IGuiOperation Implementation

        /// <summary>
        /// Invokes this operation with the specified context.
        /// </summary>
        /// <param name="context">The context.</param>
        public void Invoke(GuiOperationContext context)
        {
            DataContainerReference dcr = GetContainer(context);

            if (dcr == null)
            {
                return;
            }

            InvokeEditModelOperation(context, this, dcr);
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
