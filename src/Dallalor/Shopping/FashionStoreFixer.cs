/*
 * Moves the shop's first head and hat item locations to positions marked in the scene and gives
 * each a new spawn point. Awake caches the four marker positions. LevelLoaded, run after a level
 * loads, finds ShopItemLocation objects by type, moves and unrotates the first of each type, and
 * stores the matching spawn position in its ItemSettings as an "x,y,z" string. At least one head
 * and one hat location must exist.
 */
using Dallalor.Core;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Dallalor.Shopping
{
	public class FashionStoreFixer : MonoBehaviour
	{
		[SerializeField] private Transform headInteractNewLocation;
		[SerializeField] private Transform headSpawnNewLocation;
		[SerializeField] private Transform hatInteractNewLocation;
		[SerializeField] private Transform hatSpawnNewLocation;

		private Vector3 hatSpawnLoc;
		private Vector3 headSpawnLoc;
		private Vector3 headInteractLoc;
		private Vector3 hatInteractLoc;

		/// <summary>
		/// Positions are cached here, so marker moves made after Awake have no effect.
		/// </summary>
		private void Awake()
		{
			hatSpawnLoc = hatSpawnNewLocation.position;
			headSpawnLoc = headSpawnNewLocation.position;
			hatInteractLoc = hatInteractNewLocation.position;
			headInteractLoc = headInteractNewLocation.position;
		}

		public void LevelLoaded()
		{
			// Which location counts as first depends on the order FindObjectsOfType returns.
			var headLocationsQuery = FindObjectsOfType<ShopItemLocation>().Where(loc => loc.type == ShopItemLocation.ItemType.WearableHead);
			var headLocations = headLocationsQuery.ToList();
			headLocations[0].transform.position = headInteractLoc;
			headLocations[0].transform.rotation = Quaternion.identity;

			var hatLocationsQuery = FindObjectsOfType<ShopItemLocation>().Where(loc => loc.type == ShopItemLocation.ItemType.WearableHat);
			var hatLocations = hatLocationsQuery.ToList();
			hatLocations[0].transform.position = hatInteractLoc;
			hatLocations[0].transform.rotation = Quaternion.identity;

			// A spawn point of (1.5, 0, -2) is stored as "1.5,0,-2"; InvariantCulture keeps the
			// decimal point from colliding with the comma separator.
			headLocations[0].GetComponent<ItemSettings>().Set("spawn_location",
				string.Join(",", headSpawnLoc.x.ToString(CultureInfo.InvariantCulture), headSpawnLoc.y.ToString(CultureInfo.InvariantCulture), headSpawnLoc.z.ToString(CultureInfo.InvariantCulture)));

			hatLocations[0].GetComponent<ItemSettings>().Set("spawn_location",
				string.Join(",", hatSpawnLoc.x.ToString(CultureInfo.InvariantCulture), hatSpawnLoc.y.ToString(CultureInfo.InvariantCulture), hatSpawnLoc.z.ToString(CultureInfo.InvariantCulture)));
		}
	}
}
