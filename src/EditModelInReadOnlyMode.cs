/*
 * Adds a context-menu operation that opens the model container from the current view in read-only
 * mode. The overrides give EditModelBase the container lookup, the status text and the edit
 * command call. UpdateGuiInformation gates the entry through the model-specific checks in
 * ReadOnlyModeHelpers.
 */
using Melmedex.UI.Attributes;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.Commands;

namespace Melmedex.Simulation.GUI;

[GuiOperation("Edit in Read-Only Mode...",
        AllowNestedOperations = true, ImageName = "mechanical")]
[ContextMenuEntry(Priority = 14.4f)]
[Visibility(AttributeOptions.Visible | AttributeOptions.InWindow | AttributeOptions.Documents)]
public class EditModelInReadOnlyMode : EditModelBase
{
    protected override Melmedex.Core.DataModel.ProjectSystem.DataContainerReference GetContainer(GuiOperationContext context)
    {
        // Looked up from the view on each invocation rather than cached.
        return Addin.GetModelDataContainer(context.View, context.Project);
    }

    protected override string GetStatusMessage()
    {
        return Message.Format("Starting Mechanical in Read-Only Mode...");
    }

    protected override void InvokeCommand(GuiOperationContext context, Melmedex.Core.DataModel.ProjectSystem.DataContainerReference dcr)
    {
        // Waits for the model edit command on the resolved container, with fixed flag values.
        Melmedex.Simulation.Core.Commands.EditModel.InvokeAndWait(context.CommandContext, dcr, true, false, true);
    }

    protected override void UpdateGuiInformation(GuiInformationContext guiInformation)
    {
        // Only a non-model selection hides the entry. A design-point update, a shared selected
        // component or a session that cannot be opened read-only disables it instead. If every
        // check passes, the state is left unchanged.
        if (!ReadOnlyModeHelpers.IsModelContainerSelected(guiInformation))
        {
            guiInformation.Visible = false;
            return;
        }
        if (!ReadOnlyModeHelpers.IsEditingAllowedForModel(guiInformation))
        {
            guiInformation.Enabled = false;
            return;
        }
        if (!ReadOnlyModeHelpers.AllowEditInReadOnlyForModel(guiInformation))
        {
            guiInformation.Enabled = false;
            return;
        }
    }
}
