/*
 * Supplies the solution-specific hooks for EditSolutionBase: a fixed status text, the core
 * EditSolution command, and the rules for showing the Edit item on the toolbar and context menu.
 */
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core.Commands;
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

namespace Melmedex.Simulation.GUI
{
    [GuiOperation("Edit...", ImageName = "mechanical", AllowNestedOperations = true)]
    [ContextMenuEntry(Priority = 4.7f, IsDefault = true)]
    [Visibility(AttributeOptions.GuiToolbar | AttributeOptions.RightClickContextMenu)]
    public class EditSolution : EditSolutionBase
    {
        protected override string GetStatusbarMessage()
        {
            //"Starting Mechanical..."
            return Message.Format("Starting Mechanical...");
        }

        /// <summary>
        /// The three flags passed to the core command are the same on every call.
        /// </summary>
        protected override void InvokeCommand(GuiOperationContext context, DataContainerReference containerReference)
        {
            Melmedex.Simulation.Core.Commands.EditSolution.InvokeAndWait(context.CommandContext, containerReference, true, false, false);
        }

        /// <summary>
        /// Hides the item when no solution container is selected; otherwise a failed editing check
        /// disables it. A passing item keeps its incoming Visible and Enabled values.
        /// </summary>
        protected override void UpdateGuiInformation(GuiInformationContext guiInformation)
        {
            if (!ReadOnlyModeHelpers.IsSolutionContainerSelected(guiInformation))
            {
                guiInformation.Visible = false;
                return;
            }

            if (!ReadOnlyModeHelpers.IsEditingAllowedForSolution(guiInformation))
            {
                guiInformation.Enabled = false;
                return;
            }

            if (!ReadOnlyModeHelpers.AllowEditInNormalModeForSolution(guiInformation))
            {
                guiInformation.Enabled = false;
            }
        }
    }
}
