/*
 * Checks whether the current room is this villager's home by asking the villager manager which
 * villager lives in the room with the location's name.
 */
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Dialog
{
    public class DialogConditionVillagerHome : DialogCondition
    {
        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            GameLocation location = Object.FindObjectOfType<GameLocation>();
            if (location.locationData.wondervilleLocation)
            {
                if (!invert)
                    return false;
                return true;
            }

            string roomName = location.locationData.name;
            // True only when the resident found is this same villager's data. A room with another
            // villager, or with nobody in it, counts as not home.
            if (point.manager.villagerManager.GetResidentForBuilding(roomName) == villager.villagerData)
            {
                if (!invert)
                    return true;
                return false;
            }

            // Reaching this point means not home, so the answer is simply the invert flag.
            return invert;
        }
    }
}
