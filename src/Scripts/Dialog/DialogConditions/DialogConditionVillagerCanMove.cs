using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Used to check if a villager is eligible to be asked to move in.
    /// Cannot move in before the builder's hut is complete, or if they already have a home or are not a non-resident.
    /// </summary>
    public class DialogConditionVillagerCanMove : DialogCondition
    {
        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            var gameManager = Object.FindObjectOfType<GameManager>();
            // The builder's hut setting must be exactly "true"; any other value, including unset,
            // blocks invitations.
            bool registered = gameManager.instanceSettings.Get("builders_hut_complete") == "true";
            if(!registered)
            {
                if (!invert)
                    return false;
                return true;
            }

            // has been asked or already in town, so can't re-invite
            bool canMove = (string.IsNullOrEmpty(villager.villagerData.home) && villager.villagerData.home != "pending") && villager.villagerData.status.saveData.movingStatus == VillagerSaveData.MovingStatus.NonResident;
            
            // Eligible only when no home is recorded and the status is NonResident.
            if (!invert)
                return canMove;
            return !canMove;
        }
    }
}
