/*
 * Keeps the player's fish and bug collection records and the timed collecting challenges in a save
 * asset. Load resets all state, reads the saved CollectionSaveData (XML after a successful
 * decompression, otherwise a binary SaveObjectData wrapper) and builds an id lookup. Catch uses
 * that lookup to update records and passes the caught prefab to the active challenges. The Get*
 * queries and Reward* methods compare newCatch, sizeRecord and lastRewardedSize so each catch or
 * record is paid once, then update those fields. Challenges go from assignment to acceptance to
 * completion, while a coroutine hosted on the SaveManager polls the active ones each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Dallalor.World;
using Dallalor.Player;
using Dallalor.Core.DataObjects;
using Dallalor.Collecting;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Core
{

    [CreateAssetMenu(fileName = "CollectionSave", menuName = "Wonderville/One-Time/Collection Save")]
    public class CollectionSave : SaveObject
    {
        #region Inner Classes
        /// <summary>
        /// One record per collected id. The -1 defaults mean nothing has been counted, measured or
        /// rewarded yet.
        /// </summary>
        [Serializable]
        public class CollectedItem
        {
            // Type for catch record
            public enum Type
            {
                Fish,
                Bug
            }

            // General
            public string id;
            public bool inCollectionBook = false;
            public Type type;

            // Fishing
            public bool newCatch = true;
            /// <summary>
            /// Starts at -1, so the first Catch call for an id leaves it at 0.
            /// </summary>
            public int catchCount = -1;
            /// <summary>
            /// Any non-negative size beats this default, so the first catch of an id always counts
            /// as a size record.
            /// </summary>
            public int sizeRecord = -1;
            public int lastRewardedSize = -1;
        }

        /// <summary>
        /// Root object written to and read from the save file.
        /// </summary>
        [Serializable]
        public class CollectionSaveData
        {
            public List<CollectedItem> collectedItems = new List<CollectedItem>();
            /// <summary>
            /// Playtime game day when a challenge of that kind was last completed. With the default
            /// 0 and a 7-day gap, the first challenge becomes available on day 7.
            /// </summary>
            public int lastFishingChallengeDay;
            public int lastBugChallengeDay;
        }
        #endregion

        private CollectionSaveData data;
        [SerializeField] public WorldTime worldTime;

        [SerializeField] private List<CollectingChallenge> challenges;
        [HideInInspector] public CollectingChallenge currentFishingChallenge;
        [HideInInspector] public CollectingChallenge currentBugChallenge;
        /// <summary>
        /// Accepted challenges that UpdateChallenges still polls. Completed ones are removed from
        /// this list.
        /// </summary>
        List<CollectingChallenge> activeChallenges = new List<CollectingChallenge>();
        [SerializeField] private float challengeProbabilityMultiplier = 1.6f;
        [SerializeField] private float challengeLastMinuteProbabilityMultiplier = 2.5f;
        [SerializeField] private int daysBetweenFishingChallenges = 7;
        [SerializeField] private int daysBetweenBugChallenges = 7;

        [SerializeField] private GameObject cashRewardPrefab;

        #region Fishing
        [Header("Fishing")]
        public ItemList allFish;
        [SerializeField] private ItemListWeighted boobyPrizes;
        [SerializeField] private int newFishReward;
        [SerializeField] private int fishRecordReward;

        /// <summary>
        /// Reads currentFishingChallenge, so a fishing challenge must be assigned before this is
        /// read.
        /// </summary>
        public float fishChallengeCatchMultiplier
        {
            get
            {
                if (currentFishingChallenge.IsLastMinute())
                    return challengeLastMinuteProbabilityMultiplier;
                return challengeProbabilityMultiplier;
            }
        }

        public bool fishChallengeAvailable
        {
            get
            {
                // True once the configured number of days has passed since the last completion and
                // no fish challenge is active. For example, last completed on day 10 with a 7-day
                // gap, it becomes true on day 17.
                return (worldTime.GetPlaytimeGameDays() >= data.lastFishingChallengeDay + daysBetweenFishingChallenges) &&
                    !activeChallenges.Where(c => c.collectType == Item.Type.Fish).Any();
            }
        }
        #endregion

        #region Bug Catching
        [Header("Bug Catching")]
        public ItemList allBugs;
        [SerializeField] private List<ObjectAmount> newBugRewards;
        [SerializeField] private List<ObjectAmount> bugRecordRewards;

        public bool bugChallengeAvailable
        {
            get
            {
                return (worldTime.GetPlaytimeGameDays() >= data.lastBugChallengeDay + daysBetweenBugChallenges) && 
                    !activeChallenges.Where(c => c.collectType == Item.Type.Insect).Any();
            }
        }
        #endregion

        #region Saving and Loading
        /// <summary>
        /// Writes data as XML to filePath, creating the folder first, then hands the file to the
        /// save manager for compression. A write error is only logged, and the file is registered
        /// for compression either way.
        /// </summary>
        public override void Save()
        {
            // Create folder if needed
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }

            if (serializer == null)
                serializer = new XmlSerializer(typeof(CollectionSaveData));
            try
            {
                FileStream fs = new FileStream(filePath, FileMode.Create);
                serializer.Serialize(fs, data);
                fs.Close();
                fs.Dispose();
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to save file: " + filePath);
                WSDebug.Log(e.Message);
            }
            Globals.saveManager.RegisterFileForCompression(filePath);
        }

        /// <summary>
        /// Clears all in-memory records and challenge state before reading, so a missing save
        /// leaves an empty collection with an empty lookup.
        /// </summary>
        public override void Load()
        {
            data = new CollectionSaveData();
            _lookup = new Dictionary<string, CollectedItem>();
            activeChallenges = new List<CollectingChallenge>();
            currentBugChallenge = null;
            currentFishingChallenge = null;
            serializer = new XmlSerializer(typeof(CollectionSaveData));
            // Decompression runs first, and its status decides which format is read below.
            SaveManager.CompressionActionStatus decompressionStatus = Globals.saveManager.DecompressFile(filePath);

            // No file on disk and nothing to decompress means a fresh save, so the empty data is
            // kept.
            if (!File.Exists(filePath) && decompressionStatus == SaveManager.CompressionActionStatus.NoFile)
                return;

            bool succeededDecompression = decompressionStatus == SaveManager.CompressionActionStatus.Succeeded;
            FileStream fs = null;
            try
            {
                fs = File.Open(filePath, FileMode.Open);
                if (succeededDecompression)
                {
                    data = serializer.Deserialize(fs) as CollectionSaveData;
                }
                else
                {
                    // Without a successful decompression, the file is read as a binary
                    // SaveObjectData wrapper whose data field holds the collection.
                    SaveManager.SaveObjectData saveObjectData = (SaveManager.SaveObjectData)new BinaryFormatter { Binder = new SaveManager.SaveDataBinder() }.Deserialize(fs);
                    data = (CollectionSaveData)saveObjectData.data;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // Errors are printed and rethrown, so a corrupt file stops Load before the lookup
                // is built. The finally block still closes the stream.
                throw;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
            GenerateLookup();
        }
        #endregion

        #region Lookup Data
        private Dictionary<string, CollectedItem> _lookup;

        // Populate _lookup dictionary for quicker access
        private void GenerateLookup()
        {
            if (data.collectedItems == null)
                return;

            GameObject temp = null;
            foreach(CollectedItem item in data.collectedItems)
            {
                temp = ContentManager.manager.Search(item.id);
                // Record types are corrected here: an id whose prefab carries an Insect component
                // is marked Bug, and the others keep their saved type.
                if (temp && temp.GetComponent<Insect>())
                    item.type = CollectedItem.Type.Bug;
                // Dictionary.Add throws if the saved list holds the same id twice.
                _lookup.Add(item.id, item);
            }
        }

        // Return a catch record on file or null if there is no record
        public CollectedItem GetCollectionData(string forID)
        {
            // The lookup is built lazily if Load has not populated it.
            if (_lookup == null)
                GenerateLookup();

            if (!_lookup.ContainsKey(forID))
                return null;
            return _lookup[forID];
        }

        #endregion

        #region Fishing

        // Return true if the catch is a new personal record
        public bool Catch(string id, int size, CollectedItem.Type type)
        {
            // A first catch creates a record whose lastRewardedSize equals this size. The record
            // queries therefore report it only after a later, larger catch.
            CollectedItem record = null;
            if (!_lookup.ContainsKey(id))
            {
                record = new CollectedItem();
                record.newCatch = true;
                record.lastRewardedSize = size;
                record.type = type;
                data.collectedItems.Add(record);
                _lookup.Add(id, record);
            }
            else
            {
                record = _lookup[id];
            }

            // For a new record, -1 becomes 0. An existing record counts up.
            record.catchCount++;
            record.id = id;

            // Update challenges
            GameObject prefab = FindObjectOfType<ContentManager>().Search(id);
            ItemBase itemBase = prefab.GetComponent<ItemBase>();
            foreach (CollectingChallenge c in activeChallenges)
            {
                c.Caught(prefab);
            }

            // Check for new record + save to record catch
            if (size > record.sizeRecord)
            {
                record.sizeRecord = size;
                return true;
            }
            return false;
        }

        // Get a list of IDs of new fish personal records
        public List<string> GetNewFishRecords()
        {
            // A fish counts as a record only when three things hold: RewardNewFish has already
            // cleared its newCatch flag, its size record is above the last rewarded size, and it
            // is not a booby prize. Returns null, not an empty list, when none match.
            IEnumerable<CollectedItem> records = data.collectedItems.Where(i => i.type == CollectedItem.Type.Fish).Where(i => !i.newCatch).
                Where(i => i.sizeRecord > i.lastRewardedSize).Where(i => !boobyPrizes.Contains(i.id));

            if (records.Count() == 0)
                return null;
            return records.Select(r => r.id).ToList();
        }

        // Get a list of IDs of newly caught fish
        public List<string> GetNewFishCatches()
        {
            // Booby prizes are left out of this list, though RewardNewFish still clears their
            // flag.
            IEnumerable<CollectedItem> records = data.collectedItems.Where(i => i.type == CollectedItem.Type.Fish).
                Where(i => i.newCatch).Where(i => !boobyPrizes.Contains(i.id));

            if (records.Count() == 0)
                return null;
            return records.Select(r => r.id).ToList();
        }

        // Reward Ada for fish catches and updates save to turn off newCatch status
        public bool RewardNewFish(Avatar avatar)
        {
            // Pays newFishReward per new catch, then clears newCatch on every fish record. For
            // example, 3 new fish at 50 each gives 150 cash. This always returns true.
            List<string> newCatches = GetNewFishCatches() ?? new List<string>();
            avatar.inventory.Add(cashRewardPrefab, newFishReward * newCatches.Count);
            foreach (CollectedItem record in data.collectedItems.Where(i => i.type == CollectedItem.Type.Fish))
            {
                record.newCatch = false;
            }
            return true;
        }

        public bool RewardFishRecords(Avatar avatar)
        {
            List<string> fishRecords = GetNewFishRecords() ?? new List<string>();
            // Each paid record's baseline moves up to its current size record, so it is paid only
            // once until the record is beaten again.
            avatar.inventory.Add(cashRewardPrefab, fishRecordReward * fishRecords.Count);
            foreach(CollectedItem record in data.collectedItems.Where(i => fishRecords.Contains(i.id)))
            {
                record.lastRewardedSize = record.sizeRecord;
            }
            return true;
        }
        #endregion

        #region Bug Catching

        // Get a list of IDs of new bug records
        public List<string> GetNewBugRecords()
        {
            // Unlike the fish query, this ignores newCatch and the booby-prize list.
            IEnumerable<CollectedItem> records = data.collectedItems.Where(i => i.type == CollectedItem.Type.Bug).
                Where(i => i.sizeRecord > i.lastRewardedSize);

            if (records.Count() == 0)
                return null;
            return records.Select(r => r.id).ToList();
        }

        // Get a list of IDs of newly caught bugs
        public List<string> GetNewBugCatches()
        {
            IEnumerable<CollectedItem> records = data.collectedItems.Where(i => i.type == CollectedItem.Type.Bug).
                Where(i => i.newCatch);

            if (records.Count() == 0)
                return null;
            return records.Select(r => r.id).ToList();
        }

        /// <summary>
        /// Reward Ada for bug catches (if there's space in the inventory)
        /// </summary>
        /// <returns>
        /// False if there isn't enough space to give one or more announded items, else true
        /// </returns>
        public bool RewardNewBugs(Avatar avatar)
        {
            // Stops without paying or clearing flags when the inventory lacks space for
            // newBugRewards, so the call can be repeated later.
            List<string> newCatches = GetNewBugCatches() ?? new List<string>();
            if (!avatar.inventory.HasSpace(newBugRewards))
                return false;

            foreach (ObjectAmount option in newBugRewards)
            {
                // Each reward amount is multiplied by the number of new bugs: 2 per bug for 3 bugs
                // adds 6.
                avatar.inventory.Add(option.item, option.amount * newCatches.Count);
            }
            foreach (CollectedItem record in data.collectedItems.Where(i => i.type == CollectedItem.Type.Bug).Where(i => i.newCatch))
            {
                record.newCatch = false;
            }
            return true;
        }

        public bool RewardBugRecords(Avatar avatar)
        {
            // Uses the same space check and multiplication as RewardNewBugs, but with
            // bugRecordRewards. On success, the paid records' baselines are raised to their
            // current records.
            List<string> bugRecords = GetNewBugRecords() ?? new List<string>();
            if (!avatar.inventory.HasSpace(bugRecordRewards))
                return false;
            foreach (ObjectAmount option in bugRecordRewards)
            {
                avatar.inventory.Add(option.item, option.amount * bugRecords.Count);
            }
            foreach (CollectedItem record in data.collectedItems.Where(i => bugRecords.Contains(i.id)))
            {
                record.lastRewardedSize = record.sizeRecord;
            }
            return true;
        }
        #endregion

        #region Challenge Management
        /// <summary>
        /// Needs at least one template of the given type in challenges. Random.Range with int
        /// bounds excludes the upper bound, so any index it returns is valid.
        /// </summary>
        public void AssignRandomChallenge(Item.Type type)
        {
            List<CollectingChallenge> availableChallenges = challenges.Where(c => c.collectType == type).ToList();
            CollectingChallenge template = availableChallenges[UnityEngine.Random.Range(0, availableChallenges.Count)];
            // Works on a copy, so the template asset stays unchanged. The copy becomes the current
            // challenge of its kind.
            CollectingChallenge challenge = Instantiate(template);
            if (type == Item.Type.Fish)
                currentFishingChallenge = challenge;
            else
                currentBugChallenge = challenge;
            // Dynamic challenges are generated from this collection before Init runs.
            if (challenge.dynamicChallenge)
                challenge.Generate(this);
            challenge.Init();
        }

        /// <summary>
        /// Any Item.Type other than Fish is treated as the bug challenge. The matching current
        /// challenge must already be assigned.
        /// </summary>
        public void AcceptChallenge(Item.Type type, Avatar avatar)
        {
            if (type == Item.Type.Fish)
            {
                currentFishingChallenge.Accept();
                activeChallenges.Add(currentFishingChallenge);
            }
            else
            {
                currentBugChallenge.Accept();
                activeChallenges.Add(currentBugChallenge);
            }

            // StartCoroutine belongs to MonoBehaviour, so the loop runs on the SaveManager found
            // in the scene. The null check keeps only one loop running.
            if (updateChallenges == null)
                updateChallenges = FindObjectOfType<SaveManager>().StartCoroutine(UpdateChallenges());
        }

        public void CommenceChallenge(Item.Type type)
        {
            if (type == Item.Type.Fish)
            {
                if (currentFishingChallenge == null)
                {
                    Debug.LogError("Trying to commence challenge when there are none to start");
                    return;
                }
                currentFishingChallenge.Commence();
            }
            else
            {
                if (currentBugChallenge == null)
                {
                    Debug.LogError("Trying to commence challenge when there are none to start");
                    return;
                }
                currentBugChallenge.Commence();
            }
        }

        /// <summary>
        /// Only a current challenge that has not succeeded can be retried. It is reset and added
        /// back to the active challenges.
        /// </summary>
        public void RetryChallenge(Item.Type type, Avatar avatar)
        {
            void Fail()
            {
                Debug.LogError("No challenges to retry!");
            }
            if (type == Item.Type.Fish)
            {
                if (currentFishingChallenge == null || currentFishingChallenge.succeeded)
                {
                    Fail();
                    return;
                }
                currentFishingChallenge.Reset();
                activeChallenges.Add(currentFishingChallenge);
            }
            else
            {
                if (currentBugChallenge == null || currentBugChallenge.succeeded)
                {
                    Fail();
                    return;
                }
                currentBugChallenge.Reset();
                activeChallenges.Add(currentBugChallenge);
            }

            if (updateChallenges == null)
                updateChallenges = FindObjectOfType<SaveManager>().StartCoroutine(UpdateChallenges());
        }

        Coroutine updateChallenges;
        /// <summary>
        /// Runs once per frame, at the end of the frame. While a level transition runs, active
        /// challenges are paused and no completion is checked.
        /// </summary>
        IEnumerator UpdateChallenges()
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            List<CollectingChallenge> completed = new List<CollectingChallenge>();

            while(true)
            {
                if (Globals.levelManager.transitioning)
                {
                    foreach(CollectingChallenge c in activeChallenges.Where(c => c.active))
                    {
                        c.Pause();
                    }
                    yield return wait;
                    continue;
                }
                foreach (CollectingChallenge c in activeChallenges.Where(c => c.active))
                {
                    c.UpdateUI();
                    // Move completed challenges to proper list
                    if(c.CheckCompleted())
                        completed.Add(c);
                }

                // Remove challenges from list that are complete
                foreach (CollectingChallenge c in completed)
                {
                    // Completed challenges are removed after the loop, because a List cannot
                    // change while it is being enumerated.
                    activeChallenges.Remove(c);
                }
                completed.Clear();

                // End update loop if no more challenges available
                if (!activeChallenges.Any())
                {
                    // Clearing the handle lets the next Accept or Retry start a new loop.
                    updateChallenges = null;
                    yield break;
                }
                         
                yield return wait;
            }
        }

        /// <summary>
        /// Pays amountCaught times perItemCashReward (12 caught at 5 gives 60), stores today's
        /// playtime day for the cooldown, increments the completed stat and destroys the challenge
        /// instance.
        /// </summary>
        public void CompleteChallenge(Item.Type type, Avatar avatar)
        {
            void Fail()
            {
                Debug.LogError("Trying to complete challenge for " + type.ToString() + " with none available");
            }
            CollectingChallenge current = type == Item.Type.Fish ? currentFishingChallenge : currentBugChallenge;
            if (current == null)
            {
                Fail();
                return;
            }

            avatar.inventory.Add(cashRewardPrefab, current.amountCaught * current.perItemCashReward);
            if (current == currentFishingChallenge)
                data.lastFishingChallengeDay = worldTime.GetPlaytimeGameDays();
            else
                data.lastBugChallengeDay = worldTime.GetPlaytimeGameDays();

            // Persist data on number of challenges completed
            GameStats.IncrementStat(type == Item.Type.Fish ? "fishing_challenges_completed" : "bug_challenges_completed", 1);

            Destroy(current);
        }
        #endregion
    }
}
