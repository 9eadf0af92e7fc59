using Dallalor.Core.DataObjects;
using Dallalor.Player;
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.Dialog
{
    // <summary>
    /// Checks to see if the avatar has got a certain item in their hands
    /// </summary>
    public class DialogConditionAvatarEquipped : DialogCondition
    {
        string item;
        public DialogConditionAvatarEquipped(string item)
        {
            this.item = item;
        }

        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
        {
            var _equippedItem = avatar.equipped;

            // Empty hands count as not holding the item, so only the inverted form passes.
            if(!_equippedItem)
            {
                return invert ? true : false;
            }

            // The held object must carry an ItemBase. Its variant is compared with item exactly,
            // case included.
            return invert != (_equippedItem.GetComponent<ItemBase>().variant == item);
        }
    }
}
