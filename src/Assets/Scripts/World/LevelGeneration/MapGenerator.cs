/*
 * Builds a level by loading one base scene and one cliffs scene additively, chosen by index, then
 * placing houses and resource objects. Init waits for level transitions, then either rolls a new
 * random pair or reloads the pair saved in instance settings as "base.cliffs". It runs
 * SetupContents until "initial_setup_status" reads "complete". Pairs listed in _excludeCombos are
 * avoided by Generate and flagged by the debug walk in DoStepGen, which steps through every pair
 * in order. currentBase and currentCliffs are shared state: Refresh, SpawnDressing and the unload
 * calls read them, so they must match the scenes that are loaded.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UI;

namespace Dallalor.World.LevelGeneration {
    public class MapGenerator : MonoBehaviour {
        [SerializeField] VillagerManager _villagerManager;

        [SerializeField] SettingsList instanceSettings;
        [SerializeField] GameObject systemErrorPrefab;

        /// <summary>
        /// Indices into these lists are what "map_layout" stores, so reordering them changes which
        /// scenes existing saves load.
        /// </summary>
        [SerializeField] List<string> _baseScenes;
        [SerializeField] List<string> _cliffScenes;
        /// <summary>
        /// Names are compared with Path.GetFileNameWithoutExtension of the scene entries, so they
        /// must be bare file names.
        /// </summary>
        [SerializeField] List<ExcludeCombo> _excludeCombos;

        [Header("Debug Hud")]
        [SerializeField] GameObject canvas;
        [SerializeField] TMPro.TextMeshProUGUI comboReadout;
        /// <summary>
        /// Indexed in parallel with _baseScenes, and cliffTextures with _cliffScenes, so each
        /// texture list needs at least as many entries as its scene list.
        /// </summary>
        [SerializeField] List<Texture2D> baseTextures;
        [SerializeField] List<Texture2D> cliffTextures;
        [SerializeField] RawImage baseThumb;
        [SerializeField] RawImage cliffThumb;
        int currentBase;
        int currentCliffs;
        /// <summary>
        /// Set on the first DoStepGen call so that later calls advance from pair 0.0.
        /// </summary>
        bool stepGenStarted;
        /// <summary>
        /// True after a step landed on an excluded pair and loaded nothing, so the next step does
        /// not unload scenes.
        /// </summary>
        bool stepGenFailed;

        [System.Serializable]
        public struct ExcludeCombo {
            public string baseName;
            public string cliffName;
        }
        /// <summary>
        /// Rebuilt from _excludeCombos on every Generate and IsExcluded call.
        /// </summary>
        Dictionary<string, List<string>> excludeLookup;

        [Header("Populating Level")]
        [SerializeField] List<GameObject> resourceObjects;

        /// <summary>
        /// Upper limit of resources per area. Fewer spawn when the area has fewer free locations.
        /// </summary>
        [SerializeField] int resourceObjectCapLower = 6;
        [SerializeField] int resourceObjectCapUpper = 6;
        [SerializeField] List<GameObject> housePrefabs;
        [SerializeField] GameObject ruinedHousePrefab;

        [Header("Dressing")]
        [SerializeField] List<GameObject> comboDressing;



        /// <summary>
        /// Set only at the end of Init. It stays false when a corrupt layout ends Init early.
        /// </summary>
        [HideInInspector] public bool loaded;

        private void Start() {
            canvas.SetActive(false);
        }

        public IEnumerator Init() {
            while (Globals.levelManager.transitioning) {
                yield return null;
            }

            // For example, "2.5" means base index 2 and cliffs index 5.
            string layout = instanceSettings.Get("map_layout");

            // The text "null" is treated the same as an empty value.
            if (string.IsNullOrEmpty(layout) || layout == "null") {
                WSDebug.Log("Layout is not saved, generating new");
                yield return StartCoroutine(Generate());
            }
            else {
                string[] parts = layout.Split('.');

                int basePart = -1;
                // A part that does not parse shows the error prefab and stops Init, leaving loaded
                // false.
                if (!int.TryParse(parts[0], out basePart)) {
                    GameObject temp = Instantiate(systemErrorPrefab);
                    Debug.LogError("Generated Level in wrong format");
                    temp.GetComponent<UI_SystemError>().SetError("Corrupt save file");
                    yield break;
                }
                int cliffsPart = -1;
                if (!int.TryParse(parts[1], out cliffsPart)) {
                    GameObject temp = Instantiate(systemErrorPrefab);
                    Debug.LogError("Generated Level in wrong format");
                    temp.GetComponent<UI_SystemError>().SetError("Corrupt save file");
                    yield break;
                }

                currentBase = basePart;
                currentCliffs = cliffsPart;
                // The parsed indices are not range-checked before Refresh uses them.
                yield return StartCoroutine(Refresh());

            }
            // Runs after both branches, so any map whose setup never completed gets contents. The
            // count is saved under the lowercased location name followed by
            // "_starting_content_count".
            if (instanceSettings.Get("initial_setup_status") != "complete" ) {
                SetupContents();
                GameLocation location = FindObjectOfType<GameLocation>();
                PlaceableItem[] placeableItems = location.contentsTransform.gameObject.GetComponentsInChildren<PlaceableItem>();
                Globals.instanceSettings.Set(location.locationData.name.ToLowerInvariant()+"_starting_content_count",placeableItems.Length.ToString());
            }
            loaded = true;
        }
        public IEnumerator Generate() {
            excludeLookup = new Dictionary<string, List<string>>();
            foreach (ExcludeCombo excludeCombo in _excludeCombos) {
                if (!excludeLookup.ContainsKey(excludeCombo.baseName)) {
                    excludeLookup.Add(excludeCombo.baseName, new List<string>());
                }
                excludeLookup[excludeCombo.baseName].Add(excludeCombo.cliffName);
            }

            // Random.Range with int bounds excludes the maximum, so indices run from 0 to Count-1.
            int baseIndex = UnityEngine.Random.Range(0, _baseScenes.Count);
            int cliffIndex = UnityEngine.Random.Range(0, _cliffScenes.Count);
            string baseName = _baseScenes[baseIndex];
            string cliffName = _cliffScenes[cliffIndex];

            bool isExcluded = true;
            if (!excludeLookup.ContainsKey(Path.GetFileNameWithoutExtension(baseName))) {
                isExcluded = false;
            }
            else
            {
                isExcluded = IsExcluded(baseIndex, cliffIndex);
            }
            // Up to 100 retries, one per frame. A retry rolls both indices again only while the
            // current base has exclusion entries. Once a roll lands on a base without entries, the
            // next pass clears isExcluded.
            int attempts = 0;
            while (isExcluded && attempts < 100) {
                if (!excludeLookup.ContainsKey(Path.GetFileNameWithoutExtension(baseName))) {
                    isExcluded = false;
                }
                else
                {
                    baseIndex = UnityEngine.Random.Range(0, _baseScenes.Count);
                    cliffIndex = UnityEngine.Random.Range(0, _cliffScenes.Count);
                    baseName = _baseScenes[baseIndex];
                    cliffName = _cliffScenes[cliffIndex];
                    currentBase = baseIndex;
                    currentCliffs = cliffIndex;
                    isExcluded = IsExcluded(baseIndex, cliffIndex);
                }
                attempts++;
                yield return null;
            }
            // After 100 failed attempts it logs the state and still loads the last rolled pair.
            if (attempts >= 100) {
                Debug.LogError("Failed after 100 attempts to find non-excluded combination");
                WSDebug.Log("baseIndex: "+ baseIndex + "," +
                            "cliffIndex: " + cliffIndex + "," +
                            "baseName: " + baseName + "," +
                            "cliffName: " + cliffName + "," +
                            "currentBase: " + currentBase + "," +
                            "currentCliffs:" + currentCliffs);
            }
            // Base first, then cliffs. Each load is awaited before the next starts.
            yield return SceneManager.LoadSceneAsync(_baseScenes[baseIndex], LoadSceneMode.Additive);
            yield return SceneManager.LoadSceneAsync(_cliffScenes[cliffIndex], LoadSceneMode.Additive);

            comboReadout.text = Path.GetFileNameWithoutExtension(_baseScenes[baseIndex]) + " + " + Path.GetFileNameWithoutExtension(_cliffScenes[cliffIndex]);
            baseThumb.texture = baseTextures[baseIndex];
            cliffThumb.texture = cliffTextures[cliffIndex];

            // Set here because the retry loop only updates these values when it rolls again.
            currentBase = baseIndex;
            currentCliffs = cliffIndex;

            SpawnDressing();

            // Saved as "base.cliffs", the format Init parses.
            instanceSettings.Set("map_layout", baseIndex + "." + cliffIndex);
            Globals.saveManager.SaveAndCompress(instanceSettings);
        }
        /// <summary>
        /// Example: "BaseLake.unity" and "CliffsNorth.unity" become "Lake-North". The first
        /// comboDressing object with that name is spawned, and none if no name matches.
        /// </summary>
        void SpawnDressing() {
            string baseName = Path.GetFileNameWithoutExtension(_baseScenes[currentBase]).Replace("Base", "");
            string cliffName = Path.GetFileNameWithoutExtension(_cliffScenes[currentCliffs]).Replace("Cliffs", "");
            IEnumerable<GameObject> matches = comboDressing.Where(dressing => dressing.name == baseName + "-" + cliffName);
            if (matches.Any()) {
                Instantiate(matches.ToList()[0]);
            }
        }
        public void ReGen() {
            StartCoroutine(DoRegen());
        }
        IEnumerator DoRegen() {
            // The agent stays off while the scenes under it are swapped and contents rebuilt, and
            // comes back on before the NavMesh bake.
            Player.Avatar.player0.GetComponent<NavMeshAgent>().enabled = false;
            // Unloads by the same path strings that were loaded, so currentBase and currentCliffs
            // must still name the loaded pair at this point.
            yield return SceneManager.UnloadSceneAsync(_baseScenes[currentBase]);
            yield return SceneManager.UnloadSceneAsync(_cliffScenes[currentCliffs]);

            yield return StartCoroutine(Generate());

            foreach (Transform child in FindObjectOfType<GameLocation>().transform.Find("Contents")) {
                Destroy(child.gameObject);
            }
            SetupContents();
            Player.Avatar.player0.GetComponent<NavMeshAgent>().enabled = true;

            FindObjectOfType<NavBaker>().Bake();
        }
        /// <summary>
        /// Loads the current pair without choosing or saving it. Init and DoStepGen use it.
        /// </summary>
        IEnumerator Refresh() {
            yield return SceneManager.LoadSceneAsync(_baseScenes[currentBase], LoadSceneMode.Additive);
            yield return SceneManager.LoadSceneAsync(_cliffScenes[currentCliffs], LoadSceneMode.Additive);

            SpawnDressing();

            comboReadout.text = Path.GetFileNameWithoutExtension(_baseScenes[currentBase]) + " + " + Path.GetFileNameWithoutExtension(_cliffScenes[currentCliffs]);
            baseThumb.texture = baseTextures[currentBase];
            cliffThumb.texture = cliffTextures[currentCliffs];
        }

        public void StepGen() {
            StartCoroutine(DoStepGen());
        }

        /// <summary>
        /// Steps through pairs with the cliffs index moving fastest. For example, with 3 cliff
        /// scenes, 1.2 goes to 2.0, and the last pair wraps to 0.0.
        /// </summary>
        IEnumerator DoStepGen() {
            Player.Avatar.player0.GetComponent<NavMeshAgent>().enabled = false;
            // An excluded step loaded nothing, so there is nothing to unload.
            if (!stepGenFailed) {
                yield return SceneManager.UnloadSceneAsync(_baseScenes[currentBase]);
                yield return SceneManager.UnloadSceneAsync(_cliffScenes[currentCliffs]);
            }

            // The first call loads 0.0 without an exclusion check and leaves the existing contents
            // in place.
            if (!stepGenStarted) {
                currentBase = 0;
                currentCliffs = 0;
                stepGenStarted = true;

                yield return StartCoroutine(Refresh());
                FindObjectOfType<NavBaker>().Clear();
                FindObjectOfType<NavBaker>().Bake();
                Player.Avatar.player0.GetComponent<NavMeshAgent>().enabled = true;
                stepGenFailed = false;

                instanceSettings.Set("map_layout", currentBase.ToString()+"."+currentCliffs.ToString());

                yield break;
            }
            currentCliffs++;
            if (currentCliffs == _cliffScenes.Count) {
                currentBase++;
                if (currentBase == _baseScenes.Count) {
                    currentBase = 0;
                }
                currentCliffs = 0;
            }
            // For an excluded pair, nothing is loaded and only the readout shows its names. The
            // next step starts from this pair, which moves past it.
            if (!IsExcluded(currentBase, currentCliffs)) {
                yield return StartCoroutine(Refresh());

                instanceSettings.Set("map_layout", currentBase + "." + currentCliffs);
                stepGenFailed = false;
            }
            else {
                WSDebug.LogWarning("Combination was excluded, please try again");
                comboReadout.text = Path.GetFileNameWithoutExtension(_baseScenes[currentBase]) + " + " + Path.GetFileNameWithoutExtension(_cliffScenes[currentCliffs]);
                stepGenFailed = true;
            }

            // Contents are cleared and rebuilt in both branches, including when nothing was
            // loaded.
            foreach (Transform child in FindObjectOfType<GameLocation>().transform.Find("Contents")) {
                Destroy(child.gameObject);
            }

            FindObjectOfType<NavBaker>().Clear();
            FindObjectOfType<NavBaker>().Bake();
            SetupContents();
            Player.Avatar.player0.GetComponent<NavMeshAgent>().enabled = true;

            instanceSettings.Set("map_layout", currentBase + "." + currentCliffs);
        }

        /// <summary>
        /// Compares file names without extensions. For example, the entry {BaseA, CliffsB} excludes
        /// ".../BaseA.unity" with ".../CliffsB.unity".
        /// </summary>
        bool IsExcluded(int indexBase, int indexCliffs) {
            excludeLookup = new Dictionary<string, List<string>>();
            foreach (ExcludeCombo excludeCombo in _excludeCombos) {
                if (!excludeLookup.ContainsKey(excludeCombo.baseName)) {
                    excludeLookup.Add(excludeCombo.baseName, new List<string>());
                }
                excludeLookup[excludeCombo.baseName].Add(excludeCombo.cliffName);
            }

            string baseName = _baseScenes[indexBase];
            string cliffName = _cliffScenes[indexCliffs];
            if (!excludeLookup.ContainsKey(Path.GetFileNameWithoutExtension(baseName))) {
                return false;
            }
            return excludeLookup[Path.GetFileNameWithoutExtension(baseName)].Contains(Path.GetFileNameWithoutExtension(cliffName));
        }

        /// <summary>
        /// Filters attach points, places four houses (two homes for the starting villagers, two
        /// empty ones), scatters resources in the lower and upper areas, then marks setup complete
        /// and saves.
        /// </summary>
        private void SetupContents() {
            List<GameObject> locations = GameObject.FindGameObjectsWithTag("MapGen Attach Location").ToList();
            locations = locations.Where(
                l => {
                    // Five downward rays start 4 units above the point: one at the centre and one
                    // offset by 4 in each of the -x, +x, -z and +z directions. Each ray is 3.75
                    // long, so it stops 0.25 above the point's height. A hit on the
                    // GenerationBlocker layer drops the location.
                    if (Physics.Raycast(l.transform.position + new Vector3(0, 4, 0), -Vector3.up, 3.75f, Globals.GetLayerMaskInt("GenerationBlocker"))) {
                        return false;
                    }
                    if (Physics.Raycast(l.transform.position + new Vector3(-4, 4, 0), -Vector3.up, 3.75f, Globals.GetLayerMaskInt("GenerationBlocker"))) {
                        return false;
                    }
                    if (Physics.Raycast(l.transform.position + new Vector3(4, 4, 0), -Vector3.up, 3.75f, Globals.GetLayerMaskInt("GenerationBlocker"))) {
                        return false;
                    }
                    if (Physics.Raycast(l.transform.position + new Vector3(0, 4, -4), -Vector3.up, 3.75f, Globals.GetLayerMaskInt("GenerationBlocker"))) {
                        return false;
                    }
                    if (Physics.Raycast(l.transform.position + new Vector3(0, 4, 4), -Vector3.up, 3.75f, Globals.GetLayerMaskInt("GenerationBlocker"))) {
                        return false;
                    }

                    return true;
                }
            ).ToList();
            // Every tagged object that passes the filter is assumed to carry a
            // MapGeneratorLocator.
            List<GameObject> homeLocations = locations.Where(l => l.GetComponent<MapGeneratorLocator>().canHaveHome).ToList();

            // Parents the spawned object under contents while keeping its world position, then
            // unpacks it into level contents.
            void SpawnResource(GameObject loc, Transform contents) {
                GameObject rock = Instantiate(resourceObjects[UnityEngine.Random.Range(0, resourceObjects.Count)], loc.transform.position, Quaternion.identity);
                rock.transform.SetParent(contents, true);
                rock.GetComponent<WPrefab>().Unpack();
            }

            // Starting villager indices come from settings, and int.Parse throws if a value is
            // missing or not numeric.
            VillagerData p1 = _villagerManager.villagers[int.Parse(instanceSettings.Get("starting_villager_0"))];
            VillagerData p2 = _villagerManager.villagers[int.Parse(instanceSettings.Get("starting_villager_1"))];

            int homeLocationIndex = UnityEngine.Random.Range(0, homeLocations.Count);
            GameObject housePrefab = housePrefabs[UnityEngine.Random.Range(0, housePrefabs.Count)];
            House home = Instantiate(housePrefab, homeLocations[homeLocationIndex].transform.position, Quaternion.identity).GetComponent<House>();
            home.Place(true);
            p1.status.saveData.home = home.buildingID;
            p1.status.saveData.movingStatus = VillagerSaveData.MovingStatus.StartingSetup;
            // Checked after the first house is placed. With 3 or fewer home slots it returns
            // before "initial_setup_status" is set, so setup runs again on the next load.
            if (homeLocations.Count <= 3) {
                Debug.LogError("Not enough home slots!");
                return;
            }
            // Needs four distinct slots for four houses. The check above guarantees this, so the
            // reroll loops end.
            int homeLocationIndex2 = UnityEngine.Random.Range(0, homeLocations.Count);
            while(homeLocationIndex2 == homeLocationIndex) {
                homeLocationIndex2 = UnityEngine.Random.Range(0, homeLocations.Count);
            }
            // This prefab is reused for the third and fourth houses.
            housePrefab = housePrefabs[UnityEngine.Random.Range(0, housePrefabs.Count)];
            home = Instantiate(housePrefab, homeLocations[homeLocationIndex2].transform.position, Quaternion.identity).GetComponent<House>();
            home.Place(true);
            p2.status.saveData.home = home.buildingID;
            p2.status.saveData.movingStatus = VillagerSaveData.MovingStatus.StartingSetup;

            // Chosen house slots are removed so resources do not spawn on them.
            locations.Remove(homeLocations[homeLocationIndex]);
            locations.Remove(homeLocations[homeLocationIndex2]);

            // Exactly one of the two empty houses gets the lost scarf, and this coin flip decides
            // which one.
            bool played = UnityEngine.Random.Range(0f, 1f) >= 0.5f;
            int homeLocationIndex3 = UnityEngine.Random.Range(0, homeLocations.Count);
            while(homeLocationIndex3 == homeLocationIndex || homeLocationIndex3 == homeLocationIndex2) {
                homeLocationIndex3 = UnityEngine.Random.Range(0, homeLocations.Count);
            }
            home = Instantiate(housePrefab, homeLocations[homeLocationIndex3].transform.position, Quaternion.identity).GetComponent<House>();
            home.Place(true, true);
            locations.Remove(homeLocations[homeLocationIndex3]);
            if (!played) {
                home.SpawnLostScarf();
            }
            int homeLocationIndex4 = UnityEngine.Random.Range(0, homeLocations.Count);
            while (homeLocationIndex4 == homeLocationIndex || homeLocationIndex4 == homeLocationIndex2 || homeLocationIndex4 == homeLocationIndex3) {
                homeLocationIndex4 = UnityEngine.Random.Range(0, homeLocations.Count);
            }
            home = Instantiate(housePrefab, homeLocations[homeLocationIndex4].transform.position, Quaternion.identity).GetComponent<House>();
            home.Place(true,true);
            locations.Remove(homeLocations[homeLocationIndex4]);
            if (played) {
                home.SpawnLostScarf();
            }

            Transform contents = FindObjectOfType<GameLocation>().contentsTransform;

            List<GameObject> lowerLocations = locations.Where(loc => !loc.GetComponent<MapGeneratorLocator>().upperArea).ToList();
            List<GameObject> upperLocations = locations.Where(loc => loc.GetComponent<MapGeneratorLocator>().upperArea).ToList();

            // Holds the indices already used in the current area. The loop runs at most as many
            // times as there are locations, so the reroll always finds a free index. For example,
            // a cap of 6 with 4 lower locations spawns 4.
            List<int> taken = new List<int>();
            for (int i = 0; i < resourceObjectCapLower; i++) {
                if (i >= lowerLocations.Count()) {
                    break;
                }
                int next = UnityEngine.Random.Range(0, lowerLocations.Count());
                while (taken.Contains(next)) {
                    next = UnityEngine.Random.Range(0, lowerLocations.Count());
                }
                SpawnResource(lowerLocations.ToList()[next], contents);
                taken.Add(next);
            }
            // Cleared so upper indices are not blocked by lower ones.
            taken.Clear();

            for (int i = 0; i < resourceObjectCapUpper; i++) {
                if (i >= upperLocations.Count()) {
                    break;
                }

                int next = UnityEngine.Random.Range(0, upperLocations.Count());
                while (taken.Contains(next)) {
                    next = UnityEngine.Random.Range(0, upperLocations.Count());
                }
                SpawnResource(upperLocations.ToList()[next], contents);
                taken.Add(next);
            }

            // Marks setup as done so Init skips it on later loads, then saves.
            instanceSettings.Set("initial_setup_status", "complete");
            Globals.saveManager.Save(false);
        }
        #region Debug Hud

        public void ToggleHUD() {
            // Flips the canvas based on its current activeInHierarchy state.
            canvas.SetActive(!canvas.activeInHierarchy);
        }
        #endregion
    }
}
