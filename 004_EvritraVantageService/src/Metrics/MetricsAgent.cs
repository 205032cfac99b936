/*
 * Builds and sends telemetry events through one shared TelemetryLogger. It reports download
 * failures, unhandled exceptions, generic actions with a component inventory, and the start and
 * finish of an auto-update. The auto-update pair works through the registry: the start event
 * stores a session id and start time, and a later finish check reads them, reports the elapsed
 * seconds and deletes them once logged. Several methods block on the logger's task result and
 * activate uploading only when logging succeeded. The plugin-file and installed-app inventory
 * sources catch their own failures and return partial or empty lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.ExceptionUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.TelemetryClient;
using Evritra.VantageService.Utilities.WinRTHelper;

namespace Evritra.VantageService.Metrics
{
    class MetricsAgent
    {
        private const string VantageServiceRegPath = @"HKLM\SOFTWARE\EVRITRA\VantageService";
        private const string AutoUpdateSessionRegKey = "AutoUpdateSession";
        private const string LastSessionTime = "LastSessionStartTime";

        /// <summary>
        /// Created once during type initialization with the service version and instance id, then
        /// shared by every method.
        /// </summary>
        public static TelemetryLogger TelemetryLogger { get; } = new TelemetryLogger("EvritraVantageService", VentageSvcVersionDetector.GetVantageSvcVersion(), "YOUR_TELEMETRY_INSTANCE_ID");

        public static void LogDownloadException(string downloadUrl, string errorMsg, string errorType)
        {
            try
            {
                // Anonymous object serialized as the event payload, with the Url nested under
                // TaskParam.
                var downloadExceptionMetrics = new
                {
                    TaskName = "Download",
                    TaskAction = "exceptionHappened",
                    TaskParam = new { Url = downloadUrl },
                    ErrorType = errorType,
                    ErrorMessage = errorMsg
                };
                // A synchronous failure while logging is caught and written to the local log
                // instead of reaching the caller.
                TelemetryLogger.LogEvent("TaskActionV2", downloadExceptionMetrics, null);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to LogDownloadExceptionEvent " + ex.Message);
            }
        }

        public static void LogAutoUpdateStartEvent()
        {
            // A fresh GUID per start identifies the session, and the later finish event repeats
            // it.
            var session = Guid.NewGuid().ToString();
            var helper = new RegistryHelper();
            try
            {
                helper.WriteValue(VantageServiceRegPath, AutoUpdateSessionRegKey, session, false, RegistryValueType.STRING);
                // The start time is stored as a Windows file time in a QWORD so GetUpdateDuration
                // can turn it back into a DateTime.
                var written = helper.WriteValue(VantageServiceRegPath, LastSessionTime, DateTime.Now.ToFileTime(), false, RegistryValueType.QWord);
                var toLog = new { TaskName = "AutoUpdate", TaskAction = "start", Session = session };
                // Uploading is activated only when the time was written and the event was logged;
                // .Result blocks until LogEvent completes.
                if (written && TelemetryLogger.LogEvent("TaskActionV2", toLog, null).Result)
                {
                    TelemetryLogger.ActivateUploading();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to LogAutoUpdateStartEvent " + ex.Message);
            }
        }

        public static void CheckAndLogAutoUpdateFinish()
        {
            var helper = new RegistryHelper();
            try
            {
                var session = helper.QueryValue(VantageServiceRegPath, AutoUpdateSessionRegKey, false);
                var duration = GetUpdateDuration(helper);
                var toLog = new { TaskName = "AutoUpdate", TaskAction = "finish", Session = session, Duration = duration };
                // The && short-circuits, so nothing is logged when no session is stored. The
                // registry values are deleted only after a successful log, so a failed attempt is
                // retried by the next call with the same session.
                if (!string.IsNullOrEmpty(session) && TelemetryLogger.LogEvent("TaskActionV2", toLog, null).Result)
                {
                    helper.DeleteValue(VantageServiceRegPath, AutoUpdateSessionRegKey, false);
                    helper.DeleteValue(VantageServiceRegPath, LastSessionTime, false);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to CheckAndLogAutoUpdateFinish " + ex.Message);
            }
        }

        public static void LogUnhandledException(UnhandledExceptionEventArgs e)
        {
            // Thrown objects that are not Exception instances are ignored.
            var exception = e.ExceptionObject as Exception;
            if (exception != null)
            {
                // The message is requested in en-US. The stack trace is RSA-encrypted with the
                // embedded public key, so only ciphertext is sent.
                var metricsData = new
                {
                    ExceptionType = exception.GetType().FullName,
                    Message = exception.GetTranslatedExceptionMessage("en-US"),
                    StackTrace = Utilities.CryptographyUtil.RsaHelper.Encrypt(exception.GetStackTrace(), StackTracePublicKey, 3072)
                };
                if (TelemetryLogger.LogEvent("UnhandledException", metricsData, null).Result)
                {
                    TelemetryLogger.ActivateUploading();
                }
            }
        }

        public static void LogGenericAction(string actionName)
        {
            var smode = WinRtUtil.IsSmode();
            // ARM is detected by exact string comparison with the processor architecture.
            var isArm = Device.Processor.ProcessorArchitecture == "ARM";
            var metricsData = new
            {
                ActionName = actionName,
                IsSmode = smode,
                IsArm = isArm,
                Components = GetComponentsInfo()
            };

            // Unlike the other events, this neither waits for nor checks the LogEvent result, and
            // it never activates uploading.
            TelemetryLogger.LogEvent(
                "GenericAction",
                metricsData,
                null);
        }

        private static long GetUpdateDuration(RegistryHelper helper)
        {
            try
            {
                var lastTimeStr = helper.QueryValue(VantageServiceRegPath, LastSessionTime, false);
                // For example, a stored file time for 10:00:00 with now at 10:02:30 gives 150. A
                // missing or unparsable value throws, is logged, and yields 0.
                var lastTime = DateTime.FromFileTime(long.Parse(lastTimeStr));
                var interval = DateTime.Now - lastTime;
                // The cast truncates fractional seconds.
                return (long)interval.TotalSeconds;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }

            return 0;
        }

        private static VantageComponent[] GetComponentsInfo()
        {
            var components = new List<VantageComponent>();
            try
            {
                var vantageSvcVersion = VentageSvcVersionDetector.GetVantageSvcVersion();
                // Order is service, add-ins, plugin files, then apps. An exception from the add-in
                // listing skips the remaining sources but keeps entries already added.
                components.Add(new VantageComponent() {Name = "VantageService", Version = vantageSvcVersion});
                components.AddRange(SubscriptionManager
                    .GetAllAddins()
                    .Select(x => new VantageComponent() {Name = x.Name, Version = x.Version}));
                components.AddRange(GetImcComponentsInfo());
                components.AddRange(GetUwpVersions());
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while GetComponentsInfo. ErrMsg: {ex.Message}");
            }

            return components.ToArray();
        }

        private static List<VantageComponent> GetUwpVersions()
        {
            var versions = new List<VantageComponent>();
            try
            {
                var uapAppModel = new UapAppModel();
                var lvVersion = uapAppModel.GetAppxVersion(Constants.ConsumerVantagePfn);
                // Each app is listed only when a version is found for its package family name.
                if (lvVersion != null)
                {
                    versions.Add(new VantageComponent() {Name = "Evritra Vantage", Version = lvVersion});
                }

                var cvVersion = uapAppModel.GetAppxVersion(Constants.CommercialVantagePfn);
                if (cvVersion != null)
                {
                    versions.Add(new VantageComponent() {Name = "Commercial Vantage", Version = cvVersion});
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }

            return versions;
        }

        private static List<VantageComponent> GetImcComponentsInfo()
        {
            var result = new List<VantageComponent>();
            try
            {
                var imControllerServicePath =
                    Device.Registry.QueryValue(
                        @"HKLM\SYSTEM\CurrentControlSet\Services\ImControllerService", "ImagePath", true);
                // The service entry is added even when its version is null, for example when the
                // ImagePath value is missing.
                result.Add(new VantageComponent()
                {
                    Name = "ImControllerService",
                    Version = GetFileVersion(imControllerServicePath)?.ToString()
                });
                var imcBuildInPlugin = new Dictionary<string, string>();
                var imPluginDir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder
                    .CommonApplicationData) + "\\Evritra\\ImController\\Plugins");
                // AllDirectories searches every subfolder. A missing Plugins folder throws, which
                // leaves only the service entry in the result.
                var plugins = imPluginDir.GetFiles("*Plugin.dll", SearchOption.AllDirectories);
                foreach (var plugin in plugins)
                {
                    // The key is the file name with ".dll" removed, so "XyzPlugin.dll" gives
                    // "XyzPlugin". When the same name appears in several folders, the file
                    // enumerated last supplies the version.
                    var key = plugin.Name.Replace(".dll", string.Empty);
                    var value = GetFileVersion(plugin.FullName)?.ToString();
                    imcBuildInPlugin[key] = value;
                }

                var packages = imPluginDir.GetFiles("*Package.dll", SearchOption.AllDirectories);
                foreach (var package in packages)
                {
                    var key = package.Name.Replace(".dll", string.Empty);
                    var value = GetFileVersion(package.FullName)?.ToString();
                    // Packages share the dictionary with plugins, so a package and a plugin with
                    // the same key keep only the later version.
                    imcBuildInPlugin[key] = value;
                }

                result.AddRange(imcBuildInPlugin.Select(it => new VantageComponent() {Name = it.Key, Version = it.Value}));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }

            return result;
        }

        private static Version GetFileVersion(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return null;
                }

                // ImagePath values may contain variables such as %SystemRoot%, so they are
                // expanded before the existence check.
                filePath = Environment.ExpandEnvironmentVariables(filePath);
                if (!File.Exists(filePath))
                {
                    LogUtil.Logger.Info($"file: {filePath} not exist.");
                    return null;
                }
                var fileMetadata = FileVersionInfo.GetVersionInfo(filePath);
                LogUtil.Logger.Info($"GetFileVersion: {filePath} version: {fileMetadata.FileMajorPart}.{fileMetadata.FileMinorPart}.{fileMetadata.FileBuildPart}.{fileMetadata.FilePrivatePart}");
                // Builds the version from the four numeric file-version parts, for example
                // 1.2.30.4.
                return new Version(fileMetadata.FileMajorPart, fileMetadata.FileMinorPart, fileMetadata.FileBuildPart, fileMetadata.FilePrivatePart);
            }
            catch (Exception ex)
            {
                // Errors are logged at Info level and return null, just like a missing file.
                LogUtil.Logger.Info($"Exception while GetFileVersion: {filePath}, ErrMsg: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Public key in .NET XML key format, used only to encrypt stack traces in
        /// LogUnhandledException.
        /// </summary>
        private static readonly string StackTracePublicKey = "<RSAKeyValue>\r\n  <Exponent>AQAB</Exponent>\r\n  <Modulus>sF2mGWvEgu4eTDi0Aj8XdJceJnSuKN2XiU7qwx2Pvq2nzCi4leNFKqJWv4l5KVjKSPvbBjFA4BgdOpzSRmPdvQAGuDL5uLw53vKpBo7rLs82ObFcb5F+LZZ3ZIaDsjDFcE7med+Hdd/a7yJ0STrpEMxEeFmnZs81hF5meTFHlV0bZmcMb7SCHONZT7VqACR4AerIt+iWnTkksWz43odBcvU1lUfsAzWrHQJLH5MhBka2YSvy9QGb/SilgZZDFxLgYaHvEyk4oQ3pGKDCYiRKEjVby19C6TSBNyGequK5n32PZuMyvfggTwC0QKmmqgy6sCr0WHhWiUy+HrcJF6pRchIcAmpMmsWc4SzB6h2NvvErTUNX00Ej+AvJYYD8wMp074+pJ/BszQ6E7LtVtLDCW8lHXL2dLSgLgYpwZ1CIb3vjeVSq/HuU2Q4SoKjEyBQ4zZo8mA1k5E9KzfXgYZk7wKkkgGiizvNQIGuz1lNsKPAyEezqbLCZBOufnVE1AeqV</Modulus>\r\n</RSAKeyValue>";
    }
}
