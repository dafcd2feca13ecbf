/*
 * Adds the "Migrate ACP Workflow" context menu operation. It appears only when beta options are on
 * and an enhanced model container is selected. Invoke runs the core migration command of the same
 * name on that container and waits for it to finish.
 */
using Melmedex.Core.Commands;
using Melmedex.Simulation.Core.Commands;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.DataModel.Setup;
using Melmedex.Simulation.GUI;
using Melmedex.UI;
using Melmedex.UI.Attributes;
using Melmedex.UI.Interfaces;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Locale;
using Melmedex.Core.Commands.Standard;
using Melmedex.ParameterManager.Queries;
using Melmedex.Utilities;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.ParameterManager;

namespace Melmedex.Simulation.GUI
{
    [GuiOperation("Migrate ACP Workflow...(Beta)", ImageName = "acp_pre", AllowNestedOperations = true)]
    [ContextMenuEntry(Priority = 1.6f, IsDefault = false)]
    [Visibility(AttributeOptions.ProjectEditor)]
    public class MigrateLegacyACPWorkFlow : IGuiOperation, IGuiOperationContainer
    {
        public void Invoke(GuiOperationContext context)
        {
            DataContainerReference container = Addin.GetEnhancedModelContainer(context.View, context.CommandContext.Project);
            // The progress monitor allows neither interrupt nor abort, so the migration cannot be
            // stopped once started.
            ProgressMonitor progressMonitor = new ProgressMonitor()
            {
                CanInterrupt = false,
                CanAbort = false,
                CommandContext = context.CommandContext,
                TaskStatus = Message.Format("Migrating Legacy ACP WorkFlow")
            };
            // Fully qualified, because the core command shares this GUI class's name.
            Melmedex.Simulation.Core.Commands.MigrateLegacyACPWorkFlow.InvokeAndWait(context.CommandContext, progressMonitor, container);
        }


        public void GuiItemCallBack(GuiInformationContext context)
        {
            context.Visible = OptionsHelper.ShowBetaOptions && ReadOnlyModeHelpers.IsEnhancedModelContainerSelected(context);
            // When visible, the item is always enabled.
            context.Enabled = true;
        }
    }
}
