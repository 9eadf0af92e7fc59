/*
 * Makes the villager wear a clothing item that the player hands over from their inventory.
 */
using System.Collections;
using System.Collections.Generic;
using Dallalor.Character;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Dialog
{
    public class DialogActionWearClothing : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            List<ObjectAmount> clothing = new List<ObjectAmount>();
            // Waits for the avatar's give-item flow to run for one item with the key "custom_top".
            // Anything handed over is added to the clothing list.
            yield return dialog.avatar.GiveItem(new StringInt("custom_top", 1), clothing);
            if (clothing.Count == 0)
            {
                result = DialogAction.Result.failed;
                
                yield break;
            }
            // Only the first item received is worn. An empty list has already ended the action as
            // failed.
            dialog.villager.WearThis(clothing[0].item, true);
            
            result = DialogAction.Result.succeeded;
        }
    }
}
