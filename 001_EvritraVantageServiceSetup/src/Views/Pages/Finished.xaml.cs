/*
 * Last wizard page. Its Finish button closes the main window through CloseApp, so no exit
 * confirmation is shown.
 */
namespace Evritra.Vantage.ServiceSetup.Views.Pages
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for Finished.xaml
    /// </summary>
    public partial class Finished : Page
    {
        public Finished()
        {
            InitializeComponent();
        }

        private void BtnFinish_OnClick(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow)?.CloseApp();
        }
    }
}
