/*
 * Drives panel and LIB firmware upgrades over one PCLink connection. The user picks a firmware
 * folder or HEX file, which is remembered in the current user's registry, and picks a port through
 * ComPortSetup, after which the panel is polled for an info string. Each upgrade runs on a worker
 * thread inside a ProgressDialog, sending files through a FileTransfer that shares the same PCLink
 * and recording the byte total in _total. The workers read their paths back from the registry, so
 * the matching Select method must have saved one first. On success, completion is marshalled to
 * the UI thread to report the result and either reset the panel or send a flash console command.
 */
using System;
using System.Linq;

using System.Windows.Threading;
using System.Windows.Controls;
using System.Security;
using System.Windows;

using PearlCommsComponent;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Input;

namespace WpfUpgradeTool
{
    internal class PanelUpgradeManager
    {
        /// <summary>
        /// Destination folders on the panel side; remote paths are built as folder + backslash +
        /// file name.
        /// </summary>
        private const string DestFolder = "0:\\UPGRADE";
        private const string LangFolder = "0:\\Languages";
        private const string ApplicationFilename = "FlashApplication.mot";
        private const string FlashDriverFilename = "I28F640J3FlashDriver.mot";
        private const string FlashDriverFilenameBak = "I28F640J3FlashDriver.bak";

        /// <summary>
        /// Byte count of the current or last transfer, set by Start or StartLIB and read through
        /// Total(); 0 before any transfer.
        /// </summary>
        private int _total;
        /// <summary>
        /// Passed to ComPortSetup to list the ports, and used to open the selected one in
        /// SetSelectedStream.
        /// </summary>
        private StreamController stream = new StreamController();

        private PCLink pclink;
        private FileTransfer xfer;

        /// <summary>
        /// Proxies the PCLink port, so setting it here changes the connection the FileTransfer uses
        /// as well.
        /// </summary>
        internal IPort Port
        {
            get { return this.pclink.Port; }
            set { this.pclink.Port = value; }
        }

        internal PanelUpgradeManager()
        {
            this.pclink = new PCLink();
            // The FileTransfer is built on the same PCLink, so Abort, ClearAbort and KeepOpen on
            // pclink also govern its sends.
            this.xfer = new FileTransfer(null, this.pclink);
        }

        /// <summary>
        /// Returns true only when the user picks a folder that Ready accepts; that folder is then
        /// saved to the registry for the panel worker thread. A cancelled dialog, a rejected folder
        /// or an exception returns false.
        /// </summary>
        public bool SelectFirmwareFolder()
        {
            bool rslt = true;
            var fbd = new System.Windows.Forms.FolderBrowserDialog();

            fbd.Description = "Select the folder where the firmware is stored.";
            fbd.ShowNewFolderButton = false;
            string savedPath = GetUpgradeFolderFromRegistry();
            // The saved path may be null. Directory.Exists(null) returns false, so the browser
            // then starts at My Computer.
            if (Directory.Exists(savedPath))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(savedPath);
                fbd.SelectedPath = dirInfo.FullName;
            }
            else
                fbd.RootFolder = Environment.SpecialFolder.MyComputer;


            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    if (this.Ready(fbd.SelectedPath))
                    {
                        this.SetPanelUpgradeFolderToRegistry(fbd.SelectedPath);
                        return true;
                    }
                    else
                    {
                        string msg = UpgraderStrings.txtFilesNotFound;
                        msg += Environment.NewLine + fbd.SelectedPath;
                        MessageBox.Show(msg);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return false;
                }

            }
            else { rslt = false; }
            return rslt;
        }

        internal int Total()
        {
            return this._total;
        }

        /// <summary>
        /// Delegates to the FileTransfer counter, which is cleared at the start of each Start or
        /// StartLIB.
        /// </summary>
        internal int Transferred()
        {
            return this.xfer.Transferred();
        }


        internal void Abort()
        {
            // Sets the abort state on the shared link. Start, StartLIB, GetInfo and RestartPanel
            // each call ClearAbort first, so a flag set here lasts until the next of those calls.
            this.pclink.Abort();
        }
        /// <summary>
        /// A folder qualifies if it holds any .dat language file, even without the .mot files, or
        /// else both the application and flash driver files. Example: a folder with only
        /// FlashApplication.mot and no .dat files is rejected.
        /// </summary>
        internal bool Ready( string folder )
        {
            if (!Directory.Exists(folder)) 
               return false;

            // first check if there are language files only
            var es = Directory.GetFiles(folder, "*.dat");
            if( es.Length > 0)
                return true;
  
            if( !File.Exists(folder + "\\" + ApplicationFilename))
                return false;
                
            if( !File.Exists(folder + "\\" + FlashDriverFilename))
                return false;
            
            return true;
        }
      
        private string GetUpgradeFolderFromRegistry()
        {
             
            RegistryKey ck = Registry.CurrentUser;

            

            string key = ck.Name + "\\SOFTWARE\\Notifier\\Pearl Tools\\PanelUpgradeFolder";
            return (string)Registry.GetValue(key, "PanelUpgradeFolder", null);
        }

        private void SetPanelUpgradeFolderToRegistry(string panelUpgradeFolder)
        {
            RegistryKey ck = Registry.CurrentUser;
            string key = ck.Name + "\\SOFTWARE\\Notifier\\Pearl Tools\\PanelUpgradeFolder";
            Registry.SetValue(key, "PanelUpgradeFolder", panelUpgradeFolder, RegistryValueKind.String);

        }

        /// <summary>
        /// The info argument is both input and result. Polling runs only while it is empty, at most
        /// 10 tries 100 ms apart. A non-empty info passed in skips polling and yields true once a
        /// port is chosen. Returns false when the port dialog is cancelled or the panel never
        /// answers.
        /// </summary>
        internal bool ConnectToPanel(ref string info)
        {
            bool rslt = false;
            if (this.stream == null)
                return rslt;


            ComPortSetup portSetup = new ComPortSetup(this.stream);
            portSetup.Owner = Application.Current.MainWindow;
            portSetup.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            portSetup.ShowDialog();


            if (portSetup.DialogResult == true)
            {
                // Opens the chosen port through the StreamController and assigns it to the PCLink
                // before the first GetInfo.
                this.SetSelectedStream(portSetup.SelectedPort );
                Mouse.OverrideCursor = Cursors.Wait;
                for (int intI = 0; info.Equals(String.Empty) && intI < 10; intI++)
                {
                    info = GetInfo();
                    Thread.Sleep(100);
                }
                
                Mouse.OverrideCursor = null;
                if (!info.Equals(String.Empty))
                    rslt = true;

            }





            return rslt;
        }
         /// <summary>
         /// ShowDialog blocks until the dialog closes. The dialog starts UpgradePanelWorkerThread
         /// when it loads and, with autoClose true, closes itself when OnFinished is called.
         /// </summary>
         internal void DoUpgradePanelFirmware(string info)
         {
             var dlg = new ProgressDialog(
                  new ProgressWorkerThread(this.UpgradePanelWorkerThread),
                 "Upgrading Panel Firmware",
                   info,
                 true)
             {
                 Owner = Application.Current.MainWindow,
             };
             dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
             dlg.ShowDialog();

         }
         /// <summary>
         /// Runs on the dialog's worker thread. OnFinished is called first, so the dialog closes
         /// before the success message is posted to the UI thread.
         /// </summary>
         private void UpgradePanelWorkerThread(IProgressWorker updater)
         {
             if (updater != null)
             {
                 bool rslt = false;

                 rslt = Start(this.GetUpgradeFolderFromRegistry(), updater);

                 updater.OnFinished();
                 this.OnUpgradePanelCompleted(rslt);
             }
         }

         /// <summary>
         /// Two paths. If both .mot files exist, the application, the language files and the flash
         /// driver are sent in that order. Otherwise only the language files are sent. The first
         /// failed Send returns false. An exception propagates after the finally block resets
         /// KeepOpen. If the folder has neither the .mot pair nor any .dat file, nothing is sent
         /// and the method still returns true.
         /// </summary>
         private bool Start( string folder, IProgressWorker updater)
         {
             bool rslt;
             try
             {
                 this.pclink.ClearAbort();
                 // Keeps the link open across the several sends; the finally block clears it on
                 // every exit, including early returns.
                 this.pclink.KeepOpen = true;
                 this.xfer.ClearTransferred();
                 this.xfer.Updater = updater;

                 if( File.Exists(folder  + "\\" + ApplicationFilename) &&
                     File.Exists(folder + "\\" + FlashDriverFilename))
                 {
                     FileInfo fiApp = new FileInfo(folder  + "\\" + ApplicationFilename);
                     FileInfo fiFD = new FileInfo(folder + "\\" + FlashDriverFilename);
                     // Example: a 400,000-byte application, a 20,000-byte driver and two
                     // 5,000-byte .dat files give _total = 430,000.
                     this._total = (int)fiApp.Length + (int)fiFD.Length;
                    

                     var allLanguages = Directory.GetFiles(folder, "*.dat");

                     foreach (var el in allLanguages)
                     {
                         FileInfo fi = new FileInfo(el);
                         this._total += (int)fi.Length;

                     }

                     updater.UpdateIndeterminateStep( String.Format("Total number of bytes: {0}",this._total.ToString()));



                     updater.UpdateIndeterminateStep( "Sending application file, please wait...");
                     if (!this.xfer.Send(folder + "\\" + ApplicationFilename, DestFolder + "\\" + ApplicationFilename))
                     {
                         return false;
                     }
                     // Only this step drives the determinate bar, as bytes sent so far against
                     // _total; later steps are indeterminate messages.
                     updater.RecordStepXofY("Application file sent", this.Transferred(), this._total);

                     // In the full path the panel's language folder is removed before sending,
                     // even when the local folder has no .dat files.
                     this.pclink.RemoveBranch(LangFolder);

                     if (allLanguages.Length > 0)
                     {
                         updater.UpdateIndeterminateStep("Sending language files, please wait...");

                         foreach (var el in allLanguages)
                         {
                             if (!this.xfer.Send(el, LangFolder + "\\" + Path.GetFileName(el)))
                             {
                                 return false;
                             }
                             updater.UpdateIndeterminateStep(String.Format("{0} has been sent", el));

                         }
                     }

                     updater.UpdateIndeterminateStep("Sending Flash Driver, please wait...");
                     if (!this.xfer.Send(folder + "\\" + FlashDriverFilename, DestFolder + "\\" + FlashDriverFilename))
                     {
                         return false;
                     }
                     updater.UpdateIndeterminateStep("Flash Driver file sent");


                     
                 }
                 else
                 {
                     // only language files (the application was not upgraded)
                     
                   this._total = 0;
                   var allLanguages = Directory.GetFiles(folder, "*.dat");

                   if (allLanguages.Length > 0)
                   {

                       // In the language-only path the panel's language folder is removed only
                       // when at least one .dat file is present.
                       this.pclink.RemoveBranch(LangFolder);
                       foreach (var el in allLanguages)
                       {
                           FileInfo fi = new FileInfo(el);
                           this._total += (int)fi.Length;

                       }

                       updater.UpdateIndeterminateStep("Sending language files, please wait...");

                           int step = 0;
                         foreach (var el in allLanguages)
                         {
                             if (!this.xfer.Send(el, LangFolder + "\\" + Path.GetFileName(el)))
                             {
                                 return false;
                             }
                             step++;
                             // Example text for the second of three files: "Language file b.dat
                             // sent. 2/3".
                             updater.UpdateIndeterminateStep(String.Format("Language file {0} sent. {1}/{2}",
                                 Path.GetFileName(el), step, allLanguages.Count()));

                         }
                   }
                 }
             
                rslt = true;
             }
             finally
             {
                 this.pclink.KeepOpen = false;
             }


             return rslt;
         }

         /// <summary>
         /// When called from the worker thread, it re-posts itself to the UI dispatcher and
         /// returns, so the message box and reset run on the UI thread. A failed result shows
         /// nothing.
         /// </summary>
         private void OnUpgradePanelCompleted(bool result)
         {
             Dispatcher uiDispatcher = Application.Current.Dispatcher;
             if (uiDispatcher.Thread != System.Threading.Thread.CurrentThread)
             {
                 uiDispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                     {
                         this.OnUpgradePanelCompleted(result);
                     },
                     null);
                 return;
             }

             if (result)
             {
                 string msg = UpgraderStrings.txtDownloadSuccess + Environment.NewLine + UpgraderStrings.txtAutoRestart;
                MessageBox.Show(msg, UpgraderStrings.txtUpgradeStatus, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                this.RestartPanel();
             }
         }

         /// <summary>
         /// Clears any pending abort first so a hard reset can follow an aborted run; returns the
         /// PCLink result.
         /// </summary>
         internal bool RestartPanel()
         {
             this.pclink.ClearAbort();

             return  this.pclink.HardReset();
             
         }
         private void SetSelectedStream(string selected)
         {
             Port = this.stream.SetPort(selected);
             
         }


         /// <summary>
         /// Returns an empty string if the panel fills nothing in. ConnectToPanel treats that as
         /// "no answer" and retries.
         /// </summary>
         internal string GetInfo()
         {
             string slaveinfo = "";
             this.pclink.ClearAbort();
             this.pclink.GetInfo(ref slaveinfo);


             return slaveinfo;
         }


         /// <summary>
         /// The file dialog opens in the saved file's folder if that folder still exists, otherwise
         /// in Documents. The method returns true only for a file that is not locked and whose
         /// version is confirmed; its full path is then saved for the LIB worker thread.
         /// </summary>
         internal bool SelectLibFirmware()
         {
             bool rslt = true;
           
             var ofd = new System.Windows.Forms.OpenFileDialog();

             ofd.DefaultExt = ".HEX";
             ofd.Filter    = "Intel HEX (*.hex)|*.hex|All files (*.*)|*.*";
             ofd.FilterIndex = 1;
             ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
             string savedPath = GetLibFilePathFromRegistry();
             if (savedPath != null)
             {
                 FileInfo fi = new FileInfo(savedPath);
                 if (Directory.Exists(fi.DirectoryName))
                 {
                     ofd.InitialDirectory = fi.DirectoryName;
                 }
             }

             if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
             {
                 try
                 {
                     string fileName = ofd.FileName;
                     FileInfo fi = new FileInfo(fileName);
                    
                     if (IsFileLocked(fi))
                     {
                         MessageBox.Show(UpgraderStrings.txtFileInUse);
                         return false;
                     }
                     if (RightVersionConfirmed(ofd.FileName))
                     {
                         this.SetLibFilePathToRegistry(fi.FullName);
                        
                     }
                     else
                     {
                         return false;
                     }
                 }
                 catch (Exception ex)
                 {
                     MessageBox.Show(ex.Message);
                     return false;
                 }


             }
             else { rslt = false; }
             return rslt;
         }


         /// <summary>
         /// Names containing "v1_05" or "v1_06" pass without a prompt. Any other name, such as
         /// "lib_v1_07.hex", needs the user to answer Yes.
         /// </summary>
         bool RightVersionConfirmed(string fileName)
         {
             bool answer = false;
             if (fileName.Contains("v1_05") || fileName.Contains("v1_06"))
             {
                 answer = true;
             }
             else
             {
                 string msg;
                 msg = "Please Note:"+"\n" +"The minimum required LIB firmware version for the Pearl Fire Panel is: v1.05" +  "\n\n"+ "Do you confirm that the selected file contains LIB firmware version 1.05 or later?";
                 var result = MessageBox.Show(msg, "Confirm Firmware Version", MessageBoxButton.YesNo, MessageBoxImage.Question);
                 if (result == MessageBoxResult.Yes)
                 {
                    answer = true;
                 }
             }
             return answer;
         }

         /// <summary>
         /// Tries to open the file for exclusive read. Any IOException counts as locked, and since
         /// FileNotFoundException derives from IOException, a missing file also returns true.
         /// </summary>
         bool IsFileLocked(FileInfo file)
         {
             FileStream stream = null;

             try
             {
                 stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
             }
             catch (IOException)
             {
                 //the file is unavailable because it is:
                 //still being written to
                 //or being processed by another thread
                 //or does not exist (has already been processed)
                 return true;
             }
             finally
             {
                 if (stream != null)
                     stream.Close();
             }


             //file is not locked
             return false;
         }



         private string GetLibFilePathFromRegistry()
         {
             RegistryKey ck = Registry.CurrentUser;



             string key = ck.Name + "\\SOFTWARE\\Notifier\\Pearl Tools\\LibUpgradePath";
             return (string)Registry.GetValue(key, "LibUpgradePath", null);
         }

         private void SetLibFilePathToRegistry(string libUpgradeFilePath)
         {
             RegistryKey ck = Registry.CurrentUser;
             string key = ck.Name + "\\SOFTWARE\\Notifier\\Pearl Tools\\LibUpgradePath";
             Registry.SetValue(key, "LibUpgradePath", libUpgradeFilePath, RegistryValueKind.String);


         }
         internal void DoUpgradeLibFirmware(string info)
         {
             var dlg = new ProgressDialog(
                  new ProgressWorkerThread(this.UpgradeLibFirmwareThread),
                 "Upgrading LIB Firmware",
                   info,
                 true)
             {
                 Owner = Application.Current.MainWindow,
             };
             dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
             dlg.ShowDialog();

         }
         /// <summary>
         /// The path comes from the registry value saved by SelectLibFirmware. "Completed!" is
         /// posted whatever the result, before OnFinished closes the dialog.
         /// </summary>
         private void UpgradeLibFirmwareThread( IProgressWorker updater)
         {
             if (updater != null)
             {
                 bool rslt = false;
              
                 updater.UpdateIndeterminateStep("Please wait... ");
                 rslt = StartLIB(this.GetLibFilePathFromRegistry(), updater);
                 updater.UpdateIndeterminateStep("Completed!");

                 updater.OnFinished();
                 this.OnUpgradeLibCompleted(rslt);
             }
         }
         /// <summary>
         /// Sends the HEX file into the panel's upgrade folder under its own file name. Unlike
         /// Start, this does not set KeepOpen, and _total is just the file's length.
         /// </summary>
         private bool StartLIB(string filePath, IProgressWorker updater)
         {
             
                 this.pclink.ClearAbort();
                 this.xfer.ClearTransferred();
                 this.xfer.Updater = updater;

                 FileInfo fi = new FileInfo(filePath);

                 this._total = (int)fi.Length;

                 if (!this.xfer.Send(filePath, DestFolder + "\\" + fi.Name))
                 {
                   
                     return false;
                 }

                 return true;
             
         }

         internal void FlashLIB(string filename)
         {
             // Example: for "lib.hex" the console receives "\rFlashULD 0:\UPGRADE\lib.hex\r",
             // framed by carriage returns.
             string command = "\r" + "FlashULD " + DestFolder + "\\" + filename + "\r";

             this.pclink.ClearAbort();

             this.pclink.SendConsole(command);
         }
         /// <summary>
         /// Like the panel handler, this hops to the UI thread first. On success, it builds the
         /// flash command from the same registry file name StartLIB used as its destination, then
         /// shows the message.
         /// </summary>
         private void OnUpgradeLibCompleted(bool result)
         {
             Dispatcher uiDispatcher = Application.Current.Dispatcher;
             if (uiDispatcher.Thread != System.Threading.Thread.CurrentThread)
             {
                 uiDispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                 {
                     this.OnUpgradeLibCompleted(result);
                 },
                 null);
                 return;
             }

             if (result)
             {
                 FileInfo fi = new FileInfo(GetLibFilePathFromRegistry());
                 FlashLIB(fi.Name);
                     MessageBox.Show("LIB Firmware updated successfully!" + "\n\n" +
                                     "Please look at the panel's screen for further information!" + "\n" + "'Programming loop PIC Devices'"
                                    );
                     
                  
             }
         }
    }
}
