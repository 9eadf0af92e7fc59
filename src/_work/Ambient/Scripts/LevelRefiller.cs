/*
 * Tops up a location's items to configured minimums when the playtime day count has passed the
 * last recorded refill. For each RefillObject, it counts level contents whose Item guid matches
 * the prefab and instantiates the shortfall at random positions in the location. Flowers are also
 * planted, and every new object is parented under the contents and registered with the level
 * manager. The coroutine yields a frame per entry and records the day count once the loop
 * completes.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dallalor.World
{
	public class LevelRefiller : MonoBehaviour
	{
		[System.Serializable]
		public struct RefillObject
		{
			public GameObject itemPrefab;
			public int minimumNumber;
			public bool randomRotation;
		}

		[SerializeField] SettingsList instanceSettings;
		[SerializeField] WorldTime _worldTime;
		[SerializeField] List<RefillObject> refilObjects = new();

		public IEnumerator RefilLevel()
		{
			GameLocation gameLocation = FindObjectOfType<GameLocation>();

			var refillData = instanceSettings.Get(gameLocation.locationData.name + "_refill");
			// The string "null" is treated as meaning the location has never been refilled.
			if (refillData != "null")
			{
				var timestamp = int.Parse(refillData);
				// With a stored day of 5, the refill is skipped on day 5 and runs on day 6.
				if (_worldTime.GetPlaytimeGameDays() <= timestamp)
					yield break;
			}

			List<GameObject> content = Globals.levelManager.GetLevelContents();
			Transform contentsTransform = gameLocation.contentsTransform;
			List<GameObject> foundContent;
			string searchGUID = "";
			int amountToCreate = 0;
			bool hasPlantType = false;

			foreach (RefillObject refillObj in refilObjects)
			{
				hasPlantType = refillObj.itemPrefab.GetComponent<FlowerBase>();

				// this is really slow but required to be generic across multiple type of items. The dream of object oriented programming!
				searchGUID = refillObj.itemPrefab.GetComponent<Item>().guid;
				foundContent = content.Where(g => g.GetComponent<Item>().guid == searchGUID).ToList();
				
				if (foundContent.Count < refillObj.minimumNumber)
				{
					// With a minimum of 5 and 2 found, it creates 3. Surplus items are left alone.
					amountToCreate = refillObj.minimumNumber - foundContent.Count();

					for (int i = 0; i < amountToCreate; i++)
					{
						GameObject newObj = Instantiate(refillObj.itemPrefab);
						newObj.transform.position = gameLocation.GetRandomLocation();
						if (refillObj.randomRotation)
						{
							// The integer overload gives a yaw from 0 to 349 degrees.
							newObj.transform.eulerAngles = new Vector3(0, Random.Range(0, 350), 0);
						}
						if (hasPlantType)
							newObj.GetComponent<FlowerBase>().Plant(0, false);
						// worldPositionStays keeps the random position while parenting.
						newObj.transform.SetParent(contentsTransform, true);
						Globals.levelManager.AddToLevelContents(newObj);
					}
				}

				// Spreads the work over frames, one refill entry per frame.
				yield return null;
			}

			// Written only after every entry is processed, so stopping the coroutine early leaves
			// no record and it refills again later.
			instanceSettings.Set(gameLocation.locationData.name + "_refill", _worldTime.GetPlaytimeGameDays().ToString());
		}
	}
}
