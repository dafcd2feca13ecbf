using Melmedex.UI;
using Melmedex.UI.Interfaces;
using Melmedex.Utilities;
using Melmedex.UI.Attributes;

namespace Melmedex.Simulation.GUI
{
    /// <summary>
    /// TransferToDesignValidationSystem Gui Operation class.  Transfers link geometry information and materials from an upstream Mechanical cell
    /// into a new Design Validation System cell.
    /// </summary>

    [GuiOperation("Transfer to Design Validation System (Geometry)", ImageName = "mechanical")]
    [ContextMenuEntry(Priority = 16.3f, IsDefault = false)]
    [Visibility(AttributeOptions.IsSolutionCell | AttributeOptions.IsModelSystem| AttributeOptions.IsSaveEnabled)]
    public class TransferToDesignValidationSystemGeometry : TransferToDesignValidationSystem, IGuiOperation
    {
        /// <summary>
        /// Invokes the GUI operation
        /// </summary>
        public override void Invoke(GuiOperationContext context)
        {
            // True links the new analysis's geometry component to the optimization component.
            // Geometry preferences are copied first when the optimization system has a Geometry
            // reference.
            Invoke(context, true);
        }

        /// <summary>
        /// Method used to update the activation state of the GUI option menu item.
        /// </summary>
        public override void GuiItemCallBack(GuiInformationContext context)
        {
            // Mechanical does not support design validation systems on Linux.
            if (ApplicationConfiguration.DefaultConfiguration.IsUnix)
            {
                // Hidden and disabled on Unix regardless of selection; elsewhere the base checks
                // decide.
                context.Visible = false;
                context.Enabled = false;
                return;
            }
            base.GuiItemCallBack(context);
        }
    }
}
