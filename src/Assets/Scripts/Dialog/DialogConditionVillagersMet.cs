/*
 * Dialog condition that counts the manager's villagers whose relationship level with "player" is
 * above zero, and passes when at least numberToMeet have been met.
 */
using System.Linq;
using Dallalor.Character;
using Dallalor.Player;
using UnityEngine;

namespace Dallalor.Dialog
{


	public class DialogConditionVillagersMet : DialogCondition
	{
		private int numberToMeet;
		public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
		{
            var metUs = point.manager.villagerManager.villagers.Where(v => v.GetRelationshipLevel("player") > 0);
            // The inverted form passes below the threshold. For example, with 3 met and a
            // threshold of 3, only the uninverted form passes.
            return invert ? metUs.Count() < numberToMeet : metUs.Count() >= numberToMeet;
		}

		public DialogConditionVillagersMet (int numberToMeet)
		{
			this.numberToMeet = numberToMeet;
		}
	}
}
