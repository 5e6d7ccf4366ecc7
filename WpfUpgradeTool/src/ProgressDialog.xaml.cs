/*
 * A window implementing IProgressWorker that starts the supplied worker delegate on a new thread
 * once it has loaded, passing itself in so the worker can report progress. Each reporting method
 * re-posts itself to the window's dispatcher when called off the UI thread. After Stop sets
 * _isCancelled, further status updates are ignored. _isRunning blocks closing until OnFinished or
 * Stop clears it, and OnFinished closes the window when autoClose is set.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

using PearlCommsComponent;

namespace WpfUpgradeTool
{
    public partial class ProgressDialog : Window, IProgressWorker
    {
       
        private ProgressWorkerThread _worker;
        private string _info = string.Empty;
        /// <summary>
        /// Set only by Stop and never cleared. Exposed through IsInterrupted so a worker can poll
        /// it, and it makes the update methods ignore further messages.
        /// </summary>
        private bool _isCancelled;
        private bool _isRunning;
        private bool _autoClose;
        public ProgressDialog(ProgressWorkerThread workerThreadMethod, string title, string info, bool autoClose = true)
        {
            this._worker = workerThreadMethod;
            this._autoClose = autoClose;
            // Picks the one active window as owner, or null if none is active. A caller's object
            // initializer runs after this constructor and can replace the owner.
            this.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.InitializeComponent();

            this.Title = title;
            lblInfo.Text = info;
            
            progressBar1.IsIndeterminate = true;
            // Stop stays hidden until the first progress update arrives.
            btnStop.Visibility = Visibility.Hidden;
            _info = info;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            if (_worker != null)
            {
                // A new Thread is a foreground thread by default. _isRunning is set before Start
                // so that a close request right after launch is refused.
                var thread = new Thread(() => _worker(this));
                this._isRunning = true;
                thread.Start();
            }

        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is refused while the worker is marked running. Unless Stop was pressed, the
            // dialog result is recorded as true.
            if(_isRunning)
                e.Cancel = true;

            if(!_isCancelled)
                this.DialogResult = true;
        }

        private void DisableControls()
        {
            this.progressBar1.Visibility = System.Windows.Visibility.Collapsed;
            this.lblProgressInfo.Content = "NOT Completed";
           this.btnStop.Visibility = System.Windows.Visibility.Collapsed;
         
        }
        /// <summary>
        /// Stop does not end the worker thread. It only flags cancellation and clears _isRunning,
        /// so the window can then be closed.
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            this.DisableControls();
            
            this._isCancelled = true;
            this._isRunning = false;
        }
        public void OnFinished()
        {
            if (this.Dispatcher.Thread != Thread.CurrentThread)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (SendOrPostCallback)delegate
                {
                    this.OnFinished();
                },
                null);
                return;
            }
     

            // _isRunning is cleared before Close, so Window_Closing lets the close proceed.
            this._isRunning = false;
            this.progressBar1.Visibility = System.Windows.Visibility.Collapsed;
            if (!this._isCancelled)
                this.lblProgressInfo.Content = "Completed";
           this.btnStop.Visibility = System.Windows.Visibility.Collapsed;
    
            if (this._autoClose)
                this.Close();

        }

        public string GetDialogInfo()
        {
            return this._info;
        }

        public bool IsInterrupted()
        {
            return this._isCancelled;
        }

        public void OnUpdateStatusMessage(string message)
        {
            if (this.Dispatcher.Thread != Thread.CurrentThread)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (SendOrPostCallback)delegate
                {
                    this.OnUpdateStatusMessage(message);
                },
                null);
                return;
            }
            // Once Stop is pressed the dialog keeps showing the cancelled state.
            if (this._isCancelled)
                return;
            progressBar1.IsIndeterminate = true;

            this.lblProgressInfo.Content = message;
        }

        /// <summary>
        /// Switches the bar to determinate mode. Example: stepNo 215,000 of totalSteps 430,000
        /// shows it half full.
        /// </summary>
        public void RecordStepXofY(string label, int stepNo, int totalSteps)
        {
            if (this.Dispatcher.Thread != Thread.CurrentThread)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (SendOrPostCallback)delegate
                {
                    this.RecordStepXofY(label, stepNo, totalSteps);
                },
                null);
                return;
            }
            // Once Stop is pressed the dialog keeps showing the cancelled state.
            if (this._isCancelled)
                return;
         
            btnStop.Visibility = Visibility.Visible;
            progressBar1.IsIndeterminate = false;

            lblProgressInfo.Content = label;
            progressBar1.Maximum = totalSteps;
            progressBar1.Value = stepNo;


        }

        public void UpdateIndeterminateStep(string description)
        {
            if (this.Dispatcher.Thread != Thread.CurrentThread)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (SendOrPostCallback)delegate
                {
                    this.UpdateIndeterminateStep(description);
                },
                null);
                return;
            }
            // Once Stop is pressed the dialog keeps showing the cancelled state.
            if (this._isCancelled)
                return;

        
            // Each indeterminate update also makes Stop visible and puts the bar back into
            // indeterminate mode.
            btnStop.Visibility = Visibility.Visible;
            progressBar1.IsIndeterminate = true;

            lblProgressInfo.Content = description;
        }



    }
    
}
