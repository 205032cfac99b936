using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.ADPolicy;
using Evritra.VantageService.ConfigService.Algorithm.Diff;
using Evritra.VantageService.ConfigService.Algorithm.Roll;
using Evritra.VantageService.ConfigService.Entity;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;

namespace Evritra.VantageService.ConfigService.Algorithm {
    public static class AbComponentExtensions {
        /// <summary>
        /// When versions repeat, the later entry overwrites the earlier one.
        /// </summary>
        public static Dictionary<string, VersionChoice> GetVersionChoices(this AbRollOutComponent component) {
            if (component?.Choices == null) {
                return null;
            }

            var versionChoices = new Dictionary<string, VersionChoice>();
            foreach (var it in component.Choices) {
                versionChoices[it.Version] = it;
            }

            return versionChoices;
        }

        /// <summary>
        /// Brings the stored choices in line with newVal. Removed components are dropped, new ones
        /// rolled, and changed ones re-rolled with a bias toward keeping the previous result. Any
        /// leftovers are then repaired.
        /// </summary>
        public static void UpdateRoll(this Dictionary<string, AbRollOutComponent> newVal, Dictionary<string, AbRollOutComponent> oldVal, Dictionary<string, string> choices) {
            var differ = DiffHelper.GetGeneralDiff(newVal, oldVal, choices.Keys.ToArray());
            //remove
            foreach (var key in differ.Removed) {
                choices.Remove(key);
            }

            foreach (var key in differ.Inserted) {
                choices[key] = Roll(newVal[key]);
            }

            foreach (var key in differ.Modified) {
                // Re-rolling against the old component lets a user keep their version when its
                // share did not shrink.
                choices[key] = Roll(newVal[key], oldVal[key], choices[key]);
            }

            //finally, help with remain: unaffected or unexpected condition
            var orphans = new List<string>();
            var invalidValues = new List<string>();
            // Keys are collected first and changed after the loop, since altering a Dictionary
            // while enumerating it throws.
            foreach (var key in choices.Keys) {
                if (!newVal.Keys.Contains(key)) {
                    orphans.Add(key);
                    continue;
                }

                var item = newVal[key];
                var validChoices = item.Choices;
                //double check to prevent: unprocessed, added end-user modification(self-check, self-repair), even malicious modification.
                if (!IsValidChoice(choices[key], validChoices))
                {
                    invalidValues.Add(key);
                }
            }

            //fix specified error condition, clean up the remains
            foreach (var orphanKey in orphans) {
                choices.Remove(orphanKey);
            }

            foreach (var invalidValue in invalidValues)
            {
                // With no old component this is a fresh roll, the same as a first-time choice.
                choices[invalidValue] = Roll(newVal[invalidValue]);
            }
        }

        public static UpdateComponent GetService(this Dictionary<string, AbRollOutComponent> subscriptions, string chosenVersion) {
            if (subscriptions == null) {
                return null;
            }

            if (!subscriptions.TryGetValue("Evritra Vantage Service", out var abRollOutComponent)) {
                //this is as not as expected, cannot find it , including its range
                return null;
            }

            var choices = abRollOutComponent.GetVersionChoices();
            // Null or empty choices give no component rather than a default.
            if (choices == null || !choices.Any()) {
                //it should not be happen at all
                return null;
            }

            // An unknown stored version falls back to the first listed choice.
            if (!choices.TryGetValue(chosenVersion, out var result)) {
                //if an invalid key was chose as result, just pick up the first one
                result = choices.First().Value;
            }

            return new UpdateComponent {
                Name = "Evritra Vantage Service", File = result.File, Hash = result.Hash, Version = result.Version
            };
        }

        public static AddinManifest GetAddin(this Dictionary<string, AbRollOutComponent> subscriptions, string name, string chosenVersion) {
            if (subscriptions == null || name == null) {
                return null;
            }

            if (!subscriptions.TryGetValue(name, out var abRollOutComponent)) {
                //this is as not as expected, cannot find it , including its range
                return null;
            }

            // Policy-disabled add-ins yield null and so drop out of the subscription.
            if (AddinIsDisabled(name))
            {
                return null;
            }
            var choices = abRollOutComponent.GetVersionChoices();
            if (choices == null || !choices.Any()) {
                //it should not be happen at all
                return null;
            }

            if (!choices.TryGetValue(chosenVersion, out var result)) {
                //if an invalid key was chose as result, just pick up the first one
                result = choices.First().Value;
            }

            return new AddinManifest {
                Name = name, File = result.File, Hash = result.Hash, ManifestHash = result.ManifestHash, Version = result.Version, RunAs = abRollOutComponent.RunAs, IsRollback = abRollOutComponent.IsRollback
            };
        }

        private static bool AddinIsDisabled(string name)
        {
            var s = PolicyAgent.GetSetting("disabledAddins");
            // This is a plain substring test on the policy string, so any name contained in it
            // counts as disabled.
            return s != null && s.Contains(name);
        }

        /// <summary>
        /// Returns null when the component lists no versions.
        /// </summary>
        private static string Roll(this AbRollOutComponent component, AbRollOutComponent oldComponent = null, string previousResult = null) {
            var choices = component.GetVersionChoices();
            if (choices == null || !choices.Any()) {
                //cannot roll
                return null;
            }

            var oldChoices = oldComponent.GetVersionChoices();

            if (oldChoices == null || !oldChoices.Any()) {
                //first time roll the dice..
                return choices.NewRoll();
            }

            var differ = DiffHelper.GetChoiceDiff(choices, oldChoices);
            // A version whose share grew or stayed the same is kept.
            if (differ.Increased.Contains(previousResult)) {
                //for the scale increased, prefer remaining unprivileged
                return previousResult;
            }

            if (differ.Untouched.Contains(previousResult)) {
                //if nothing touched,obviously, remain it unchanged
                return previousResult;
            }

            // When the share shrank, the dice decide whether to move. The smaller the cut, the
            // likelier the previous version stays.
            if (previousResult != null &&
                differ.Decreased.Contains(previousResult) &&
                !DiceBox.ShouldIUpdate(oldChoices[previousResult].Percent, choices[previousResult].Percent)) {
                //for the scale deceased, fly the dice again, the lower the probability of 'Updating' results in there, the more likely one is reverting to previous version
                return previousResult;
            }

            //apply the default strategy
            return choices.ReRoll(oldChoices);
        }

        /// <summary>
        /// A choice is valid only if the percents listed before it sum to less than 100. For shares
        /// 60 and 40, the second version leaves 100 - 60 = 40 &gt; 0 and is valid. An unlisted
        /// version subtracts all of them, leaving 0, and is invalid.
        /// </summary>
        private static bool IsValidChoice(string currentChoice, List<VersionChoice> validChoices)
        {
            int maxInt = 100;
            foreach (var eachChoice in validChoices)
            {
                if (eachChoice.Version == currentChoice)
                {
                    break;
                }

                maxInt -= eachChoice.Percent;
            }

            return maxInt > 0;
        }
    }
}
