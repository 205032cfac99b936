/*
 * Compares two keyed configuration snapshots and reports which keys were inserted, removed or
 * changed, for the roll code in FeatureExtensions and SettingExtensions. GetGeneralDiff compares
 * whole values by their XML form and can also check the keys that already hold a stored result. A
 * key with no stored result is then rolled fresh, and a stored result whose key vanished is
 * dropped. GetChoiceDiff compares the choices inside one setting by Percent alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evritra.VantageService.ConfigService.Entity;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ConfigService.Algorithm.Diff
{
    public static class DiffHelper
    {
        /// <summary>
        /// Example: old {a,b}, new {b,c}, current {a,d}, b unchanged. Step 1 gives Removed [a] and
        /// Inserted [c]. Step 2 adds d to Removed and, since b has no stored result, adds b to
        /// Inserted.
        /// </summary>
        public static GeneralDiff GetGeneralDiff<T>(this Dictionary<string, T> newConfig,
            Dictionary<string, T> oldConfig, string[] currentKeys = null)
        {
            // newVal shouldn't be null
            if (newConfig == null)
            {
                return new GeneralDiff();
            }

            // oldVal null, insert new one, when empty current config needs further handling
            if (oldConfig == null)
            {
                // With no previous snapshot every new key counts as inserted and currentKeys is
                // never read.
                GeneralDiff generalDiff = new GeneralDiff();
                generalDiff.Inserted.AddRange(newConfig.Keys.ToList());
                return generalDiff;
            }

            GeneralDiff diff = new GeneralDiff();

            // Step 1. Get removed and inserted items
            foreach (var oldPair in oldConfig)
            {
                if (!newConfig.ContainsKey(oldPair.Key))
                {
                    diff.Removed.Add(oldPair.Key);
                }
            }

            // A key in both maps counts as modified when its serialized XML differs, so a change
            // to any serialized field, not just Percent, lands in Modified.
            foreach (var newPair in newConfig)
            {
                if (!oldConfig.ContainsKey(newPair.Key))
                {
                    diff.Inserted.Add(newPair.Key);
                }
                else if (newPair.Value.ToXml() != oldConfig[newPair.Key].ToXml())
                {
                    diff.Modified.Add(newPair.Key);
                }
            }

            // Step 2. Check Current Item
            if (currentKeys != null)
            {
                foreach (var currentKey in currentKeys)
                {
                    // A stored result whose key is absent from the new config is reported once as
                    // removed, even if the old snapshot never had that key.
                    if (!newConfig.ContainsKey(currentKey) && !diff.Removed.Contains(currentKey))
                    {
                        diff.Removed.Add(currentKey);
                    }
                }

                foreach (var newPair in newConfig)
                {
                    // A new key with no stored result moves from Modified to Inserted so it gets a
                    // fresh roll. A modified Feature is the exception and stays in Modified, where
                    // FeatureExtensions reads its missing result as off.
                    if (!currentKeys.Contains(newPair.Key) && !diff.Inserted.Contains(newPair.Key))
                    {
                        if (newPair.Value?.GetType() == typeof(Feature) && diff.Modified.Contains(newPair.Key))
                        {
                            continue;
                        }

                        diff.Inserted.Add(newPair.Key);
                        diff.Modified.Remove(newPair.Key);
                    }
                }
            }

            return diff;
        }

        /// <summary>
        /// Keys only in the old map go to Removed and keys only in the new map to Inserted. Shared
        /// keys go to Increased, Decreased or Untouched by Percent, e.g. old 30 and new 40 is
        /// Increased.
        /// </summary>
        public static ChoiceDiff GetChoiceDiff<T>(this Dictionary<string, T> newChoices, Dictionary<string, T> oldChoices)
            where T : IRollAble
        {
            if (newChoices == null)
            {
                return new ChoiceDiff();
            }

            if (oldChoices == null)
            {
                ChoiceDiff choiceDiff = new ChoiceDiff();
                choiceDiff.Inserted.AddRange(newChoices.Keys.ToList());
                return choiceDiff;
            }

            ChoiceDiff diff = new ChoiceDiff();
            foreach (KeyValuePair<string, T> removedOne in oldChoices.Where(item => !newChoices.ContainsKey(item.Key)))
            {
                diff.Removed.Add(removedOne.Key);
            }

            foreach (KeyValuePair<string, T> kvp in newChoices)
            {
                if (!oldChoices.ContainsKey(kvp.Key))
                {
                    diff.Inserted.Add(kvp.Key);
                    continue;
                }

                if (kvp.Value.Percent > oldChoices[kvp.Key].Percent)
                {
                    diff.Increased.Add(kvp.Key);
                }
                else if (kvp.Value.Percent < oldChoices[kvp.Key].Percent)
                {
                    diff.Decreased.Add(kvp.Key);
                }
                else
                {
                    diff.Untouched.Add(kvp.Key);
                }
            }

            return diff;
        }

        /// <summary>
        /// Used only to compare values by content in GetGeneralDiff.
        /// </summary>
        private static string ToXml<T>(this T t)
        {
            return XmlStringSerializer.Serialize(t);
        }
    }
}
