/*
 * Adds a context-menu operation that opens a results container in read-only mode. EditResultBase
 * supplies the container, and this class contributes the status text and the edit command.
 * UpdateGuiInformation hides or disables the entry using the result checks in ReadOnlyModeHelpers.
 */
using Melmedex.UI.Attributes;
using Melmedex.UI.Interfaces;
using Melmedex.Simulation.Core.Commands;

namespace Melmedex.Simulation.GUI;

[GuiOperation("Edit in Read-Only Mode...",
        AllowNestedOperations = true, ImageName = "mechanical")]
[ContextMenuEntry(Priority = 14.7f, IsDefault = true)]
[Visibility(AttributeOptions.Visible | AttributeOptions.InWindow | AttributeOptions.Documents)]
public class EditResultInReadOnlyMode : EditResultBase, IGuiOperation
{
    protected override string GetStatusbarMessage()
    {
        return Message.Format("Starting Mechanical in Read-Only Mode...");
    }

    protected override void InvokeCommand(GuiOperationContext context, Melmedex.Core.DataModel.ProjectSystem.DataContainerReference containerReference)
    {
        // Unlike the model, setup and solution variants, the result command takes a fourth fixed
        // flag, here false.
        Melmedex.Simulation.Core.Commands.EditResult.InvokeAndWait(context.CommandContext, containerReference, true, false, true, false);
    }

    protected override void UpdateGuiInformation(GuiInformationContext guiInformation)
    {
        // The checks run in order. A non-result selection hides the entry, and a running
        // design-point update or a session that rules out read-only mode disables it. Otherwise
        // Visible and Enabled are untouched.
        if (!ReadOnlyModeHelpers.IsResultContainerSelected(guiInformation))
        {
            guiInformation.Visible = false;
            return;
        }
        if (!ReadOnlyModeHelpers.IsEditingAllowedForResult(guiInformation))
        {
            guiInformation.Enabled = false;
            return;
        }
        if (!ReadOnlyModeHelpers.AllowEditInReadOnlyForResult(guiInformation))
        {
            guiInformation.Enabled = false;
            return;
        }
    }
}
