using Melmedex.UI;
using Melmedex.UI.Interfaces;
using Melmedex.UI.Attributes;

namespace Melmedex.Simulation.GUI
{
    /// <summary>
    /// TransferToDesignValidationSystem Gui Operation class.  Transfers model information and materials from an upstream Mechanical cell
    /// into a new Design Validation System cell.
    /// </summary>

    [GuiOperation("Transfer to Design Validation System (Model)", ImageName = "mechanical")]
    [ContextMenuEntry(Priority = 16.4f, IsDefault = false)]
    [Visibility(AttributeOptions.IsSolutionCell | AttributeOptions.IsModelSystem | AttributeOptions.IsSaveEnabled)]
    public class TransferToDesignValidationSystemModel : TransferToDesignValidationSystem, IGuiOperation
    {
        /// <summary>
        /// Invokes the GUI operation
        /// </summary>
        public override void Invoke(GuiOperationContext context)
        {
            // False links the optimization component to the new analysis's MechanicalModel
            // component instead of its geometry. No geometry preferences are copied.
            Invoke(context, false);
        }
    }
}
