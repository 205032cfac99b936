/*
 * Represents a weighted draw as TotalAmount slots, each empty or holding a choice name. AddChoice
 * claims the first free slots in order, so choices added earlier win when the total is exceeded.
 * DiceBox.Roll then picks one slot uniformly. For example, Dice(100) with a at 30 and b at 50
 * fills slots 0–29 with a and 30–79 with b, and 80–99 stay empty and roll as null.
 */
using System.Collections.Generic;
using System.Text;

namespace Evritra.VantageService.ConfigService.Algorithm.Roll
{
    public class Dice
    {
        private readonly Dictionary<string, int> _versionMap = new Dictionary<string, int>();
        public Dice(int totalAmount)
        {
            TotalAmount = totalAmount;
            ChoiceArray = new string[totalAmount];
        }

        public string[] ChoiceArray { get; }
        
        public int TotalAmount { get; }
        
        public void AddChoice(string choice, int amount)
        {
            int choiceId = 0;
            int choiceAmount = 0;
            while (choiceAmount < amount && choiceId < TotalAmount)
            {
                if (ChoiceArray[choiceId] == null)
                {
                    ChoiceArray[choiceId] = choice;
                    choiceAmount++;
                }

                choiceId++;
            }

            if (!_versionMap.ContainsKey(choice))
            {
                _versionMap[choice] = 0;
            }

            // Records the slots actually placed, which falls short of amount once the array is
            // full.
            _versionMap[choice] += choiceAmount;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<string, int> kvp in _versionMap)
            {
                builder.Append($"{kvp.Key}:{kvp.Value}%;");
            }

            return builder.ToString();
        }
    }
}
