/*
 * Supplies the setup-specific hooks for the flow in EditSetupBase: a fixed status text, the core
 * EditSetup command, and the rules for showing the item. It is registered as the default Edit
 * entry on the toolbar and the context menu, with a slightly lower priority value than the results
 * and solution entries.
 */
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Locale;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.Commands;
using Melmedex.Simulation.GUI.Common.Utilities;
using Melmedex.UI;
using Melmedex.UI.Attributes;
using Melmedex.UI.Interfaces;
using Melmedex.ProjectSchematic.Commands;
using Melmedex.ProjectSchematic.Queries;
using Melmedex.Utilities;

namespace Melmedex.Simulation.GUI
{
    /// <summary>
    /// Represents the implementation of the edit setup command.
    /// </summary>
    [GuiOperation("Edit...", ImageName = "mechanical", AllowNestedOperations = true)]
    [ContextMenuEntry(Priority = 4.6f, IsDefault = true)]
    [Visibility(AttributeOptions.GuiToolbar | AttributeOptions.RightClickContextMenu)]
    public class EditSetup : EditSetupBase
    {
        #region Instance Methods

        protected override string GetStatusbarMessage()
        {
            //"Starting Mechanical..."
            return Message.Format("Starting Mechanical...");
        }

        /// <summary>
        /// Called by EditSetupBase inside the editor lock on the setup container, after any
        /// upstream refresh has succeeded.
        /// </summary>
        protected override void InvokeCommand(GuiOperationContext context, DataContainerReference containerReference)
        {
            Melmedex.Simulation.Core.Commands.EditSetup.InvokeAndWait(context.CommandContext, containerReference, true, false, false);
        }

        /// <summary>
        /// Gets called when the Gui is updated for this context.
        /// </summary>
        protected override void UpdateGuiInformation(GuiInformationContext guiInformation)
        {
            // If no setup container is selected the item is hidden; otherwise a failed editing
            // check disables it. Each failure returns at once, so later checks are skipped, and a
            // passing item keeps its incoming Visible and Enabled values.
            if (!ReadOnlyModeHelpers.IsSetupContainerSelected(guiInformation))
            {
                guiInformation.Visible = false;
                return;
            }

            if (!ReadOnlyModeHelpers.IsEditingAllowedForSetup(guiInformation))
            {
                guiInformation.Enabled = false;
                return;
            }

            if (!ReadOnlyModeHelpers.AllowEditInNormalModeForSetup(guiInformation))
            {
                guiInformation.Enabled = false;
            }
        }

        #endregion
    }
}
