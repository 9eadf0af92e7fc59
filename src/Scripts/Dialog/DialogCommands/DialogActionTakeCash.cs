/*
 * Takes a fixed amount of cash from the player's inventory, using an amount set when the action is
 * built.
 */
using System.Collections;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using UnityEngine;

namespace Dallalor.Dialog
{
    public class DialogActionTakeCash : DialogAction
    {
        private int amount;
        
        public DialogActionTakeCash(string amount, DialogManager manager)
        {
            switch (amount)
            {
                // "for_customize" reads the customize item's price once, at construction. Any
                // other string must parse as an integer, for example "100" gives 100.
                case "for_customize":
                    this.amount = manager.customizeItem.GetComponent<ItemBase>().price;
                    break;
                default:
                    this.amount = int.Parse(amount);
                    break;
            }
        }
        
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // This action does not check the balance first. A has-cash condition exists for that
            // check.
            dialog.avatar.inventory.TakeCash(amount);
            yield break;
        }
    }
}
