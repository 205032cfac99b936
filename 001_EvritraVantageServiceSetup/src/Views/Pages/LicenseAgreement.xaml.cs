/*
 * Shows the license text. Back returns to Welcome, and Next moves to Installing, but only after
 * the service configuration folder has been checked.
 */
namespace Evritra.Vantage.ServiceSetup.Views.Pages
{
    using System;
    using Evritra.Vantage.ServiceSetup.Eula;
    using System.Windows;
    using System.Windows.Controls;
    using Evritra.Vantage.SetupUtility.Utilities;
    using Evritra.VantageService.Utilities;
    using Evritra.Vantage.SetupUtility.Helpers;

    /// <summary>
    /// Interaction logic for LicenseAgreement.xaml
    /// </summary>
    public partial class LicenseAgreement
    {
        public LicenseAgreement()
        {
            InitializeComponent();
            // The license text is read once, in OsInfo.PreferredEulaLanguage.
            TxtLicense.Text = EulaHelper.GetEula(OsInfo.PreferredEulaLanguage);
        }

        private void OnBackClicked(object sender, EventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.PlFrame.Navigate(new Uri("pack://application:,,,/Views/Pages/Welcome.xaml"));
            }
            else
            {
                throw new Exception("Mainwindow is not found.");
            }
        }

        private void OnNextClicked(object sender, EventArgs e)
        {
            // The reboot prompt appears only when the folder cannot be created and a delete of it
            // is waiting for a reboot. Answering No keeps the user on this page. If the folder
            // cannot be created but no such delete is pending, setup moves on to Installing.
            if(!FileSystemUtil.SystemSecureFolder.CreateFolder(VantageConfigUtil.ServiceConfigRoot) && RebootHelper.NeedRebootDelete(VantageConfigUtil.ServiceConfigRoot))
            {
                if(MessageBox.Show(StringLoader.GetString("PreviousInstallNotCompleted"), 
                       StringLoader.GetString("MainWindow-Title"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    RebootHelper.RebootSystem();
                }
            }
            else if (Application.Current.MainWindow is MainWindow mw) 
            {
                mw.PlFrame.Navigate(new Uri("pack://application:,,,/Views/Pages/Installing.xaml"));
            }
            else
            {
                throw new Exception("Mainwindow is not found.");
            }
        }
    }
}
