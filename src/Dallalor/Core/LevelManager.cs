/*
 * Keeps a single LevelManager alive across scenes and runs scene changes. On losing focus it
 * pauses time and FMOD events, and it resumes them unless an in-game or settings menu is open.
 * GoToLocation starts TransitionLevel, which shows a loading screen, records weed counts, saves,
 * clears the tracked level contents and loads the next scene. The transitioning flag blocks a
 * second transition, and WaitForLevelContentsLoaded clears it once contents are registered again.
 * CreateLevelFromData rebuilds a location from saved data over several frames, and LoadPlayerHome
 * builds interior data for the player's home.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Dallalor.World;
using System.Linq;
using Dallalor.UI;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using UnityEngine.SceneManagement;
using UnityEngine.Analytics;
using System;
using System.Globalization;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Core
{
	public class LevelManager : MonoBehaviour
	{	
		/// <summary>
		/// A negative value means time was not paused by focus loss; it holds the timeScale to
		/// restore when it was.
		/// </summary>
		[HideInInspector]
		public float prePausedTimeScale = -1f;

		private void Awake()
		{
			// If another LevelManager already exists, this one is destroyed at once, so only the
			// first survives scene loads.
			if (FindObjectsOfType(GetType()).Length > 1)
			{
				DestroyImmediate(gameObject);
				return;
			}

			DontDestroyOnLoad(gameObject);
		}

		private void OnApplicationFocus(bool hasFocus)
		{
			if (!hasFocus)
			{
				// The guard keeps a second focus loss from overwriting the stored scale with the 0
				// set here.
				if (prePausedTimeScale < 0f)
				{
					prePausedTimeScale = Time.timeScale;
					FMODUnity.RuntimeManager.PauseAllEvents(true);
					Time.timeScale = 0f;
				}

				// The lock mode is stored and the cursor released while unfocused, then restored
				// on regaining focus.
				cursorLockMode = Cursor.lockState;
				Cursor.lockState = CursorLockMode.None;
				return;
			}

			Cursor.lockState = cursorLockMode;
			if (prePausedTimeScale > 0f)
			{
				// While an in-game menu, or a settings screen outside the main menu, is open, time
				// stays paused and the stored scale is kept.
				if ((FindObjectOfType(typeof(InGameMenu)) as InGameMenu) ||
					((FindObjectOfType(typeof(UI_SettingsScreen)) as UI_SettingsScreen) && !(FindObjectOfType(typeof(MainMenu)) as MainMenu)))
				{
					return;
				}
				Time.timeScale = prePausedTimeScale;
				prePausedTimeScale = -1f;
				FMODUnity.RuntimeManager.PauseAllEvents(false);
			}
		}

		[SerializeField]
		private SettingsList instanceSettings;

		[SerializeField]
		private GameObject loadingScreenPrefab;

		[HideInInspector]
		public string playerStoreID = "";
		private Coroutine waitForSaveRoutine;

		[SerializeField]
		private CustomizedLevelLoader _customizedLevelLoader;

		private CursorLockMode cursorLockMode;

		public void GoToLocation(GameLocationData newLocation)
		{
			// Set by TransitionLevel and cleared by WaitForLevelContentsLoaded, so calls made
			// during a transition are ignored.
			if (transitioning)
			{
				return;
			}

			TutorialManager.instance.Message("level_change");
			
			Avatar.player0.gameObject.SetActive(false);
			
			if (Globals.audioManager)	
				Globals.audioManager.LevelExit(newLocation);


			StartCoroutine(TransitionLevel(newLocation));
		}

		private IEnumerator TransitionLevel(GameLocationData newLocation)
		{
			this.transitioning = true;
			var loadingScreen = Instantiate(loadingScreenPrefab);
			// One frame end passes after the loading screen is created, before the save and scene
			// load.
			yield return new WaitForEndOfFrame();

			Avatar.player0.movement.levelLoaded = false;
			var previousLocation = FindObjectOfType<GameLocation>();
			var prevData = previousLocation.locationData;
			
			
			// The count is stored under the lowercased name plus "_weeds", so "Meadow" becomes
			// "meadow_weeds" with a culture-invariant number string.
			if (prevData.recordWeedCount)
			{
				string name = prevData.name.ToLowerInvariant();
				instanceSettings.Set(name + "_weeds", GameObject.FindGameObjectsWithTag("Weed").Length.ToString(CultureInfo.InvariantCulture));
			}
			
			// The save runs before the contents list is cleared and before the scene is replaced.
			Globals.saveManager.Save();
			if (currentLevelContents != null)
				currentLevelContents.Clear();

			newLocation.previousLocation = prevData;
			
			// Locations flagged wondervilleLocation load the scene named after the data. All
			// others load the shared "CustomIndoors" scene after handing their data to the loader.
			if (newLocation.wondervilleLocation)
			{
				SceneManager.LoadScene(newLocation.name);
			}
			else
			{
				_customizedLevelLoader.levelData = newLocation;
				SceneManager.LoadScene("CustomIndoors");
			}

			Globals.audioManager.LevelLoaded(newLocation);
		}

		private IEnumerator WaitForLevelContentsLoaded()
		{
			var wait = new WaitForEndOfFrame();
			// Waits while the list is null or empty, so at least one registered item must appear
			// before transitioning clears.
			while (currentLevelContents == null || (currentLevelContents != null && currentLevelContents.Count == 0))
			{
				yield return wait;
			}

			transitioning = false;
		}

		private List<GameObject> currentLevelContents;

		/// <summary>
		/// Only objects with an Item component are tracked, each once.
		/// </summary>
		public void AddToLevelContents(GameObject item)
		{
			if (!item.GetComponent<Item>())
				return;
			
			if (currentLevelContents == null)
				currentLevelContents = new List<GameObject>();

			if (currentLevelContents.Contains(item))
				return;
			
			currentLevelContents.Add(item);
		}

		public void RemoveFromLevelContents(GameObject item)
		{
			if (!item.GetComponent<Item>())
				return;
			
			if (currentLevelContents == null)
				return;

			if (currentLevelContents.Contains(item))
				currentLevelContents.Remove(item);
		}

		public List<GameObject> GetLevelContents()
		{
			if (currentLevelContents == null)
				return new List<GameObject>();

			// Destroyed Unity objects compare equal to null, so they are dropped; callers get a
			// new list, not the stored one.
			return currentLevelContents.Where(item => item != null).ToList();
		}

		public void ExtractSceneContentsIntoLevelContents(GameLocation location)
		{
			// For each direct child, both the first ItemBase in its hierarchy and the child itself
			// go through AddToLevelContents, which ignores duplicates and objects without Item.
			foreach (Transform child in location.contentsTransform)
			{
				var itemBase = child.GetComponentInChildren<ItemBase>();
				if (itemBase)
				{
					AddToLevelContents(itemBase.gameObject);

					var placeable = itemBase.gameObject.GetComponent<PlaceableItem>();
					if (placeable)
						placeable.Placed();
				}

				AddToLevelContents(child.gameObject);

				var item = child.gameObject.GetComponent<PlaceableItem>();
				if (item)
					item.Placed();
			}
		}

		public IEnumerator CreateLevelFromData(GameLocationContents data, GameLocation location)
		{
			// This coroutine fills half the bar past its starting value; starting at 0.2 with 40
			// items, after 10 items the fill is 0.2 + 0.5 × 0.25 = 0.325.
			float loadingBarStartFill = location.loadingBar.fillAmount;

			Dictionary<GameObject, StringString[]> settingsToLoad = new Dictionary<GameObject, StringString[]>();
			float index = 0;
			
			if (data == null)
			{
				Debug.LogWarning("Level data was null for location: " + location.locationData.name);
				Analytics.CustomEvent("null-level-data", new Dictionary<string, object>{{"location: ", location.locationData.name}}); 
			}
			else if (data.contents == null)
			{
				Debug.LogWarning("Level contents were null for location: " + location.locationData.name);
				Analytics.CustomEvent("null-level-contents", new Dictionary<string, object>{{"location: ", location.locationData.name}}); 
			}
			else
			{
				// The loop yields every Count/4 items, so 100 items yield every 25. With fewer
				// than 4 items, Count/4 is 0 and it yields after every item.
				int i = 0;
				foreach (var item in data.contents)
				{
					var createdItem = location.CreateItem(item);

					if (createdItem)
					{
						// A parent of -1 means the item stands alone; otherwise it is linked to
						// its parent through index strings.
						if (item.parent != -1)
						{
							location.AttachItem(item.index.ToString(), item.parent.ToString(CultureInfo.InvariantCulture));
						}

						// Item settings are only collected here and loaded after the attachments
						// finish.
						if (createdItem.GetComponent<ItemSettings>())
						{
							settingsToLoad.Add(createdItem, item.settings);
						}

						var placeable = createdItem.GetComponent<PlaceableItem>();
						if (placeable && placeable.levelLoadActions != null)
						{
							placeable.levelLoadActions.Invoke();
						}
					}

					index++;
					i++;
					if (i >= (data.contents.Count/4))
					{
						yield return null;
						i = 0;
					}
					location.loadingBar.fillAmount = loadingBarStartFill + (0.5f*(index/data.contents.Count));
				}
				
				yield return null;
				
				// Saved level settings are matched to scene LevelItemSettings objects by
				// identifier. When two objects share an id, the first one found is kept and a
				// warning is logged. Saved entries with no matching object are skipped.
				if (data.levelItemSettings != null && data.levelItemSettings.Count > 0)
				{
					Dictionary<string,LevelItemSettings> levelSettings = new Dictionary<string, LevelItemSettings>();
					LevelItemSettings[] existingLevelSettings = GameObject.FindObjectsOfType<LevelItemSettings>();
					
					foreach(var setting in existingLevelSettings)
					{
						if(levelSettings.ContainsKey(setting.uniqueIdentifier))
						{
							WSDebug.LogWarning("Two Level Settings objects share the same ID. This can happen when you duplicate an object with this component.\n"
												+ "You'll need to create a new object with a new LevelSettings component to fix this.", setting.gameObject);
						}
						else
						{
							levelSettings.Add(setting.uniqueIdentifier, setting);	
						}
					}
					
					foreach(var setting in data.levelItemSettings)
					{
						if(!levelSettings.ContainsKey(setting.identifier))
						{
							WSDebug.LogWarning("Level Item Settings saved for " + setting.identifier);
							continue;
						}
						
						levelSettings[setting.identifier].LoadFromStrings(setting.settings);
					}
				}
				
				// Waits for DoAttachItems to finish, so per-item settings and their loaded events
				// come after the items are attached.
				yield return StartCoroutine(location.DoAttachItems());
				
				foreach (KeyValuePair<GameObject, StringString[]> s in settingsToLoad)
				{
					s.Key.GetComponent<ItemSettings>().LoadFromStrings(s.Value);
				}
			}
		}

		[SerializeField] private BuildingsList buildings;
		[SerializeField] CustomizedLevelLoader customizedLevelLoader;
		[SerializeField] GameLocationData customInteriorLevelData;

		public void LoadPlayerHome()
		{
			string id = instanceSettings.Get("player_home");

			// The template asset is instantiated so that renaming the copy and changing its links
			// leave the asset untouched.
			var interiorData = Instantiate(customInteriorLevelData);
			interiorData.name = id;
			interiorData.connectedLocation = null;

			var buildingData = buildings.GetDataFor(id);
			if (buildingData == null)
			{
				Debug.LogError("Saved building data for player home is broken. Home id: " + id);
				return;
			}

			var interiorID = instanceSettings.Get("player_home_interior");
			// A saved interior id replaces the building's default unless it is the literal string
			// "null" or equals that default.
			if (interiorID != "null" && interiorID != buildingData.interior)
			{
				interiorData.interiorPrefab = ContentManager.manager.Search(interiorID);
			}
			else
			{
				interiorData.interiorPrefab = ContentManager.manager.Search(buildingData.interior);
			}

			if (interiorData.interiorPrefab == null)
			{
				Debug.LogError("Could not locate interior prefab for player home. Prefab id" + buildingData.interior);
				return;
			}
			
			interiorData.connectedLocation = buildings.GetLocationDataFor(buildingData.connectedLocation);
			if (interiorData.connectedLocation == null)
			{
				Debug.LogError("Could not find player home's connected location with id:" + buildingData.connectedLocation);
				return;
			}

			customizedLevelLoader.levelData = interiorData;
			// Unlike TransitionLevel, this loads the scene asynchronously and does not set
			// transitioning.
			SceneManager.LoadSceneAsync("CustomIndoors");
		}

		public bool transitioning;
	}
}
