/*
 * Starts the setup program: it logs OS details, merges a string dictionary for the current locale,
 * registers a last-chance exception handler and then reads the command line. "/pfn" is followed by
 * a value that is passed to Setup.SetPfn before any install runs. "/verysilent" sets _isSilent,
 * which hides error message boxes, and makes startup delete the AutoUpdateSession registry value,
 * call Setup.Install directly and exit with code 0. The silent flag is the one piece of state
 * shared between argument parsing and the exception handler.
 */
namespace Evritra.Vantage.ServiceSetup
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using Evritra.Vantage.ServiceSetup.Setup;
    using Evritra.Vantage.SetupUtility.Utilities;
    using Evritra.VantageService.Utilities;
    using static Setup.Setup;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private const string RegKeyVantageService = "HKLM\\SOFTWARE\\EVRITRA\\VantageService";
        private const string RegValueAutoUpdateSession = "AutoUpdateSession";

        private bool _isSilent;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            LogUtil.Logger.Trace($"OS: {OsInfo.OsVersion}, isSmode : {OsInfo.IsSMode}, isArm: {OsInfo.IsArm}");

            SetLanguageDictionary();
            // Registered before HandleStartup, so an exception thrown by a silent install is also
            // caught here.
            AppDomain.CurrentDomain.UnhandledException += (sender, exceptionNotHandledEventArgs) => { CurrentDomainOnUnhandledException(exceptionNotHandledEventArgs); };
            HandleStartup(e.Args.ToList());
        }

        /// <summary>
        /// Shows a message box only in interactive mode, reports the error, logs it and exits with
        /// -1. It exits with -1 even when the thrown object is not an Exception.
        /// </summary>
        private void CurrentDomainOnUnhandledException(UnhandledExceptionEventArgs args)
        {
            var ex = args.ExceptionObject as Exception;
            if (ex != null)
            {
                if (!_isSilent)
                {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                ProgressReport.ReportException(ex);

                LogUtil.Logger.Error(ex.Message);
            }

            Environment.Exit(-1);
        }

        private void HandleStartup(List<string> args)
        {
            string pfn = string.Empty;

            // Switches match without regard to case. "/pfn" consumes the next argument, so
            // ["/pfn", "X", "/verysilent"] gives pfn "X" and silent mode. A trailing "/pfn" with
            // nothing after it leaves pfn empty.
            for (int i = 0; i < args.Count; i++)
            {
                if (args[i].Equals("/pfn", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (++i < args.Count)
                    {
                        pfn = args[i];
                    }
                }
                else if (args[i].Equals("/verysilent", StringComparison.InvariantCultureIgnoreCase))
                {
                    _isSilent = true;
                }
            }

            // Called even when no "/pfn" was given, in which case the empty string is passed.
            Setup.Setup.SetPfn(pfn);

            if (_isSilent)
            {
                CleanAutoUpdateSession();
                new Setup.Setup().Install();

                Environment.Exit(0);
            }
        }

        private void SetLanguageDictionary()
        {
            try
            {
                var dict = new ResourceDictionary();
                var locale = DeviceInformation.Device.Os.CurrentLocale;
                // Builds a path such as .\String\<locale>\StringResource.xaml. If loading fails
                // the error is ignored, and StringLoader then returns empty strings for the
                // missing keys.
                dict.Source = new Uri(".\\String\\" + locale + "\\StringResource.xaml", UriKind.Relative);
                Resources.MergedDictionaries.Add(dict);
            }
            catch
            {
                //ignore
            }

        }

        private void CleanAutoUpdateSession()
        {
            try
            {
                // Errors are logged as warnings only, so the silent install still runs.
                DeviceInformation.Device.Registry.DeleteValue(RegKeyVantageService, RegValueAutoUpdateSession, false);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while CleanAutoUpdateSession. ErrMsg: " + ex.Message);
            }
        }
    }
}
