using System;
using System.Windows;

namespace WpfUpgradeTool
{
    /// <summary>
    /// One button for each upgrade: choose the files, connect to the panel, then upgrade.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// There is one manager for the window's lifetime, so both buttons share its link and its
        /// port.
        /// </summary>
        private PanelUpgradeManager _manager = new PanelUpgradeManager();

        public MainWindow()
        {
            InitializeComponent();
        }

        private void btnPanelFirmware_Click(object sender, RoutedEventArgs e)
        {
            string info = String.Empty;
            // Because of short-circuiting, the port dialog appears only after a valid folder is
            // chosen, and the upgrade starts only if the panel answered.
            if (_manager.SelectFirmwareFolder() && _manager.ConnectToPanel(ref info))
                _manager.DoUpgradePanelFirmware(info);
        }

        private void btnLibFirmware_Click(object sender, RoutedEventArgs e)
        {
            string info = String.Empty;
            if (_manager.SelectLibFirmware() && _manager.ConnectToPanel(ref info))
                _manager.DoUpgradeLibFirmware(info);
        }
    }
}
