/*
 * Adds a context-menu operation that opens a solution container in read-only mode.
 * EditSolutionBase supplies the container, and this class adds the status text and the solution
 * edit command. UpdateGuiInformation gates the entry through the solution checks in
 * ReadOnlyModeHelpers.
 */
using Melmedex.UI.Attributes;

using Melmedex.Simulation.Core.Commands;

namespace Melmedex.Simulation.GUI;

[GuiOperation("Edit in Read-Only Mode...",
        AllowNestedOperations = true, ImageName = "mechanical")]
[ContextMenuEntry(Priority = 14.7f, IsDefault = true)]
[Visibility(AttributeOptions.Visible | AttributeOptions.InWindow | AttributeOptions.Documents)]
public class EditSolutionInReadOnlyMode : EditSolutionBase
{
    protected override string GetStatusbarMessage()
    {
        return Message.Format("Starting Mechanical in Read-Only Mode...");
    }

    protected override void InvokeCommand(GuiOperationContext context, Melmedex.Core.DataModel.ProjectSystem.DataContainerReference containerReference)
    {
        // Waits for the solution edit command on the container handed in by the base class, with
        // the same fixed flags as the setup variant.
        Melmedex.Simulation.Core.Commands.EditSolution.InvokeAndWait(context.CommandContext, containerReference, true, false, true);
    }

    protected override void UpdateGuiInformation(GuiInformationContext guiInformation)
    {
        // A non-solution selection hides the entry. A design-point update or a session that cannot
        // be opened read-only disables it. If every check passes, nothing is changed.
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
        if (!ReadOnlyModeHelpers.AllowEditInReadOnlyForSolution(guiInformation))
        {
            guiInformation.Enabled = false;
            return;
        }
    }
}
