/*
 * Dialog condition that passes when the name of the scene Weather component's current weather
 * matches, ignoring case, one of a comma-separated list.
 */
using Dallalor.Player;
using Dallalor.World;
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.Dialog
{
	public class DialogConditionWeather : DialogCondition
	{
		private string[] weather;

		
		public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
		{
			var weatherScript = Object.FindObjectOfType<Weather>();
			
			// A scene without Weather, or a null currentWeather, returns false even when inverted.
			if (!weatherScript)
				return false;
			
			if(weatherScript.currentWeather != null)
			{
				var currentWeather = (weatherScript.currentWeather).name.ToLowerInvariant();
               
                foreach (var w in weather)
				{
					if (w.ToLowerInvariant() == currentWeather)
						return !invert;
				}

               
                if (invert) return true;

				return false;
			}
			
			Debug.LogError("Weather was null when getting!");
			return false;

		}

		public DialogConditionWeather(string weather)
		{
			// Empty entries are dropped; case is ignored later, when each entry is compared.
			this.weather = weather.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
		}
	}
}
