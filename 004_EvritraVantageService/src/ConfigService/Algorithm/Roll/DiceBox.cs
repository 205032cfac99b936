/*
 * Roll picks a uniform slot of a Dice and returns its choice, or null for an empty slot, and logs
 * the outcome. ShouldIUpdate is false unless the share shrank. If it shrank, it is true with
 * chance (old-new)/old.
 */
using System;

using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.ConfigService.Algorithm.Roll
{
    public static class DiceBox
    {
        private const string Na = "N/A";

        public static string Roll(Dice cfg)
        {
            Random random = new Random();
            var dart = random.Next(cfg.TotalAmount);
            var result = cfg.ChoiceArray[dart];
            Logger.Info($"Roll Result for {cfg} is {result}");
            return result;
        }

        public static bool ShouldIUpdate(int oldPercentage, int newPercentage)
        {
            if (newPercentage >= oldPercentage)
            {
                return false;
            }

            Dice dice = new Dice(oldPercentage);
            dice.AddChoice(Na, newPercentage);
            Random random = new Random();
            var dart = random.Next(dice.TotalAmount);
            return !string.Equals(dice.ChoiceArray[dart], Na);
        }
    }
}
