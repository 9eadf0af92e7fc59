/*
 * Dialog condition that passes when the villager's equipped value equals, by ==, the item string
 * given at construction, and the reverse when invert is set.
 */
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.Character;
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.Dialog
{
	public class DialogConditionVillagerEquipped : DialogCondition
	{
        string item;
        public DialogConditionVillagerEquipped(string item)
        {
            this.item = item;
        }

        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
        {
            var villagerItem = villager.equipped == item;

            return invert ? !villagerItem : villagerItem;

        
         }
    }
}
