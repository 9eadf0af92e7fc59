/*
 * Dialog condition that passes when GetNewFishRecords on the collection save returns non-null;
 * with invert set it passes on null instead.
 */
namespace Dallalor.Dialog
{
	public class DialogConditionHasFishSizeRecords : DialogCondition
	{
        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
        {
            var checkForFish = point.manager.collectionSave.GetNewFishRecords();
			return invert ? checkForFish == null : checkForFish != null;
		}
    }
}
