/*
 * Dialog condition that passes when the current season, taken from the GameManager's world info,
 * is in a comma-separated list.
 */
using System.Linq;
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Dialog
{
	public class DialogConditionSeason : DialogCondition
	{
		private string[] seasons;

		
		public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
		{
			var currentInfo = Object.FindObjectOfType<GameManager>()._worldInfo;
			var season = currentInfo.season.ToString().ToLowerInvariant();
			return seasons.Contains(season) ? !invert : invert;
		}

		public DialogConditionSeason(string seasons)
		{
			// Both this list and the season are lower-cased, so matching ignores case. Empty
			// entries, as in "spring,,summer", are dropped.
			this.seasons = seasons.ToLowerInvariant().Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
		}
	}
}
