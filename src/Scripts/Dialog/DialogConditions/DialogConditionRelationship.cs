/*
 * Compares the talking villager's relationship level with a named character against a threshold,
 * using one of three operators chosen at construction.
 */
using System.Globalization;
using Dallalor.Character;
using Dallalor.Player;
using Dallalor.Script.Seasonal;

namespace Dallalor.Dialog
{
    public class DialogConditionRelationship : DialogCondition
    {
        public string character = "";
        private float strength = 0;
        private char operation = '=';

        public DialogConditionRelationship(string character, string strength, char operation)
        {
            this.character = character;
            // The threshold is parsed with the invariant culture, so "1.5" reads the same whatever
            // the system locale is.
            this.strength = float.Parse(strength, CultureInfo.InvariantCulture);
            this.operation = operation;
        }

        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            switch (operation)
            {
                
                case '=':
                    bool eq = villager.villagerData.GetRelationshipLevel(character) == strength;
                    
                    if (!invert)
                        return eq;
                    return !eq;
                case '>':
                    // '>' is checked as at least: with a threshold of 2, a level of 2 passes here
                    // as well as under '='. Under '<' it fails.
                    bool gt = villager.villagerData.GetRelationshipLevel(character) >= strength;
                    if (!invert)
                        return gt;
                    return !gt; 
                case '<':
                    bool lt = villager.villagerData.GetRelationshipLevel(character) < strength;
                    if (!invert)
                        return lt;
                    return !lt;
            }

            // An unknown operator character reads as false, or as true when inverted.
            if (!invert)
                return false;
            return true;
        }
    }
}
