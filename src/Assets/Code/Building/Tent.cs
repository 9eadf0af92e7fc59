/*
 * Records the tent in shared settings: placing it saves its location and makes it the player's
 * home when the home is "null", and picking it up clears the home only if it is the tent.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.World;
using UnityEngine;

namespace Dallalor.Building
{
	public class Tent : MonoBehaviour
	{
		[SerializeField] private SettingsList instanceSettings;

		public void Placed()
		{
			if (instanceSettings.Get("player_home") == "null")
			{
				instanceSettings.Set("player_home", "tent");
			}
			instanceSettings.Set("tent_location", FindObjectOfType<GameLocation>().locationData.name);
		}

		public void PickedUp()
		{
			if(instanceSettings.Get("player_home") == "tent") instanceSettings.Set("player_home", "null");
		}
	}
}
