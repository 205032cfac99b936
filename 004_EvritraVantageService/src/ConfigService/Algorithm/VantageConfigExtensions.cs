/*
 * Turns a VantageConfig into name-keyed maps of the components, features and settings that pass
 * their Applicable check. In each map a later entry with the same name replaces an earlier one, so
 * addins override services and subapps override entries. NewRoll draws over the full 100 percent.
 * ReRoll draws only over the share freed since the old distribution, which SettingExtensions uses
 * for devices that must leave a value or never had one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evritra.VantageService.ConfigService.Algorithm.Diff;
using Evritra.VantageService.ConfigService.Algorithm.Roll;
using Evritra.VantageService.ConfigService.Entity;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ConfigService.Algorithm
{
    public static class VantageConfigExtensions
    {
        /// <summary>
        /// Returns null when the config or its Subscription section is missing, but an empty map
        /// when both lists are missing.
        /// </summary>
        public static Dictionary<string /*ProductID*/, AbRollOutComponent> GetSubscription(this VantageConfig config)
        {
            if (config?.Subscription == null)
            {
                return null;
            }

            // Merge subscription services and addins
            Dictionary<string, AbRollOutComponent> result = new Dictionary<string, AbRollOutComponent>();
            if (config.Subscription.Services != null)
            {
                foreach (var service in config.Subscription.Services.Where(item =>
                             item.Applicable()))
                {
                    result[service.Name] = service;
                }
            }

            // addins need a further filter from the registry
            if (config.Subscription.Addins != null)
            {
                // Each addin's Applicable check gets an extra filter string read from the registry
                // under the addin's name, or null when the read fails.
                foreach (var addin in config.Subscription.Addins.Where(item =>
                             item.Applicable(GetAddinExtraFilter(item.Name))))
                {
                    result[addin.Name] = addin;
                }
            }

            return result;
        }

        public static Dictionary<string /*ID/FileName*/, AbRollOutComponent> GetFrontEnd(this VantageConfig config)
        {
            if (config?.FrontEnd == null)
            {
                return null;
            }

            Dictionary<string, AbRollOutComponent> result = new Dictionary<string, AbRollOutComponent>();
            if (config.FrontEnd.Entries != null)
            {
                foreach (var entry in config.FrontEnd.Entries.Where(item => item.Applicable()))
                {
                    result[entry.Name] = entry;
                }
            }

            if (config.FrontEnd.SubApps != null)
            {
                foreach (var subapp in config.FrontEnd.SubApps.Where(item => item.Applicable()))
                {
                    result[subapp.Name] = subapp;
                }
            }

            return result;
        }

        public static Dictionary<string /*name*/, Feature> GetFeatures(
            this VantageConfig config)
        {
            if (config?.Features == null)
            {
                return null;
            }

            Dictionary<string, Feature> result = new Dictionary<string, Feature>();
            foreach (var feature in config.Features.Where(feature => feature.Applicable()))
            {
                result[feature.Name] = feature;
            }

            return result;
        }
        
        public static Dictionary<string /*key*/, Setting> GetSettings(this VantageConfig config)
        {
            if (config?.Settings == null)
            {
                return null;
            }

            Dictionary<string, Setting> result = new Dictionary<string, Setting>();
            foreach (var setting in config.Settings.Where(item => item.Applicable()))
            {
                result[setting.Key] = setting;
            }

            return result;
        }

        /// <summary>
        /// Any exception from the registry query is logged as a warning and becomes a null result,
        /// so one failed read does not stop GetSubscription.
        /// </summary>
        internal static string GetAddinExtraFilter(string addinName)
        {
            try
            {
                return Device.Registry.QueryValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Evritra\\VantageService\\AddinFilters", addinName, false);
            }
            catch (Exception e)
            {
                Logger.Warn($"Exception while GetAddinExtraFilter({addinName}). ErrMsg: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Only devices in the freed share reach this draw. Example: old A 50 and B 30, with 20
        /// unassigned; new A 40, B 30 and C 20. The dice gets 20 + 0 + 10 = 30 slots, and C takes
        /// 20 of them, so 20 of every 30 movers pick C. The other 10 land on empty slots and get
        /// null, giving C 20 percent overall.
        /// </summary>
        internal static string ReRoll<T>(this Dictionary<string, T> newChoices, Dictionary<string, T> oldChoices)
            where T : IRollAble
        {
            ChoiceDiff diff = DiffHelper.GetChoiceDiff(newChoices, oldChoices);

            // map of choices deduced from new dist
            Dictionary<string, int> choiceMap = new Dictionary<string, int>();
            foreach (var insert in diff.Inserted)
            {
                choiceMap[insert] = newChoices[insert].Percent;
            }

            foreach (var increase in diff.Increased)
            {
                // Increased choices get only the increase, since devices in their old share
                // already keep them.
                choiceMap[increase] = newChoices[increase].Percent - oldChoices[increase].Percent;
            }

            // Dice size is the old unassigned share plus each removed choice's old share plus each
            // decrease.
            Dice dice =
                new Dice(oldChoices.Values.Aggregate(100, (current, val) => current - val.Percent) +
                         diff.Removed.Sum(removed => oldChoices[removed].Percent) +
                         diff.Decreased.Sum(decreased => oldChoices[decreased].Percent - newChoices[decreased].Percent));
            foreach (var kvp in choiceMap)
            {
                dice.AddChoice(kvp.Key, kvp.Value);
            }

            return DiceBox.Roll(dice);
        }

        /// <summary>
        /// Fills a 100-slot dice in dictionary order; any share past 100 is cut from the choices
        /// enumerated last, and unfilled slots roll as null.
        /// </summary>
        internal static string NewRoll<T>(this Dictionary<string, T> component) where T : IRollAble
        {
            Dice dice = new Dice(100);
            foreach (var kvp in component)
            {
                dice.AddChoice(kvp.Key, kvp.Value.Percent);
            }

            return DiceBox.Roll(dice);
        }
    }
}
