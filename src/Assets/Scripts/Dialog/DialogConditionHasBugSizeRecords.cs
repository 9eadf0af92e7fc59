namespace Dallalor.Dialog
{
	public class DialogConditionHasBugSizeRecords : DialogCondition
	{
        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
        {
            var checkForFish = point.manager.collectionSave.GetNewBugRecords();
			return invert ? checkForFish == null : checkForFish != null;
		}
	}
}
