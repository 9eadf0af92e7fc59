/*
 * Counts as outdoors only when wondervilleLocation is set and the location is not indoors. Invert
 * flips the answer, and GameLocation is looked up twice per check.
 */
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Dialog
{
    public class DialogConditionOutdoors : DialogCondition
    {
        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            bool outdoors = Object.FindObjectOfType<GameLocation>().locationData.wondervilleLocation &&
                            !Object.FindObjectOfType<GameLocation>().locationData.indoors;

            if (invert)
                return !outdoors;
            return outdoors;
        }
    }
}
