/*
 * Keeps the roster of villager data, saves and restores each villager's save data, and chooses
 * which villagers appear when the player enters a location. Load builds a case-insensitive name
 * lookup and a favorite-location lookup, gives each villager a fresh status, and copies saved data
 * back by exact name from an XML file or an older binary file. It then calls NewDay. NewDay resets
 * last-seen times, checks unlock conditions once a GameManager exists, and advances requests.
 * LocationChange and Find read the lookups that only GenerateLookup builds, so Load must run
 * before either is used.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Dallalor.Character;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.World;
using UnityEngine;
using UnityEngine.AI;

namespace Dallalor.Core
{
    [CreateAssetMenu(fileName = "VillagerManager", menuName = "Wonderville/One-Time/Villager Manager", order = 1)]
    public class VillagerManager : SaveObject
    {
        [SerializeField] WorldTime worldTime = default;
        [SerializeField] RequestManager requestManager = default;
        [SerializeField] SettingsList instanceSettings = default;
        [SerializeField] SettingsList progressTracker = default;

        public GameObject villagerPrefab;
        public List<VillagerData> villagers;
        /// <summary>
        /// Keys are villager names lowercased with ToLowerInvariant, which makes Find
        /// case-insensitive.
        /// </summary>
        private Dictionary<string, VillagerData> villagerLookup;
        /// <summary>
        /// Maps each location to the villagers that list it among their favoriteLocations, so the
        /// visitor step in LocationChange does not scan every villager.
        /// </summary>
        private Dictionary<GameLocationData, List<VillagerData>> locationLookup;

        private GameLocationData previousLocation;
        /// <summary>
        /// The GameLocation found in the scene. It is set by Load and by each LocationChange call.
        /// </summary>
        private GameLocation location;
        /// <summary>
        /// Holds the villagers spawned during the latest LocationChange call. Every capacity check
        /// in that method compares against this list.
        /// </summary>
        private List<VillagerData> locationVillagers;

        /// <summary>
        /// Determines if and how many villagers should spawn at the current location.
        /// </summary>
        public void LocationChange()
        {
            // Every later step reads this location's locationData, so a GameLocation must exist in
            // the scene.
            location = FindObjectOfType<GameLocation>();

            // The player's home is matched by name against the player_home setting, and no
            // villagers spawn there. This return happens before locationVillagers is replaced.
            if (instanceSettings.Get("player_home") == location.locationData.name)
            {
                return;
            }
            locationVillagers = new List<VillagerData>();
            // A location with zero capacity gets an empty list and nothing spawns.
            if (location.locationData.maxVillagers == 0)
            {
                return;
            }

            //only meant to be called very rarely, these ones usually move in for the first time
            #region Special Cases
            VillagerData immigratingResident = null;
            // Finds villagers whose home is this location. Only the first match is handled below.
            IEnumerable<VillagerData> residentsFromDifferentLocation = villagers.Where(v => v.home == location.locationData.name);
            if (residentsFromDifferentLocation.Any())
            {
                immigratingResident = residentsFromDifferentLocation.ToList()[0];
            }
            //used to setup the starting villager in library
            if (immigratingResident
                && immigratingResident.status.saveData.startingVillager
                && immigratingResident.status.saveData.movingStatus == VillagerSaveData.MovingStatus.StartingSetup)
            {
                // A starting villager still in StartingSetup is unpacked once and marked Done, so
                // later visits skip this branch.
                location.UnpackVillager(immigratingResident);
                immigratingResident.status.saveData.movingStatus = VillagerSaveData.MovingStatus.Done;
            }
            //used to move someone into their new home
            if (immigratingResident && immigratingResident.status.saveData.movingStatus == VillagerSaveData.MovingStatus.DecorationReady || immigratingResident && immigratingResident.GetRelationshipLevel("player") == 0)
            {
                GameObject npc = location.SpawnVillager(villagerPrefab, immigratingResident, location.GetRandomLocationInHome());
                if (npc)
                {
                    locationVillagers.Add(immigratingResident);
                }
            }
            else if (immigratingResident && !locationVillagers.Contains(immigratingResident) && !immigratingResident.wandering && !immigratingResident.status.seenRecently)
            {
                GameObject npc = location.SpawnVillager(villagerPrefab, immigratingResident, location.GetRandomLocationInHome());
                if (npc)
                {
                    locationVillagers.Add(immigratingResident);
                }
            }
            #endregion

            // The special cases add at most one villager. For example, with maxVillagers 1, a
            // resident who spawned above fills the location and the method stops.
            if (locationVillagers.Count == location.locationData.maxVillagers)
            {
                return;
            }

            //build a list of possible villagers
            List<VillagerData> locationPool = new List<VillagerData>(villagers.Where(v => v.status.saveData.unlocked).ToList());
            // Where reads the list object that locationPool refers to at this moment. The next
            // assignment replaces that variable, so this lazy query still yields roamers from the
            // unfiltered unlocked list.
            IEnumerable<VillagerData> onlyRoamsLocation = locationPool.Where(v => v.onlyRoams && v.CheckVisitSettings());
            // Drops villagers who are pending a move, are permanent residents, have relationship
            // level 0, are location-locked, or list this location in dontSpawnLocations.
            locationPool = locationPool.Where(v => v.status.saveData.movingStatus != VillagerSaveData.MovingStatus.Pending
                                                && !v.permanentResident
                                                && v.GetRelationshipLevel("player") > 0
                                                && !v.locationLocked
                                                && !v.dontSpawnLocations.Contains(location.locationData)).ToList();
            // Roamers whose visit settings pass are added back even if the filter above removed
            // them. Contains keeps them from appearing twice.
            foreach (var villager in onlyRoamsLocation)
            {
                if (!locationPool.Contains(villager))
                {
                    locationPool.Add(villager);
                }
            }

            //try to spawn someone not seen recently
            foreach (var villager in locationPool)
            {
                //skip any that are for a different location or already spawned
                if (villager.status.saveData.lastLocation != null && villager.status.saveData.lastLocation != location.locationData.name
                    || locationVillagers.Contains(villager))
                {
                    // The && binds tighter than ||. A villager is skipped if it was last at
                    // another named location, or if it already spawned. A villager with no
                    // lastLocation gets through.
                    continue;
                }
                // Only villagers marked seenRecently spawn in this pass, and they come back at
                // their last seen position. This pass does not check maxVillagers.
                if (villager.status.seenRecently)
                {
                    Vector3 spawnPosition = villager.status.saveData.lastSeenPosition.ToV3();
                    // A zero position means no position was recorded; MoveVillager stores zero. In
                    // that case the villager goes to a random point in the location.
                    if (spawnPosition == Vector3.zero)
                    {
                        spawnPosition = FindObjectOfType<GameLocation>().GetRandomLocation();
                    }
                    if (location.SpawnVillager(villagerPrefab, villager, spawnPosition) != null)
                    {
                        locationVillagers.Add(villager);
                    }
                }
            }

            //special lookup, generate it when a lookup of a citizenData is requested and store it
            if (locationLookup.ContainsKey(location.locationData))
            {
                // Random.Range with int arguments excludes the maximum, so this is 1, 2 or 3. The
                // loop below stops once i exceeds it, which allows 2 to 4 attempts. For example,
                // with 2 the attempts are i = 0, 1, 2, and i = 3 breaks.
                int moreVisitorsChance = UnityEngine.Random.Range(1, 4);
                List<VillagerData> chosenVisitors = new List<VillagerData>();
                List<VillagerData> visitors = locationLookup[location.locationData].Where(v => v.wandering && v.status.saveData.unlocked && v.resident && v.GetRelationshipLevel("player") > 0 && v.moveComplete).ToList();
                // Roamers are appended without checking for duplicates. A villager that matches
                // both queries is listed twice, which doubles its chance of being picked.
                IEnumerable<VillagerData> onlyRoamsVisitors = locationLookup[location.locationData].Where(v => v.wandering && v.onlyRoams && v.status.saveData.unlocked);
                visitors.AddRange(onlyRoamsVisitors);
                if (visitors.Any())
                {
                    // Keeps visitors not seen recently whose VisitingDay accepts the current
                    // realWorldDay.
                    visitors = visitors.Where(v => !v.status.seenRecently && v.VisitingDay(worldTime.realWorldDay)).ToList();
                    for (int i = 0; i < visitors.Count; i++)
                    {
                        if (i > moreVisitorsChance)
                        {
                            break;
                        }
                        // Each attempt picks at random. Picking someone already chosen uses up the
                        // attempt, so fewer visitors than the limit may spawn. Visitors are not
                        // checked against maxVillagers.
                        int randomIndex = UnityEngine.Random.Range(0, visitors.Count);
                        if (chosenVisitors.Contains(visitors[randomIndex]))
                        {
                            continue;
                        }
                        GameObject npc = location.SpawnVillager(villagerPrefab, visitors[randomIndex], location.GetRandomLocation());
                        if (npc)
                        {
                            chosenVisitors.Add(visitors[randomIndex]);
                        }
                    }

                    // Chosen visitors are added only after the loop, so the Contains check above
                    // looks at chosenVisitors rather than locationVillagers.
                    locationVillagers.AddRange(chosenVisitors);
                }
            }


            //spawn wandering villagers to fill capacity
            if (locationVillagers.Count < location.locationData.maxVillagers)
            {
                // Works on a copy so locationPool stays intact. Anyone already spawned is removed
                // first.
                List<VillagerData> villagersToSpawn = new List<VillagerData>(locationPool);
                foreach (var alreadySpawned in locationVillagers)
                {
                    villagersToSpawn.Remove(alreadySpawned);
                }

                villagersToSpawn = villagersToSpawn.Where(v => v.wandering && !v.status.seenRecently && v.resident && v.moveComplete).ToList();
                // The int Range excludes its maximum. For example, with maxVillagers 4 and 1
                // spawned, it picks 0, 1 or 2, and never all three free slots.
                int numberToSpawn = UnityEngine.Random.Range(0, location.locationData.maxVillagers - locationVillagers.Count);
                int spawned = 0;
                while (spawned < numberToSpawn && villagersToSpawn.Count > 0)
                {
                    VillagerData villager = villagersToSpawn[UnityEngine.Random.Range(0, villagersToSpawn.Count)];
                    GameObject npc = location.SpawnVillager(villagerPrefab, villager, location.GetRandomLocation());
                    // The pick is removed even if spawning failed. Each villager is tried at most
                    // once, and the loop also ends when the list runs out.
                    villagersToSpawn.Remove(villager);
                    if (npc)
                    {
                        locationVillagers.Add(villager);
                        spawned++;
                    }
                }
            }
        }
        private GameObject SpawnVillager(VillagerData fromData, Vector3 atLocation, float radius = 0)
        {
            int tryTime = 0;
            GameObject npc = null;
            GameLocationData locationData = FindObjectOfType<GameLocation>().locationData;
            var door = FindObjectOfType<Door>();
            while (tryTime < 40 && !npc)
            {
                Vector2 pos = UnityEngine.Random.insideUnitCircle;
                Vector3 doorPos = atLocation + new Vector3(pos.x * radius, 0, pos.y * radius);
                //try to spawn NPC as close to door as possible
                if (locationData.indoors && !locationData.wondervilleLocation)
                {
                    doorPos = door.transform.position + new Vector3(0, 0, -8 * (1 - ((float)tryTime / 40))) + new Vector3(UnityEngine.Random.Range(-radius, radius), 0, 0);
                }
                if (NavMesh.SamplePosition(doorPos, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                {
                    //see if there's any wall in the way
                    if (locationData.indoors && !locationData.wondervilleLocation)
                    {
                        bool blocked = Physics.Raycast(doorPos + new Vector3(0, .2f, 0), new Vector3(0, .2f, 0) - (doorPos + new Vector3(0, .2f, 0)), 2f);
                        if (!blocked)
                        {
                            return location.SpawnVillager(villagerPrefab, fromData, hit.position);
                        }
                        tryTime++;
                    }
                    else
                    {
                        return location.SpawnVillager(villagerPrefab, fromData, hit.position);
                    }
                }
                else
                {
                    tryTime++;
                }
            }

            //if making sure the NPC is in the room they're supposed to be didn't work, try place it randomly
            return location.SpawnVillager(villagerPrefab, fromData, atLocation);
        }

        /// <summary>
        /// Rebuilds both lookups from scratch from the villagers list.
        /// </summary>
        private void GenerateLookup()
        {
            villagerLookup = new Dictionary<string, VillagerData>();
            locationLookup = new Dictionary<GameLocationData, List<VillagerData>>();
            foreach (var villager in villagers)
            {
                // Dictionary.Add throws on a duplicate key, so two villager names that differ only
                // by case cannot both be added.
                villagerLookup.Add(villager.name.ToLowerInvariant(), villager);
                //special lookup, contexts to where the citizen may want to go, to save having to check through all citizens each load
                foreach (GameLocationData location in villager.favoriteLocations)
                {
                    // Null entries in favoriteLocations are ignored.
                    if (location == null)
                    {
                        continue;
                    }
                    if (!locationLookup.ContainsKey(location))
                    {
                        locationLookup.Add(location, new List<VillagerData>());
                    }
                    locationLookup[location].Add(villager);
                }
            }
        }
        public override void Load()
        {
            // The lookups are rebuilt before anything else. Find and LocationChange depend on them
            // even if the save file is missing or fails to read.
            GenerateLookup();
            location = FindObjectOfType<GameLocation>();

            foreach (var v in villagers)
            {
                // Each villager gets a fresh status first. A villager missing from the save keeps
                // these defaults.
                v.status = new VillagerStatus();
            }

            // Decompression runs first. Its result decides which format is read below.
            SaveManager.CompressionActionStatus extracted = Globals.saveManager.DecompressFile(filePath);
            // The method returns only when there is neither a plain file nor a compressed one.
            // This return skips NewDay.
            if (!File.Exists(filePath) && extracted == SaveManager.CompressionActionStatus.NoFile)
            {
                return;
            }
            FileStream reader = null;
            serializer = new XmlSerializer(typeof(SerializableDictionary<string, VillagerSaveData>));
            SerializableDictionary<string, VillagerSaveData> saveData = new SerializableDictionary<string, VillagerSaveData>();
            // A successful decompression means the file is XML. Any other status means the file is
            // treated as legacy BinaryFormatter data.
            bool deserializeXML = extracted == SaveManager.CompressionActionStatus.Succeeded;
            try
            {
                reader = File.Open(filePath, FileMode.Open);
                if (deserializeXML)
                {
                    saveData = serializer.Deserialize(reader) as SerializableDictionary<string, VillagerSaveData>;
                }
                else
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new SaveManager.SaveDataBinder() };
                    SaveManager.SaveObjectData serializableObject = (SaveManager.SaveObjectData)binaryFormatter.Deserialize(reader);
                    // The legacy dictionary is copied entry by entry, so the code below only
                    // handles the XML dictionary type.
                    Dictionary<string, VillagerSaveData> legacyData = (Dictionary<string, VillagerSaveData>)serializableObject.data;
                    foreach (KeyValuePair<string, VillagerSaveData> keyValuePair in legacyData)
                    {
                        saveData.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                }
                // Set only when reading finished without throwing. Errors are logged and the
                // villagers keep their fresh status.
                loaded = true;
            }
            catch (System.Exception e)
            {
                Debug.LogError(e);
            }
            finally
            {
                // The stream is closed in finally, so it is closed whether or not deserialization
                // throws.
                if (!(reader is null))
                {
                    reader.Close();
                    reader.Dispose();
                }
            }

            if (loaded)
            {
                foreach (var villager in villagers)
                {
                    // Keys are matched by exact, case-sensitive name, unlike Find.
                    if (saveData.ContainsKey(villager.name))
                    {
                        villager.status.saveData = saveData[villager.name];
                    }
                }
            }

            // A new day starts after every load that found a save file.
            NewDay();
        }
        /// <summary>
        /// StartCoroutine runs the coroutine until its first yield. If a GameManager already
        /// exists, CheckUnlocks runs before the two request calls. Otherwise it runs on a later
        /// frame, after them. Avatar.player0 must exist.
        /// </summary>
        public void NewDay()
        {
            ResetLastSeen();
            Dallalor.Player.Avatar.player0.StartCoroutine(WaitForUnlockCheck());
            requestManager.ProgressTimes();
            requestManager.SetupRequests();
        }
        IEnumerator WaitForUnlockCheck()
        {
            //can't call this until game world has loaded, so wait a bit before trying
            WaitForSeconds wait = new WaitForSeconds(.1f);
            // Polls every 0.1 seconds until a GameManager is in the scene. Only then are unlock
            // conditions checked.
            GameManager gameManager = FindObjectOfType<GameManager>();
            while (!gameManager)
            {
                yield return wait;
                gameManager = FindObjectOfType<GameManager>();
            }
            CheckUnlocks();
        }
        public void ResetLastSeen()
        {
            foreach (var villager in villagers)
            {
                // Sets each villager's last-location time to a large negative value, far earlier
                // than any recorded play time.
                villager.status.saveData.lastLocationTime = -9999999f;
            }
        }
        public override void Save()
        {
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }

            // The serializer may not exist yet if Load returned early or never ran.
            if (serializer == null)
            {
                serializer = new XmlSerializer(typeof(SerializableDictionary<string, VillagerSaveData>));
            }

            try
            {
                SerializableDictionary<string, VillagerSaveData> saveData = new SerializableDictionary<string, VillagerSaveData>();
                foreach (VillagerData villagerData in villagers)
                {
                    // Entries are keyed by exact villager name, which is how Load matches them
                    // back. A duplicate name makes Add throw, and the exception is caught and
                    // logged below.
                    saveData.Add(villagerData.name, villagerData.status.saveData);
                }
                // FileMode.Create overwrites any existing file.
                FileStream writer = new FileStream(filePath, FileMode.Create);
                serializer.Serialize(writer, saveData);
                writer.Close();
                writer.Dispose();
            }
            catch (System.Exception e)
            {
                Debug.LogError("Failed to save location: " + filePath);
                WSDebug.Log(e.Message);
            }
            // The file is registered for compression after the attempt, whether the write
            // succeeded or not.
            Globals.saveManager.RegisterFileForCompression(filePath);
        }

        ///<summary>Checks villager data for unlockable NPCs. Call this any time a villager changes state, so it can be unlocked via the SetState system, too</summary>
        private void CheckUnlocks()
        {
            //check if any NPC unlock criteria has been met. If so, mark them as available to add to maps
            foreach (var v in villagers)
            {
                // Villagers that are already unlocked are never checked again, so an unlock is
                // permanent.
                if (!v.status.saveData.unlocked)
                {
                    bool met = true;
                    foreach (SettingCheck setting in v.unlockConditions.settings)
                    {
                        // Every listed setting must pass. The first failing one stops the check.
                        if (!instanceSettings.Check(setting))
                        {
                            met = false;
                            break;
                        }
                    }

                    // minimumDays of 0 means there is no day requirement.
                    if (v.unlockConditions.minimumDays > 0
                        && worldTime.playtimeDays < v.unlockConditions.minimumDays)
                    {
                        met = false;
                    }

                    foreach (QuestCheck qc in v.unlockConditions.questRequirements)
                    {
                        if (qc.quest.stage < qc.stageRequirement)
                        {
                            met = false;
                            break;
                        }
                    }

                    foreach (TownRatingUnlock tr in v.unlockConditions.townRatingRequirements)
                    {
                        // Each area's town rating must reach its required score.
                        if (TownRating.GetScore(tr.area) < tr.requiredScore)
                        {
                            met = false;
                            break;
                        }
                    }

                    foreach (StatCheck statCheck in v.unlockConditions.stats)
                    {
                        GameStat stat = GameStats.GetStat(statCheck.stat.value);
                        // An id with no matching stat logs a warning and counts as unmet.
                        if (stat == null)
                        {
                            WSDebug.LogWarning("Stat check: " + statCheck.stat.value + ": no stat found with that id");
                            met = false;
                            break;
                        }
                        if (stat.value < statCheck.value)
                        {
                            met = false;
                            break;
                        }
                    }

                    // This uses unlock state from the current pass. For example, if B requires A
                    // and A comes after B in villagers, B unlocks on the next call.
                    foreach (VillagerData data in v.unlockConditions.requiredVillagers)
                    {
                        bool unlocked = data.status.saveData.unlocked;
                        if (!unlocked)
                        {
                            met = false;
                            break;
                        }
                    }

                    //player has met criteria for friendship
                    if (met)
                    {
                        v.status.saveData.unlocked = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns villagers with movingStatus Pending whose saved home string, parsed as an
        /// integer, is below the current playtime game day. For example, home "5" qualifies on day
        /// 6 but not on day 5. int.Parse throws if the string is not a number.
        /// </summary>
        public List<VillagerData> GetPendingResidents()
        {
            return villagers.Where(v => v.status.saveData.movingStatus == VillagerSaveData.MovingStatus.Pending)
                                        .ToList()
                                        .Where(v => int.Parse(v.status.saveData.home) < worldTime.GetPlaytimeGameDays()).ToList();
        }
        /// <summary>
        /// Compares the villager's own home field, not the saved one. Returns the first match or
        /// null.
        /// </summary>
        public VillagerData GetResidentForBuilding(string buildingID)
        {
            foreach (var villager in villagers)
            {
                if (villager.home == buildingID)
                {
                    return villager;
                }
            }
            return null;
        }
        /// <summary>
        /// The lookup is by lowercased villager name. The lookup must have been built by Load.
        /// </summary>
        public VillagerData Find(string guid)
        {
            if (!villagerLookup.ContainsKey(guid.ToLowerInvariant()))
            {
                return null;
            }
            return villagerLookup[guid.ToLowerInvariant()];
        }
        /// <summary>
        /// Picks uniformly among unlocked residents, excluding the villager named by skipGuid
        /// (case-insensitive) and all permanent residents. Returns null when none remain.
        /// </summary>
        public VillagerData GetRandomVillager(string skipGuid = null)
        {
            List<VillagerData> permanentList = villagers.Where(o => o.status.saveData.unlocked && o.resident).ToList();
            int skipIndex = -1;
            List<string> skipList = new List<string>();
            for (int i = 0; i < permanentList.Count; i++)
            {
                if (!string.IsNullOrEmpty(skipGuid) && permanentList[i].name.ToLowerInvariant() == skipGuid.ToLowerInvariant())
                {
                    skipIndex = i;
                }
                if (permanentList[i].permanentResident)
                {
                    skipList.Add(permanentList[i].name);
                }
            }
            if (skipIndex != -1)
            {
                // Removing by index happens before the removals by name, so skipIndex still points
                // at the right entry.
                permanentList.RemoveAt(skipIndex);
            }
            foreach (string skipItem in skipList)
            {
                // If the skipped villager was also a permanent resident, it is already gone, and
                // Remove just returns false.
                permanentList.Remove(Find(skipItem));
            }

            if (permanentList.Count == 0)
            {
                return null;
            }
            return permanentList[UnityEngine.Random.Range(0, permanentList.Count)];
        }
        public List<VillagerData> GetStartingVillagers()
        {
            return villagers.Where(v => v.startingResident).ToList();
        }
        /// <summary>
        /// The villager is found by its GameObject name, so the spawned object must be named after
        /// its data (case-insensitive).
        /// </summary>
        public void MoveVillager(GameObject villager, string location)
        {
            VillagerData vd = Find(villager.name);
            if (!vd)
            {
                Debug.LogError("Couldn't find villager to move: " + villager.name);
                return;
            }
            vd.status.saveData.lastLocation = location;
            vd.status.saveData.lastLocationTime = Globals.realPlayTime;
            // A zero position makes LocationChange spawn this villager at a random point instead
            // of a stale one.
            vd.status.saveData.lastSeenPosition = new float3(Vector3.zero);
        }
        public void MoveVillagerInToHome(VillagerData villagerData, string buildingID)
        {
            // Records the building on the saved data and marks the move Assigned. LocationChange
            // later reads movingStatus to decide whether the villager appears in the new home.
            villagerData.status.saveData.home = buildingID;
            villagerData.status.saveData.movingStatus = VillagerSaveData.MovingStatus.Assigned;
            foreach (GameObject unlockItemOnMoveIn in villagerData.unlocksOnMoveIn)
            {
                // Each item in unlocksOnMoveIn must have an Item component. Its guid is set to
                // "true" in the progress tracker.
                progressTracker.Set(unlockItemOnMoveIn.GetComponent<Item>().guid, "true");
            }
        }
    }
}
