/*
 * Dialog condition that passes when GameStats reports the given achievement as rewarded, and the
 * reverse when invert is set. It has no demo-build override.
 */
using Dallalor.Player;
using Dallalor.Character;
using Dallalor.Core;

namespace Dallalor.Dialog
{
    public class DialogConditionAchievementRewarded : DialogCondition
    {

        private string achievementID;

        public DialogConditionAchievementRewarded(string achievementID)
        {
            this.achievementID = achievementID;
        }


        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Avatar avatar)
        {
            var check = GameStats.Rewarded(achievementID);
            return invert ? !check : check;
        }
    }
}
