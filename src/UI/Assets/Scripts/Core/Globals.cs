/*
 * Process-wide static state and helpers for the game: cached scene-manager lookups, save paths and
 * ID formatting, layer-mask math, transform searches, UI positioning and a navmesh drop-point
 * finder. Most manager properties find their object with FindObjectOfType on first read and then
 * reuse it. Unity reports a destroyed object as false, so the property searches again after its
 * object is destroyed. These lookups need the object to be in a loaded scene at first read. The
 * drop finder keeps a short-lived list of returned points, so drops made close together in time
 * land apart. RandomFunc adds time-mixed random ranges, and WSDebug wraps Unity logging.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.World;
using Rewired;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Dallalor.Core
{
    #region Globals

    public static class Globals
    {
        #region Variables

        /// <summary>
        /// Marks whether _buildType has been read. Once it is true, the value is never looked up
        /// again, even after a scene change.
        /// </summary>
        private static bool _buildTypeSet = false;
        private static BuildInfo.BuildType _buildType;
        
        
        public static BuildInfo.BuildType BuildType {  get
            {
                // Prefers the GameManager's build info and falls back to the MainMenu's when no
                // GameManager is in the scene, so one of the two must exist on first read.
                if (!_buildTypeSet)
                {
                    var basicManager = UnityEngine.Object.FindObjectOfType<GameManager>();
                    if (basicManager)
                    {
                        _buildType = basicManager.buildInfo.buildType;
                    }
                    else
                    {
                        _buildType = UnityEngine.Object.FindObjectOfType<MainMenu>().buildInfo.buildType;
                    }
                    _buildTypeSet = true;
                }
                return _buildType;
            } }
        
        // Lot of global helper functions and variables go here
        // NEW Functions and Properties
        private static List<String> physicsLayers = new List<string>() { "Player", "Interactable", "Character", "Furniture", "MakerScenery", "Pickup", "NoCollision", "PlacerArea", "BuildingCollision", "PlacementRay", "MakerPiece", "Highlighted", "MakerUI", "RoomMarker", "FishBob", "Fish", "Ground", "MakerWidget", "ResourceMesh", "Hittable", "PlantPatch", "PlayerObstructor", "GenerationBlocker" };        //Update this when we change layers (Edit->Project Settings->Tags and Layers -> Layers)
        public static char dialogCSVSeparator = ',';
        public static List<string> furnitureTypes = new List<string>() { "table","chair", "bed"}; //Update this if we add any new types of furniture
        
        /// <summary>
        /// An empty value means no town ID is set, and townIDString depends on that.
        /// </summary>
        public static string townID = "";

        public static string saveGame = "01";

        public static string townIDString
        {
            get 
            {
                // An empty ID is returned as is. Any other ID needs at least 8 characters and is
                // shown as its first eight split 4-4, e.g. "ABCDEFGHIJ" becomes "ABCD-EFGH".
                if (townID == "")
                {
                    return townID;
                }
                return townID.Substring(0, 4) + "-" + townID.Substring(4, 4);
            }
        }

        public static string username = "Player";
        public static string rewiredPlayerID = "Player0";

        /// <summary>
        /// Combines the device identifier with the current slot, so each save slot on one device
        /// gets its own identifier.
        /// </summary>
        public static string uniqueIdentifier { get { return SystemInfo.deviceUniqueIdentifier + "_slot" + saveGame; } }

        public static string savePath
        {
            get {
                // With saveGame "01" this gives saveRoot followed by "01/". saveRoot already ends
                // in a slash.
                return saveRoot + saveGame + "/";
            }
        }

        public static string saveRoot
        {
            get {
                // Rooted in the user's Documents folder as reported by the OS and joined with
                // forward slashes.
                return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/Taldelin/Dallalor Life/SaveData/";
            }
        }

        public static bool gamePadMode = false;
        public static int onlineStringLength = 24;

#pragma warning disable S2696 // Instance members should not write to "static" fields
        private static GameCursor _gameCursor = null;
        public static GameCursor gameCursor
        {
            get
            {
                // Unity's bool test on an object is false both for null and for a destroyed
                // object, so a destroyed cursor causes a new scene search on the next read. If no
                // cursor exists, null is returned and the search repeats on every read.
                if (!_gameCursor)
                {
                    _gameCursor = UnityEngine.Object.FindObjectOfType<GameCursor>();
                }
                return _gameCursor;
            }

        }
#pragma warning restore S2696 // Instance members should not write to "static" fields

        /// <summary>
        /// Same lazy, destroy-aware lookup as gameCursor.
        /// </summary>
        private static ContentManager _contentManager = null;
        public static ContentManager contentManager
        {
            get
            {
                if (!_contentManager)
                {
                    _contentManager = UnityEngine.Object.FindObjectOfType<ContentManager>();
                }
                return _contentManager;
            }

        }

        private static LevelManager _levelManager = null;
        public static LevelManager levelManager
        {
            get
            {
                if (!_levelManager)
                {
                    _levelManager = UnityEngine.Object.FindObjectOfType<LevelManager>();
                }
                return _levelManager;
            }

        }

        private static SaveManager _saveManager = null;
        public static SaveManager saveManager
        {
            get
            {
                if (!_saveManager)
                {
                    _saveManager = UnityEngine.Object.FindObjectOfType<SaveManager>();
                }
                return _saveManager;
            }

        }

        private static DataObjects.SettingsList _instanceSettings = null;
        public static DataObjects.SettingsList instanceSettings
        {
            get
            {
                if (!_instanceSettings)
                {
                    // Taken from the GameManager rather than found directly, so a GameManager must
                    // exist on first read.
                    _instanceSettings = UnityEngine.Object.FindObjectOfType<GameManager>().instanceSettings;
                }
                return _instanceSettings;
            }

        }

        private static Online.LootLockerController _lootLocker = null;
        public static Online.LootLockerController lootLocker
        {
            get
            {
                if(!_lootLocker)
                {
                    _lootLocker = UnityEngine.Object.FindObjectOfType<Online.LootLockerController>();
                }
                return _lootLocker;
            }
        }

        private static AudioManager _audioManager = null;
        public static AudioManager audioManager
        {
            get
            {
                if (!_audioManager)
                {
                    _audioManager = UnityEngine.Object.FindObjectOfType<AudioManager>();
                }
                return _audioManager;
            }
        }

        public static float defaultRewiredCursorSpeed = 4f;
        /// <summary>
        /// Scaled once, at static initialization, against a 1920-pixel reference width: a 1920-wide
        /// screen gives 4 and a 3840-wide screen gives 8. A later resolution change does not update
        /// it.
        /// </summary>
        public static float mouseSpeed = 4f * ((float)Screen.width / 1920f);
        public static float joystickCursorSpeed = 10f * ((float)Screen.width / 1920f);
        public static float scrollSpeed = 1f;

        public static Material matLoadingScreenBlack = null;

        public static Script.Seasonal.CalendarEvent currentEvent = null; //Set at the start of each day

        public static int GetLayerMaskInt(string forLayer, bool shift = true)
        {
            // physicsLayers maps in list order onto Unity layers starting at 8, so "Player" is
            // layer 8 and "Interactable" is 9. With shift set, "Player" gives the mask 1 << 8 =
            // 256. A name not in the list gives IndexOf -1 and so layer 7.
            var index = 8 + physicsLayers.IndexOf(forLayer);
            if (shift)
            {
                return 1 << index;
            }
            else
            {
                return index;
            }
        }

        public static Vector3 AlignDirectionToCamera(Vector2 inVector)
        {
            // Uses the camera's right vector and its cross product with world up, which is the
            // horizontal direction perpendicular to it. For example, a camera whose right is
            // (1,0,0) maps input (0,1) to (0,0,1).
            Vector3 forward = Camera.main.transform.right;
            Vector3 right = Vector3.Cross(forward, Vector3.up);

            return inVector.x * forward + inVector.y * right;
        }

        public static List<DataObjects.ItemBase> FindItemsInTransform(Transform t, int depth = 0)
        {
            if(t == null)
            {
                Debug.LogError("Transform was null finding Items");
            }
            
            List<DataObjects.ItemBase> itemList = new List<DataObjects.ItemBase>();

            // Recursion stops at depth 2, so with the default depth only t, its children and its
            // grandchildren are checked. Items found in children are listed before t's own item.
            if (depth != 2)
            {
                foreach (Transform child in t)
                {
                    itemList.AddRange(FindItemsInTransform(child, depth + 1));

                }
            }

            var tstItem = t.gameObject.GetComponent<DataObjects.ItemBase>();
            if (tstItem)
            {
                itemList.Add(tstItem);
            }

            return itemList;
        }

        public static Transform FindTransform(string name, GameObject toSearch)
        {
            // Depth-first search that skips toSearch itself. Returns the first match in child
            // order, or null if none matches.
            foreach(Transform t in toSearch.transform)
            {
                if((t.gameObject).name == name)
                {
                    return t;
                }

                Transform children = FindTransform(name, t.gameObject);
                if (children != null)
                {
                    //We found it, return it to the highest level
                    return children;
                }
            }

            return null;
        }

        public static List<Transform> SearchTransform(string name, GameObject toSearch)
        {
            var returnValue = new List<Transform>();
            
            foreach (Transform t in toSearch.transform)
            {
                // Case-insensitive substring match, so "door" matches "FrontDoor_01".
                if ((t.gameObject).name.ToLowerInvariant().Contains(name.ToLowerInvariant()))
                {
                    returnValue.Add(t);
                }

                var children = SearchTransform(name, t.gameObject);
                if (children != null)
                {
                    returnValue.AddRange(children);
                }
            }

            // Returns null rather than an empty list when nothing matches. The recursive call
            // above checks for this null, and callers must too.
            if(returnValue.Count == 0)
            {
                return null;
            }
            else
            {
                return returnValue;
            }
        }

        public static int realPlayTime { get {
                // Caches the GameManager's worldTime in the public worldTime field on first read,
                // so a GameManager must exist at that point.
                if(worldTime == null)
                {
                    worldTime = UnityEngine.Object.FindObjectOfType<GameManager>().worldTime;
                }
                return worldTime.playtime;
            }
        }
        
        public static int gameWorldPlayTime {
            get
            {
                if (worldTime == null)
                {
                    worldTime = UnityEngine.Object.FindObjectOfType<GameManager>().worldTime;
                }
                return worldTime.GetPlaytimeGameDays();
            }
        }
        
        public static bool making = false;
        public static bool painting = false;
        public static bool editingStorage = false;

        /// <summary>
        /// Filled lazily by realPlayTime and gameWorldPlayTime, or assigned directly.
        /// </summary>
        public static WorldTime worldTime;

        private static DataObjects.SettingsList _progressTracker = null;
        public static DataObjects.SettingsList progressTracker {
            get
            {
                if(_progressTracker == null)
                {
                    _progressTracker = UnityEngine.Object.FindObjectOfType<GameManager>().progressTracker;
                }
                return _progressTracker;
            }
        }

        public static void ShowTooltip(string text, GameObject sender)
        {
            // Searches the scene on every call and does nothing if no Tooltip exists.
            var tooltip = UnityEngine.Object.FindObjectOfType<UICore.Tooltip>();
            if (tooltip)
            {
                tooltip.Show(text, sender);
            }
        }

        public static void HideTooltip(GameObject sender)
        {
            var tooltip = UnityEngine.Object.FindObjectOfType<UICore.Tooltip>();
            if (tooltip)
            {
                tooltip.Hide(sender);
            }
        }

        public static void HideTooltip()
        {
            var tooltip = UnityEngine.Object.FindObjectOfType<UICore.Tooltip>();
            if (tooltip)
            {
                tooltip.Hide();
            }
        }

        public static Vector2 ConstrainToScreen(RectTransform uiElement, Vector2 requestedPosition)
        {
            // Treats the position as the element's centre in screen pixels. Keeps that centre at
            // least 50 pixels plus half the element's size away from each screen edge.
            var space = 50f;

            Vector2 returnValue = new Vector2(requestedPosition.x, requestedPosition.y);

            //Capture left and bottom of screen
            returnValue.x = Mathf.Clamp(returnValue.x, space + uiElement.sizeDelta.x / 2, returnValue.x);
            // Clamping with the value itself as the maximum acts only as a lower bound. For a
            // 200-wide element, x = 40 becomes 50 + 100 = 150.
            returnValue.y = Mathf.Clamp(returnValue.y, space + uiElement.sizeDelta.y / 2, returnValue.y);

            //Capture right and top
            returnValue.x = Mathf.Clamp(returnValue.x, returnValue.x, Screen.width - space - uiElement.sizeDelta.x/2);
            // Here the value is the minimum, so the clamp acts only as an upper bound. On a
            // 1920-wide screen the same element's x is capped at 1920 - 50 - 100 = 1770.
            returnValue.y = Mathf.Clamp(returnValue.y, returnValue.y, Screen.height - space - uiElement.sizeDelta.y/2);

            return returnValue;
        }

        public static void SetLayerRecursively(GameObject obj, int newLayer)
        {
            if (null == obj)
            {
                return;
            }

            obj.layer = newLayer;

            // Applies the layer to every descendant, depth-first.
            foreach (Transform child in obj.transform)
            {
                if (null == child)
                {
                    continue;
                }
                SetLayerRecursively(child.gameObject, newLayer);
            }
        }

        public static Vector3 WorldToCanvasPoint(Vector3 worldPos, Canvas canvas, Camera cam = null)
        {
            // A main camera is required even when cam is given. Without one the result is
            // Vector3.zero.
            if (!Camera.main)
            {
                return Vector3.zero;
            }

            // Converts world to screen through cam or the main camera. It then converts screen to
            // the canvas's local space using the canvas's own worldCamera, and finally back to
            // world space through the canvas transform.
            Vector3 reticuleScreenSpace = cam == null ? Camera.main.WorldToScreenPoint(worldPos) : cam.WorldToScreenPoint(worldPos);
            Vector2 reticulePosition;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, reticuleScreenSpace, canvas.worldCamera, out reticulePosition))
            {
                return canvas.transform.TransformPoint(reticulePosition);
            }
            else
            {
                Debug.LogError("Failed to convert world to canvas");
                return Vector3.zero;
            }
        }

        public static Vector3[] GetRectTransformScreenPoints(RectTransform rect)
        {
            // These are world-space corners from GetWorldCorners, in its order: bottom-left,
            // top-left, top-right, bottom-right.
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);

            return corners;
        }

        /// <summary>
        /// Points returned recently, so successive drops spread out. The list is cleared when more
        /// than a second has passed since the last drop.
        /// </summary>
        private static List<Vector3> recentlyUsedDropLocations = new List<Vector3>();
        private static float lastDropTime = 0;

        public static Vector3 GetDropOnNavMeshPos(Vector3 location, int startDistance = 1, int maxDistance = 8, int avoidDistance = 0)
        {
            if(lastDropTime < (Time.time - 1f))
            {
                recentlyUsedDropLocations.Clear();
            }

            // Each pass i scans a 2i by 2i grid of offsets: x from i down to -i+1 and z from -i up
            // to i-1, so later passes repeat earlier cells. Offsets equal to avoidDistance on
            // either axis are skipped. With the default 0 and startDistance 1, the first pass
            // tries only (1, -1).
            for (int i = startDistance; i <= maxDistance; i++ )
            {
                for (int x = i; x > -i; x--)
                {
                    if(x == avoidDistance)
                    {
                        continue;
                    }

                    for (int z = -i; z < i; z++)
                    {
                        if(z == avoidDistance)
                        {
                           continue;
                        }

                        //Loop out from starting distance in a 2 directions on a grid

                        if (NavMesh.SamplePosition(new Vector3(Mathf.RoundToInt(location.x + x), location.y, Mathf.RoundToInt(location.z + z)), out NavMeshHit hit, 1f, NavMesh.AllAreas))
                        {
                            //Check if we've already used this
                            bool weUsedThis = false;
                            // The candidate is the rounded grid point snapped to the nearest
                            // navmesh point within 1 unit. It is rejected if it lies within 0.5 of
                            // any recently used point.
                            foreach(var v in recentlyUsedDropLocations)
                            {
                                if (Vector3.Distance(v, hit.position) < 0.5f)
                                {
                                    weUsedThis = true;
                                }
                            }
                            if(weUsedThis)
                            {
                                continue;
                            }

                            //Check if a pickup, building or furniture is above this spot
                            bool rightHight = false;
                            // Casts 5.8 units down from 6 above the hit, covering the column from
                            // 0.2 to 6 units above it. Any AutoPickup, BuildingCollision or
                            // Furniture collider in that column rejects the spot.
                            foreach(var b in Physics.RaycastAll(hit.position + new Vector3(0,6,0), -Vector3.up, 5.8f))
                            {
                                if(b.collider.gameObject.GetComponent<Player.AutoPickup>())
                                {
                                    rightHight = true;
                                } else if (b.collider.gameObject.layer == LayerMask.NameToLayer("BuildingCollision"))
                                {
                                    rightHight = true;
                                } else if (b.collider.gameObject.layer == LayerMask.NameToLayer("Furniture"))
                                {
                                    rightHight = true;
                                }
                            }
                            
                            if(!rightHight)
                            {
                                recentlyUsedDropLocations.Add(hit.position);
                                lastDropTime = Time.time;
                                return hit.position;
                            }
                            
                        }
                    }
                }

            }
            WSDebug.LogWarning("Could not find good place on navmesh for object");

            // The fallback point is also recorded, so another drop made nearby within the next
            // second avoids it.
            recentlyUsedDropLocations.Add(location);
            lastDropTime = Time.time;
            return location; //If we couldn't find a good one just return the original location and be done with it
        }

        public static string ConvertLootLockerID(string id)
        {
            // An empty ID is returned unchanged with a warning. Any other ID needs at least 8
            // characters and becomes its first eight, upper-cased and split 4-4, e.g. "ab12cd34ef"
            // becomes "AB12-CD34".
            if(id == "")
            {
                Debug.LogWarning("Cannot convert LootLocker ID to pretty version, string was empty");
                return id;
            }

            return id.ToUpperInvariant().Substring(0, 4) + "-" + id.ToUpperInvariant().Substring(4, 4);
        }

        public static void StripGameObjectForShop(GameObject stripObject)
        {
            // Keeps only rendering, transform, item, pattern, shop and wearable components and
            // destroys the rest.
            Component[] components = stripObject.GetComponents<Component>();

            foreach(Component c in components)
            {
                // Matching is on exact runtime type, so a subclass of a listed type is destroyed.
                // Object.Destroy takes effect after the current update, so the destroyed
                // components still exist for the rest of this frame.
                if(c.GetType() == typeof(MeshRenderer)  || 
                    c.GetType() == typeof(MeshFilter) || 
                    c.GetType() == typeof(Transform) ||
                    c.GetType() == typeof(DataObjects.ItemBase) ||
                    c.GetType() == typeof(DataObjects.PlaceableItem) ||
                    c.GetType() == typeof(DataObjects.Pattern) ||
                    c.GetType() == typeof(Shopping.ShopSpecialItem) ||
                    c.GetType() == typeof(PlayerWearable) ||
                    c.GetType() == typeof(PlayerWearableFromMesh) ||
                    c.GetType() == typeof(PlayerWearableHat))
                {
                    continue;
                }
                else
                {
                    UnityEngine.Object.Destroy(c);
                }
            }
        }
        
        #endregion
    }

    #endregion
    
    #region RandomFunc

    public static class RandomFunc
    {
        public static float SRange(float min, float max)
        {
            // Mixes the current millisecond with a Unity random value inside a sine and maps the
            // sine's -1..1 range to 0..1. It then interpolates from min to max, so the result
            // stays within [min, max].
            return Mathf.Lerp(min, max, (Mathf.Sin(DateTime.Now.Millisecond + UnityEngine.Random.Range(min, max)) + 1) / 2);
        }
        
        public static int SRange(int min, int max)
        {
            // Widens the range by 0.2 on each side before rounding so the end values can round to
            // min and max, then clamps. For example, with min 1, max 3 and the sine at its low
            // end, the lerp gives 0.8, which rounds to 1.
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(min - 0.2f, max + 0.2f, (Mathf.Sin(DateTime.Now.Millisecond + UnityEngine.Random.Range((float)min, (float)max)) + 1) / 2)), min, max);
        }
    }

    #endregion

    #region WSDebug

    public static class WSDebug
    {
        //Wrapped so logging can be controlled in one place
        public static void Log(string message, GameObject sender = null)
        {
            Debug.Log(message, sender);
        }

        public static void Log(UnityEngine.Object sender)
        {
            Debug.Log(sender);
        }

        public static void LogWarning(string message, GameObject sender = null)
        {
            Debug.LogWarning(message, sender);
        }
    }

    #endregion
}
