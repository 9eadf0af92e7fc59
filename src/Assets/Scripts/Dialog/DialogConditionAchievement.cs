/*
 * Passes when GameStats reports the achievement as achieved; demo builds always count as not
 * achieved.
 */
using Dallalor.Player;
using Dallalor.Character;
using Dallalor.Core;

namespace Dallalor.Dialog
{
    public class DialogConditionAchievement : DialogCondition
    {

        private string achievementID;

        public DialogConditionAchievement(string achievementID)
        {
            this.achievementID = achievementID;
        }


        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Avatar avatar)
        {
            var check = GameStats.Achieved(achievementID);
			// Demo builds force false before inversion is applied, so an inverted check passes on
			// demo.
			if (Globals.BuildType == BuildInfo.BuildType.Demo)
				check = false;
            return invert ? !check : check;
        }
    }
}
