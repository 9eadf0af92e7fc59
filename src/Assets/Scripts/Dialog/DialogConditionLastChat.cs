/*
 * Dialog condition that sorts the game days since the villager was last spoken to into the buckets
 * day, week, month and ever. A stored last-spoken day of -1 marks a villager never spoken to. The
 * interval name is checked in the constructor, and an invalid name leaves it null. A null interval
 * makes every check return false, even when inverted.
 */
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.Script.Seasonal;
using UnityEngine;

namespace Dallalor.Dialog
{
	// <summary>
	/// Use to check if a certain amount of time has passed since a villager has last spoken to the player
	/// </summary>
	public class DialogConditionLastChat : DialogCondition
    {
        private string interval;

		public DialogConditionLastChat(string interval)
        {
            if(interval != "day" && interval != "month" && interval != "week" && interval != "ever")
            {
                WSDebug.LogWarning("Last chat condition check has wrong time name (must be: day, week, month, ever)");
                return;
            }
            this.interval = interval;
        }

        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
        {
            if(interval == null)
            {
                return false;
            }
            var pointOfLastChat = villager.villagerData.status.saveData.lastDaySpokenTo;
            // Elapsed days are the world play time minus the stored day. For example, play time 30
            // with a last chat on day 25 gives 5.
            var daysSinceLastChat = Globals.gameWorldPlayTime - pointOfLastChat;

            bool check = false;
            switch (interval)
            {
                case "day":
                    // Day means 1 to 6 days ago. A chat earlier the same day (0 days) or one a
                    // week or more ago fails.
                    check = pointOfLastChat == -1 || daysSinceLastChat < 1 || daysSinceLastChat >= 7 ? false : true;
                    return invert ? !check : check;
                case "week":
                    // Week covers 7 to 27 days; month, below, covers 28 days or more. A villager
                    // never spoken to fails every bucket before inversion.
                    check = pointOfLastChat == -1 || daysSinceLastChat < 7 ? false : daysSinceLastChat < 28;
                    return invert ? !check : check;
                case "month":
                    check = pointOfLastChat == -1 ? false : daysSinceLastChat >= 28;
                    return invert ? !check : check;
                case "ever":
                    // Ever ignores elapsed time and only asks whether any chat has been recorded.
                    check = pointOfLastChat != -1;
                    return invert ? !check : check;
                default:
                    break;
            }

            return false;

        }
    }
}
