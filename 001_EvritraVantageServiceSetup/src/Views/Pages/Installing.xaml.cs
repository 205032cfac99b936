/*
 * Runs the install on a thread-pool thread as soon as the page is built. When the install returns,
 * the page moves to Finished on the UI thread. While it runs, a timed animation pushes the
 * progress bar forward, and real reports from Setup can move it further ahead.
 */
namespace Evritra.Vantage.ServiceSetup.Views.Pages
{
    using System;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using Evritra.Vantage.ServiceSetup.Setup;
    using System.Threading.Tasks;

    /// <summary>
    /// Interaction logic for Installing.xaml
    /// </summary>
    public partial class Installing
    {
        public Installing()
        {
            InitializeComponent();
            Loaded += Installing_Loaded;

            // The install starts in the constructor, before Loaded fires. If Install throws,
            // GotoFinished is never reached, and the unhandled exception goes to App's handler,
            // which exits the program.
            ThreadPool.QueueUserWorkItem(_ =>
            {

                var setup = new Evritra.Vantage.ServiceSetup.Setup.Setup() { ProgressCallback = OnInstallProgressReported};

                setup.Install();

                Dispatcher.BeginInvoke(new Action(GotoFinished));
            });
        }

        private void Installing_Loaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                double step = 0.1;
                // delay1 = (int)(10000 × 0.1 / 80) = 12 ms, so the 800 steps up to 80% take about
                // 10 s. delay2 = (int)(170000 × 0.1 / 19) = 894 ms, so the 190 steps up to 99%
                // take about 170 s. The animation stops at 99% and never shows 100%.
                int delay1 = (int)(10000 * step / 80);    // 10 sec, stage 1: 0% --> 80%, 
                int delay2 = (int)(170000 * step / 19); // 170 sec, stage 2: 80% --> 99%,

                while (InstallingProgressBar.Value < 99)
                {
                    InstallingProgressBar.Value += step;
                    if (InstallingProgressBar.Value <= 80) await Task.Delay(delay1);
                    else await Task.Delay(delay2);
                }
            }));
        }

        private void OnInstallProgressReported(int percent, string msg)
        {
            Dispatcher.BeginInvoke(new Action(() =>
           {
               // The bar only moves forward. A report lower than the animated value changes only
               // the text.
               if (percent > InstallingProgressBar.Value)
               {
                   InstallingProgressBar.Value = percent;
               }
               txtMsg.Text = msg;
           }));
        }

        private void GotoFinished()
        {
            // Navigation needs the MainWindow's PlFrame. Any other main window is treated as an
            // error.
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.PlFrame.Navigate(new Uri("pack://application:,,,/Views/Pages/Finished.xaml"));
            }
            else
            {
                throw new Exception("MainWindow is not found.");
            }
        }
    }
}
