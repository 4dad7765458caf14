/*
 * Collects uninstall choices, asks for confirmation through a warning dialog when packages or the
 * database will be deleted, and then runs the uninstall on a long-running background task. While
 * it runs, the progress grid replaces the options grid and the window refuses to close. The
 * continuation reports any failure and then closes the window.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shell;

namespace Privobex.ProGet.Uninstaller
{
    public partial class MainWindow
    {
        /// <summary>
        /// Cleared while the uninstall runs so OnClosing cancels any close request.
        /// </summary>
        private bool canClose = true;

        public MainWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!this.canClose)
                e.Cancel = true;

            base.OnClosing(e);
        }

        private void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            var proceed = true;

            // Without either deletion option, no dialog appears and proceed stays true.
            if (this.chkPackages.IsChecked == true || this.chkDatabase.IsChecked == true)
            {
                var dialog = new WarningDialog {Owner = this};
                proceed = (dialog.ShowDialog() == true);
            }

            if (proceed)
            {
                this.canClose = false;

                var options = new UninstallOptions
                {
                    DeletePackages = (this.chkPackages.IsChecked == true),
                    DeleteDatabase = (this.chkDatabase.IsChecked == true)
                };

                this.grdOptions.Visibility = Visibility.Collapsed;
                this.grdProgress.Visibility = Visibility.Visible;
                this.TaskbarItemInfo = new TaskbarItemInfo {ProgressState = TaskbarItemProgressState.Indeterminate};

                // The continuation may run off the UI thread, so its work is marshalled through
                // Dispatcher.BeginInvoke.
                Task.Factory.StartNew(() => UninstallProGetTask.Uninstall(options), TaskCreationOptions.LongRunning)
                    .ContinueWith(t => this.Dispatcher.BeginInvoke((Action)(() => 
                        {
                            if (t.IsFaulted)
                                MessageBox.Show(this, t.Exception.GetBaseException().Message, "Uninstall failed", MessageBoxButton.OK, MessageBoxImage.Error);

                            // Reset before Close, otherwise OnClosing would cancel this close.
                            this.canClose = true;
                            this.Close();
                        })));
            }
        }
    }
}
