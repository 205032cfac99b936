/*
 * Copies the first imc.*.cab found in a source folder into a target folder as imc.cab and unpacks
 * it into an imc subfolder; any failure becomes a logged warning, a progress report and a false
 * result, while on ARM nothing is touched and true is returned.
 */
using System;
using System.IO;
using Evritra.VantageService.Utilities.FileSystemUtil;
using System.Linq;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.Vantage.SetupUtility.Helpers;

namespace Evritra.Vantage.ServiceSetup.Setup.Imc
{
    public class ImcSetup
    {
        public static bool ExtractImcCab(string path, string dist)
        {
            try
            {
                if (OsInfo.IsArm)
                {
                    return true;
                }

                // ElementAt(0) throws when no file matches, which the catch below turns into a
                // false result.
                string srcCabPath = Directory.GetFiles(path, "imc.*.cab").ElementAt(0);
                
                string destCabPath = dist + "\\imc.cab";

                FileExtension.StreamingCopy(srcCabPath, destCabPath);
                string destPath = dist + "\\imc";

                if (!UnZipHelper.ExtractCabPackage(destCabPath, destPath))
                {
                    throw new Exception("Extracting IMC plugins failed");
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
