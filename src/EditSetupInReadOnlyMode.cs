/*
 * Adds a context-menu operation that opens a setup container in read-only mode. EditSetupBase
 * supplies the container, and this class adds the status text and the setup edit command.
 * UpdateGuiInformation hides the entry for non-setup selections and disables it when editing or
 * read-only start is not allowed.
 */
using Melmedex.UI.Attributes;

using Melmedex.Simulation.Core.Commands;

namespace Melmedex.Simulation.GUI;

[GuiOperation("Edit in Read-Only Mode...",
        AllowNestedOperations = true, ImageName = "mechanical")]
[ContextMenuEntry(Priority = 14.6f, IsDefault = true)]
[Visibility(AttributeOptions.Visible | AttributeOptions.InWindow | AttributeOptions.Documents)]
public class EditSetupInReadOnlyMode : EditSetupBase
{
    protected override string GetStatusbarMessage()
    {
        return Message.Format("Starting Mechanical in Read-Only Mode...");
    }

    protected override void InvokeCommand(GuiOperationContext context, Melmedex.Core.DataModel.ProjectSystem.DataContainerReference containerReference)
    {
        // Waits for the setup edit command on the container handed in by the base class.
        Melmedex.Simulation.Core.Commands.EditSetup.InvokeAndWait(context.CommandContext, containerReference, true, false, true);
    }

    protected override void UpdateGuiInformation(GuiInformationContext guiInformation)
    {
        // Visibility depends only on the selection. Both later checks only disable the entry, and
        // passing every check leaves the state untouched.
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
        if (!ReadOnlyModeHelpers.AllowEditInReadOnlyForSetup(guiInformation))
        {
            guiInformation.Enabled = false;
            return;
        }
    }
}
