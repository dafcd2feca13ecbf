/*
 * Adds a beta context menu item that opens the directory of the first selected System. The
 * directory sits under the folder of the active design point, named "dp" plus its Name. The item
 * is visible only when beta options are on and a System is selected. OpenMonitorDCSJob passes the
 * text of the focused table cell to UIManager.OpenURL.
 */
using System;
using System.IO;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.FileManagement;
using Melmedex.Simulation.Core;
using Melmedex.Simulation.Core.Commands;
using Melmedex.Simulation.Core.DataModel;
using Melmedex.Simulation.Core.DataModel.Setup;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.UI;
using Melmedex.UI.Attributes;
using Melmedex.UI.Interfaces;
using Melmedex.UI.Standard;
using Melmedex.Utilities;
using Melmedex.Core.DataModel;
using Melmedex.UI.Views;
using Melmedex.Core.Locale;

namespace Melmedex.Simulation.GUI
{
    [GuiOperation("Open System Directory (Beta)", ImageName = "open_folder", AllowNestedOperations = true)]
    [ContextMenuEntry(Priority = 1090.9f)]
    [Visibility(AttributeOptions.ProjectEditor)]
    public class OpenContainingFolder : IGuiOperation, IGuiOperationContainer
    {
        public void Invoke(GuiOperationContext context)
        {
            using (new StatusBarMessageHelper(context, this, Message.Format("Opening system directory...")))
            {
                // A design point named "0" gives the folder name "dp0".
                DataReference dp = ParameterManager.Queries.GetActiveDesignPointQuery.InvokeAndWait(context.CommandContext);
                string dpName = DataModelHelper.GetProperty<string>(context.CommandContext, dp, "Name");
                string dpFolderName = "dp" + dpName;
                DataReference system = GetFirstSystemRef(context.View);
                if (system == null)
                {
                    // Returning here still disposes the status bar message helper, because it is
                    // inside the using block.
                    return;
                }
                string uniqueName = DataModelHelper.GetProperty<string>(context.CommandContext, system, "UniqueSystemDirectoryName");
                string wbDirPath = context.Project.FileManager.GetSystemDirectoryPath(dpFolderName, uniqueName, true);
                // Nothing is opened when the file manager returns a null or empty path.
                if (!string.IsNullOrEmpty(wbDirPath))
                {
                    FileSystem.OpenContainingFolder(wbDirPath);
                }
            }
        }

        public void GuiItemCallBack(GuiInformationContext context)
        {
            if (GetFirstSystemRef(context.View) != null && OptionsHelper.ShowBetaOptions)
            {
                context.Visible = true;
                return;
            }
            context.Visible = false;
        }

        /// <summary>
        /// Returns the first DataReference of type "System" in selection order, or null if the
        /// selection has none.
        /// </summary>
        private static DataReference GetFirstSystemRef(View v)
        {
            foreach (DataReference item in v.GetSelection<DataReference>())
            {
                if (item.Type == "System")
                {
                    return item;
                }
            }
            return null;
        }
    }

    [GuiOperation("Open Monitor DCS Job")]
    [Visibility(AttributeOptions.Debugging | AttributeOptions.BetaFeature)]
    public class OpenMonitorDCSJob : GuiOperation
    {
        public override void Invoke(GuiOperationContext context)
        {
            // Assumes the view is a TableView; the focused cell's text is passed unchanged to
            // OpenURL.
            string JobId = ((TableView)context.View).GridView.FocusedCell.Text;
            UIManager.Instance.OpenURL(JobId);
        }
    }
}
