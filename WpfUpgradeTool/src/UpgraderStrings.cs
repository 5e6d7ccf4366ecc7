namespace WpfUpgradeTool
{
    /// <summary>
    /// The program's user-visible text.
    /// </summary>
    internal static class UpgraderStrings
    {
        internal const string txtCommPortSel = "Communication Port Selection";
        internal const string txtAvailablePorts = "Available ports:";
        internal const string txtcheckConnection = "Check that the panel is connected, then select its port.";
        internal const string txtCancel = "Cancel";
        internal const string txtConfirm = "Confirm";
        internal const string txtFilesNotFound = "The upgrade files were not found in the selected folder:";
        internal const string txtDownloadSuccess = "The firmware files were sent to the panel successfully.";
        internal const string txtAutoRestart = "The panel will now restart to complete the upgrade.";
        internal const string txtUpgradeStatus = "Upgrade Status";
        internal const string txtFileInUse = "The selected file is in use by another program.";
    }
}
