/*
 * Checks whether the player's cash is at least an amount set when the condition is built. Invert
 * flips the answer.
 */
using Dallalor.Character;
using Dallalor.Core.DataObjects;
using Dallalor.Player;

namespace Dallalor.Dialog
{
    public class DialogConditionHasCash : DialogCondition
    {
        private int amount;

        public DialogConditionHasCash(string amount, DialogManager manager)
        {
            switch (amount)
            {
                case "for_customize":
                    // The special value "for_customize" reads the price of the manager's customize
                    // item at construction, so later price changes are not picked up. Any other
                    // string must parse as an integer.
                    this.amount = manager.customizeItem.GetComponent<ItemBase>().price;
                    break;
                default:
                    this.amount = int.Parse(amount);
                    break;
            }
        }

        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            // Having exactly the amount passes: with an amount of 250 and 250 cash, the check is
            // true.
            if (avatar.inventory.GetCash() >= amount)
            {
                if (!invert)
                    return true;
                return false;
            }

            if (!invert)
                return false;
            return true;
        }
    }
}
