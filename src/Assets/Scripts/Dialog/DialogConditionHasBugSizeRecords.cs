/*
 * Dialog condition that passes when GetNewBugRecords on the collection save returns non-null, and
 * on null when inverted.
 */
namespace Dallalor.Dialog
{
	public class DialogConditionHasBugSizeRecords : DialogCondition
	{
        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
        {
            var checkForBugs = point.manager.collectionSave.GetNewBugRecords();
			return invert ? checkForBugs == null : checkForBugs != null;
		}
	}
}
