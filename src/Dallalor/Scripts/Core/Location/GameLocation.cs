using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dallalor.Building;
using Dallalor.Character;
using Dallalor.Core.DataObjects;
using Dallalor.Cutscenes;
using Dallalor.Player;
using Dallalor.Shopping;
using Dallalor.World;
using Dallalor.World.LevelGeneration;
using UnityEngine;
using UnityEngine.Serialization;
using Avatar = Dallalor.Player.Avatar;
using Random = UnityEngine.Random;

namespace Dallalor.Core
{
	public class GameLocation : MonoBehaviour
	{
		public Transform contentsTransform;
		[SerializeField] Transform playerSpawnLocator;
		[SerializeField] GameObject playerSleepingBagPrefab;

		WallsFloors wallsFloors;
		
		public GameLocationData locationData;

		ContentManager contentManager;
		List<GameObject> interestPoints;
		Dictionary<string, List<string>> attachmentList;

		public Vector2 extents;

		#region Building interior settings

		public Transform interiorPlacementFocusPoint;
		public float interiorPlacementFocusDistance = 24f;

		#endregion

		GameObject loadingScreen;
		[HideInInspector] public bool loaded = false;

		Dictionary<GameLocationData, GameObject> doorLookup;

		[SerializeField] CustomizedLevelLoader customizedLevelLoader;
		public VillagerManager villagerManager;

		[HideInInspector] public Dictionary<string, GameObject> spawnedVillagers;

		[HideInInspector] public ItemList interactables;

		[HideInInspector] public NavAreaDontEnter[] dontEnterAreas;

		[Tooltip("When getting a random position, we can check nav to make sure that this exit can be navigated to from the chosen location")]
		[SerializeField] GameLocationData navTextExit;

		#region Loading bar
		[SerializeField] GameObject loadingBarCanvas;
		public UnityEngine.UI.Image loadingBar;
		#endregion
		public Light characterLight;
		
		#region Lights Switching
		[Header("Lights Switching")]
		[SerializeField] bool enableLightSwitching;
		[SerializeField, ColorUsage(false, true)] Color onAmbientColor;
		[SerializeField] float onLightsIntensity;
		[SerializeField, ColorUsage(false, true)] Color offAmbientColor;
		[SerializeField] float offLightsIntensity;
		bool lightsStatus;
		[SerializeField] LevelItemSettings lightSwitchSettings;
		#endregion

		#region Intro quests
		[Header("Intro quests")] [SerializeField] StringValue tableDesign;
		[SerializeField] StringValue chairDesign;
		[SerializeField] string paintItemSetting;
		[SerializeField] string spruceUpSetting;
		[SerializeField] string reworkItemSetting;
		#endregion

		void Awake()
		{
			//if locationData is null, look for customizedLevelLoader
			if (locationData == null)
			{
				locationData = customizedLevelLoader.levelData;
			}

			if (customizedLevelLoader)
			{
				// The loader's level data is consumed here; clearing it means a later read of it
				// gets null, not this location's data.
				customizedLevelLoader.levelData = null;
			}
			
			contentManager = FindObjectOfType<ContentManager>();
			wallsFloors = GetComponent<WallsFloors>();

			// To save some memory...
			interactables.items.Clear();
			
			loadingBar.fillAmount = 0;
			loadingBarCanvas.SetActive(false);
			lightsStatus = true;
		}

		void Start()
		{
			//Make sure we don't have weather in indoor locations.
			if (locationData.indoors)
			{
				// These shader values are global, so they are zeroed for indoor locations; outdoor
				// locations leave them as they are.
				Shader.SetGlobalFloat("_WindIntensity", 0);
				Shader.SetGlobalFloat("_Raining", 0);
				Shader.SetGlobalFloat("_GlobalSnowAmount", 0);
				Shader.SetGlobalFloat("_GlobalAutumnBlend", 0);
			}
		}

		/// <summary>
		/// Place an item into the world
		/// </summary>
		/// <param name="newItem">The object to place</param>
		/// <param name="attachToBuilding">If true, the object is parented to this location's contents</param>
		/// <param name="playerPlaced">true if player placement, then it will return any replaced sibling of the item</param>
		/// <returns>true - Put a new object in location, false - Didn't do anything</returns>
		public bool ItemPlaced(GameObject newItem, bool attachToBuilding = true, bool playerPlaced = false)
		{
			// The item is registered with the level before any check, so it stays in the level
			// contents even when this returns false.
			Globals.levelManager.AddToLevelContents(newItem);
			
			if (!contentsTransform)
			{
				WSDebug.LogWarning("Trying to attach an item to a building without a Contents folder: " + gameObject, null);
				if (attachToBuilding)
				{
					newItem.transform.parent = transform;
				}
				return false;
			}

			Insect insect = newItem.GetComponent<Insect>();
			if (attachToBuilding)
			{
				// Insects are parented to the contents only indoors; outdoors they keep their
				// current parent.
				if (!insect || (insect && locationData.indoors))
				{
					newItem.transform.parent = contentsTransform;
				}
			}
			

			Pattern pattern = newItem.GetComponent<Pattern>();
			if (pattern && wallsFloors)
			{
				// Patterns for other areas return false here, after already being registered and
				// possibly parented above.
				if (pattern.area != PatternType.Wall && pattern.area != PatternType.Floor)
				{
					return false;
				}
				GameObject replaced = wallsFloors.SetPattern(pattern, playerPlaced) as GameObject;
				//return any replaced patterns if playerPlaced is true
				if (replaced)
				{
					// A pattern displaced by this one goes back into the player's inventory.
					Avatar.player0.inventory.Add(replaced, 1, true);
				}
			}
			else if (!pattern && playerPlaced)
			{
				//This object was player placed and is not a pattern
				
				//Keep track of last time we decorated. (this object is a decoration if we're at home)
				VillagerData home = villagerManager.GetResidentForBuilding(locationData.name);
				if (home)
				{
					home.status.saveData.lastHouseDecoration = Globals.gameWorldPlayTime;
					
					//Check if we've placed the commissioned object
					ItemBase itemBase = newItem.GetComponent<ItemBase>();
					if (home.request is RequestCreation request && home.request.status == RequestStatus.WaitingForPlacement &&
					    request.madeObjectId == itemBase.guid)
					{
						home.request.status = RequestStatus.PlacementComplete;
					}

					//Some item positions are tracked for intro quests
					if (itemBase.guid == tableDesign.value && Globals.instanceSettings.Get("table_requester") == home.name.ToLowerInvariant())
					{
						Globals.instanceSettings.Set("tablequest_placed", "true");
					}

					if (itemBase.guid == chairDesign.value && "villager_01" == home.name.ToLowerInvariant())
					{
						Globals.instanceSettings.Set("chairquest_placed", "true");
					}
					
					if (itemBase.guid == Globals.instanceSettings.Get(reworkItemSetting) && Globals.instanceSettings.Get("rework_requester") == home.name.ToLowerInvariant())
					{
						Globals.instanceSettings.Set("reworkquest_placed", "true");
					}

					if (itemBase.guid == Globals.instanceSettings.Get(spruceUpSetting) && Globals.instanceSettings.Get("spruceup_requester") == home.name.ToLowerInvariant())
					{
						Globals.instanceSettings.Set("spruceupquest_placed", "true");
					}

					if (itemBase.blueprintID == "storage24" && Globals.instanceSettings.Get("storage_requester") == home.name.ToLowerInvariant())
                    {
                        Globals.instanceSettings.Set("storageupquest_placed", "true");
                    }

                    if (itemBase.blueprintID == "table" && Globals.instanceSettings.Get("makenew_requester") == home.name.ToLowerInvariant())
                    {
                        Globals.instanceSettings.Set("makenewquest_placed", "true");
                    }
				}
				
				if (locationData.wondervilleLocation)
				{
					GameStats.IncrementStat("town_objects_placed", 1);
					
					//Some item positions are stored for intro quests
					if (newItem.GetComponent<ItemBase>().guid == Globals.instanceSettings.Get(paintItemSetting))
					{
						Globals.instanceSettings.Set("paintquest_placed", "true");
					}
				}
			}
			else
			{
				// Items that are not patterns and not player placed report false even though they
				// were registered and parented.
				return false;
			}
			return true;
		}

		/// <summary>
		/// Create an object from a save file
		/// </summary>
		/// <returns></returns>
		public GameObject CreateItem(GameLocationItem savedItem)
		{
			if (contentManager == null)
			{
				contentManager = FindObjectOfType<ContentManager>();
			}

			GameObject prefab = contentManager.Search(savedItem.guid);

			if (!prefab)
			{
				WSDebug.LogWarning("Trying to load item but no prefab found: \"" + savedItem.guid + "\". Maybe run Refresh Lookup?");
				return null;
			}
			
			ItemBase itemBase = prefab.GetComponent<ItemBase>();
			
			if (!itemBase)
			{
				Debug.LogError("Trying to create an object but its prefab is missing an ItemBase component");
				return null;
			}
			
			//Custom items are disabled prefabs, need to spawn from content manager
			GameObject newObject;
			// Template items are disabled prefabs, so they are spawned through the content manager
			// rather than instantiated.
			if (itemBase.templateObject)
			{
				newObject = contentManager.SpawnCustomObject(itemBase.guid);
			}
			else
			{
				//normal items are enabled prefabs, instantiate
				newObject = Instantiate(prefab);
			}
			
			// DoAttachItems finds items with Transform.Find by name, so the name set here is what
			// AttachItem's child and parent strings must match.
			newObject.name = savedItem.index.ToString();
			newObject.transform.position = savedItem.position.ToV3();
			newObject.transform.eulerAngles = savedItem.rotation.ToV3();
			// The return value is ignored; loaded items that are not patterns get false even
			// though they were placed.
			ItemPlaced(newObject);

			Pattern pattern = newObject.GetComponent<Pattern>();
			if (pattern && wallsFloors)
			{
				wallsFloors.SetPattern(pattern);
			}

			//if object has an insect component, ensure its startup process is faster
			Insect insect = newObject.GetComponent<Insect>();
			if (insect)
			{
				insect.InitAsPlaced();
			}
			
			return newObject;
		}

		/// <summary>
		/// Add an item to be attached during DoAttachItems (used when loading level data)
		/// </summary>
		/// <param name="child">The name of the child item</param>
		/// <param name="parent">The name of the parent item or structure</param>
		public void AttachItem(string child, string parent)
		{
			if (attachmentList == null)
			{
				attachmentList = new Dictionary<string, List<string>>();
			}
			
			// Entries are keyed by parent name; the same child can be added twice and is then
			// reparented twice.
			if (!attachmentList.ContainsKey(parent))
			{
				attachmentList.Add(parent, new List<string>());
			}
			
			attachmentList[parent].Add(child);
		}

		/// <summary>
		/// Once level contents are loaded, attach items that require attaching
		/// </summary>
		/// <returns></returns>
		public System.Collections.IEnumerator DoAttachItems()
		{
			// Taken before the early exit so progress is measured from wherever the bar already
			// stands.
			float loadingBarStartFill = loadingBar.fillAmount;
			
			//attachmentList may be null if there's nothing to attach
			if (attachmentList == null)
			{
				yield break;
			}
			
			float index = 0;
			foreach (KeyValuePair<string, List<string>> attachments in attachmentList)
			{
				// Transform.Find without a path searches only direct children of
				// contentsTransform, so a parent already attached under another item earlier in
				// this loop is no longer found.
				Transform parent = contentsTransform.Find(attachments.Key);

				if (!parent)
				{
					WSDebug.Log("Trying to attach child object to a parent that doesn't exist");
					continue;
				}

				foreach (string childString in attachments.Value)
				{
					Transform child = contentsTransform.Find(childString);
					if (child)
					{
						child.parent = parent;
					}

					yield return null;
				}

				//SetPattern is pretty intense, we'll fill up our loading bar about halfway
				loadingBar.fillAmount = loadingBarStartFill + (0.3f * (index / attachmentList.Count));
				index++;
				yield return null;
			}
		}

		/// <summary>
		/// Load this location
		/// </summary>
		/// <returns></returns>
		public System.Collections.IEnumerator Load()
		{
			loadingBarCanvas.SetActive(true);
			
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			
			//setup interior, if we have one
			if (locationData.interiorPrefab)
			{
				CustomizedBuildingInterior interior = Instantiate(locationData.interiorPrefab, Vector3.zero, Quaternion.identity).GetComponent<CustomizedBuildingInterior>();

				if (interior.door)
				{
					interior.door.GetComponent<Door>().location = locationData.connectedLocation;
				}

				if (!FindObjectOfType<RoomMarker>())
				{
					WSDebug.LogWarning("Custom Interior Mesh with No Room Markers!");
				}

				if (wallsFloors)
				{
					wallsFloors.wallObjects = interior.wallObjects;
					wallsFloors.floorObjects = interior.floorObjects;	
				}

				GameCameraFollow cameraFollow = FindObjectOfType<GameCameraFollow>();
				cameraFollow.minMaxX = interior.cameraExtentsX;
				cameraFollow.minMaxZ = interior.cameraExtentsZ;
				if (interior.interiorPlacementFocusPoint)
				{
					interiorPlacementFocusPoint = interior.interiorPlacementFocusPoint;
				}
				
				Avatar.player0.hud.SetLightPromptVisible(true);
			}
			else
			{
				Avatar.player0.hud.SetLightPromptVisible(false);
			}
			
			// The content loading calls back when something is placed - to avoid putting the avatar on something while we load
			// contents, we will simply track how many objects we're currently loading (from a save file etc), and wait for them
			// before we spawn the player.
			spawnedVillagers = new Dictionary<string, GameObject>();
			// The snapshot is taken before any save data is loaded, so after CreateLevelFromData
			// runs only the prefab's original children are destroyed and the freshly created items
			// survive.
			List<Transform> children = new List<Transform>();

			foreach (Transform child in contentsTransform)
			{
				children.Add(child);
			}

			if (wallsFloors)
			{
				wallsFloors.Init();
			}

			MapGenerator mapGenerator = FindObjectOfType<MapGenerator>();
			Tuple<SaveManager.LoadingStatus, GameLocationContents> loadedData = Globals.saveManager.GetLevelData(locationData.name, true);
			loadingBar.fillAmount = 0.2f;
			
			switch (loadedData.Item1)
			{
				case SaveManager.LoadingStatus.NoSave:
					//No save located: Load initial state (ie. named Contents in Prefab and contentManager building entries)
					Globals.levelManager.ExtractSceneContentsIntoLevelContents(this);
					Globals.levelManager.transitioning = false;

					foreach (ItemSettings itemSettings in FindObjectsOfType<ItemSettings>())
					{
						yield return StartCoroutine(itemSettings.LoadEvents());
					}
					
					// With a MapGenerator the starting count is skipped here, because the map is
					// generated after this switch.
					if (mapGenerator)
					{
						break;
					}

					//Let's store the amount of items that are already in the map (to prevent the remover from getting rid of stuff that was already there)
					GameObject contents = contentsTransform.gameObject;

					PlaceableItem[] allItems = contents.GetComponentsInChildren<PlaceableItem>();

					Globals.instanceSettings.Set(locationData.name.ToLowerInvariant() + "_starting_content_count", allItems.Length.ToString(CultureInfo.InvariantCulture));
					
					break;
				case SaveManager.LoadingStatus.Success:
					//Save-file present: destroy contents from prefab and unpack save (Contents may be altered, not a /Contents name)
					Globals.saveManager.contentLoadBusy = true;
					yield return wait;
					yield return StartCoroutine(Globals.levelManager.CreateLevelFromData(loadedData.Item2, this));
					yield return wait;
					// Don't need the original children now
					foreach (Transform child in children)
					{
						Destroy(child.gameObject);
					}
					yield return wait;
					Globals.levelManager.transitioning = false;
					Globals.saveManager.contentLoadBusy = false;
					yield return wait;
					break;
				// A corrupt save keeps the prefab's own contents and is not written back, since
				// only NoSave is stored below.
				case SaveManager.LoadingStatus.Corrupt:
					Globals.levelManager.transitioning = false;
					break;
				default:
					// Any other loading status is treated as a programming error.
					throw new ArgumentOutOfRangeException();
			}
			
			yield return wait;

			// Generate map, then bake navigation
			if (mapGenerator)
			{
				yield return StartCoroutine(mapGenerator.Init());
			}

			NavBaker navBaker = FindObjectOfType<NavBaker>();
			if (navBaker) {
				navBaker.Bake();
			}

			//Ensure we've shunted any under construction buildings before filling the map with contents.
			loadingBar.fillAmount = 0.9f;
			TownBuilding[] townBuildings = FindObjectsOfType<TownBuilding>();
			foreach (TownBuilding townBuilding in townBuildings)
			{
				// Each building is waited on in turn until it reports initialised before being
				// shunted.
				while (!townBuilding.initialised)
				{
					yield return wait;
				}

				townBuilding.ShuntConstruction();
			}
			
			loadingBar.fillAmount = 0.92f;
			LevelContentsGenerator levelGen = FindObjectOfType<LevelContentsGenerator>();
			if (levelGen)
			{
				//Generate new contents (eg. Town trees, Colony villagers)
				yield return StartCoroutine(levelGen.Generate());

				// This recount runs on every load that has a LevelContentsGenerator, saved or not,
				// and overwrites any count stored in the NoSave branch.
				PlaceableItem[] allItems = contentsTransform.gameObject.GetComponentsInChildren<PlaceableItem>();

				Globals.instanceSettings.Set(locationData.name.ToLowerInvariant() + "_starting_content_count", allItems.Length.ToString(CultureInfo.InvariantCulture));

			}

			loadingBar.fillAmount = 0.94f;

			ScatterPlacement[] scatteredPlacements = FindObjectsOfType<ScatterPlacement>();
			foreach (ScatterPlacement sp in scatteredPlacements)
			{
				sp.Generate();
			}

			PlacementFixer[] allFixers = FindObjectsOfType<PlacementFixer>();
			foreach (PlacementFixer fixer in allFixers)
			{
				fixer.Test();
			}
			
			// doorLookup is filled only by this step, so GetDoorFor, and GetRandomLocation with an
			// exit test, depend on Load having got this far.
			yield return StartCoroutine(SetupEntryPointsAndDoors());
			SetupDontEnterAreas();
			
			loadingBar.fillAmount = 0.96f;
			//Remove excess mess if there's a Refiller
			LevelRefiller levelRefiller = FindObjectOfType<LevelRefiller>();
			if (levelRefiller)
			{
				yield return StartCoroutine(levelRefiller.RefilLevel());
			}
			
			//Store the level if we generated it just now so map fills are kept static
			if (loadedData.Item1 == SaveManager.LoadingStatus.NoSave)
			{
				Globals.saveManager.StoreLevelData(this);
			}

			//Fix fashion store problems
			FashionStoreFixer fashionFixer = FindObjectOfType<FashionStoreFixer>();
			if (fashionFixer)
			{
				fashionFixer.LevelLoaded();
			}

			if (Globals.instanceSettings.Get("player_home") == locationData.name && Globals.instanceSettings.Get("placed_player_sleepingbag") != "true")
			{
				// Placed once per game at (0, 0, -3), flagged as player placed so the decoration
				// and quest tracking in ItemPlaced runs for it.
				GameObject sleepingBag = Instantiate(playerSleepingBagPrefab, Vector3.zero + new Vector3(0,0,-3), Quaternion.identity);
				ItemPlaced(sleepingBag, true, true);
				Globals.instanceSettings.Set("placed_player_sleepingbag", "true");
			}
			
			//Spawn our cloud shadow object, position at camera as it's a calculated effect
			ScreenSpaceCloudShadow cloud = FindObjectOfType<ScreenSpaceCloudShadow>();
			if (cloud)
			{
                cloud.transform.position = FindObjectOfType<GameCameraBase>().transform.position;
			}

			//spawn any vilagers that aren't children of the level prefab
			VillagerSpawnMarker[] spawnMarkers = FindObjectsOfType<VillagerSpawnMarker>();
			foreach (VillagerSpawnMarker marker in spawnMarkers)
			{
				marker.Spawn(this);
			}
			
			loaded = true;
			loadingBar.fillAmount = 1;
			yield return wait;
			loadingBarCanvas.SetActive(false);
		}
		
		/// <summary>
		/// Spawn and setup the avatar in this level based on locationData. DOES NOT TELEPORT AVATAR IF ALREADY SPAWNED
		/// </summary>
		public void PlaceAvatar()
		{
			Transform spawnPoint = (playerSpawnLocator ? playerSpawnLocator : gameObject.transform);
			
			if (locationData.previousLocation && locationData.previousLocation != locationData)
			{
				//Check for an overriding player spawn position and send the player there
				CustomizedBuildingInterior interior = FindObjectOfType<CustomizedBuildingInterior>();
				if (interior && interior.playerSpawnLocation)
				{
					spawnPoint = interior.playerSpawnLocation;
				}
				else
				{
					//no player spawn location on location, find door that leads to previous location
					GameObject doorObject = GetDoorFor(locationData.previousLocation.name);
					if (doorObject)
					{
						Door door = doorObject.GetComponent<Door>();
						if (door.exitTransform)
						{
							spawnPoint = door.exitTransform;
						}
					}
				}
			}

			GameIntro gameIntro = FindObjectOfType<GameIntro>();
			if (gameIntro)
			{
				gameIntro.Init();
			}
			
			if (!gameIntro || (gameIntro && !gameIntro.active))
			{
				Avatar.player0.EnterLocation(spawnPoint);
			}
			
			GameCameraFollow cam = FindObjectOfType<GameCameraFollow>();
			
			if (cam)
			{
				cam.MoveCam(1000f);
				cam.AvatarPlaced(Avatar.player0.gameObject);
			}
			
			//Spawned in our new location, now's the time to remove the previous location
			locationData.previousLocation = null;

			//Turn off walkabout inputs
			Avatar.player0.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
			Avatar.player0.rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Default");
			Avatar.player0.movement.ResetSprint();
			
			//Disable Lighting FX if in an indoor area
			if (Avatar.player0.attachedWeatherFX)
			{
			Avatar.player0.attachedWeatherFX.SetActive(!locationData.indoors);
			}

			
			//Make sure the Animator is reset after moving the player object around
			Avatar.player0.animator.transform.localPosition = Vector3.zero;
		}

		System.Collections.IEnumerator SetupEntryPointsAndDoors()
		{
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();


			doorLookup = new Dictionary<GameLocationData, GameObject>();
			Door[] doors = FindObjectsOfType<Door>();
			foreach (Door door in doors)
			{
				if (door.location == null)
				{
					Debug.LogError(door.gameObject.name + " door is missing a location");
					continue;
				}

				// The first door found for a location wins; later doors to the same location are
				// logged and left out of the lookup.
				if (doorLookup.ContainsKey(door.location))
				{
					WSDebug.Log("Door: " + door.gameObject.name + " points to an already used location: " + door.location.name);
					continue;
				}
				doorLookup.Add(door.location, door.gameObject);
			}

			//Update residents, if any
			villagerManager.LocationChange();

			//Let any followers know we've changed locations
			Follower[] followers = FindObjectsOfType<Follower>();
			if (followers.Length != 0)
			{
				foreach (Follower follower in followers)
				{
					follower.StartFollowing(locationData.indoors);
				}
			}
		}

		/// <summary>
		/// Get a position inside one of the level's RoomMarker components
		/// </summary>
		/// <param name="itemScale">Size of object being placed - it'll be kept inside the room</param>
		/// <returns></returns>
		public Vector3 GetLocationInRooms(Vector3 itemScale = default)
		{
			Vector3 result = Vector3.zero;
			// itemScale is halved so it insets the random range by half the item's size on each
			// side.
			itemScale = itemScale == default ? Vector3.zero : itemScale / 2f;

			Vector3 GetRandomPosition(Vector3 extents, Vector3 position)
			{
				return new Vector3
				       (
				        Random.Range(-(extents.x / 2f) + itemScale.x, (extents.x / 2f) - itemScale.x),
							 0,
				        Random.Range(-(extents.y / 2f) + itemScale.z, (extents.y / 2f) - itemScale.z)) + position;
				
			}
			
			RoomMarker[] rooms = FindObjectsOfType<RoomMarker>();
			if (!rooms.Any())
			{
				Debug.LogError("Cannot get location in room when no room markers present");
				return Vector3.zero;
			}

			foreach (RoomMarker room in rooms)
			{
				result = GetRandomPosition(room.extents, room.transform.position);
				
				// Each room gets one sample plus up to 10 retries before the next room is tried.
				for (int i = 0; i < 10; i++)
				{
					if (UnityEngine.AI.NavMesh.SamplePosition(result, out _, 3f, UnityEngine.AI.NavMesh.AllAreas))
					{
						// The raw sample is returned, not the nearest nav-mesh point, so it can be
						// up to 3 units off the mesh.
						return result;
					}

					result = GetRandomPosition(room.extents, room.transform.position);
				}
			}

			// Vector3.zero is also the failure result, so callers cannot tell it apart from a real
			// point at the origin.
			return Vector3.zero;
		}
		
		/// <summary>
		/// Get a random (valid) point within this GameLocation's navigable area
		/// </summary>
		/// <param name="testNavToExit">If true we'll check to make sure we can navigate from that point back to the 'navTextExit' GameLocation</param>
		/// <returns></returns>
		public Vector3 GetRandomLocation(bool testNavToExit = false)
		{
			// Without an exit configured the path test is silently dropped.
			if (testNavToExit && !navTextExit)
			{
				testNavToExit = false;
			}

			UnityEngine.AI.NavMeshHit hit;

			Vector3 exitPos = Vector3.zero;
			
			if (testNavToExit)
			{
				exitPos = GetDoorFor(navTextExit.name).GetComponent<Door>().exitTransform.position;
				// The exit position is snapped onto the nav mesh within 4 units so the path test
				// starts and ends on the mesh.
				if (UnityEngine.AI.NavMesh.SamplePosition(exitPos, out hit, 4.0f, UnityEngine.AI.NavMesh.AllAreas))
				{
					exitPos = hit.position;
				}
			}

			UnityEngine.AI.NavMeshPath path = new UnityEngine.AI.NavMeshPath();
			
			int i = 0;

			if (extents == Vector2.zero)
			{
				WSDebug.LogWarning("Trying to get random location with zero extents set on level");
			}
			// The range is centred on the world origin, not on this object's position: extents
			// (30, 20) give x in [-15, 15] and z in [-10, 10].
			Vector3 result = new Vector3(Random.Range(-(extents.x / 2f), extents.x / 2f), 0, Random.Range(-(extents.y / 2f), extents.y / 2f));
			while (i < 40)
			{
				// Up to 40 tries, each snapped to the nav mesh within 20 units; the returned point
				// is the snapped hit position.
				if (UnityEngine.AI.NavMesh.SamplePosition(result, out hit, 20f, UnityEngine.AI.NavMesh.AllAreas))
				{
					if (testNavToExit)
					{
						if (UnityEngine.AI.NavMesh.CalculatePath(hit.position, exitPos, UnityEngine.AI.NavMesh.AllAreas, path))
						{
							if (path.status == UnityEngine.AI.NavMeshPathStatus.PathComplete)
							{
								for(int j = 0; j < path.corners.Length - 1; j++)
								{
									Debug.DrawLine(path.corners[j], path.corners[j + 1], Color.red, 10f);
								}

								result = hit.position;
								break;
							}
						}
					}
					else
					{
						result = hit.position;
						break;
					}
				}

				result = new Vector3(Random.Range(-(extents.x / 2f), extents.x / 2f), 0,
				                     Random.Range(-(extents.y / 2f), extents.y / 2f));
				i++;
			}
			
			// A successful break leaves i below 40, so reaching 40 means every attempt failed.
			if (i == 40)
			{
				Debug.LogError("Couldn't find a random location after 40 attempts!");
				return Vector3.zero;
			}

			return result;
		}

		/// <summary>
		/// Clone and spawn a villager based off GameData
		/// </summary>
		/// <param name="basePrefab">Base prefab</param>
		/// <param name="data">CharacterData.. the characters</param>
		/// <param name="location">location on the nav-mesh where we're placing the clone</param>
		public GameObject SpawnVillager(GameObject basePrefab, VillagerData data, Vector3 location, bool overrideAIOff = false)
		{
			string villagerName = data.name.ToLowerInvariant();
			// Keys are lowercased names; a duplicate returns null before anything is instantiated.
			if (spawnedVillagers != null && spawnedVillagers.ContainsKey(villagerName))
			{
				Debug.LogError("Tried spawning a villager when there was already one spawned: " + data.name);
				return null;
			}
			GameObject clone = Instantiate(basePrefab);
			clone.name = data.name;
			Villager villager = clone.GetComponent<Villager>();
			villager.ConfigureFrom(data, overrideAIOff);
			villager.Spawned(location);
			// The int overload of Random.Range excludes the maximum, so yaw is -60 to 59 degrees.
			clone.transform.eulerAngles = new Vector3(0, Random.Range(-60,60),0);
			if (spawnedVillagers == null)
			{
				spawnedVillagers = new Dictionary<string, GameObject>();
			}

			if (spawnedVillagers.ContainsKey(villagerName))
			{
                Debug.LogError("Trying to spawn villager when one exists");
			}

			spawnedVillagers.Add(villagerName, clone);
			
			villager.RandomEquip();
			return clone;
		}
		
		/// <summary>
		/// Get a random position within the current house 
		/// </summary>
		public Vector3 GetRandomLocationInHome()
		{
			Vector3 doorPos = FindObjectOfType<Door>().transform.position;

			List<Vector3> positionsInFurtherHalf = new List<Vector3>();

			// Samples a grid behind the first Door found: distances 9 down to 1.5 in 0.5 steps and
			// offsets -4 to 3.5 in 0.5 steps, 16 by 16 = 256 points at y = 0.
			float height = 9f;

			while (height > 1)
			{
				float spread = -4;

				while (spread < 4)
				{
					Vector3 testPos = new Vector3(doorPos.x + spread, 0, doorPos.z - height);

					if (UnityEngine.AI.NavMesh.SamplePosition(testPos, out _, 0.2f, -1))
					{
						//Check if furniture is below
						if (Physics.SphereCast(testPos + new Vector3(0,4,0),0.5f, -Vector3.up, out _, 4.5f, Globals.GetLayerMaskInt("Furniture")))
						{
							Debug.DrawLine(testPos + new Vector3(0, 3, 0), testPos, Color.magenta, 10f);
						}
						//Check if furniture is between
						else if (Physics.Raycast(testPos + new Vector3(0, 0.1f, 0), doorPos + new Vector3(0, 0.1f, 0) - (testPos + new Vector3(0, 0.1f, 0)), 3, Globals.GetLayerMaskInt("Furniture")))
						{
							Debug.DrawLine(testPos + new Vector3(0, 3, 0), testPos, Color.red, 10f);
						}
						else
						{
							positionsInFurtherHalf.Add(testPos);
							Debug.DrawLine(testPos + new Vector3(0, 5, 0), testPos, Color.green, 10f);
						}
					}
					else
					{
						Debug.DrawLine(testPos + new Vector3(0, 3, 0), testPos, Color.yellow, 10f);
					}

					spread += 0.5f;
				}

				height -= 0.5f;
			}

			if (positionsInFurtherHalf.Count == 0)
			{
				// With no clear point the door position itself is returned.
				return doorPos;
			}

			return positionsInFurtherHalf[Random.Range(0, positionsInFurtherHalf.Count)];
		}
		
		/// <summary>
		/// Remove a villager from spawnedVillagers when we unspawn a villager
		/// </summary>
		/// <param name="villager">name of the villager unspawned</param>
		public void UnspawnVillager(string villager)
		{
			villager = villager.ToLowerInvariant();
			// The name is lowercased to match the keys written by SpawnVillager.
			if (spawnedVillagers.ContainsKey(villager))
			{
				Destroy(spawnedVillagers[villager]);
				spawnedVillagers.Remove(villager);
			}
			else
			{
				Debug.LogError("Trying to unspawn a villager: " + villager + " that's not in the level?");
			}
		}

		/// <summary>
		/// If villager is in this level, give us the clone, otherwise null.
		/// </summary>
		/// <param name="villagerName">The villager's name, all lower</param>
		/// <returns>The villager clone, or null</returns>
		public GameObject FindVillager(string villagerName)
		{
			// Relies on spawnedVillagers having been created by Load or SpawnVillager.
			if (spawnedVillagers.ContainsKey(villagerName.ToLowerInvariant()))
			{
				return spawnedVillagers[villagerName.ToLowerInvariant()];
			}
			Debug.LogWarning("Failed to find villager with name " + villagerName);
			string result = "Contained villagers: \n";
			foreach (KeyValuePair<string, GameObject> vil in spawnedVillagers)
			{
				result += vil.Key + "\n";
			}

			return null;
			
		}
		
		public void AddInterestPoint(GameObject newPoint)
		{
			if (interestPoints == null)
			{
				interestPoints = new List<GameObject>();
			}
			
			interestPoints.Add(newPoint);
		}

		public List<GameObject> GetInterestPoints()
		{
			return interestPoints;
		}
		
		/// <summary>
		/// Leave current location and arrive in new location
		/// </summary>
		/// <param name="villager">The villager's spawned object</param>
		/// <param name="newLocation">The location name/GUID</param>
		public void MoveVillager(GameObject villager, string newLocation)
		{
			villagerManager.MoveVillager(villager, newLocation);
			// The villager manager is told first, then the clone is destroyed; its name matches
			// the data name set in SpawnVillager.
			UnspawnVillager(villager.name);
		}
		
		/// <summary>
		/// Make avatar sleep and go to this location again
		/// </summary>
		public void Sleep()
		{
			Globals.levelManager.GoToLocation(locationData);
		}

		/// <summary>
		/// Find a door leading to a certain location from this GameLocation
		/// </summary>
		/// <param name="buildingGUID">name of building to look for, assumes all lower case</param>
		public GameObject GetDoorFor(string buildingGUID)
		{
			foreach (KeyValuePair<GameLocationData, GameObject> pair in doorLookup)
			{
				// The match is on the door's location name and is case-sensitive.
				if (pair.Value.GetComponent<Door>().location.name == buildingGUID)
				{
					return pair.Value;
				}
			}
			return null;
		}

		void SetupDontEnterAreas()
		{
			// Only areas that block villagers are kept. This array stays null until Load reaches
			// this step.
			dontEnterAreas = FindObjectsOfType<NavAreaDontEnter>().Where(n => n.blockVillagers).ToArray();
		}

		public bool IsValidLocation(Vector3 location, GameObject sender)
		{
			foreach (NavAreaDontEnter navArea in dontEnterAreas)
			{
				//Check if it's in the axis first
				if (location.x > navArea.extents.x && location.x < navArea.extents.y
				    && location.z > navArea.extents.z && location.z < navArea.extents.w)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Pull a villager's contents out of themselves and into the level
		/// </summary>
		/// <param name="villagerData"></param>
		public void UnpackVillager(VillagerData villagerData)
		{
			StartCoroutine(UnpackVillagerContents(villagerData));
		}
		
		System.Collections.IEnumerator UnpackVillagerContents(VillagerData villagerData)
		{
			if (!villagerData.startingContents)
			{
				WSDebug.LogWarning("Couldn't spawn starting contents for: " + villagerData.name);
				yield break;
			}
			
			//Put the decorations they want into the level
			foreach (Pattern wallDecoration in villagerData.homePatterns)
			{
				ItemPlaced(Instantiate(wallDecoration.gameObject));
			}

			GameObject spawned = Instantiate(villagerData.startingContents, Vector3.zero, Quaternion.identity);
			
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			// Work goes on only once the instance has at least as many children as the prefab.
			while (spawned.transform.childCount < villagerData.startingContents.transform.childCount)
			{
				yield return wait;
			}
			
			int childCount = villagerData.startingContents.transform.childCount;
			List<Transform> children = new List<Transform>();
			
			// Children are collected into a list before any are reparented, because moving a child
			// out of spawned shifts the indices of the rest and GetChild(i) would then skip every
			// other one.
			for (int i = 0; i < childCount; i++)
			{
				children.Add(spawned.transform.GetChild(i));
			}

			for (int i = 0; i < childCount; i++)
			{
				children[i].parent = contentsTransform;
				// Grandchildren are registered and placed as well as each top-level child, and one
				// frame is spent per top-level child.
				foreach (Transform child in children[i])
				{
					Globals.levelManager.AddToLevelContents(child.gameObject);
					PlaceableItem j = child.gameObject.GetComponent<PlaceableItem>();

					if (j)
					{
						j.Placed(false);
					}
				}
				
				Globals.levelManager.AddToLevelContents(children[i].gameObject);
				PlaceableItem placement = children[i].gameObject.GetComponent<PlaceableItem>();

				if (placement)
				{
					placement.Placed(false);
				}
				yield return wait;
			}
			yield return wait;
			Globals.saveManager.StoreLevelData(this);
		}

		public void SwitchLights(bool state)
		{
			if (!enableLightSwitching)
			{
				return;
			}

			if (state)
			{
				RenderSettings.ambientLight = onAmbientColor;
				// Needs at least one light tagged "Sunlight"; only the first one found is changed.
				FindObjectsOfType<Light>().Where(l => l.CompareTag("Sunlight")).ToList()[0].intensity = onLightsIntensity;
			}
			else
			{
				RenderSettings.ambientLight = offAmbientColor;
				FindObjectsOfType<Light>().Where(l => l.CompareTag("Sunlight")).ToList()[0].intensity = offLightsIntensity;
			}

			ReflectionProbe probe = FindObjectOfType<ReflectionProbe>();
			if (probe)
			{
				// The probe is re-rendered so reflections match the new ambient colour.
				probe.RenderProbe();
			}
			
			lightsStatus = state;
			// bool.ToString gives "True" or "False", so it is lowercased to match the "true"
			// comparison in LightSwitchSettingsLoaded.
			lightSwitchSettings.Set("light_status", state.ToString(CultureInfo.InvariantCulture).ToLower());
		}

		public void SwitchLights()
		{
			if (!enableLightSwitching)
			{
				return;
			}
			SwitchLights(!lightsStatus);
		}

		/// <summary>
		/// Applies the stored light state once the light switch settings have loaded.
		/// </summary>
		public void LightSwitchSettingsLoaded()
		{
			// A missing or unrecognised setting reads as off.
			SwitchLights(lightSwitchSettings.Get("light_status") == "true");
		}
		
	}
}
