/*
 * Implements the "Preview Assembled Geometry" context-menu operation for a model cell. Invoke
 * resolves the model data container from the view and hands it to the shared
 * InvokeEditModelOperation. That routine starts the simulation editor if no application API is
 * connected yet, and runs the core PreviewGeometry command under an editor lock while a busy
 * status-bar message shows. It then reopens the model or enhanced-model editor and refilters the
 * analysis for the system that holds the selected geometry component. GuiItemCallBack sets
 * visibility and enablement from the container's assembly properties, any design-point update, the
 * cell state and whether the selected component is shared.
 */
using System.Collections.Generic;
using System.Diagnostics;

using Melmedex.ProjectSchematic.Queries;
using Melmedex.ProjectSchematic.View;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.ProjectSchematic.Commands;
using Melmedex.Core.Locale;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.Commands;
using Melmedex.Simulation.Core.Queries;
using Melmedex.UI;
using Melmedex.UI.Attributes;
using Melmedex.UI.Interfaces;
using Melmedex.Utilities;

namespace Melmedex.Simulation.GUI
{
    [GuiOperation("Preview Assembled Geometry", ImageName = "geometry", AllowNestedOperations = true)]
    [ContextMenuEntry(Priority = 4.5f, IsDefault = true)]
    [Visibility(AttributeOptions.IsCell | AttributeOptions.IsModelSystem)]
    public class PreviewGeometry : IGuiOperation
    {
        public void Invoke(GuiOperationContext context)
        {
            // Nothing happens when the view has no model container; the shared routine needs a
            // non-null reference.
            var modelContainer = Addin.GetModelDataContainer(context.View, context.Project);
            if (modelContainer == null)
                return;

            InvokeEditModelOperation(context, this, modelContainer);
        }

        /// <summary>
        /// Shared entry point. It starts the editor if needed, previews against the model
        /// container, reopens the editor for dcr's type, and then refilters the analysis for the
        /// system of the selected geometry.
        /// </summary>
        internal static void InvokeEditModelOperation(GuiOperationContext context, IGuiOperation guiOperation, DataContainerReference dcr)
        {
            // Finds the first selected "Component" whose DataContainer property has the same
            // container type as dcr, and stays null if none matches. It is used only at the end,
            // to find the owning system.
            var selected = context.View.GetSelection<DataReference>();
            DataReference geometryToUse = null;
            foreach (var item in selected)
            {
                if (item.Type == "Component")
                {
                    var dataContainer = DataModelHelper.GetProperty<DataContainerReference>(context.CommandContext, item,
                        "DataContainer");
                    if (context.Project.GetContainerType(dataContainer) == dcr.Type)
                    { 
                        geometryToUse = item;
                        break;
                    }
                }
            }

            var statusBarText = Message.Format("Starting Mechanical for Geometry Preview...");
            // The using block keeps the busy status message up for the whole start, preview and
            // reopen sequence, and clears it on exit, including when the failure branch throws.
            using (new StatusBarMessageHelper(context, guiOperation, statusBarText))
            {
                var system = ProjectHierarchyHelpers.GetSystemForContainer(context.CommandContext, dcr);
                var modelContainer = dcr;
                // An enhanced model is previewed through the plain SimulationModel container of
                // the same system. Locking, connection lookup and the preview command all target
                // modelContainer, while the final reopen still uses dcr.
                if (dcr.Type == "Melmedex.Simulation.Core.Addin:SimulationEnhancedModel")
                {
                    modelContainer = ProjectHierarchyHelpers.GetDataContainerReferenceByContainerType(
                        "Melmedex.Simulation.Core.Addin:SimulationModel", context.CommandContext, system);
                }
                using (new EditorLocker(context.CommandContext, modelContainer))
                {
                    var connection = new DataSourceHelper(context.CommandContext).GetEntity(
                        modelContainer, "SimulationConnection");

                    var conn = Melmedex.Simulation.Core.Addin.GetSimulationConnectionObject(context.CommandContext, connection);
                    // The editor starts inside DisableRecording, and only when the connection has
                    // no MechanicalApplicationApi yet, so an editor that is already running is
                    // reused.
                    using (context.CommandContext.DisableRecording())
                    {
                        if (conn.MechanicalApplicationApi == null)
                        {
                            StartSimulationEditor.InvokeAndWait(context.CommandContext, modelContainer, false, true);
                        }
                    }

                    try
                    {
                        Melmedex.Simulation.Core.Commands.PreviewGeometry.InvokeAndWait(context.CommandContext, modelContainer);
                    }
                    catch (CommandFailedException ex)
                    {
                        // On a failed preview, the exception goes only to trace output. The
                        // application for dcr is closed, and the user is asked to update upstream
                        // components.
                        System.Diagnostics.Trace.WriteLine(ex.ToString());
                        using (context.CommandContext.DisableRecording())
                        {
                            // Exit the Mechanical app, since we cannot exit the model in this state
                            ExitSimulationEditor.InvokeAndWait(context.CommandContext, dcr, false);
                        }
                        throw new UserReadableFailureException(Message.Format("Please Update Upstream Components before performing Preview Geometry"));
                    }
                }
                // Runs after the editor lock is released. dcr's type picks which editor command
                // reopens; any other type reopens nothing.
                using (context.CommandContext.DisableRecording())
                {
                    if (dcr.Type == "Melmedex.Simulation.Core.Addin:SimulationModel")
                    {
                        Melmedex.Simulation.Core.Commands.EditModel.InvokeAndWait(context.CommandContext, dcr, true, false);
                    }
                    else if (dcr.Type == "Melmedex.Simulation.Core.Addin:SimulationEnhancedModel")
                    {
                        Melmedex.Simulation.Core.Commands.EditEnhancedModel.InvokeAndWait(context.CommandContext, dcr, true, false);
                    }
                }
            }

            // after geometry is updated, recalculate the current analysis
            var staticContainer = context.CommandContext.Project.GetStaticContainer(ProjectSchematic.Commands.CreateSchematicCommand.StaticID);
            var systems = staticContainer.GetDataReferencesByType(context.CommandContext, "System");
            DataReference currentSystem = null;
            // Scans every system in the schematic's static container for one whose Components list
            // contains geometryToUse, stopping at the first hit. currentSystem stays null if none
            // does.
            foreach (var sys in systems)
            {
                foreach (var comp in DataModelHelper.GetProperty<IEnumerable<DataReference>>(context.CommandContext, sys, "Components"))
                    if (comp.Equals(geometryToUse))  // a component system it was on
                    {
                        currentSystem = sys;
                        break;
                    }
                if (currentSystem != null)
                    break;
            }

            // Refilters using currentSystem, which may be null, then refreshes the cell id
            // properties shown for dcr in the schematic view.
            new FilterAnalysisEvent(context.CommandContext, currentSystem).FilterAnalysis();
            CellUIDisplayHelper.UpdateCellIdProperties(context.CommandContext, context.View as ProjectSchematicView, dcr);
        }

        public void GuiItemCallBack(GuiInformationContext guiInformation)
        {
            // The visibility checks come first: a missing model container or
            // GeneralModelAssemblyProperties entity hides the item. The later checks only disable
            // it.
            guiInformation.Image = "mechanical";

            var context = guiInformation.QueryContext;
            var modelContainer = Addin.GetModelDataContainer(guiInformation.View, context.Project);
            if (modelContainer == null)
            {
                guiInformation.Visible = false;
                return;
            }

            var generalModelAssemblyProperties = modelContainer
                .GetDataReferencesByType(context, "GeneralModelAssemblyProperties");

            if (generalModelAssemblyProperties.TryFirst() == null)
            {
                guiInformation.Visible = false;
                return;
            }

            // During a design-point update, or while the cell is Updating, UpstreamPending or
            // AttentionRequired, the item is disabled and the remaining checks are skipped.
            if (Melmedex.Simulation.Core.Addin.IsRunningDesignPointUpdate(context, modelContainer))
            {
                guiInformation.Enabled = false;
                return;
            }

            var cellState = StateHelper.GetCellState(CurrentContext.AsQueryContext, modelContainer);
            switch (cellState)
            {
                case Melmedex.ProjectSchematic.State.Updating:
                case Melmedex.ProjectSchematic.State.UpstreamPending:
                case Melmedex.ProjectSchematic.State.AttentionRequired:
                    guiInformation.Enabled = false;
                    return;
            }

            guiInformation.Visible = true;
            var selectedGeometry = guiInformation.View.GetSingleUISelection<DataReference>();
            // A selected component that the shared query reports as shared disables the item.
            // Without a single selection this check is skipped.
            if (selectedGeometry != null && IsComponentSharedQuery.InvokeAndWait(context, selectedGeometry))
            {
                guiInformation.Enabled = false;
            }
        }
    }
}
