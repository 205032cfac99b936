using System.Diagnostics;
using System.IO;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.ServiceSetup.Setup.SetupUtil
{
    public interface ISetupUtil
    {
        bool StartProcess(Process process);
        bool CreateSecurityFolder(string path);
    }

    public class SetupUtil : ISetupUtil
    {
        public bool StartProcess(Process process)
        {
            // Forced off whatever the caller set.
            process.StartInfo.UseShellExecute = false;
            process.Start();
            // Waits with no timeout, so a hung child blocks setup.
            process.WaitForExit();
            Logger.Trace(process.ExitCode.ToString());
            // Only exit code 0 counts as success.
            return process.ExitCode == 0;
        }

        /// <summary>
        /// This function creates a LOCAL_SYSTEM-only access directory; a file occupying the path is deleted first.
        /// </summary>
        /// <param name="path">The path of the system secure directory.</param>
        /// <returns>true if the directory is successfully created, otherwise false.</returns>
        public bool CreateSecurityFolder(string path)
        {
            // A directory can't be created while a file holds the same path.
            if (File.Exists(path))
                File.Delete(path);

            return SystemSecureFolder.CreateFolder(path);
        }
    }
}
