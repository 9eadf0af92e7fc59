/*
 * Dialog actions that pay out collection rewards through the collection save: new fish, fish
 * records, new bugs and bug records. Each one passes the dialog's avatar to the matching reward
 * method, and its result follows that method's boolean answer. Each one finishes at once, without
 * waiting a frame.
 */
using System.Collections;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Used in conversations to give rewards for newly caught fish and bugs, and for fish and bug records.
    /// </summary>
    public class DialogActionRewardNewFish : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // Success is set first, then replaced by failed when the reward method returns false,
            // so the dialog can branch when there was nothing to reward.
            result = Result.succeeded;
            if (!point.manager.collectionSave.RewardNewFish(dialog.avatar))
                result = Result.failed;
            yield break;
        }
    }
    
    public class DialogActionRewardFishRecords : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            result = Result.succeeded;
            if (!point.manager.collectionSave.RewardFishRecords(dialog.avatar))
                result = Result.failed;
            yield break;
        }
    }
    
    public class DialogActionRewardNewBugs : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            result = Result.succeeded;
            if (!point.manager.collectionSave.RewardNewBugs(dialog.avatar))
                result = Result.failed;
            yield break;
        }
    }
    
    public class DialogActionRewardBugRecords : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            result = Result.succeeded;
            if (!point.manager.collectionSave.RewardBugRecords(dialog.avatar))
                result = Result.failed;
            yield break;
        }
    }   
}
