/*
 * Finds the service version in three steps. It uses the calling assembly's file version when
 * CreateFromSignedFile can read a signature from it. Otherwise it uses the assembly's folder name
 * when that contains four dot-separated numbers, and failing that, DisplayVersion from the 32-bit
 * uninstall entry. When every step fails, an empty string or null comes back.
 */
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Evritra.VantageService
{
    internal static class VentageSvcVersionDetector
    {
        public static string GetVantageSvcVersion()
        {
            string version = string.Empty;
            string runFilepath = Assembly.GetCallingAssembly().Location;
            try
            {
                using (X509Certificate certificate = X509Certificate.CreateFromSignedFile(runFilepath))
                {
                    return FileVersionInfo.GetVersionInfo(runFilepath).FileVersion;
                }
            }
            catch(Exception ex)
            {
                Logger.Info()?.Invoke("Exception while GetVantageSvcVersion. Msg: " + ex.Message);
                
                try
                {
                    FileInfo fi = new FileInfo(runFilepath);
                    if (fi.Directory?.Name != null && Regex.IsMatch(fi.Directory.Name, @"\d+\.\d+\.\d+\.\d+"))
                    {
                        return fi.Directory?.Name;
                    }
                    using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    {
                        string uninstallSubKey = Path.Combine(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "VantageSRV_is1");
                        using (var rk = localKey.OpenSubKey(uninstallSubKey))
                        {
                            // A missing key gives null through the null-conditional chain; a
                            // missing value gives an empty string.
                            version = rk?.GetValue("DisplayVersion", string.Empty).ToString();
                        }
                    }
                }
                catch (Exception ex1)
                {
                    Logger.Info()?.Invoke("Exception while GetVantageSvcVersion. Msg: " + ex1.Message);
                }

            }

            return version;
        }
    }
}
