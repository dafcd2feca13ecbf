/*
 * Adds a context-menu operation that opens the enhanced-model container from the current view in
 * read-only mode. The overrides give EditModelBase the container lookup, the status text and the
 * edit command call. UpdateGuiInformation decides through ReadOnlyModeHelpers whether the entry is
 * shown and enabled.
 */
using Melmedex.UI.Attributes;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.Commands;

namespace Melmedex.Simulation.GUI;

[GuiOperation("Edit in Read-Only Mode...",
        AllowNestedOperations = true, ImageName = "mechanical")]
[ContextMenuEntry(Priority = 14.5f, IsDefault = true)]
[Visibility(AttributeOptions.Visible | AttributeOptions.InWindow | AttributeOptions.Documents)]
public class EditEnhancedModelInReadOnlyMode : EditModelBase
{
    protected override Melmedex.Core.DataModel.ProjectSystem.DataContainerReference GetContainer(GuiOperationContext context)
    {
        // Resolved from the view and project, so the target follows whatever is selected when the
        // operation runs.
        return Addin.GetEnhancedModelContainer(context.View, context.Project);
    }

    protected override string GetStatusMessage()
    {
        return Message.Format("Starting Mechanical in Read-Only Mode...");
    }

    protected override void InvokeCommand(GuiOperationContext context, Melmedex.Core.DataModel.ProjectSystem.DataContainerReference dcr)
    {
        // Waits for the enhanced-model edit command on the resolved container, using the same
        // fixed flag values as the model, setup and solution read-only operations.
        Melmedex.Simulation.Core.Commands.EditEnhancedModel.InvokeAndWait(context.CommandContext, dcr, true, false, true);
    }

    protected override void UpdateGuiInformation(GuiInformationContext guiInformation)
    {
        // Checks stop at the first failure. A selection that is not an enhanced-model container
        // hides the entry. A running design-point update, a shared component or a session state
        // that rules out read-only mode only disables it. If every check passes, Visible and
        // Enabled are left as they were.
        if (!ReadOnlyModeHelpers.IsEnhancedModelContainerSelected(guiInformation))
        {
            guiInformation.Visible = false;
            return;
        }
        if (!ReadOnlyModeHelpers.IsEditingAllowedForEnhancedModel(guiInformation))
        {
            guiInformation.Enabled = false;
            return;
        }
        if (!ReadOnlyModeHelpers.AllowEditInReadOnlyForEnhancedModel(guiInformation))
        {
            guiInformation.Enabled = false;
            return;
        }
    }
}
