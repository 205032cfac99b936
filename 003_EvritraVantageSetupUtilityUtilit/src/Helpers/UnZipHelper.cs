using System;
using Evritra.VantageService.Utilities.CabUtil;

namespace Evritra.Vantage.SetupUtility.Helpers
{
    public static class UnZipHelper
    {
        /// <summary>
        /// Unpacks every file of the cabinet into the folder; false on any failure, such as a
        /// missing cabinet.
        /// </summary>
        public static bool ExtractCabPackage(string cabPath, string destinationFolder)
        {
            try
            {
                using (var cab = new Cab(cabPath))
                {
                    return cab.UnPack(destinationFolder);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Extract " + cabPath + " failed. " + ex.Message);
                return false;
            }
        }
    }
}
