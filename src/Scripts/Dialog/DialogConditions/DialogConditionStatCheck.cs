/*
 * Passes when a game stat has reached at least a threshold set at construction. Invert flips the
 * test to below the threshold.
 */
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;

namespace Dallalor.Dialog
{
    public class DialogConditionStatCheck : DialogCondition
    {
        private StringInt toCheck;

        public DialogConditionStatCheck(string id, string value)
        {
            // The value must parse as an integer. With "5", a stat of 5 passes and a stat of 4
            // does not.
            toCheck = new StringInt(id, int.Parse(value));
        }

        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            var stat = GameStats.GetStat(toCheck.key);
            // A stat that does not exist counts as not reached: false, or true when inverted.
            if (stat == null)
            {
                if (invert)
                    return true;
                return false;
            }

            if (invert)
                return stat.value < toCheck.value;
            return stat.value >= toCheck.value;
        }
    }
}
