/*
 * Shows a busy status message in a project schematic view for the life of a using block, keyed by
 * the operation's ToString, and clears it on Dispose. With any other view type it does nothing.
 */
using Melmedex.UI;
using Melmedex.UI.Interfaces;
using Melmedex.UI.Views;

namespace Melmedex.Simulation.GUI
{
    internal class StatusBarMessageHelper : System.IDisposable
    {
        private readonly IGuiOperation _guiOperation;
        private readonly ProjectSchematic.View.ProjectSchematicView _psView;
        private bool _disposed;

        public StatusBarMessageHelper(GuiOperationContext context, IGuiOperation guiOperation, string statusBarMessage)
        {
            _disposed = false;
            _guiOperation = guiOperation;
            _psView = context.View as ProjectSchematic.View.ProjectSchematicView;
            _psView?.Workspace.SetStatus(_guiOperation.ToString(), statusBarMessage, _psView.Images["busy"]);
        }

        ~StatusBarMessageHelper()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose clears the status, because the finalizer passes false.
        /// _disposed makes repeated Dispose calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _psView?.Workspace.ClearStatus(_guiOperation.ToString());
                }
            }
            _disposed = true;
        }
    }
}
