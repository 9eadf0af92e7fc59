/*
 * Dialog condition that passes when the collection save has no current challenge of the given type
 * and that type's challenge is flagged as available. Fish selects the fishing fields; any other
 * type selects the bug fields.
 */
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.Character;
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.Dialog
{
    // <summary>
    /// Checks whether or not a challenge is available for the save
    /// </summary>
    public class DialogConditionChallengeAvailable : DialogCondition
    {
        readonly Item.Type type;

        public DialogConditionChallengeAvailable(Item.Type type)
        {
            this.type = type;
        }

        /// <summary>
        /// On demo builds this returns false whether or not invert is set.
        /// </summary>
        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
        {
			// No challenges for demo!
			if (Globals.BuildType == BuildInfo.BuildType.Demo)
				return false;
			// Both parts must hold. For example, a fishing challenge already in progress makes the
			// check false even when fishChallengeAvailable is true.
			var check = (type == Item.Type.Fish ? point.manager.collectionSave.currentFishingChallenge : point.manager.collectionSave.currentBugChallenge) == null
                                 && (type == Item.Type.Fish ? point.manager.collectionSave.fishChallengeAvailable : point.manager.collectionSave.bugChallengeAvailable);
            return invert ? !check : check;
        }
    }
}
