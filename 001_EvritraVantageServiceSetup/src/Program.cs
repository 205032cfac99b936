/*
 * Entry point of the program. The static constructor tries to set the LongPathsEnabled registry
 * value before Main runs. Main then sets up logging and runs the WPF App.
 */
namespace Evritra.Vantage.ServiceSetup
{
    using System;
    using Evritra.VantageService.Utilities;

    public class Program
    {
        static Program()
        {
            ForceEnableWin32LongPaths();
        }

        [STAThread]
        public static void Main()
        {
            LogUtil.Logger.Setup("EvritraVantageSetup");
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        /// <summary>
        /// Any failure while writing the value is swallowed, so setup still starts.
        /// </summary>
        private static void ForceEnableWin32LongPaths()
        {
            try
            {
                // make sure the regkey exists.
                DeviceInformation.Device.Registry.WriteValue("HKLM\\SYSTEM\\CurrentControlSet\\Control\\FileSystem", "LongPathsEnabled", "1", false, RegistryUtil.RegistryValueType.DWord);
            }
            catch(Exception)
            {
                // ignored
            }
        }
    }
}
