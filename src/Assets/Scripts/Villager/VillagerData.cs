/*
 * Holds one villager's authored settings as a ScriptableObject asset, together with a runtime
 * VillagerStatus whose VillagerSaveData carries the persisted state: home, moving status,
 * relationships, clothing and the current request. The computed properties combine the authored
 * fields with WorldTime and the save data to answer schedule and residency questions. The methods
 * change that save data when the villager is seen, dressed, housed, befriended or evicted.
 * RequestListTier decides which items a villager may ask for at each tier by filtering its item
 * list through a RequestManager, while Relationship, VillagerUnlock and the save classes are plain
 * serializable containers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using UnityEngine;
using UnityEngine.Serialization;

namespace Dallalor.Character
{
    [CreateAssetMenu(fileName = "VillagerData", menuName = "Villager Data", order = 1)]
    public class VillagerData : ScriptableObject
    {
        /// <summary>
        /// Source of the current hour and time of day for wandering and izakayaTime, which
        /// dereference it, so it must be assigned on the asset.
        /// </summary>
        [SerializeField] private WorldTime worldTime;
        public BuildInfo.BuildType availableInBuild = BuildInfo.BuildType.EarlyAccess;

        [Tooltip("Set this setting whenever you interact with this villager")]
        public SettingChange setOnInteract; 
        
        [Header("Spawning & Updating")] 
        public GameObject prefab;
        /// <summary>
        /// When set, Seen and IncreaseRelationship return early without storing anything, and home
        /// always reads as empty.
        /// </summary>
        public bool permanentResident; 
        /// <summary>
        /// Read only through startingResident, which negates it, so a fresh asset counts as a
        /// starting resident.
        /// </summary>
        [SerializeField] private bool notStartingResident; // Left as not so we don't have to set it on every villager
        [Tooltip("Villagers we unlock that are tied to locations shouldn't roam")]
        public bool locationLocked;
        
        /// <summary>
        /// Hours bounding the wandering window: from is inclusive and until is exclusive, and a
        /// from greater than until wraps past midnight.
        /// </summary>
        [Header("Wandering")] public int wanderingFrom;
        public int wanderingUntil;
        public bool eveningVisitor = true;
        [FormerlySerializedAs("onlyVisits"), Tooltip("This villager doesn't have to be a resident and just roams")] 
        public bool onlyRoams;
        /// <summary>
        /// VisitingDay indexes this by day count modulo 7, so it needs at least seven characters;
        /// any character other than y or Y means no visit that day.
        /// </summary>
        [Tooltip("n for no and y for yes, days of the week starting Monday")]
        [SerializeField] private string visitingDays = "yyyyyyy";
        [Range(0f, 1f)] public float visitingChance = 0.5f;
        public Color themeColor = Color.white;

        /// <summary>
        /// Every check must pass in CheckVisitSettings, and an empty list passes.
        /// </summary>
        [Header("Izakaya Visit"), Tooltip("These settings required for visiting")] public List<SettingCheck> visitSettings; 
        public bool lunchtimeVisitor;
        [Tooltip("Key characters will always appear in the Izakaya")]
        public bool keyCharacter;
        public List<GameLocationData> favoriteLocations; // Locations to increase the chance of seeing this character 
        public List<GameLocationData> dontSpawnLocations;

        [Header("Personality")]
        public DialogStyle dialogStyle;
        public bool onlySpecialDialog;
        public bool aiOff; // Stops animator updating and villager moving
        public bool dontInteractWithStuff;
        public bool dontAmbientGreet;
        [Tooltip("The items the villager will start with that you need to place out")]
        public List<GameObject> moveInItems;
        [Tooltip("Wall and Floor patterns that will be used if the player hasn't placed anything")]
        public List<Pattern> homePatterns;
        [Tooltip("Furniture and items layout that'll be used if this is a starting villager")]
        public GameObject startingContents;
        [Tooltip("Play dialog even if relationship to player is 0. Used on initial character quest givers")]
        public bool ignoreDialogRelationshipCheck;
        
        [Header("Equipping")] public bool allowEquipping = true;

        [Header("Requesting")]
        public bool dontRequest;
        public SettingCheck requestsUnlockSetting;
        public List<GameObject> unlocksOnMoveIn;
        public RequestSpecialRewardList specialRewards;
        [Tooltip("A list of resource types that will be picked from for design requests, overriding that on the RequestManager")]
        public List<Item.ResourceType> furnitureResourceTypeOverrides;
        public StringValue statToIncrementOnComplete;
        
        [Header("Special Requests"), Tooltip("Override randomisation of type of quest and only ask for specific items (used on Izakaya Master)")]
        public bool onlyRequestItems;
        [Tooltip("Special Request Items are used for characters that will only request certain types of items, for example Izakaya Master and ingredients")]
        public ItemList specialRequestItems; // Can refer to the same item multiple times for greater chance of getting it
        public bool ignoreFriendshipForRequests;
        
        [Header("Request Tiers")]
        public List<RequestListTier> requestTiers;
        public float chanceOfHigherTierRequest;

        [Header("Unlocking")] 
        public VillagerUnlock unlockConditions;

        [Header("UI")] 
        public Texture2D portrait;
        public bool alwaysEquipFishingRod;
        
        /// <summary>
        /// Hidden from the inspector; its saveData is what the properties and methods below read
        /// and write.
        /// </summary>
        [HideInInspector] public VillagerStatus status = new VillagerStatus();
        
        public bool startingResident { get { return !notStartingResident; } }
        /// <summary>
        /// Example: from 8 until 18 is true for hours 8 to 17. From 20 until 4 wraps, so hour 22
        /// and hour 2 are true and hour 10 is false. Equal bounds take the wrapping branch and are
        /// true at every hour.
        /// </summary>
        public bool wandering
        {
            get
            {
                int currentHour = worldTime.GetHour();
                if (wanderingFrom < wanderingUntil)
                {
                    return currentHour >= wanderingFrom && currentHour < wanderingUntil;
                }
                return currentHour >= wanderingFrom || currentHour < wanderingUntil;
            }
        }
        /// <summary>
        /// Lunch counts only for lunchtimeVisitor, and Evening and Night count only for
        /// eveningVisitor; any other time of day, or a villager with neither flag, gives false.
        /// </summary>
        public bool izakayaTime
        {
            get
            {
                if (lunchtimeVisitor && worldTime.timeOfDay == TimeOfDay.Lunch)
                {
                    return true;
                }
                if (eveningVisitor && (worldTime.timeOfDay == TimeOfDay.Night || worldTime.timeOfDay == TimeOfDay.Evening))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// DecorationReady and Done both count as finished, while Assigned and StartingSetup are
        /// still in progress.
        /// </summary>
        [HideInInspector]
        public bool moveComplete
        {
            get
            {
                return status.saveData.movingStatus == VillagerSaveData.MovingStatus.DecorationReady ||
                       status.saveData.movingStatus == VillagerSaveData.MovingStatus.Done;
            }
        }
        /// <summary>
        /// Needs a non-empty home and a moving status other than Pending. Evict writes a home
        /// string but also sets Pending, so an evicted villager reads as not resident.
        /// </summary>
        public bool resident
        {
            get
            {
                return !string.IsNullOrEmpty(status.saveData.home) && status.saveData.movingStatus != VillagerSaveData.MovingStatus.Pending;
            }
        }
        /// <summary>
        /// Permanent residents always report an empty home even when the save data holds one, while
        /// the setter writes the save data regardless.
        /// </summary>
        public string home
        {
            get
            {
                return permanentResident ? "" : status.saveData.home;
            }
            set { status.saveData.home = value; }
        }
        public Request request
        {
            get { return status.saveData.request; }
            set { status.saveData.request = value; }
        }

        /// <summary>
        /// Records where and when the villager was last seen, which VillagerStatus.seenRecently
        /// later compares against. The location name comes from the first GameLocation found in the
        /// scene, so one must exist.
        /// </summary>
        public void Seen(Vector3 location)
        {
            if (permanentResident) return;
            status.saveData.lastLocation = FindObjectOfType<GameLocation>().locationData.name;
            status.saveData.lastLocationTime = Globals.realPlayTime;
            status.saveData.lastSeenPosition = new float3(location);
        }
        public void Wear(List<string> clothing)
        {
            status.saveData.customClothing = clothing;
        }
        public void SetHome(String newHome)
        {
            home = newHome;
        }
        
        /// <summary>
        /// Returns the strength of the first entry whose id matches, or 0 when the villager has no
        /// entry for that character.
        /// </summary>
        public float GetRelationshipLevel(String characterGuid)
        {
            foreach (var relationship in status.saveData.relationships)
            {
                if (relationship.characterID == characterGuid)
                {
                    return relationship.strength;
                }
            }
            return 0f;
        }
        /// <summary>
        /// Finds or creates the entry for the id and adds 0.3 with no upper cap, returning the new
        /// strength; three calls on a fresh entry give about 0.9. Permanent residents get 1 back
        /// and nothing is stored.
        /// </summary>
        public float IncreaseRelationship(String characterGuid)
        {
            if (permanentResident) return 1f;
            
            float increaseAmount = 0.3f;
            Relationship target = null;
            foreach (var relationship in status.saveData.relationships)
            {
                if (relationship.characterID == characterGuid)
                {
                    target = relationship;
                    break;
                }
            }

            if (target == null)
            {
                target = new Relationship(characterGuid);
                status.saveData.relationships.Add(target);
            }
            target.strength += increaseAmount;
            return target.strength;
        }
        /// <summary>
        /// Example: allDays 9 gives index 2, the third character of visitingDays. allDays is
        /// expected to be zero or more.
        /// </summary>
        public bool VisitingDay(int allDays)
        {
            int todaysIndex = allDays % 7;
            char vd = visitingDays.ToLowerInvariant()[todaysIndex];
            return vd == 'y';
        }
        /// <summary>
        /// Reads the instance settings from the first GameManager in the scene and stops with false
        /// at the first failing check.
        /// </summary>
        public bool CheckVisitSettings()
        {
            SettingsList instanceSettings = FindObjectOfType<GameManager>().instanceSettings;
            foreach (SettingCheck check in visitSettings)
            {
                if (!instanceSettings.Check(check))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the villager to the move-in queue. Home becomes one less than the current
        /// game-world play time, written as an invariant-culture string, the request is cleared,
        /// the status goes to Pending and the villager stays unlocked. The decoration and
        /// request-day counters are set to 0, not to the -1 defaults of a fresh save.
        /// </summary>
        public void Evict()
        {
            status.saveData.home = (Globals.gameWorldPlayTime-1).ToString(CultureInfo.InvariantCulture);
            request = null;
            status.saveData.movingStatus = VillagerSaveData.MovingStatus.Pending;
            status.saveData.unlocked = true;
            status.saveData.lastHouseDecoration = 0;
            status.saveData.lastHouseDecorationExterior = 0;
            status.saveData.lastDayRequested = 0;
        }
    }
    /// <summary>
    /// Runtime wrapper around the persisted VillagerSaveData. charactersSeen and forgetTime sit
    /// outside saveData.
    /// </summary>
    public class VillagerStatus
    {
        public VillagerSaveData saveData = new VillagerSaveData();
        public List<string> charactersSeen = new List<string>();
        [HideInInspector] public float forgetTime = 600f;
        public bool seenRecently
        {
            // Example: a villager seen at 100 seconds of real play time, with forgetTime 600,
            // stays recent through 700 and is no longer recent at 701.
            get { return saveData.lastLocationTime >= 1f && Globals.realPlayTime <= saveData.lastLocationTime + forgetTime; }
        }
        /// <summary>
        /// Adds each id once, so repeat calls leave the list unchanged.
        /// </summary>
        public void Seen(string characterId)
        {
            if (!charactersSeen.Contains(characterId))
            {
                charactersSeen.Add(characterId);
            }
        }

        public bool HasSeen(string characterId)
        {
            return charactersSeen.Contains(characterId);
        }
    }
    /// <summary>
    /// Serializable per-villager state; the field initialisers are the values a villager has before
    /// any save is loaded.
    /// </summary>
    [Serializable]
    public class VillagerSaveData
    {
        /// <summary>
        /// Stages of moving in as read by moveComplete and resident: Pending means waiting for a
        /// home, and DecorationReady and Done both count as moved in.
        /// </summary>
        public enum MovingStatus
        {
            NonResident,
            Pending,
            Assigned,
            DecorationReady,
            StartingSetup,
            Done,
        }
        
        public MovingStatus movingStatus;
        public List<Relationship> relationships = new List<Relationship>();
        public List<string> customClothing = new List<string>();
        public bool unlocked;
        public bool startingVillager;
        public string home = "";
        public int lastDaySpokenTo = -1; // If this equals the current day then this character won't do any dialog outside of core tasks
        public int lastDayRequested = -1;
        public string lastLocation = "";
        /// <summary>
        /// Far below the lower bound of 1 in seenRecently, so a villager who was never seen is
        /// never treated as recently seen.
        /// </summary>
        public float lastLocationTime = -999999;
        public float3 lastSeenPosition = new float3(0, 0, 0);
        public int lastHouseDecoration = -1;
        public int lastHouseDecorationExterior = -1; // We'll start generating exterior decoration which will be used on IzakayaMaster for random invites
        public List<string> firstDesignsDone = new List<string>(); // Blueprint ids of design requests 
        public Request request;

        public bool hasRequestedIntroItem;
        
        public List<string> mostRecentDesignRequestsCompleted = new List<string>();

        /// <summary>
        /// Keeps a rolling window of the three most recent design blueprint ids, dropping the
        /// oldest before adding once three are held. The blueprint also goes into firstDesignsDone
        /// when the request was a first design. Both lists are recreated when null before use.
        /// </summary>
        public void AddCompletedRequest(RequestCreation designRequest)
        {
            if (mostRecentDesignRequestsCompleted == null)
            {
                mostRecentDesignRequestsCompleted = new List<string>();
            }

            if (mostRecentDesignRequestsCompleted.Count == 3)
            {
                mostRecentDesignRequestsCompleted.RemoveAt(0);
            }
            
            mostRecentDesignRequestsCompleted.Add(designRequest.blueprintID);

            if (designRequest.firstRequestDesign)
            {
                if (firstDesignsDone == null)
                {
                    firstDesignsDone = new List<string>();
                }
                firstDesignsDone.Add(designRequest.blueprintID);
            }
        }
    }

    /// <summary>
    /// One directional bond: the strength toward the character named by characterID, which
    /// IncreaseRelationship grows.
    /// </summary>
    [Serializable]
    public class Relationship
    {
        public float strength;
        public string characterID = "";
        public Relationship(string characterGuid)
        {
            characterID = characterGuid;
        }

        public Relationship()
        {
            
        }
    }

    [Serializable]
    public class VillagerUnlock
    {
        public int minimumDays = -1;
        public List<SettingCheck> settings;
        public List<QuestCheck> questRequirements;
        public List<TownRatingUnlock> townRatingRequirements;
        public List<StatCheck> stats;

        public List<VillagerData> requiredVillagers;
    }

    /// <summary>
    /// One tier of possible requests: IsUnlocked gates the tier by a stat and a setting, and
    /// GetRandomItem picks a filtered item from its ItemList.
    /// </summary>
    [Serializable]
    public class RequestListTier
    {
        public StringValue statRequired; // Shared on GameStats, for special requests
        public int statRequiredAmount; // 1 = they must have completed 1 request with this stat
        public SettingCheck settingRequired; // general setting not a stat, must be on

        public bool debugOverrideForce; // Used for testing specific requests
        public ItemList items; // Can allow a type of creation, eg furniture_shoji to ask for any shoji screen
        public bool isRecipeRequest; 
        public bool requestItemCosts; // If true, this item's recipe cost will be added to the request!
        public bool checkItemIsUnlocked;

        public bool checkCosts;

        public int overrideAmount;

        public StringValue statToIncrementOnComplete;
        
        [Tooltip("Unlock the first item of a multi-item request on completion")]
        public bool unlockRequestedItemOnComplete;

        public float chanceToRequest = 0.5f;
        
        /// <summary>
        /// The stat requirement applies only when statRequired is assigned, and the setting
        /// requirement only when its setting name is non-empty; with neither, the tier is always
        /// unlocked. Example: statRequiredAmount 2 with the stat at 1 returns false.
        /// </summary>
        public bool IsUnlocked()
        {
            // Check stats and settings
            if (statRequired && GameStats.GetStat(statRequired.value).value < statRequiredAmount)
            {
                return false;      
            }

            if (!string.IsNullOrEmpty(settingRequired.setting) && !Globals.instanceSettings.Check(settingRequired))
            {
                return false;
            }
            
            return true;
        }

        public GameObject GetRandomItem(RequestManager requestManager)
        {
            // Copied so the filters below never change the shared ItemList; duplicates in it
            // remain and weight the random pick.
            List<GameObject> items = new List<GameObject>(this.items.items);

            if (checkItemIsUnlocked)
            {
                // Keeps only items whose guid the progress tracker reports as the exact string
                // "true".
                items = items.Where(i => requestManager.progressTracker
                    .Get(i.GetComponent<Item>().guid) == "true").ToList();
            }
            
            // Not checking costs, so filter out any we can't actually ask for
            if (!requestItemCosts && !checkCosts)
            {
                items = items.Where(i => requestManager.IsRequestable(i, -1)).ToList();
            }

            // If we will request costs or need to check them, we should then remove any items that can't be requested or a cost
            if (requestItemCosts || checkCosts)
            {
                // Loops over a copy because items shrinks inside the loop. An item is dropped as
                // soon as any one of its costs is not requestable, and an item with no costs is
                // kept.
                foreach (GameObject item in new List<GameObject>(items))
                {
                    foreach (ObjectAmount itemCost in item.GetComponent<ItemBase>().costs)
                    {
                        if (!requestManager.IsRequestable(itemCost.item, -1))
                        {
                            items.Remove(item);
                            break;
                        }
                    }
                }
            }

            if (items.Count == 0)
            {
                return null;
            }
            // The int overload of Range excludes the upper bound, so every remaining index is
            // equally likely.
            return items[UnityEngine.Random.Range(0, items.Count)];
        }
    }
}
