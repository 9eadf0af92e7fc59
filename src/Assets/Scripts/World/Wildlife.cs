/*
 * Start waits for weather data, map generation, navmesh baking and the SettingsLoaded call, then
 * spawns insects. Candidates are filtered by location type, time of day, season and precipitation,
 * and picked by weighted spawnProbability. Every respawnIntervalSeconds the scene is topped up
 * toward insectCount. After each spawn pass, the number of Insect objects in the scene is stored
 * in the level settings as butterfly_count, and SettingsLoaded reads it back to size the first
 * pass.
 */
using Dallalor.Core;
using Dallalor.World.LevelGeneration;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dallalor.World
{
    /// <summary>
    /// Manages the spawning of insects for each level of the game
    /// </summary>
    public class Wildlife : MonoBehaviour
    {
        public ItemList insects;
        [SerializeField] private WorldTime worldTime;
        private Weather weather;
        /// <summary>
        /// Target number of insects in the scene; spawning stops once the count reaches it.
        /// </summary>
        [SerializeField] private int insectCount;
        private GameLocationData location;
        /// <summary>
        /// Set by SetMaxSize to the largest sizeRangeMM.y among butterfly prefabs and passed to
        /// each spawned butterfly.
        /// </summary>
        [HideInInspector] public float maxButterflySize;
        private bool settingsLoaded;
        [SerializeField] private float respawnIntervalSeconds = 5;
        /// <summary>
        /// Passed as the existing count for the first spawn pass; it stays 0 when no count was
        /// saved.
        /// </summary>
        private int loadedButterflyCount;
        private LevelItemSettings settings;

        private void Awake()
        {
            settings = GetComponent<LevelItemSettings>();
        }

        private void Start()
        {
            location = FindObjectOfType<GameLocation>().locationData;
            StartCoroutine(WaitForWeather());
        }

        private IEnumerator WaitForWeather()
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            weather = FindObjectOfType<Weather>();
            // Requires a Weather in the scene; polls once per frame until it has weather data.
            while (weather.currentWeather == null)
                yield return wait;

            MapGenerator mapGen = FindObjectOfType<MapGenerator>();
            // The map and navmesh waits apply only when those components exist.
            if (mapGen)
                while (!mapGen.loaded)
                    yield return null;

            NavBaker navBaker = FindObjectOfType<NavBaker>();
            if (navBaker)
                while (!navBaker.baked)
                    yield return wait;

            while (!settingsLoaded) yield return null;

            SpawnInsects(loadedButterflyCount);
            StartCoroutine(RespawnInsects());
        }

        public void SettingsLoaded()
        {
            string count = settings.Get("butterfly_count");
            if (!string.IsNullOrEmpty(count))
                loadedButterflyCount = Mathf.Max(0, insectCount - int.Parse(count, System.Globalization.CultureInfo.InvariantCulture));

            settingsLoaded = true;
        }

        public void SetMaxSize()
        {
            IEnumerable<InsectButterfly> butterflies = insects.items.Where(i => i.GetComponent<InsectButterfly>())
                                                                    .Select(i => i.GetComponent<InsectButterfly>());
            // Needs at least one butterfly in the list, because Enumerable.Max throws on an empty
            // sequence.
            maxButterflySize = butterflies.Max(i => i.sizeRangeMM.y);
        }

        private void SpawnInsects(int existingCount = 0)
        {
            SetMaxSize();

            // Every item in the list needs an Insect component, because each filter reads it
            // directly.
            List<GameObject> possibleInsects = insects.items.Where(i => i.GetComponent<Insect>().spawnLocationType == location.locationType &&
                                                                        i.GetComponent<Insect>().spawnTimes.Contains(worldTime.timeOfDay) &&
                                                                        i.GetComponent<Insect>().seasons.Contains(weather.worldInfo.season))
                                                            .ToList();

            // In rain or snow, only insects flagged spawnWhenRaining remain.
            if (weather.currentWeather.raining || weather.currentWeather.snowing)
                possibleInsects = possibleInsects.Where(i => i.GetComponent<Insect>().spawnWhenRaining).ToList();

            if (possibleInsects.Count == 0)
                return;

            // Weighted pick. For example, with probabilities 0.5, 0.3 and 0.2, a roll of 0.6 fails
            // the first entry, drops to 0.1 and picks the second. If SpawnInsect refuses the
            // chosen insect, the scan goes on to later entries with the lowered roll.
            int currentCount = existingCount;
            float totalProbability = 0f;
            for (int i = 0; i < possibleInsects.Count; i++)
                totalProbability += possibleInsects[i].GetComponent<Insect>().spawnProbability;

            int attempts = 0;
            // Every pass counts as an attempt, whether or not it spawned, so one call adds at most
            // 20 insects.
            while (currentCount < insectCount && attempts < 20)
            {
                float rand = Random.Range(0f, totalProbability);
                for (int i = 0; i < possibleInsects.Count; i++)
                {
                    if (rand < possibleInsects[i].GetComponent<Insect>().spawnProbability)
                    {
                        // If the spawn is found, break and
                        // restart to add to the current count
                        if (SpawnInsect(possibleInsects[i].GetComponent<Insect>()))
                        {
                            currentCount++;
                            break;
                        }
                    }

                    rand -= possibleInsects[i].GetComponent<Insect>().spawnProbability;
                }

                attempts++;
            }

            // Save spawned butterflies
            Insect[] allInsects = FindObjectsOfType<Insect>();
            settings.Set("butterfly_count", allInsects.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // This also fires when the twentieth pass succeeded.
            if (attempts == 20)
                WSDebug.LogWarning("Failed to find a random insect to spawn after 20 attempts", null);
        }

        /// <summary>
        /// When force is false, this checks location, time and rain only; season and snow are not
        /// checked here. Both spawn surfaces return true even when GetRandomLocation gives
        /// Vector3.zero and nothing is created, so the caller still counts a spawn.
        /// </summary>
        public bool SpawnInsect(Insect insect, bool force = false)
        {
            if (!force)
            {
                if (insect.spawnLocationType != location.locationType)
                    return false;

                if (!insect.spawnTimes.Contains(worldTime.timeOfDay))
                    return false;

                if (!insect.spawnWhenRaining && weather.currentWeather.raining)
                    return false;
            }

            void ConfigureSpawned(GameObject spawned)
            {
                // Does nothing for a surface with no spawned object.
                if (!spawned) return;

                // Check if butterfly so we can configure spawning
                InsectButterfly butterfly = spawned.GetComponent<InsectButterfly>();
                if (butterfly)
                {
                    butterfly.allButterfliesMaxSize = maxButterflySize;
                    butterfly.enableBehaviour = true;
                }

                spawned.GetComponent<Insect>().SetScale();
            };

            GameLocation loc = FindObjectOfType<GameLocation>();

            switch (insect.spawnSurface)
            {
                case Insect.SpawnSurface.Airborne:
                    Vector3 airPoint = loc.GetRandomLocation(false);
                    GameObject airObj = null;
                    // Vector3.zero is treated as meaning no location was found.
                    if (airPoint != Vector3.zero)
                    {
                        airObj = Instantiate(insect.gameObject, airPoint, Quaternion.identity);
                    }                       
                    ConfigureSpawned(airObj);
                    return true;

                case Insect.SpawnSurface.Ground:
                    Vector3 groundPoint = loc.GetRandomLocation(false);
                    GameObject groundObj = null;
                    if (groundPoint != Vector3.zero)
                    {
                        groundObj = Instantiate(insect.gameObject, groundPoint, Quaternion.identity);
                    }
                        
                    ConfigureSpawned(groundObj);
                    return true;

                default:
                    return false;
            }
        }

        private IEnumerator RespawnInsects()
        {
            // One wait object is reused for every interval.
            WaitForSeconds wait = new WaitForSeconds(respawnIntervalSeconds);

            while (true)
            {
                yield return wait;

                Insect[] insects = FindObjectsOfType<Insect>();
                if (insects.Length < insectCount)
                {
                    // Passes the current scene count so that only the shortfall is spawned.
                    SpawnInsects(insects.Length);
                }
            }
        }

        /// <summary>
        /// Writes the live scene count to butterfly_count, in the same way a spawn pass ends.
        /// </summary>
        public void UpdateCount()
        {
            Insect[] allInsects = FindObjectsOfType<Insect>();
            settings.Set("butterfly_count", allInsects.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
