/*
 * Two dialog conditions over the town rating. One passes when the given area has the lowest score,
 * and the other when that area's score is at maximum. Both parse the area name case-insensitively
 * when constructed.
 */
namespace Dallalor.Dialog
{
    using Character;
    using Player;
    using UnityEngine;
	using Core;

	public class DialogConditionLowestScore : DialogCondition
	{
		private TownRating.TownRatingArea area;
        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
		{
			var check = TownRating.GetLowestScore() == area;
			return invert ? !check : check;
		}

		public DialogConditionLowestScore(string area)
		{

			// On a failed parse only a warning is logged, and TryParse leaves area at the enum
			// default, which the check then uses.
			if(!System.Enum.TryParse(area, true, out this.area))
			{
				Core.WSDebug.LogWarning("Couldn't parse town rating area: " + area);
				return;
			}
  		}
	}

	public class DialogConditionFullScore : DialogCondition
	{
		private TownRating.TownRatingArea area;
		public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
		{
			var check = TownRating.IsScoreMax(area);
			return invert ? !check : check;
        }

		public DialogConditionFullScore(string area)
		{

			if(!System.Enum.TryParse(area, true, out this.area))
			{
				Core.WSDebug.LogWarning("Couldn't parse town rating area: " + area);
				return;
			}
		}
    }
}
