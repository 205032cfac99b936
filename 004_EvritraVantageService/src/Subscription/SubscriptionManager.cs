/*
 * Builds, once per process, the set of installed addins the service may use. It starts from the
 * generated subscription, merged with a local subscription.xml only when CV checks are bypassed.
 * For each listed addin it loads the signed AddinManifest.xml from the addin folder and indexes it
 * both by addin name and by each contract it declares. Addins that fail to load, or later fail
 * validation, have their folders deleted and are removed from the maps. After each change the
 * registry tags under the Applicability key are rewritten to match the loaded set.
 */
namespace Evritra.VantageService.Subscription
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Evritra.Vantage.Utilities.CVHelper.Validation;
    using Evritra.VantageService.Addin;
    using Evritra.VantageService.ConfigService;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.Addin;
    using Evritra.VantageService.Utilities.DeviceInformation;
    using Evritra.VantageService.Utilities.StringUtil;

    public static class SubscriptionManager
    {
        public static readonly string AddinRoot = VantageConfigUtil.AddinRootFolder + "\\";
        private const string TagLocation = @"HKLM\SOFTWARE\Evritra\ImController\Applicability\Tags";

        /// <summary>
        /// Maps a contract name to the manifest that handles it. When two addins declare the same
        /// contract, the one loaded later wins.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AddinManifest> ContractAddinMap = new ConcurrentDictionary<string, AddinManifest>();
        /// <summary>
        /// Keyed by manifest name. A later manifest with the same name replaces the earlier one
        /// after a warning.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AddinManifest> AddinMap = new ConcurrentDictionary<string, AddinManifest>();

        private static readonly string SubscriptionFilePath = VantageConfigUtil.ServiceConfigRoot + "\\subscription.xml";

        /// <summary>
        /// Runs once, on first use of the class. A null subscription or a null addin list leaves
        /// both maps empty.
        /// </summary>
        static SubscriptionManager()
        {
            var mergedSubscription = GetSubscription();

            if (mergedSubscription?.Addins == null)
            {
                return;
            }

            foreach (var addin in mergedSubscription.Addins)
            {
                // Null when the manifest file is missing, unreadable, untrusted or unparsable. In
                // the last three cases the addin folder has already been deleted.
                var manifest = LoadFromAddinManifest(addin.Name);
                if (manifest != null)
                {
                    if (AddinMap.ContainsKey(manifest.Name))
                    {
                        LogUtil.Logger.Warn("Seems like there's duplicate addin with the same name " + manifest.Name);
                    }

                    AddinMap[manifest.Name] = manifest;
                    foreach (var contract in manifest.Contracts)
                    {
                        if (ContractAddinMap.ContainsKey(contract.Name))
                        {
                            LogUtil.Logger.Warn("Seems like there's duplicate contract with the same name," + ContractAddinMap[contract.Name].Name + " replaced with " + manifest.Name);
                        }

                        ContractAddinMap[contract.Name] = manifest;
                    }

                    // Called after each loaded manifest with the whole map so far, so the registry
                    // tags end up matching the final set of loaded addins.
                    UpdateAddinImcTags(AddinMap.Values.ToArray());
                }
            }
        }

        /// <summary>
        /// Validates the version folder of each loaded addin. A failing addin has its whole addin
        /// folder deleted at once, while its map entries are removed only after the scan. The
        /// registry tags are then rewritten from the addins that remain.
        /// </summary>
        public static void ValidateAllAddins()
        {
            var corruptedAddin = new List<AddinManifest>();

            foreach (var addin in AddinMap.Values)
            {
                if (!AddinValidator.ValidateAddin(AddinRoot + "\\" + addin.Name + "\\" + addin.Version))
                {
                    corruptedAddin.Add(addin);
                    CleanUpAddin(addin.Name);
                }
            }

            foreach (var addin in corruptedAddin)
            {
                CleanupAddinMaps(addin);
            }

            UpdateAddinImcTags(AddinMap.Values.ToArray());
        }

        /// <summary>
        /// Uses an exact key match on the manifest name. Unknown names return null and log a
        /// warning.
        /// </summary>
        public static AddinManifest GetAddinByName(string name)
        {
            if (AddinMap.ContainsKey(name))
            {
                return AddinMap[name];
            }

            LogUtil.Logger.Warn("Cannot find addin " + name + ", it's not applicable on this system");

            return null;
        }

        public static AddinManifest GetAddinByContract(string contractName)
        {
            if (ContractAddinMap.ContainsKey(contractName))
            {
                return ContractAddinMap[contractName];
            }

            LogUtil.Logger.Warn("Cannot find addin that can handle contract " + contractName);

            return null;
        }

        /// <summary>
        /// Returns a snapshot array, so later map changes do not affect it.
        /// </summary>
        public static AddinManifest[] GetAllAddins()
        {
            return AddinMap.Values.ToArray();
        }

        /// <summary>
        /// Builds one value per addin, named InstalledAddin_ plus the addin name and holding its
        /// version; for example, addin Foo at 1.2 gives InstalledAddin_Foo = 1.2. Existing values
        /// whose names contain InstalledAddin_ (ignoring case) but are not in that set are deleted,
        /// then every value is written. Any exception is only logged, and the maps stay as they
        /// are.
        /// </summary>
        private static void UpdateAddinImcTags(AddinManifest[] addins)
        {
            try
            {
                var tags = new Dictionary<string, string>();
                foreach (var addin in addins)
                {
                    var value = addin.Version;
                    tags["InstalledAddin_" + addin.Name] = value;
                }

                // A null result from QueryAll skips the deletion pass.
                var existAddinTags = Device.Registry.QueryAll(TagLocation)?
                                    .Where(tag => tag.Key.Contains("InstalledAddin_", StringComparison.InvariantCultureIgnoreCase));

                if (existAddinTags != null)
                {
                    foreach (var tag in existAddinTags)
                    {
                        if (!tags.ContainsKey(tag.Key))
                        {
                            Device.Registry.DeleteValue(TagLocation, tag.Key);
                        }
                    }
                }

                foreach (var tag in tags)
                {
                    Device.Registry.WriteValue(TagLocation, tag.Key, tag.Value);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        private static void CleanupAddinMaps(AddinManifest addin)
        {
            try
            {
                LogUtil.Logger.Warn("addin " + addin.Name + " is corrupted, deleting it now");
                AddinMap.TryRemove(addin.Name, out _);
                // Removes only contract entries that still point to this manifest.
                foreach (var contract in addin.Contracts)
                {
                    // A contract name another addin had taken over on a duplicate stays with it.
                    if (ContractAddinMap.TryGetValue(contract.Name, out var owner) && owner == addin)
                    {
                        ContractAddinMap.TryRemove(contract.Name, out _);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to clean AddinFolder" + addin.Name + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Reads AddinManifest.xml from the addin folder. A missing file returns null and keeps the
        /// folder. A read error, an untrusted signature or a parse error is logged, then falls
        /// through to delete the whole addin folder and return null.
        /// </summary>
        private static AddinManifest LoadFromAddinManifest(string addinName)
        {
            try
            {
                // AddinRoot will end with backslash
                var path = AddinRoot + "\\" + addinName + "\\" + "AddinManifest.xml";

                if (!File.Exists(path))
                {
                    return null;
                }

                var xmlContent = File.ReadAllText(path);

                // it will be another story for any code changes, as it can also compromised
                ValidateSignature(xmlContent);

                // Parsing happens only after ValidateSignature has returned without throwing.
                return AddinManifest.FromXml(xmlContent);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Not able to load addinManifest for Addin " + addinName + ", " + ex.Message);
            }

            CleanUpAddin(addinName);

            return null;
        }

        /// <summary>
        /// Deletes the addin folder recursively. Any failure, including a folder that does not
        /// exist, is only logged.
        /// </summary>
        private static void CleanUpAddin(string addinName)
        {
            try
            {
                Directory.Delete(AddinRoot + "\\" + addinName, true);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to clean AddinFolder" + addinName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the generated subscription from the config service, except when CV checks are
        /// bypassed and subscription.xml has content; then the two are merged. Any exception yields
        /// null, which leaves the maps empty.
        /// </summary>
        private static VantageSubscription GetSubscription()
        {
            try
            {
                var generatedSubscription = VantageConfigService.Instance.Subscription;

                if (CvHelper.ShouldBypassCv())
                {
                    var subscriptionXml = LoadSubscriptionXml();

                    if (!string.IsNullOrEmpty(subscriptionXml))
                    {
                        // CV is disabled, for debug purposes, we allow merge with subscription file if there's any
                        return MergeSubscription(subscriptionXml, generatedSubscription);
                    }
                }

                LogUtil.Logger.Info("Loaded Subscription for SubscriptionManager: " + generatedSubscription?.ToXml());

                return generatedSubscription;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("SubscriptionManager: Exception while GetSubscription. Msg: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Entries from the file replace generated ones by name, and new names are added: for
        /// example, generated {A, B} and file {B', C} give {A, B', C}. Duplicate names in the
        /// generated list make ToDictionary throw, which GetSubscription catches and turns into
        /// null.
        /// </summary>
        private static VantageSubscription MergeSubscription(string subscriptionXml, VantageSubscription generatedSubscription)
        {
            var subscription = VantageSubscription.FromXml(subscriptionXml);

            // subscription file can overwrite the generated one
            var mergedAddins = (generatedSubscription?.Addins.ToDictionary(it => it.Name) ?? new Dictionary<string, AddinManifest>());
            foreach (var addin in subscription.Addins)
            {
                mergedAddins[addin.Name] = addin;
            }

            return new VantageSubscription
            {
                Addins = mergedAddins.Values.ToArray()
            };
        }

        /// <summary>
        /// Returns an empty string when the file is missing or cannot be read, which the caller
        /// treats as having no file.
        /// </summary>
        private static string LoadSubscriptionXml()
        {
            try
            {
                if (!File.Exists(SubscriptionFilePath))
                {
                    return string.Empty;
                }

                return File.ReadAllText(SubscriptionFilePath);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Debug("Not able to load subscription " + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Throws with CvHelper's error text when the XML is not accepted. LoadFromAddinManifest
        /// catches this and deletes the addin folder.
        /// </summary>
        private static void ValidateSignature(string xmlContent)
        {
            if (!CvHelper.IsXmlStringTrusted(xmlContent, out var errorMsg))
                {
                    throw new Exception("the document is not trusted, " + errorMsg);
                }
        }
    }
}
