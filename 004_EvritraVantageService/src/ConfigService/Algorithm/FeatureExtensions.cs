/*
 * Keeps a map of per-feature on/off results in step with a new feature configuration. UpdateRoll
 * diffs the new and old maps against the stored keys. It drops removed results, rolls inserted
 * features fresh and rolls modified ones from the old Percent, then re-rolls any result that
 * contradicts a 0 or 100 percent setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evritra.VantageService.ConfigService.Algorithm.Diff;
using Evritra.VantageService.ConfigService.Algorithm.Roll;
using Evritra.VantageService.ConfigService.Entity;

namespace Evritra.VantageService.ConfigService.Algorithm
{
    public static class FeatureExtensions
    {
        private const string FeatureOn = "true";
        
        public static void UpdateRoll(this Dictionary<string, Feature> newVal, Dictionary<string, Feature> oldVal,
            Dictionary<string, bool> features)
        {
            GeneralDiff generalDiff = newVal.GetGeneralDiff(oldVal, features.Keys.ToArray());
            // Step 1. Delete removed
            foreach (var removed in generalDiff.Removed)
            {
                features.Remove(removed);
            }

            // Step 2. Add inserted & Update modified
            foreach (var inserted in generalDiff.Inserted)
            {
                features[inserted] = Roll(newVal[inserted]);
            }

            foreach (var modified in generalDiff.Modified)
            {
                // A modified Feature may lack a stored result; TryGetValue then leaves chosen
                // false, so it is rolled as currently off.
                features.TryGetValue(modified, out var chosen);
                features[modified] = Roll(newVal[modified], oldVal[modified], chosen);
            }

            // Step 3. lost features and improper percentage
            List<string> loss = new List<string>();
            List<string> reRoll = new List<string>();
            // An on result at 0 percent or below, or an off result at 100 or above, cannot match
            // the new Percent, so it is queued for a fresh roll.
            foreach (var features_key in features.Keys)
            {
                if (!newVal.Keys.Contains(features_key))
                {
                    loss.Add(features_key);
                }
                else if ((features[features_key] && newVal[features_key].Percent <= 0) ||
                         (!features[features_key] && newVal[features_key].Percent >= 100))
                {
                    reRoll.Add(features_key);
                }
            }

            foreach (var feature in loss)
            {
                features.Remove(feature);
            }

            foreach (var feature in reRoll)
            {
                features[feature] = Roll(newVal[feature]);
            }
        }

        /// <summary>
        /// Marks Percent of 100 slots as on, so the chance of on is Percent/100. At 0 or less it
        /// never turns on, and at 100 or more it always does.
        /// </summary>
        private static bool Roll(this Feature feature)
        {
            Dice dice = new Dice(100);
            dice.AddChoice(FeatureOn, feature.Percent);
            return string.Equals(DiceBox.Roll(dice), FeatureOn, StringComparison.Ordinal);
        }

        private static bool Roll(this Feature feature, Feature old, bool chosen)
        {
            if (chosen)
            {
                if (feature.Percent >= old.Percent)
                {
                    return true; // if [n,100] was true, while new config indicates n+m, simply keep it on to avoid unnecessary change
                }

                // ShouldIUpdate is true with chance (old-new)/old, so an on device stays on with
                // chance new/old. For example, 50 to 20 keeps 2 in 5 on devices, leaving 20% on
                // overall.
                return !DiceBox.ShouldIUpdate(old.Percent, feature.Percent);
            }

            if (feature.Percent < old.Percent)
            {
                return false;
            }

            // When Percent grows for an off device, the roll covers only the 100-old off share.
            // For example, 30 to 50 gives 20 on slots out of 70, so 30 + 70*20/70 = 50 percent end
            // up on.
            Dice dice = new Dice(100 - old.Percent);
            dice.AddChoice(FeatureOn, feature.Percent - old.Percent);
            return string.Equals(DiceBox.Roll(dice), FeatureOn, StringComparison.Ordinal);
        }
    }
}
