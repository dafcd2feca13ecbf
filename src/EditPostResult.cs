/*
 * Provides a toolbar and context-menu operation that opens the selected simulation results
 * container in post mode. Invoke shows a status message while it looks up the selected results
 * container and runs the core EditPostResult command on it. Unlike the edit operations, it does
 * not check upstream refreshes, prompt the user or lock the editor. GuiItemCallBack starts with
 * the item hidden and disabled. It shows and enables the item only when a results container is
 * selected and its model container yields a dummy model data object.
 */
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.Commands;
using Melmedex.Simulation.GUI.Common.Utilities;
using Melmedex.UI;
using Melmedex.UI.Attributes;
using Melmedex.UI.Interfaces;
using Melmedex.Core.Locale;

namespace Melmedex.Simulation.GUI
{
    /// <summary>
    /// Represents the implementation of the post results command.
    /// </summary>
    [GuiOperation("Post...", ImageName = "mechanical", AllowNestedOperations = true)]
    [ContextMenuEntry(Priority = 4.7f, IsDefault = true)]
    [Visibility(AttributeOptions.GuiToolbar | AttributeOptions.RightClickContextMenu)]
    public class EditPostResult : IGuiOperation, IGuiOperationContainer
    {
        #region IGuiOperation Implementation

        /// <summary>
        /// Invokes this operation with the specified context.
        /// </summary>
        /// <param name="context">The context.</param>
        public void Invoke(GuiOperationContext context)
        {
            // The status message stays up until the core command returns, because InvokeAndWait
            // runs inside the using block.
            using (new StatusBarMessageHelper(context, this, Message.Format("Starting {0}...", "Melmedex Mechanical in Post Mode")))
            {
                var resultDataContainer = UIHelpers.GetSelectedContainerByEntityType(context.View, context.Project, "Melmedex.Simulation.Core.Addin:SimulationResults");
                Melmedex.Simulation.Core.Commands.EditPostResult.InvokeAndWait(context.CommandContext, resultDataContainer);
            }
        }

        /// <summary>
        /// Gets called when the UI is updated for this item.
        /// </summary>
        public void GuiItemCallBack(GuiInformationContext context)
        {
            // Starting hidden and disabled means a failed check below leaves the item off without
            // an extra branch.
            context.Enabled = false;
            context.Visible = false;

            var dataContainer = UIHelpers.GetSelectedContainerByEntityType(context.View, context.QueryContext.Project, "Melmedex.Simulation.Core.Addin:SimulationResults");
            if (dataContainer != null)
            {
                // The check is made on the model container found from the results container, not
                // on the results container itself.
                var dcr = Melmedex.Simulation.Core.Addin.GetModelContainer(context.QueryContext, dataContainer);
                if (ModelSourceHelper.GetDummyModelDataObject(context.QueryContext, dcr) != null)
                {
                    context.Enabled = true;
                    context.Visible = true;
                }
            }
        }

        #endregion
    }
}
