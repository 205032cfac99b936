/*
 * Keeps a map of chosen values per setting in step with a new settings configuration, in the same
 * steps as FeatureExtensions but with multi-way choices. A modified setting keeps its prior value
 * when that value's share held or grew. When the share shrank, it keeps the value with chance
 * new/old; otherwise it draws from the freed share. A final pass drops keys no longer configured
 * and re-rolls values that IsValidChoice rejects.
 */
using System.Collections.Generic;
using System.Linq;

using Evritra.VantageService.ConfigService.Algorithm.Diff;
using Evritra.VantageService.ConfigService.Algorithm.Roll;
using Evritra.VantageService.ConfigService.Entity;

namespace Evritra.VantageService.ConfigService.Algorithm
{
    public static class SettingExtensions
    {
        /// <summary>
        /// Later choices with the same Value overwrite earlier ones; returns null when the setting
        /// or its choice list is null.
        /// </summary>
        public static Dictionary<string, SettingValue> GetSettingChoices(this Setting setting)
        {
            if (setting?.Choices == null)
            {
                return null;
            }

            Dictionary<string, SettingValue> result = new Dictionary<string, SettingValue>();
            foreach (var settingChoice in setting.Choices)
            {
                result[settingChoice.Value] = settingChoice;
            }

            return result;
        }
        
        public static void UpdateRoll(this Dictionary<string, Setting> newVal, Dictionary<string, Setting> oldVal,
            Dictionary<string, string> choices)
        {
            GeneralDiff generalDiff = newVal.GetGeneralDiff(oldVal, choices.Keys.ToArray());
            
            // Step 1. Delete removed
            foreach (var removed in generalDiff.Removed)
            {
                choices.Remove(removed);
            }

            // Step 2. Add inserted & Update modified
            foreach (var inserted in generalDiff.Inserted)
            {
                choices[inserted] = Roll(newVal[inserted]);
            }

            foreach (var modified in generalDiff.Modified)
            {
                // The indexer needs a stored value for each modified key. GetGeneralDiff moves any
                // modified non-Feature key without one to Inserted, so none reach this loop.
                choices[modified] = Roll(newVal[modified], oldVal[modified], choices[modified]);
            }

            // Step 3. lost features and improper percentage
            List<string> loss = new List<string>();
            List<string> reRoll = new List<string>();
            foreach (var choices_key in choices.Keys)
            {
                if (!newVal.Keys.Contains(choices_key))
                {
                    loss.Add(choices_key);
                }
                else
                {
                    var settingValues = newVal[choices_key]
                        .Choices;
                    if (!IsValidChoice(choices[choices_key], settingValues))
                    {
                        reRoll.Add(choices_key);
                    }
                }
            }

            foreach (var feature in loss)
            {
                choices.Remove(feature);
            }

            foreach (var feature in reRoll)
            {
                choices[feature] = Roll(newVal[feature]);
            }
        }

        /// <summary>
        /// Follows how Dice fills slots in list order: a value is valid while the choices listed
        /// before it leave room under 100. With A 60, B 50 and C 10, B keeps 40 slots and is valid,
        /// while C gets none and is invalid. A value not listed is valid only if all percents total
        /// under 100.
        /// </summary>
        private static bool IsValidChoice(string currentChoice, List<SettingValue> validChoices)
        {
            int defaultPercentage = 100;
            foreach (var setting in validChoices)
            {
                if (setting.Value == currentChoice)
                {
                    break;
                }

                defaultPercentage -= setting.Percent;
            }

            return defaultPercentage > 0;
        }

        private static string Roll(this Setting setting, Setting oldSetting = null, string previousResult = null)
        {
            Dictionary<string, SettingValue> newChoices = setting.GetSettingChoices();
            // With no choices the stored value becomes null.
            if (!(newChoices?.Any() ?? false))
            {
                return null;
            }
            
            Dictionary<string, SettingValue> oldChoices = oldSetting.GetSettingChoices();
            if (!(oldChoices?.Any() ?? false))
            {
                return newChoices.NewRoll();
            }

            var diff = DiffHelper.GetChoiceDiff(newChoices, oldChoices);
            if (diff.Increased.Contains(previousResult))
            {
                return previousResult;
            }

            if (diff.Untouched.Contains(previousResult))
            {
                return previousResult;
            }

            // A value whose share shrank stays with chance new/old; a removed value or a null
            // previous result falls through to ReRoll.
            if (previousResult != null && diff.Decreased.Contains(previousResult) && !DiceBox.ShouldIUpdate(oldChoices[previousResult].Percent, newChoices[previousResult].Percent))
            {
                return previousResult;
            }

            return newChoices.ReRoll(oldChoices);
        }
    }
}
