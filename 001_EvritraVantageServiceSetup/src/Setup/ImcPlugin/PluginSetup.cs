/*
 * Copies the first plugins.*.cab from a source folder into a target folder as plugins.cab, unpacks
 * it into a Plugins subfolder, then renames each .cab file at the top of that subfolder to .7z.
 * Any exception, including a failed unpack, is logged as a warning, reported and returned as
 * false; on ARM nothing happens and true is returned.
 */
using System;
using System.IO;
using Evritra.VantageService.Utilities.FileSystemUtil;
using System.Linq;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.Vantage.SetupUtility.Utilities;

namespace Evritra.Vantage.ServiceSetup.Setup.ImcPlugin
{
    public class PluginSetup
    {
        public static bool ExtractPluginCab(string path, string distFolder)
        {
            try
            {
                if (OsInfo.IsArm)
                {
                    return true;
                }

                string pluginCabPath = Directory.GetFiles(path, "plugins.*.cab").ElementAt(0);
                string pluginDestCabPath = distFolder + "\\plugins.cab";
                
                FileExtension.StreamingCopy(pluginCabPath, pluginDestCabPath);
                string pluginDestPath = distFolder + "\\Plugins";

                if (!UnZipHelper.ExtractCabPackage(pluginDestCabPath, pluginDestPath))
                {
                    throw new Exception("Extracting IMC plugins failed");
                }
                // Only files directly inside Plugins are checked, and the extension match is
                // case-sensitive, so a.cab becomes a.7z but b.CAB keeps its name.
                foreach (string pluginFile in Directory.GetFiles(pluginDestPath))
                {
                    // File.Move throws if the target file already exists.
                    if (Path.GetExtension(pluginFile) == ".cab") File.Move(pluginFile, Path.ChangeExtension(pluginFile, ".7z"));
                }
            }
            catch (Exception e)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn(e.Message);
                ProgressReport.ReportException(e);
                return false;
            }
            return true;
        }

    }
}
