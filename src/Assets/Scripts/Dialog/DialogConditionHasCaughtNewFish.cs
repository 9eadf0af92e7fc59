/*
 * Dialog condition that passes when GetNewFishCatches on the collection save returns non-null;
 * with invert set it passes on null instead.
 */
using UnityEngine;

namespace Dallalor.Dialog
{
	public class DialogConditionHasCaughtNewFish : DialogCondition
	{
        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
        {
            var checkForFish = point.manager.collectionSave.GetNewFishCatches();
			return invert ? checkForFish == null : checkForFish != null;
		}

    }
}
