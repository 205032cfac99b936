using System.IO;
using System.Linq;
using Evritra.Vantage.Utilities.CVHelper.Validation;

namespace Evritra.Vantage.Utilities.CVHelper
{
    public static class PackageValidator
    {
        /// <summary>
        /// Every program and library in the folder is trusted; a folder without any is not.
        /// </summary>
        public static bool ValidatePackage(string directory)
        {
            var binaries = Directory.GetFiles(directory, "*.exe").Concat(Directory.GetFiles(directory, "*.dll")).ToList();
            foreach (var binary in binaries)
            {
                if (!CvHelper.IsAssemblyTrusted(binary, out var details))
                {
                    LogUtil.Logger.Warn("Package " + directory + " is not trusted: " + details);
                    return false;
                }
            }
            return binaries.Count > 0;
        }
    }
}
