/*
 * First wizard page. Next moves the main window's frame to LicenseAgreement and throws if the main
 * window is not a MainWindow.
 */
namespace Evritra.Vantage.ServiceSetup.Views.Pages
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for Welcome.xaml
    /// </summary>
    public partial class Welcome
    {
        public Welcome()
        {
            InitializeComponent();
        }

        private void OnNextClicked(object sender, EventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.PlFrame.Navigate(new Uri("pack://application:,,,/Views/Pages/LicenseAgreement.xaml"));
            }
            else
            {
                throw new Exception("Mainwindow is not found.");
            }
        }
    }
}
