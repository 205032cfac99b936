/*
 * Looks up a string by key in the application's merged resources and returns an empty string if
 * the lookup fails.
 */
namespace Evritra.Vantage.ServiceSetup
{
    using System;
    using System.Windows;
    using Evritra.VantageService.Utilities;

    public static class StringLoader
    {
        public static string GetString(string key)
        {
            try
            {
                // A missing key gives null, so ToString throws and the error is logged. The
                // literal two characters "\n" in a resource become a real newline.
                return Application.Current.Resources[key].ToString().Replace("\\n", Environment.NewLine);
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
            return string.Empty;
        }
    }
}
