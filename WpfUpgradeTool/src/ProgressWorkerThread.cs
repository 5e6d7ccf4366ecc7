using PearlCommsComponent;

namespace WpfUpgradeTool
{
    /// <summary>
    /// The work a ProgressDialog runs on its own thread, reporting through the dialog.
    /// </summary>
    public delegate void ProgressWorkerThread(IProgressWorker updater);
}
