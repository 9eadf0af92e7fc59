/*
 * Furnishes a building's interior for a villager whose moving status is Assigned. Start looks up
 * the resident by the scene location's name, then a coroutine waits for the location to finish
 * loading. It places the villager's wall and floor patterns, puts one box container for each
 * move-in item somewhere in the rooms, and finally marks the villager DecorationReady.
 */
using System.Collections;
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Character;
using UnityEngine;

namespace Dallalor.Building
{
	public class ResidentDecorating : MonoBehaviour
	{
		[SerializeField] private VillagerManager _villagerManager;
		private GameLocation location;
		private VillagerData villager;
		[SerializeField] private GameObject boxContainerPrefab;

		private void Start()
		{
			location = FindObjectOfType<GameLocation>();
			villager = _villagerManager.GetResidentForBuilding(location.locationData.name);
			// The villager may be null when the building has no resident; once the status is
			// DecorationReady, later loads skip decoration.
			if(villager && villager.status.saveData.movingStatus == VillagerSaveData.MovingStatus.Assigned)
			{
				StartCoroutine(SetupDecoration());
			}
		}

		private IEnumerator SetupDecoration()
		{
			while(!location.loaded) yield return null;
			
			WallsFloors wallsFloors = FindObjectOfType<WallsFloors>();
			foreach(var pattern in villager.homePatterns)
			{
				// A home pattern is applied only to surfaces the player has not already
				// customized.
				if(pattern.area == PatternType.Wall && !wallsFloors.hasCustomizedWalls)
					location.ItemPlaced(Instantiate(pattern.gameObject), true, false);
				if(pattern.area == PatternType.Floor && !wallsFloors.hasCustomizedFloors)
					location.ItemPlaced(Instantiate(pattern.gameObject), true, false);
			}
			
			foreach(var prefab in villager.moveInItems)
			{
				Vector3 position = location.GetLocationInRooms(boxContainerPrefab.GetComponent<BoxCollider>().size);
				GameObject container = Instantiate(boxContainerPrefab, position, Quaternion.identity);
				BoxCollider boxCollider = container.GetComponent<BoxCollider>();
				// Up to 40 attempts: a box is cast downward from 3 units above the spot for 6
				// units against the Furniture layer. On a hit the box is moved to a new spot from
				// GetLocationInRooms; after 40 hits it stays at the last spot.
				for (int i = 0; i < 40; i++)
				{
					if (!Physics.BoxCast(position + new Vector3(0f, 3f, 0f), boxCollider.size/1.9f, -Vector3.up, out RaycastHit hit, transform.rotation, 6f, Globals.GetLayerMaskInt("Furniture")))
						break;
					position = location.GetLocationInRooms(boxCollider.size);
					container.transform.position = position;
				}
				container.GetComponent<ContainerBox>().Init(prefab);
				location.ItemPlaced(container, true, false);
			}

			villager.status.saveData.movingStatus = VillagerSaveData.MovingStatus.DecorationReady;
		}
	}
}
