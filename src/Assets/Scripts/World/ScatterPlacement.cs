/*
 * Spawns scattered items around an anchor, at most once per day for the current location. Generate
 * compares today, counted in game days or real-world days, with the last spawn day stored in
 * instance settings under a per-location key, and returns if today isn't later. Otherwise it
 * spawns each entry's amount times a catch-up multiplier at random locations that pass a building
 * and furniture raycast test. Each item is registered with the location, and today is recorded as
 * the last spawn.
 */
using System.Collections.Generic;
using System.Globalization;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.World
{
    [System.Serializable]
    public class ScatterInfo
    {
        public GameObject item;
        public int amount;
        public bool rotate = true;
    }

    public class ScatterPlacement : MonoBehaviour
    {
        [SerializeField] private SettingsList instanceSettings;
        [SerializeField] private WorldTime worldTime;
        [SerializeField] private List<ScatterInfo> thingsToSpawn;
        [SerializeField] private Transform scatterAnchor;
        [SerializeField] private bool useGameDays;
        [Tooltip("Multiply the amount to spawn by how many days since the last spawn?")] [SerializeField]
        private bool multiplyByDaysSince = true;

        [SerializeField] private int spawnMaximum = 6;

        public void Generate()
        {
            var level = FindObjectOfType<GameLocation>();

            var dayToUse = (useGameDays ? worldTime.GetPlaytimeGameDays() : worldTime.realWorldDay);

            // The key is built from the lowercased location name, so each location keeps its own
            // last spawn day.
            var lastSpawn = instanceSettings.Get("scatter_spawn_" + level.locationData.name.ToLowerInvariant());

            var lastSpawnDay = -1;
            // The text "null" marks a location that has never spawned; lastSpawnDay then stays -1,
            // so any day passes the check below.
            if (lastSpawn != "null")
            {
                lastSpawnDay = int.Parse(lastSpawn);
            }

            if (dayToUse <= lastSpawnDay)
            {
                return;
            }

            var multiplier = 1;

            if (multiplyByDaysSince && lastSpawn != "null")
            {
                // Example: a last spawn on day 5 and today being day 8 give 3, so each entry
                // spawns three times its amount; a first spawn keeps 1.
                multiplier = Mathf.Max(1, dayToUse - lastSpawnDay);
            }

            // The cap applies even when multiplying is off. Example: with the default of 6, a gap
            // of ten days still spawns only six times the amount.
            multiplier = Mathf.Min(spawnMaximum, multiplier);

            foreach (var thingInfo in thingsToSpawn)
            {
                for (var i = 0; i < thingInfo.amount * multiplier; i++)
                {
                    var pos = level.GetRandomLocation(scatterAnchor);

                    var tries = 0.0f;
                    // A candidate is kept as soon as it lies over building collision without a
                    // scatter-blocking NavAreaDontEnter or, with no building hit, clear of
                    // furniture. After ten rejections the item is skipped.
                    while (tries < 10.0f)
                    {
                        var raycastOffset = new Vector3(0.0f, 20.0f, 0.0f);
                        var adjustedRaycast = pos + raycastOffset;
                        var ray = new Ray(adjustedRaycast, -Vector3.up);

                        if (Physics.Raycast(ray, out var hit2, 21.0f, Globals.GetLayerMaskInt("BuildingCollision")))
                        {
                            var dontEnter = hit2.collider.gameObject.GetComponent<NavAreaDontEnter>();

                            if (!dontEnter || !dontEnter.blockScatter)
                            {
                                break;
                            }
                        }
                        else
                        {
                            var allHits = Physics.RaycastAll(adjustedRaycast, -Vector3.up, 21.0f,
                                Globals.GetLayerMaskInt("Furniture"));

                            if (allHits.Length == 0)
                            {
                                break;
                            }
                        }

                        pos = level.GetRandomLocation(scatterAnchor);
                        tries++;
                    }

                    if (tries >= 10.0f)
                    {
                        continue;
                    }

                    var go = Instantiate(thingInfo.item);
                    go.transform.position = pos;

                    if (thingInfo.rotate)
                    {
                        // Random.Range with ints gives 0 to 349 degrees.
                        go.transform.localEulerAngles = new Vector3(0.0f, Random.Range(0, 350), 0.0f);
                    }
                    else
                    {
                        go.transform.localEulerAngles = Vector3.zero;
                    }

                    level.ItemPlaced(go, true, false);
                }
            }

            // The day is recorded even if some items were skipped, so they are not retried that
            // day.
            instanceSettings.Set("scatter_spawn_" + level.locationData.name.ToLowerInvariant(),
                dayToUse.ToString(CultureInfo.InvariantCulture));
        }
    }
}
