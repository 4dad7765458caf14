using System.Windows;

namespace Privobex.ProGet.Uninstaller
{
    public partial class WarningDialog
    {
        public WarningDialog()
        {
            InitializeComponent();
        }

        // No is the cancel button, which closes the dialog with a false result.
        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
