/*
 * Serves the "CustomerInfo.SelfSelect" contract. Update-Config and Get-Config both go to one
 * SelfSelectAgent instance, which keeps the current user's self-select settings (custom tags,
 * segment, SMB role) in a cache backed by a JSON file under that user's local application data.
 * Reads and writes run under ImpersonateHelper and a shared lock, and the cache is reloaded only
 * when the computed file path changes, for example when a different user is impersonated. An
 * update fills the fields it omits from the cache and writes the file only when the result
 * differs. It then fires a "SelfSelectChanged" event through the event pump and copies the values
 * to HKEY_CURRENT_USER.
 */
using System;
using System.IO;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.EventPump;
using Evritra.VantageService.Utilities.DeviceInformation;

namespace Evritra.VantageService.ContractHandler.CustomerInfo.SelfSelect
{
    internal static class SelfSelectResponder
    {
        public const string Contract = "CustomerInfo.SelfSelect";
        public const string UpdateCommand = "Update-Config";
        public const string GetCommand = "Get-Config";

        public static Response HandleContract(string command, string payload)
        {
            // Commands other than the two constants fall through and return null.
            switch (command)
            {
                case UpdateCommand:
                    // The bool from UpdateConfig is wrapped under the "result" property; false
                    // covers both "nothing changed" and a failure.
                    var result = SelfSelectAgent.GetInstance().UpdateConfig(payload);
                    return new Response
                    {
                        Payload = new OperationResponse { Result = result }.ToJson()
                    };

                case GetCommand:
                    return new Response
                    {
                        Payload = SelfSelectAgent.GetInstance().GetConfig()?.ToJson()
                    };
            }
            return null;
        }

        private class OperationResponse : Serialization<OperationResponse>
        {
            [JsonProperty("result")]
            public object Result { get; set; }
        }
    }

    internal class SelfSelectConfig : Serialization<SelfSelectConfig>
    {
        [JsonProperty("customtags")]
        public string CustomTags { get; set; }
        
        [JsonProperty("segment")]
        public string Segment { get; set; }
        
        [JsonProperty("smbRole")]
        public string SmbRole { get; set; }
    }

    internal class SelfSelectAgent
    {
        private const string SelfSelectChanged = "SelfSelectChanged";
        /// <summary>
        /// Created when the type is first used; all callers share its cache and lock.
        /// </summary>
        private static readonly SelfSelectAgent Instance = new SelfSelectAgent();
        private SelfSelectConfig _cachedConfig;
        private readonly object _locker = new object();
        /// <summary>
        /// Starts empty, which no computed config path equals, so the first GetConfig always reads
        /// the file.
        /// </summary>
        private string _lastCfgFilePath = string.Empty;

        private SelfSelectAgent()
        {
        }

        public static SelfSelectAgent GetInstance()
        {
            return Instance;
        }

        public bool UpdateConfig(string configPayload)
        {
            try
            {
                // The cache is first brought to this user's file, so the merge below fills the
                // fields left out from this user's own values.
                GetConfig();
                lock (_locker)
                {
                    using (new ImpersonateHelper())
                    {
                        var unsanitizedConfig = SelfSelectConfig.FromJson(configPayload);
                        // Both variables refer to the same object, so the merged values are also
                        // what the event below receives.
                        var cleanedConfigModel = unsanitizedConfig;
                        var cfgFilePath = GetConfigFilePath();
                        var cfgDirectory = new FileInfo(cfgFilePath).Directory;
                        if (cfgDirectory != null)
                        {
                            if (!Directory.Exists(cfgDirectory.FullName))
                            {
                                Directory.CreateDirectory(cfgDirectory.FullName);
                            }

                            // Only null fields inherit from the cache; an empty string counts as a
                            // value. Example: a cache of {segment "A", smbRole "X", customtags
                            // "t"} and a payload of {"segment":"B"} give {B, X, t}, which differs
                            // and is written. A payload of {"segment":"A"} gives back the cached
                            // values, and the method returns false with no event and no write.
                            if (cleanedConfigModel.CustomTags == null)
                            {
                                cleanedConfigModel.CustomTags = _cachedConfig?.CustomTags;
                            }

                            if (unsanitizedConfig.SmbRole == null)
                            {
                                cleanedConfigModel.SmbRole = _cachedConfig?.SmbRole;
                            }

                            if (unsanitizedConfig.Segment == null)
                            {
                                cleanedConfigModel.Segment = _cachedConfig?.Segment;
                            }

                            // Both objects are compared as indented JSON text, so a difference in
                            // any field counts as a change.
                            if (cleanedConfigModel.ToIntentedJson() != _cachedConfig?.ToIntentedJson())
                            {
                                // The event fires before the file write. The cache, the last path
                                // and the registry are updated only after WriteAllText succeeds.
                                FireSelfSelectChangeEvent(unsanitizedConfig);
                                File.WriteAllText(cfgFilePath, cleanedConfigModel.ToIntentedJson());
                                _cachedConfig = cleanedConfigModel;
                                // Recording the path stops the next GetConfig from re-reading the
                                // file just written.
                                _lastCfgFilePath = cfgFilePath;
                                SaveConfigToRegistry(cleanedConfigModel);
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while saving configModel, " + e.Message);
            }
            // Reached when the directory is null, when the merged config matches the cache, or
            // when any step throws.
            return false;
        }

        public SelfSelectConfig GetConfig()
        {
            lock (_locker)
            {
                try
                {
                    using (new ImpersonateHelper())
                    {
                        var cfgFilePath = GetConfigFilePath();
                        // The path depends on the impersonated user's local application data, so a
                        // different path means another user's file. Loading that file also fires
                        // SelfSelectChanged with that user's values.
                        if (!_lastCfgFilePath.Equals(cfgFilePath))
                        {
                            _lastCfgFilePath = cfgFilePath;
                            var cfgText = File.ReadAllText(cfgFilePath);
                            _cachedConfig = SelfSelectConfig.FromJson(cfgText);

                            FireSelfSelectChangeEvent(_cachedConfig);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any read failure, including a missing file, replaces the cache with an empty
                    // config, still under the lock. _lastCfgFilePath has already been updated at
                    // that point, so the failure is not retried for the same path.
                    _cachedConfig = new SelfSelectConfig();
                    LogUtil.Logger.Warn("Exception while GetConfig. ErrMsg: " + e.Message);
                }
                // Returns the shared cached object, not a copy, so a caller that changes it
                // changes the cache.
                return _cachedConfig;
            }
        }

        private static void FireSelfSelectChangeEvent(SelfSelectConfig config)
        {
            Evritra.VantageService.EventPump.EventPump.Instance.FireEvent(new Event { Name = SelfSelectChanged, EventArgs = config.ToJson() });
        }

        private void SaveConfigToRegistry(SelfSelectConfig config)
        {
            try
            {
                var regPath = "HKEY_CURRENT_USER\\Software\\WOW6432Node\\Evritra\\VantageService";
                var segmentName = "Segment";
                var smbRoleName = "SMBRole";
                var customTagsName = "CustomTags";

                void write(string name, string info)
                {
                    // Null and empty both become an empty string, so each of the three values is
                    // written and replaces whatever was stored before.
                    var value = string.IsNullOrEmpty(info) ? string.Empty : info;
                    Device.Registry.WriteValue(regPath, name, value, false, RegistryValueType.STRING);
                }

                write(segmentName, config.Segment);
                write(smbRoleName, config.SmbRole);
                write(customTagsName, config.CustomTags);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while SaveConfigToRegistry. ErrMsg: " + e.Message);
            }
        }

        private string GetConfigFilePath()
        {
            // Callers compute this inside ImpersonateHelper; GetConfig compares the result with
            // the last path to decide whether to reload.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                   @"\Evritra\Vantage\SystemData\SelfSelect\selfselect.config";
        }
    }
}
