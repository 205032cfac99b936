/*
 * Main window of the wizard, which asks the user to confirm before it closes. CloseApp removes
 * that confirmation handler first, so a close made by the program, such as the one from the
 * Finished page, skips the prompt.
 */
namespace Evritra.Vantage.ServiceSetup
{
    using System.ComponentModel;
    using System.Windows;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            this.Closing += MainWindow_Closing;
        }

        public void CloseApp()
        {
            this.Closing -= MainWindow_Closing;
            Close();
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (MessageBox.Show(StringLoader.GetString("MsgBox-Exit-Warn"),
                    StringLoader.GetString("MsgBox-Exit-Title"), MessageBoxButton.YesNo, MessageBoxImage.Information) !=
                MessageBoxResult.Yes)
            {
                // Any answer other than Yes cancels the close and keeps setup open.
                e.Cancel = true;
            }
        }
    }
}
