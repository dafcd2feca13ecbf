/*
 * Provides the "Release License" context-menu operation for a simulation solution cell. Invoke
 * finds the solution container's MechanicalModel entity and runs the core ReleaseLicense command
 * on that entity's container. GuiItemCallBack starts hidden and disabled, and shows the item only
 * when every check passes: a solution container is selected, the release preference is "On
 * Demand", the cell's first component is pending, and the simulation connection is running without
 * its UI.
 */
using System.Collections.ObjectModel;
using Melmedex.ProjectSchematic.Queries;
using Melmedex.Core.DataModel;
using Melmedex.UI;
using Melmedex.UI.Attributes;
using Melmedex.UI.Interfaces;
using Melmedex.Simulation.Core;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Simulation.Core.Commands;

namespace Melmedex.Simulation.GUI
{
    [GuiOperation("Release License", ImageName = "geometry", AllowNestedOperations = true)]
    [ContextMenuEntry(Priority = 4.8f, IsDefault = true)]
    [Visibility(AttributeOptions.IsCell | AttributeOptions.IsModelSystem)]
    public class ReleaseLicense : IGuiOperation
    {
        public void Invoke(GuiOperationContext context)
        {
            var solutionContainer = Addin.GetSolutionDataContainer(context.View, context.Project);
            if (solutionContainer == null)
                return;

            var mechanicalModel = new DataSourceHelper(CurrentContext.AsCommandContext).GetEntity(solutionContainer, "MechanicalModel");
            if (mechanicalModel == null)
                return;

            // The license command targets the model entity's container, not the solution
            // container.
            Melmedex.Simulation.Core.Commands.ReleaseLicense.InvokeAndWait(context.CommandContext, mechanicalModel.Container);
        }

        public void GuiItemCallBack(GuiInformationContext guiInformation)
        {
            // Both flags are reset first, so every early return leaves the item hidden and
            // disabled.
            guiInformation.Image = "mechanical";
            guiInformation.Visible = false;
            guiInformation.Enabled = false;

            var context = guiInformation.QueryContext;
            var solutionContainer = Addin.GetSolutionDataContainer(guiInformation.View, context.Project);
            if (solutionContainer == null)
                return;

            if (!Addin.IsSimulationSolutionContainerSelected(guiInformation.View, guiInformation.QueryContext.Project))
                return;

            if (Melmedex.Simulation.Core.Addin.GetPreferenceForReleasingLicenseForPendingJobs() != "On Demand")
                return;

            if (!IsInPending(context, solutionContainer))
                return;

            var dataSourceHelper = new DataSourceHelper(CurrentContext.AsCommandContext);
            var mechanicalModel = dataSourceHelper.GetEntity(solutionContainer, "MechanicalModel");
            if (mechanicalModel == null)
                return;

            // The connection entity lives in the MechanicalModel's container. A missing entity or
            // connection object keeps the item hidden.
            var connection = dataSourceHelper.GetEntity(mechanicalModel.Container, "SimulationConnection");
            if (connection == null)
                return;

            var conn = Melmedex.Simulation.Core.Addin.GetSimulationConnectionObject(context, connection);
            if (conn == null)
                return;

            if (!conn.IsRunning())
                return;

            // A running connection that also reports its UI as running keeps the item hidden.
            if (conn.IsRunningUI())
                return;

            guiInformation.Visible = true;
            guiInformation.Enabled = true;
        }

        /// <summary>
        /// True only when the container has at least one component and the pending query reports
        /// the first of them as pending. A null or empty component list gives false.
        /// </summary>
        private static bool IsInPending(IQueryContext context, DataContainerReference containerRef)
        {
            ReadOnlyCollection<DataReference> components = GetComponentsForContainerQuery.InvokeAndWait(context, containerRef, true);
            return components != null && (components.Count > 0 && IsComponentPendingQuery.InvokeAndWait(context, components[0]));
        }
    }
}
