/*
 * Dialog condition that passes when the current fishing or bug challenge has ended without
 * success. Fish selects the fishing challenge; other types select the bug one.
 */
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.Character;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Collecting;

namespace Dallalor.Dialog
{
    // <summary>
    /// Checks to see if a challenge was failed
    /// </summary>
    public class DialogConditionChallengeFailed : DialogCondition
    {
        readonly Item.Type type;

        public DialogConditionChallengeFailed(Item.Type type)
        {
            this.type = type;
        }
	
        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
        {
            CollectingChallenge challengeInstance = type == Item.Type.Fish ? point.manager.collectionSave.currentFishingChallenge : point.manager.collectionSave.currentBugChallenge;
            // No challenge, or an active one, gives false regardless of invert. Inverting
            // therefore means the challenge finished and succeeded.
            if(!challengeInstance || challengeInstance.active)
            {
                return false;
            }
            return invert ? challengeInstance.succeeded : !challengeInstance.succeeded;
        }
    }
}
