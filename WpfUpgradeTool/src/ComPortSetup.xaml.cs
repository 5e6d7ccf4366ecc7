/*
 * A modal dialog that lists the USB and COM port names from the shared StreamController and
 * returns the chosen name in SelectedPort. It preselects the port last saved under the current
 * user's registry. The Confirm command is enabled only while a non-empty item is selected.
 * Confirming writes the port back to the registry and closes with DialogResult true, and Cancel
 * closes with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using PearlCommsComponent;
using Microsoft.Win32;
using System.Threading;

namespace WpfUpgradeTool
{
    /// <summary>
    /// Interaction logic for ComPortSetup.xaml
    /// </summary>
    public partial class ComPortSetup : Window
    {
        public static RoutedCommand OKCmd = new RoutedCommand();
        public static RoutedCommand CancelCmd = new RoutedCommand();
        /// <summary>
        /// Starts as the saved registry value, which is null when nothing was saved. Each
        /// CanExecute pass with a selection then overwrites it with the combo box's current value.
        /// </summary>
        public string SelectedPort = String.Empty;
        private StreamController _stream;


        public ComPortSetup(StreamController stream)
        {
            InitializeComponent();
          
            _stream = stream;
            this.Title = UpgraderStrings.txtCommPortSel;
            //Localization
            lblAvailablePorts.Content = UpgraderStrings.txtAvailablePorts;
            textBlock1.Text = UpgraderStrings.txtcheckConnection;
            txtCancel.Text = UpgraderStrings.txtCancel;
            txtConfirm.Text = UpgraderStrings.txtConfirm;
            
            InitializePorts();
        }

        private void InitializePorts()
        {
            // Registry.GetValue returns null when the key is missing. IndexOf(null) then gives -1,
            // so the first item stays selected.
            SelectedPort = GetComPortFromRegistry();

            comboBox1.ItemsSource = _stream.GetUsbAndComPortNames();

            // The first item is the fallback choice, and the saved port overrides it only if it is
            // still in the list. Example: items ["COM1","COM3"] with "COM3" saved selects index 1.
            if (comboBox1.Items.Count > 0)
            {
                comboBox1.SelectedIndex = 0;
            }

            int index = comboBox1.Items.IndexOf(SelectedPort);
           

            if (index != -1)
            {
                comboBox1.SelectedIndex = index;
            }

            
        }

        private string GetComPortFromRegistry()
        {
           RegistryKey ck = Registry.CurrentUser;

            // ck.Name is the root name "HKEY_CURRENT_USER", so the static Registry.GetValue
            // receives a full path that includes the root.
            string key = ck.Name + "\\SOFTWARE\\Notifier\\Pearl Tools\\SelectedComPort";

            return (string)Registry.GetValue(key, "SelectedComPort", null);
        }

        private void SetComPortToRegistry(string selectedComPort)
        {
            RegistryKey ck = Registry.CurrentUser;
            string key = ck.Name + "\\SOFTWARE\\Notifier\\Pearl Tools\\SelectedComPort";
            // Registry.SetValue creates the key if it does not exist yet.
            Registry.SetValue(key, "SelectedComPort", selectedComPort, RegistryValueKind.String);
        }
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
        
            Mouse.OverrideCursor = Cursors.Wait;
            InitializePorts();
            // The pause runs on the UI thread, so the wait cursor stays visible for at least a
            // second after the list is refilled.
            Thread.Sleep(1000);
            Mouse.OverrideCursor = null;
    
        }
        private void CommandBinding_CanExecute_ConfirmCmd(object sender, CanExecuteRoutedEventArgs e)
        {
           // Defaults to disabled. This handler also stores the selection in SelectedPort, which
           // is the value the Executed handler later saves.
           e.CanExecute = false;

           int index = comboBox1.SelectedIndex;
            if (index != -1)
            {
                SelectedPort = (string)comboBox1.SelectedValue;


                if (!SelectedPort.Equals(string.Empty))
                {
                    e.CanExecute = true;
                }
            }



        }
        private void CommandBinding_Executed_ConfirmCmd(object sender, ExecutedRoutedEventArgs e)
        {

            SetComPortToRegistry(SelectedPort);

            DialogResult = true;
            Close();
          

        }

        private void CommandBinding_CanExecute_CancelCmd(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_CancelCmd(object sender, ExecutedRoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
