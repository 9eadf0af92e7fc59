/*
 * Dialog condition that answers one named question about the fishing tournament found in the
 * scene, chosen by the string given to the constructor. Time-based checks compare the current
 * world hour with the event's start and end hours. The others read the awarded flag, trophy and
 * top-prize results, villager scores, and the player's fish count against the bronze, silver and
 * gold thresholds.
 */
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.Script.Seasonal;
using UnityEngine;

namespace Dallalor.Dialog
{
    public class DialogConditionFishingTournamentCheck : DialogCondition
    {
		string checkType;
		
        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
        {
			var tournament = FishingTournamentController.FindObjectOfType<FishingTournamentController>();
			// With no tournament in the scene the result is just invert, so only the inverted form
			// passes.
			if(!tournament)
				return invert;

			var check = false;

			switch (checkType)
            {
                case "active":
					// Active means start is at or before the hour and the hour is before end. For
					// example, start 9 and end 12 passes hours 9, 10 and 11.
					check = (point.manager.worldTime.GetHour() < tournament.eventDetails.endTime && point.manager.worldTime.GetHour() >= tournament.eventDetails.startTime);
					break;
				case "started":
					check = point.manager.worldTime.GetHour() >= tournament.eventDetails.startTime;
					break;

				case "ended":
					check = point.manager.worldTime.GetHour() >= tournament.eventDetails.endTime;
					break;
				case "awarded":
					check = tournament.awarded;
					break;						
				case "got_trophy":
					check = tournament.WonTrophy();
					break;

				case "got_topprize":
					check = tournament.WonTopPrize();
					break;
				case "participant":
					check = tournament.scores.ContainsKey(villager.villagerData);
					break;

				case "villager_topscore":
					if(!tournament.scores.ContainsKey(villager.villagerData))
					{
						check = false;
						break;
					}
					// The villager must hold the top villager score and also have a score above
					// the player's fishCaught.
					check = tournament.scores[villager.villagerData].score == tournament.GetTopVillagerScore() && tournament.scores[villager.villagerData].score > tournament.fishCaught;
					break;
				case "won_bronze":
					check = tournament.fishCaught >= tournament.fishToCatch.bronzeAmount;
					break;

				case "won_silver":
					check = tournament.fishCaught >= tournament.fishToCatch.silverAmount;
					break;

				case "won_gold":
					check = tournament.fishCaught >= tournament.fishToCatch.goldAmount;
					break;

                // An unrecognised check type leaves check false, so it passes only when inverted.
                default:
					break;
            }
			return invert ? !check : check;
        }


		public DialogConditionFishingTournamentCheck(string checkType)
		{
			this.checkType = checkType;
		}
	}

}
