using System;
using System.IO;
using System.Linq;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.ServiceSetup.Setup.Addin
{
    public static class AddinSetup
    {
        #region Public Methods

        /// <summary>
        /// Extracts Addin CAB from given path into temporarily directory `distFolder`
        /// </summary>
        public static bool ExtractAddinCab(string path, string distFolder)
        {
            // Any failure, including no matching cab (ElementAt throws), is logged as a warning
            // and returns false.
            try
            {
                var cabFile = Directory.GetFiles(path, "Addins.*.cab").ElementAt(0);
                var addinCab = distFolder + @"\addins.cab";
                cabFile.StreamingCopy(addinCab);

                var addinTemp = distFolder + @"\Addins";
                if (!UnZipHelper.ExtractCabPackage(addinCab, addinTemp))
                {
                    throw new Exception("Extracting Addins failed");
                }
                
                // Rename all extracted files from *.cab to *.7z
                foreach (var f in Directory.GetFiles(addinTemp))
                {
                    // Only top-level .cab files are renamed, for example x.cab becomes x.7z. Other
                    // files and subfolders are left as they are.
                    if (Path.GetExtension(f) == ".cab") File.Move(f, Path.ChangeExtension(f, ".7z"));
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
                return false;
            }

            return true;
        }

        #endregion
    }
}
