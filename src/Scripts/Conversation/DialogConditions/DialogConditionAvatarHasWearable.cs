using Dallalor.Character;
using Dallalor.Core.DataObjects;
using Dallalor.Player;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Checks if the player has a clothing item to apply to a villager
    /// </summary>
    public class DialogConditionAvatarHasWearable : DialogCondition
    {
        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            // Permanent residents never qualify, even when the player carries a custom top. Invert
            // flips the combined result.
            bool has = avatar.inventory.GetCountByTypeVariant(Item.Type.Clothing, "custom_top") > 0 &&
                       !villager.villagerData.permanentResident;
            if (!invert)
                return has;
            return !has;
        }
    }
}
