/*
 * Data-only component that describes a building interior's door, walls and floors, its camera
 * limits, and its placement and spawn points.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.Core
{
	public class CustomizedBuildingInterior : MonoBehaviour
	{
		public GameObject door;
		public List<GameObject> wallObjects;
		public List<GameObject> floorObjects;
		public Vector2 cameraExtentsX = new Vector2(-999, 999);
		public Vector2 cameraExtentsZ = new Vector2(-999, 999);
		public Transform interiorPlacementFocusPoint;
		public Transform playerSpawnLocation;
		public float placementCamDistance;
	}
}
