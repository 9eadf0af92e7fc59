using System.Collections;
using Dallalor.Core;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Used in conversations to reward the player with an achievement when talking to a villager, if they meet the award criteria.
    /// </summary>
    public class DialogActionAchievementReward : DialogAction
    {
        private string id;

        public DialogActionAchievementReward(string id)
        {
            this.id = id;
        }
        
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // Starts as succeeded and turns to failed when GameStats.Reward returns false for this
            // id.
            result = Result.succeeded;
            if (!GameStats.Reward(id))
                result = Result.failed;
            yield break;
        }
    }
}
