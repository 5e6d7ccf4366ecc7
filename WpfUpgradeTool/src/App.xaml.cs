using System.Windows;

namespace WpfUpgradeTool
{
    /// <summary>
    /// Opens the main window, which stays Application.Current.MainWindow and owns the dialogs.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            new MainWindow().Show();
        }
    }
}
