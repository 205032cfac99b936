/*
 * Puts the Vantage service files in place for the installer helper. ExtractServiceCab unpacks the
 * service package into the temporary folder. It then compares the version in the package's file
 * name with the file version of the registered service executable. An installed service that
 * passes the package check, is at least as new, and still holds its installer helper is reused.
 * Otherwise running Vantage processes are stopped and the unpacked files are copied to a folder
 * named after the new version, and the chosen folder is returned through svcInstallPath.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Evritra.Vantage.ServiceSetup.Setup.SetupUtil;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.Vantage.Utilities.CVHelper;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;

namespace Evritra.Vantage.ServiceSetup.Setup.VanSvc
{
    public static class SvcSetup
    {
        private const string VantageServiceName = "EvritraVantageService";

        public static bool ExtractServiceCab(string path, string extractTmpPath, string vantageServiceInstallFolder, ISetupUtil setupUtil,
            ref string svcInstallPath)
        {

            // ElementAt(0) throws when no file matches, and that exception is not caught here, so
            // it reaches the caller.
            var cabFile = Directory.GetFiles(path, "VantageService.*.cab").ElementAt(0);
            var vanSvcCab = extractTmpPath + @"\service.cab";
            cabFile.StreamingCopy(vanSvcCab);

            var vanSvcTemp = extractTmpPath + @"\service";
            if (!UnZipHelper.ExtractCabPackage(vanSvcCab, vanSvcTemp))
            {
                throw new Exception("Extracting vantage service failed");
            }

            //Determine whether the service is already installed
            var vanSvcVersion = ExtractVersionFromCabName(cabFile);
            if (IsVantageServiceExisted() &&
                new Version(GetVanSvcVersion()) >= new Version(vanSvcVersion))
            {
                // If the helper executable is missing from this folder, execution falls through to
                // a fresh install and svcInstallPath is overwritten below.
                svcInstallPath = GetServiceImagePath(VantageServiceName);
                if (File.Exists(svcInstallPath + @"\Evritra.VantageService.InstallerHelper.exe"))
                {
                    Logger.Info("A higher or equivalent version of EvritraVantageService has already been installed.");
                    return true;
                }
            }

            //Kill all Vantage processes prior to installation
            VantageInstallProcessHelper.TryKillAllVantageProcesses();

            //Create vantage service directory in C:\ProgramFiles(x86)\Evritra
            var installFolder = vantageServiceInstallFolder + @"\Evritra\VantageService";
            setupUtil.CreateSecurityFolder(installFolder);

            //Create vantage service version directory in C:\ProgramFiles(x86)\Evritra\VantageService
            var destFolder = installFolder + "\\" + vanSvcVersion;
            DirectoryUtil.CopyFolder(vanSvcTemp, destFolder);

            //Tell setup manager where the service is installed
            svcInstallPath = destFolder;
            return true;
        }

        private static string ExtractVersionFromCabName(string cabPath)
        {
            try
            {
                var fileName = new FileInfo(cabPath).Name;
                // Matches four dot-separated number groups, so VantageService.3.1.2.45.cab gives
                // 3.1.2.45. With no match, Value is an empty string rather than an exception.
                var regex = new Regex(@"(\d+\.){3}\d+");
                return regex.Match(fileName).Value;
            }
            catch (Exception ex)
            {
                ProgressReport.ReportException(ex);
                throw new FileNotFoundException("Service cab is not found. " + ex.Message);
            }
        }

        private static string GetVanSvcVersion()
        {
            var version = "0.0.0.0";
            var imagePath = GetServiceImageFullPath(VantageServiceName);
            if (imagePath != null && File.Exists(imagePath))
            {
                version = FileVersionInfo.GetVersionInfo(imagePath).FileVersion;
            }
            return version;
        }

        private static bool IsVantageServiceExisted()
        {
            try
            {
                // Any exception yields false, so a service that cannot be checked is treated as
                // absent and gets reinstalled.
                return CheckIntegrity() && ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(VantageServiceName, StringComparison.InvariantCultureIgnoreCase));
            }
            catch (Exception ex)
            {
                Logger.Info("Exception while checking EvritraVantageService installed:" + ex.Message);
                ProgressReport.ReportException(ex);
            }
            return false;
        }

        private static bool CheckIntegrity()
        {
            var svcPath = ServiceUtil.GetServicePath(VantageServiceName);
            if (svcPath == null)
            {
                return false;
            }

            var dir = Path.GetDirectoryName(svcPath);
            if (dir == null)
            {
                return false;
            }
            return PackageValidator.ValidatePackage(dir);
        }

        private static string GetServiceImagePath(string svcName)
        {
            var fullImagePath = GetServiceImageFullPath(svcName);
            if (fullImagePath == null)
            {
                return null;
            }

            return new FileInfo(fullImagePath).Directory?.FullName;
        }

        private static string GetServiceImageFullPath(string svcName)
        {
            try
            {
                using (var regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + svcName))
                {
                    if (regKey != null)
                    {
                        // Surrounding quotes are trimmed, so a quoted "C:\S\svc.exe" becomes
                        // C:\S\svc.exe. A missing ImagePath value makes ToString throw, which is
                        // caught below and yields null.
                        return regKey.GetValue("ImagePath").ToString().Trim('"');
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Info(ex.Message);
                ProgressReport.ReportException(ex);
            }
            return null;
        }
    }
}
