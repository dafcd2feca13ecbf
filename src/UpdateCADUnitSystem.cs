/*
 * Runs the CAD unit system update command on the model container from the current view, under a
 * progress monitor that can be neither interrupted nor aborted. Its GUI callback sets Visible to
 * false every time the toolkit asks.
 */
using Melmedex.UI.Attributes;

namespace Melmedex.Simulation.GUI;
using Melmedex.UI.Interfaces;

[GuiOperation("Update CAD Units", AllowNestedOperations = false, IsNestableOperation = false)]
[ContextMenuEntry(Priority = 4.9f, IsDefault = false)]
[Visibility(AttributeOptions.Visible | AttributeOptions.InWindow | AttributeOptions.Documents)]
public class UpdateCADUnitSystem : IGuiOperation
{
    /// <summary>
    /// Executes the UpdateCADUnitSystem command.
    /// </summary>
    public void Invoke(GuiOperationContext context)
    {
        var dcr = Addin.GetModelDataContainer(context.View, context.Project);

        // CanInterrupt and CanAbort are both false, so the monitor offers no way to stop the
        // update partway. TaskStatus sets the text it reports.
        var progress = new ProgressMonitor { CanInterrupt = false, CanAbort=false, CommandContext = context.CommandContext };
        progress.TaskStatus = Message.Format("Update CAD Unit System");

        // Waits for the update command on the model container, passing the monitor along with the
        // command context.
        Core.Commands.ApplicationControl.UpdateCADUnitSystem.InvokeAndWait(context.CommandContext, progress, dcr);
    }

    /// <summary>The GUI callback needed by GUI toolkit.</summary>
    public void GuiItemCallBack(GuiInformationContext guiInformation)
    {
        // Hides the entry unconditionally, without examining the selection or any state.
        guiInformation.Visible = false;
    }
}
