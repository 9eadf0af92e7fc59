/*
 * Generates, tracks and settles villager requests. SetupRequests builds the weighted table of
 * request kinds and, for each eligible resident, calls GenerateRequest. GenerateRequest rolls a
 * kind, a reward, a cash amount and a duration, then builds an item, multi-item, delivery,
 * decoration, furniture-design or weed-pulling request and stores it on the villager.
 * GenerateRequest reads totalProbabilitiesWeight and probabilityLookup, so SetupRequests must have
 * filled them first. Accepted requests are stamped by RequestAccepted, aged by ProgressTimes and
 * cleared by ClearElapsed, while the two Complete overloads check creation requests and pay out
 * rewards. IsRequestable, GetRecipeItem and GetLongestGrowTime supply the seasonal and growth
 * checks used when choosing items and deadlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dallalor.Character;
using Dallalor.Crafting;
using Dallalor.Dialog;
using Dallalor.Equipment;
using Dallalor.Fishing;
using Dallalor.Gardening;
using Dallalor.Maker;
using Dallalor.Player;
using Dallalor.World;
using Dallalor.Core.DataObjects;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Dallalor.Core {
    /// <summary>
    /// Created once as an asset from the editor menu. Non-serialized state such as the weight table
    /// and the material lookup lives on that asset instance and is filled lazily or by
    /// SetupRequests.
    /// </summary>
    [CreateAssetMenu(fileName = "RequestManager", menuName = "Wonderville/One-Time/Request Manager", order = 1)]
    public class RequestManager : ScriptableObject {
        /// <summary>
        /// Upper bound passed to the integer Random.Range, whose maximum is exclusive, so with 15 a
        /// rolled amount is 1 to 14.
        /// </summary>
        [SerializeField]
        private int itemRequestMaxAmount = 15;

        /// <summary>
        /// Min and max days for a rolled request duration; the float roll is rounded, so the
        /// default 4..8 gives whole days from 4 to 8.
        /// </summary>
        public Vector2 requestDurationRange = new Vector2(4, 8);

        /// <summary>
        /// Chance that an eligible villager makes any request on a given check; with 0.6 the roll
        /// in GenerateRequest bails out about 40% of the time.
        /// </summary>
        [Header("Probabilities")]
        [SerializeField,Range(0f,1f)]
        private float chanceOfRequesting = 0.6f;
        /// <summary>
        /// Days that must pass after lastDayRequested before a villager is checked again;
        /// ignoreDaysBetween skips this wait.
        /// </summary>
        [SerializeField]
        private int daysBetweenRequests = 3;
        /// <summary>
        /// Minimum days between two decoration requests, measured from the villager's
        /// lastHouseDecoration.
        /// </summary>
        [SerializeField]
        private int daysBetweenDecorationRequests = 14;
        /// <summary>
        /// The request-kind values below are relative weights, not probabilities that must sum to
        /// 1; SetupRequests adds them into totalProbabilitiesWeight (2.5 with the defaults).
        /// </summary>
        [SerializeField,Range(0f,1f)]
        private float probabilityDelivery = 0.6f;
        [SerializeField,Range(0f,1f)]
        private float probabilityItem = 0.6f;
        [SerializeField,Range(0f,1f)]
        private float probabilityTown = 0.4f;
        [SerializeField,Range(0f,1f)]
        private float probabilityLostItem = 0.2f;
        [SerializeField,Range(0f,1f)]
        private float probabilityHouseExterior = 0.2f;
        [SerializeField,Range(0f,1f)]
        private float probabilityHouseInterior = 0.2f;
        [SerializeField,Range(0f,1f)]
        private float probabilityFurniture = 0.3f;

        /// <summary>
        /// Chance that a furniture request without villager overrides demands one resource type for
        /// its pieces.
        /// </summary>
        [SerializeField, Range(0f, 1f)] 
        private float probFurnitureResource = 0.3f;

        /// <summary>
        /// Fraction of counted pieces in a creation that must be of the required resource; 0.2
        /// means at least one in five.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        private float typePercentRequired = 0.2f;

        /// <summary>
        /// Weeds the player must have pulled before town (weed) requests appear; also the lower
        /// bound for weedsRequired.
        /// </summary>
        [Header("Weeds")]
        [SerializeField]
        private int numWeedsUntilRequest = 10; 

        /// <summary>
        /// Roll against which a non-delivery request tries to use the villager's special rewards
        /// instead of the shared reward lists.
        /// </summary>
        [SerializeField, Tooltip("Special rewards are villager specific and used for progression unlocks"),Range(0f,1f)]
        private float chanceOfSpecialReward = 0.1f;
        /// <summary>
        /// Multiplier applied to a creation's calculated cost to get the cash paid for a furniture
        /// request.
        /// </summary>
        [SerializeField]
        private float creationRewardMultiplier = 1.25f;

        /// <summary>
        /// Compared against timeSpent after multiplying by 60, so 5 minutes becomes 300.
        /// </summary>
        [Header("Crafting")]
        [SerializeField,Tooltip("How many minutes are required to be in a creation before we class it as not rubbish")]
        private int minutesRequiredCraftable = 5; 
        /// <summary>
        /// Minimum number of recipe entries a creation must have to be accepted.
        /// </summary>
        [SerializeField,Tooltip("How many pieces are required to be in a creation before we class it as not rubbish")]
        private int piecesRequiredCraftable = 5;

        [SerializeField]
        private WorldTime _worldTime;
        [SerializeField] 
        private WorldInfo _worldInfo;
        [SerializeField]
        private SettingsList instanceSettings;
        public VillagerManager villagerManager;
        /// <summary>
        /// Holds unlock flags keyed by item guid; values are compared against "true" and "null" as
        /// strings.
        /// </summary>
        public SettingsList progressTracker;
        [SerializeField] 
        private ItemList allBlueprints;

        /// <summary>
        /// Base pool for ordinary item, lost item and delivery requests.
        /// </summary>
        [Header("Requests")]
        public ItemList requestItems;

        [Header("Furniture")]
        public List<MakerBlueprint> furnitureRequestBlueprints;
        /// <summary>
        /// Basic designs that villagers who are not starting villagers must be asked for before
        /// requesting from furnitureRequestBlueprints.
        /// </summary>
        [SerializeField]
        private List<MakerBlueprint> firstDesignRequests;
        /// <summary>
        /// Resource types a furniture request may demand when the probFurnitureResource roll
        /// succeeds.
        /// </summary>
        [SerializeField] 
        private List<Item.ResourceType> requestedCreationResources;
        /// <summary>
        /// Inspector list mapping each material to a resource type; turned into
        /// materialResourceLookup on first use in Complete.
        /// </summary>
        [SerializeField] 
        private List<MaterialResource> materialResources;
        private Dictionary<Material, Item.ResourceType> materialResourceLookup;

        /// <summary>
        /// One material-to-resource pairing, serializable so it can be edited as a list entry.
        /// </summary>
        [Serializable]
        public class MaterialResource
        {
            public Material material;
            public Item.ResourceType resource;
        }


        /// <summary>
        /// Groups of reward items; SetReward picks one group uniformly, then a random item from it.
        /// </summary>
        [Header("Rewards")]
        [SerializeField]
        private List<ItemList> rewards;
        [SerializeField] 
        private GameObject cashResource;
        /// <summary>
        /// Cash bounds cast to int for Random.Range, so the upper value itself is never rolled.
        /// </summary>
        [SerializeField]
        private Vector2 cashRewardRange;

        /// <summary>
        /// When set, villagers ignore daysBetweenRequests and are checked every time SetupRequests
        /// runs.
        /// </summary>
        [Header("Debug")] 
        [SerializeField] 
        private bool ignoreDaysBetween;

        [Header("Audio")]
        [SerializeField, FMODUnity.EventRef]
        private string requestAcceptedAudio;
        [SerializeField, FMODUnity.EventRef]
        private string requestCompletedAudio;


        private Dictionary<DialogStyle, List<RequestReason>> requestReasons;

        /// <summary>
        /// Sum of all request-kind weights, used as the upper bound of the roll that picks a kind.
        /// </summary>
        private float totalProbabilitiesWeight;
        /// <summary>
        /// Ordered kind-name/weight pairs walked by the weighted pick in GenerateRequest; the names
        /// must match the strings compared later in that method.
        /// </summary>
        private List<StringFloat> probabilityLookup;

        /// <summary>
        /// Pool for recipe-based tier requests, filtered by GetRecipeItem.
        /// </summary>
        [Header("Recipes")]
        public ItemList recipeRequestItems;

        /// <summary>
        /// Rebuilds the weight table and tries to give each active villager a new request. Nothing
        /// happens, not even the table build, until the requesting_unlocked setting reads "true".
        /// </summary>
        public void SetupRequests() {
            if (instanceSettings.Get("requesting_unlocked") != "true") {
                return;
            }

            // Sums the weights in the same order they are added to probabilityLookup below; the
            // pick depends on both agreeing.
            totalProbabilitiesWeight = 0.0f;
            totalProbabilitiesWeight += probabilityDelivery;
            totalProbabilitiesWeight += probabilityItem;
            totalProbabilitiesWeight += probabilityTown;
            totalProbabilitiesWeight += probabilityLostItem;
            totalProbabilitiesWeight += probabilityHouseExterior;
            totalProbabilitiesWeight += probabilityHouseInterior;
            totalProbabilitiesWeight += probabilityFurniture;

            probabilityLookup = new List<StringFloat>();
            probabilityLookup.Add(new StringFloat("delivery", probabilityDelivery));
            probabilityLookup.Add(new StringFloat("item", probabilityItem));
            probabilityLookup.Add(new StringFloat("town",probabilityTown));
            probabilityLookup.Add(new StringFloat("lost item",probabilityLostItem));
            probabilityLookup.Add(new StringFloat("house exterior",probabilityHouseExterior));
            probabilityLookup.Add(new StringFloat("house interior",probabilityHouseInterior));
            probabilityLookup.Add(new StringFloat("furniture",probabilityFurniture));

            VillagerSaveData saveData = null;
            // Operator precedence makes this (unlocked && resident) || permanentResident, so
            // permanent residents qualify even if not marked unlocked.
            List<VillagerData> activeVillagers = villagerManager.villagers.Where(v => (v.status.saveData.unlocked && v.resident || v.permanentResident)).ToList();
            foreach (var villager in activeVillagers) {
                saveData = villager.status.saveData;
                // Look for new requests for resident villagers
                if (saveData.lastDayRequested + daysBetweenRequests <= _worldTime.GetPlaytimeGameDays() || ignoreDaysBetween) {
                    // Evaluate if a new request is needed
                    if (saveData.request == null)
                    {
                        // A villager must have a nonzero relationship level with the player unless
                        // flagged to ignore friendship.
                        if (villager.GetRelationshipLevel("player") != 0 || villager.ignoreFriendshipForRequests)
                        {
                            if (!villager.dontRequest)
                            {
                                // An empty unlock setting name means no gate; otherwise the
                                // setting must pass Check.
                                if (string.IsNullOrEmpty(villager.requestsUnlockSetting.setting) ||
                                instanceSettings.Check(villager.requestsUnlockSetting))
                                {
                                    if (GenerateRequest(villager))
                                    {
                                        // Pushes the next eligibility past the new request's
                                        // duration. For example, on day 10 with duration 6 this
                                        // stores 16, and with 3 days between requests the villager
                                        // is next checked on day 19.
                                        saveData.lastDayRequested = _worldTime.GetPlaytimeGameDays() + saveData.request.duration;
                                    }
                                }

                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Builds one request for the villager and stores it through SetRequest. It returns false
        /// whenever a roll fails, nothing suitable is found, or a prerequisite is unmet; in those
        /// cases the villager keeps no new request.
        /// </summary>
        public bool GenerateRequest(VillagerData fromVillager) {
            // Determine if villager wants to request or not
            if(Random.Range(0f,1f) > chanceOfRequesting) {
                return false;
            }

            // Local helper so every branch stores its finished request the same way.
            void SetRequest(Request newRequest)
            {
                fromVillager.request = newRequest;
            }

            // Picks a random reward group and a random item in it, storing the item's guid;
            // returns false on a null pick so the caller can abandon the request.
            bool SetReward(Request forRequest) {
                GameObject reward = rewards[Random.Range(0, rewards.Count)].GetRandom();
                if(reward == null) {
                    Debug.LogError("Null reward found!");
                } else {
                    forRequest.reward = reward.GetComponent<ItemBase>().guid;
                }
                return reward != null;
            }

            // Shared base request; the branches below wrap it in a specific request type through
            // its constructor.
            Request request = new Request();
            request.giver = fromVillager.name.ToLowerInvariant();
            if (fromVillager.statToIncrementOnComplete)
            {
                request.statIncrement = fromVillager.statToIncrementOnComplete.value;
            }
            string requestType = "";

            // Villagers flagged onlyRequestItems skip the weighted roll entirely.
            if (fromVillager.onlyRequestItems){
                requestType = "item";
            } else {
                // Determine request type
                float val = UnityEngine.Random.Range(0.0f, totalProbabilitiesWeight);
                for (int i = 0; i < probabilityLookup.Count; i++) {
                    if (val < probabilityLookup[i].value) {
                        requestType = probabilityLookup[i].key;
                        break;
                    } else {
                        val -= probabilityLookup[i].value;
                        continue;
                    }
                }
            }

            // Stays empty when no entry caught the roll, for example when every weight is zero.
            if (requestType == "") {
                return false;
            }

            // Reward request, maybe?
            if(Random.Range(0f,1f) <= chanceOfSpecialReward && requestType != "delivery") {
                if(fromVillager.specialRewards != null) {
                    int availableIndex = fromVillager.specialRewards.GetAvailableIndex(Avatar.player0, fromVillager);
                    if(availableIndex == -1) {
                        if (!SetReward(request))
                        {
                            return false;
                        }
                    } else {
                        request.specialReward = true;
                        // Special rewards store the guid of the reward item's Item component and
                        // set the specialReward flag that Complete checks.
                        request.reward = fromVillager.specialRewards.rewards[availableIndex].item.GetComponent<Item>().guid;
                    }
                } else {
                    if (!SetReward(request))
                    {
                        return false;
                    }
                }
            } else {
                if (!SetReward(request))
                {
                    return false;
                }
            }

            //Set a chance  for cash reward.
            request.cashReward = Random.Range((int)cashRewardRange.x, (int)cashRewardRange.y);
            // Overwritten later for multi-item and recipe requests, which compute their own
            // deadlines.
            request.duration = Mathf.RoundToInt(Random.Range(requestDurationRange.x, requestDurationRange.y));

            // At this point, we've selected a request type and reward
            if (fromVillager.specialRequestItems != null) {
                RequestItemMultiple multipleRequest = new RequestItemMultiple(request);

                GameObject requestItem = null;
                bool requestItemCosts = false;
                int overrideAmount = 0;
                bool recipeRequestAwaitingMonthlyGrow = false;
                // Fetched before the roll below; null when the villager has no tiers or none are
                // unlocked, in which case the special list is used.
                RequestListTier tierList = GetTierRequestList(fromVillager);
            
                // Switch special request item with tiered request items if villager has that, and random chance if applies.
                if (Random.Range(0f, 1f) <= fromVillager.chanceOfHigherTierRequest && tierList != null) {
                    // Do this the old, slow way
                    if(tierList.isRecipeRequest) {
                        // Recipe tiers take a recipe whose ingredients are in season now or on a
                        // later check day; Item2 marks the later-day case so extra days are added
                        // to the deadline.
                        Tuple<GameObject, bool> recipeItem = GetRecipeItem(tierList.checkItemIsUnlocked);
                        if (recipeItem != null && recipeItem.Item1)
                        {
                            requestItem = recipeItem.Item1;
                            recipeRequestAwaitingMonthlyGrow = recipeItem.Item2;
                        }
                    } else {
                        requestItem = tierList.GetRandomItem(this);
                    }

                    if (!requestItem) {
                        return false;
                    }
                    
                    if (tierList.statToIncrementOnComplete)
                    {
                        multipleRequest.statIncrement = tierList.statToIncrementOnComplete.value;
                    }
                    if (tierList.unlockRequestedItemOnComplete)
                    {
                        multipleRequest.unlockFirstItemOnComplete = true;
                    }
                    // requestItemCosts makes the request list the item plus all its ingredients,
                    // instead of an amount of the item itself.
                    requestItemCosts = tierList.requestItemCosts;
                    if (tierList.overrideAmount > 0) {
                        overrideAmount = tierList.overrideAmount;
                    }
                } else {
                    // Default to special request
                    int index = 0;
                    bool requestable = false;

                    // Tries up to 20 random picks from the villager's special list until one
                    // passes IsRequestable.
                    while (index < 20 && !requestable) {
                        requestItem = fromVillager.specialRequestItems.GetRandom();
                        requestable = IsRequestable(requestItem);
                        index++;
                    }

                    if (index >= 20)
                    {
                        return false;
                    }

                    if (!requestable)
                    {
                        return false;
                    }
                }

                //Figure out how many more days on top of the request duration to add
                //(to avoid players just dropping by on the appropriate day to pick up the precursor)
                int additionalHarvestTime = 0;
                // The deadline below is derived from how long the requested things take to grow,
                // so the player cannot simply wait for the right day.
                ItemBase requestItemBase = requestItem.GetComponent<ItemBase>();
                //If this request requires the items instead of them being precursors
                if (requestItemCosts) {
                    // Ingredient requests take their grow time from the slowest ingredient; the
                    // item itself goes first with amount 1, followed by each cost with its own
                    // amount.
                    additionalHarvestTime = GetLongestGrowTime(requestItemBase);
                    multipleRequest.items.Add(new StringInt(requestItemBase.guid, 1));
                    foreach (ObjectAmount subItem in requestItemBase.costs) {
                        ItemBase subItemBase = subItem.item.GetComponent<ItemBase>();
                        multipleRequest.items.Add(new StringInt(subItemBase.guid, subItem.amount));
                    }
                } else { //it's just one item
                    // Tier overrides win; otherwise a random amount from 1 up to one below
                    // itemRequestMaxAmount.
                    int amount = overrideAmount > 0 ? overrideAmount : UnityEngine.Random.Range(1, itemRequestMaxAmount);
                    multipleRequest.items.Add(new StringInt(requestItemBase.guid, amount));
                    // For grown items, the longest of plant harvest age, tree regrow days and
                    // flower grow time is kept; flower time is read only when a TreeComponent is
                    // found.
                    if (requestItemBase.grownFrom) {
                        PlantBase plantComponent = requestItemBase.grownFrom.GetComponent<PlantBase>();
                        if (plantComponent && plantComponent.harvestAge > additionalHarvestTime) {
                            additionalHarvestTime = plantComponent.harvestAge;
                        }

                        TreeComponent tree = requestItemBase.grownFrom.GetComponentInChildren<TreeComponent>();
                        if (tree) {
                            if (tree.regrowDays > additionalHarvestTime) {
                                additionalHarvestTime = tree.regrowDays;
                            }

                            FlowerBase flower = requestItemBase.grownFrom.GetComponent<FlowerBase>();
                            if (flower && flower.growTime > additionalHarvestTime) {
                                additionalHarvestTime = flower.growTime;
                            }
                        }
                    } else{
                        // Items that are not grown use the already rolled duration as their base
                        // time.
                        additionalHarvestTime = request.duration;
                    }
                }

                // Adds 25% slack; for example 8 days becomes 10, and 6 days becomes 7.5, rounded
                // up to 8 below.
                float cutoff = additionalHarvestTime * 1.25f;

                if (recipeRequestAwaitingMonthlyGrow) {
                    // Days left until the next 30-day boundary of the year. On day 47,
                    // ceil(47/30)=2, so 60-47=13 days are added; on day 60 it adds 0.
                    int additionalRecipeDays = Mathf.CeilToInt(_worldTime.DayOfTheYear / 30.0f) * 30 - _worldTime.DayOfTheYear;
                    cutoff += additionalRecipeDays;
                }

                // Replaces the randomly rolled duration from earlier with the growth-based
                // deadline.
                multipleRequest.duration = Mathf.CeilToInt(cutoff);

                SetRequest(multipleRequest);

                return true;
            } else if (requestType == "item" || requestType == "lost item" || requestType == "delivery") {
                GameObject itemPrefab = null;
                ItemBase requestItem = null;
                //Check if tier request
                int index = 0;

                bool amountSet = false;
                int overrideAmount = 0;
                bool requestRequiresUnlock = false;
                bool recipeRequestAwaitingMonthlyGrow = false;
                bool isRecipeRequest = false;

                // Up to 20 attempts; each resets the per-attempt flags so values from a rejected
                // pick do not carry over.
                while (index < 20 && !amountSet) {
                    requestRequiresUnlock = false;
                    overrideAmount = 0;
                    recipeRequestAwaitingMonthlyGrow = false;
                    isRecipeRequest = false;

                    // Starts from a random base item; a successful tier roll may replace it.
                    itemPrefab = requestItems.GetRandom();
                    if(requestType != "delivery")
                    {
                        // Tier replacement never applies to deliveries; for others it needs tiers
                        // and a passing chanceOfHigherTierRequest roll.
                        if(fromVillager.requestTiers.Count > 0) {
                            if (Random.Range(0f, 1f) <= fromVillager.chanceOfHigherTierRequest) {
                                RequestListTier tierList = GetTierRequestList(fromVillager);
                                if (tierList != null) {
                                    // Quite inefficient unfortunately, but it has to be done.
                                    if(tierList.isRecipeRequest) {
                                        Tuple<GameObject, bool> recipeItem = GetRecipeItem(tierList.checkItemIsUnlocked);
                                        if (recipeItem != null && recipeItem.Item1)
                                        {
                                            itemPrefab = recipeItem.Item1;
                                            recipeRequestAwaitingMonthlyGrow = recipeItem.Item2;
                                        }
                                        // If no recipe was found, itemPrefab keeps the base pick
                                        // but the attempt is still flagged as a recipe request.
                                        isRecipeRequest = true;
                                    } else {
                                        itemPrefab = tierList.GetRandomItem(this);
                                    }
                                    requestRequiresUnlock = tierList.checkItemIsUnlocked;
                                    overrideAmount = tierList.overrideAmount;
                                } else{
                                    index++;
                                    continue;
                                }
                            }
                        }

                    }

                    if(!itemPrefab)
                    {
                        index++;
                        continue;
                    }

                    // Items from tiers that check unlocks must also be marked "true" in
                    // progressTracker, otherwise the attempt is spent.
                    if(IsRequestable(itemPrefab)) {
                        requestItem = itemPrefab.GetComponent<ItemBase>();
                        if(requestRequiresUnlock) {
                            if(progressTracker.Get(requestItem.guid) == "true") {
                                amountSet = true;
                                break;
                            } else {
                                index++;
                                continue;
                            }
                        }
                        amountSet = true;
                    } else {
                        index++;
                    }
                }

                // Running out of attempts abandons the request.
                if (index >= 20) {
                    return false;
                }

               
                
                requestItem = itemPrefab.GetComponent<ItemBase>();
                string itemGuid = requestItem.guid;

                // Computed for all three kinds, but deliveries use a fixed amount of 1.
                int amount = overrideAmount > 0 ? overrideAmount : UnityEngine.Random.Range(1, itemRequestMaxAmount);

                if (requestType == "delivery") {
                    //Find a villager to deliver to, ignore the one making the request
                    VillagerData receiver = villagerManager.GetRandomVillager(fromVillager.name.ToLowerInvariant());
                    if(receiver == null) {
                        return false;
                    }

                    int deliverLoopCheck = 0;
                    bool loopContinue = receiver.request != null;
                    // This query is lazy, so each Any call below re-reads current villager
                    // requests rather than a snapshot.
                    IEnumerable<RequestDelivery > currentDeliveries = villagerManager.villagers.Where(v => v.request != null && v.request is RequestDelivery).Select(v => v.request as RequestDelivery);
                    bool existingDelivery = currentDeliveries.Any(v => v.recipient == receiver.name.ToLowerInvariant());
                    // Rerolls while the recipient already has a request or is already the target
                    // of a delivery, giving up after 10 rerolls.
                    while(loopContinue || existingDelivery) {
                        receiver = villagerManager.GetRandomVillager(fromVillager.name.ToLowerInvariant());
                        loopContinue = receiver.request != null;
                        existingDelivery = currentDeliveries.Any(v => v.recipient == receiver.name.ToLowerInvariant());
                        deliverLoopCheck++;
                        if(deliverLoopCheck == 10) {
                            return false;
                        }
                    }

                    if(receiver == null) {
                        return false;
                    }

                    RequestDelivery deliveryRequest = new RequestDelivery(request);
                    deliveryRequest.itemGuid = itemGuid;
                    deliveryRequest.amount = 1;
                    deliveryRequest.recipient = receiver.name.ToLowerInvariant();
                    SetRequest(deliveryRequest);

                    return true;
                } else {
                    // Item and lost item requests both become RequestItem with the rolled or
                    // overridden amount.
                    RequestItem itemRequest = new RequestItem(request);
                    itemRequest.itemGuid = itemGuid;
                    itemRequest.amount = amount;

                    // Add additional time for higher tier recipe requests
                    if(isRecipeRequest) {
                        int additionalHarvestTime = GetLongestGrowTime(requestItem);

                        if(recipeRequestAwaitingMonthlyGrow) {
                            int additionalRecipeDays = Mathf.CeilToInt(_worldTime.DayOfTheYear / 30.0f) * 30 - _worldTime.DayOfTheYear;
                            additionalHarvestTime += additionalRecipeDays;
                        }

                        itemRequest.duration = additionalHarvestTime;
                    }

                    // "lost item" requests are treated as regular item requests.
                    SetRequest(itemRequest);

                    return true;
                }
            } else if (requestType == "house interior" || requestType == "house exterior") {
                // Enforces the decoration spacing: with last decoration on day 20 and 14 days
                // between, any day before 34 fails.
                if(fromVillager.status.saveData.lastHouseDecoration + daysBetweenDecorationRequests > _worldTime.GetPlaytimeGameDays()) {
                    return false;
                }

                // exterior requests are only valid after the builder's hut removal
                if(requestType == "house exterior" && instanceSettings.Get("builders_hut_complete") != "true") {
                    return false;
                }

                RequestDecorate decorationRequest = new RequestDecorate(request);
                decorationRequest.exterior = requestType == "house exterior";
                SetRequest(decorationRequest);

                return true;
            } else if (requestType == "furniture" && instanceSettings.Get("requesting_designs_unlocked") == "true") {
                
                if (instanceSettings.Get("making_unlocked") == "1" || instanceSettings.Get("making_unlocked") == "null")
                {
                    return false;
                }

                RequestCreation req = new RequestCreation(request);

                
                // villagers that haven't done any basic designs yet request one of them first
                if (!fromVillager.status.saveData.startingVillager && (fromVillager.status.saveData.firstDesignsDone == null || fromVillager.status.saveData.firstDesignsDone.Count == 0)) {
                    req.blueprintID = firstDesignRequests[Random.Range(0, firstDesignRequests.Count)].id;
                } else {
                    // at this point, selects from the basic design requests not yet done
                    IEnumerable<MakerBlueprint> availableBasicRequests = firstDesignRequests.Where(d => !fromVillager.status.saveData.firstDesignsDone.Contains(d.id));
                    if(!fromVillager.status.saveData.startingVillager && availableBasicRequests.Any()) {
                        req.blueprintID = availableBasicRequests.ToList()[Random.Range(0, availableBasicRequests.Count())].id;
                        req.firstRequestDesign = true;
                    } else {
                        // the rest of the villagers select from the list of furniture they recognize,
                        // disregarding the ones they've made recently
                        List<MakerBlueprint> furnitureThisVillagerKnowsAndHasntRequest =
                            furnitureRequestBlueprints.Where(bp => bp && fromVillager.status.saveData.mostRecentDesignRequestsCompleted != null && !fromVillager.status.saveData.mostRecentDesignRequestsCompleted.Contains(bp.id)).ToList();

                        if (furnitureThisVillagerKnowsAndHasntRequest.Count == 0)
                        {
                            return false;
                        }

                        MakerBlueprint blueprint =
                            furnitureThisVillagerKnowsAndHasntRequest[
                                Random.Range(0,
                                    furnitureThisVillagerKnowsAndHasntRequest.Count)];

                        if (!blueprint)
                        {
                            return false;
                        }
                        
                        req.blueprintID =blueprint.id;

                    }
                }

                //with this % chance, the furniture requires one type of resource
                if (fromVillager.furnitureResourceTypeOverrides.Count > 0)
                {
                    Item.ResourceType resource = fromVillager.furnitureResourceTypeOverrides[Random.Range(0, fromVillager.furnitureResourceTypeOverrides.Count)];
                    req.requiredResourceType = resource;
                }
                else if (Random.Range(0f, 1f) <= probFurnitureResource)
                {
                    Item.ResourceType resource = requestedCreationResources[Random.Range(0, requestedCreationResources.Count)];

                    //do not give metal requests in which the player must give metal pieces until we have gone to the quarry.
                    if (resource == Item.ResourceType.Metal && Globals.instanceSettings.Get("visited_mine") == "null") 
                    {
                        req.requiredResourceType = Item.ResourceType.None;
                    }
                    else
                    {
                        req.requiredResourceType = resource;
                    }
                }
                
                SetRequest(req);
                return true;
            } else if (requestType == "town") {
                // villagers won't request weeds before getting the machete
                string weedsString = instanceSettings.Get("meadow_weeds");
                if (string.IsNullOrEmpty(weedsString) || weedsString == "null") {
                    return false;
                }

                // once those prerequisites are met, THEN we need to check that the player has actually
                // trimmed enough weeds before requesting them to find them
                int totalWeedsPulledSoFar = int.Parse(weedsString);
                if (totalWeedsPulledSoFar < numWeedsUntilRequest)
                {
                    return false;
                }

                // Don't create new weed request if there's already an ongoing weed request!
                if (villagerManager.villagers.Where(v => v.request is RequestWeedPull).Any()) {
                    return false;
                }

                RequestWeedPull weedRequest = new RequestWeedPull(request);

                // Snapshots the current weeds_pulled stat so progress is measured from this point
                // rather than from total lifetime pulls.
                GameStat weedsPulledStat = GameStats.GetStat("weeds_pulled");
                int weedsPulledCache = 0; //if the stat somehow becomes null, this will count 0, ensuring a valid request.
                if (weedsPulledStat != null)
                {
                    weedsPulledCache = weedsPulledStat.value;
                }


                weedRequest.startingWeedPullAmount = weedsPulledCache; 
                // Integer range with exclusive maximum: with threshold 10 and 25 pulled so far, it
                // requires 10 to 24 more weeds.
                weedRequest.weedsRequired = Random.Range(numWeedsUntilRequest, totalWeedsPulledSoFar);

                SetRequest(weedRequest);

                return true;
            }

            // Reached by kinds with no branch above and by furniture when designs are locked.
            WSDebug.Log("Request for " + fromVillager.name + " was a new type: " + requestType);

            return false;
        }

        /// <summary>
        /// Chooses a tier by weighted random among unlocked tiers, or null when there are none.
        /// </summary>
        private RequestListTier GetTierRequestList(VillagerData fromVillager) {
            if (fromVillager.requestTiers.Count == 0) {
                return null;
            }

            // This is debug development only override for forcingselecting a tier
            IEnumerable<RequestListTier> forceTier = fromVillager.requestTiers.Where(tier => tier.debugOverrideForce);
            // Editor-only: a tier flagged debugOverrideForce is always returned first.
            if (forceTier.Any() && Application.isEditor)
            {
                return forceTier.ToArray()[0];
            }

            List<RequestListTier> availableTiers = fromVillager.requestTiers.Where(tier => tier.IsUnlocked()).ToList();

            if(!availableTiers.Any()) {
                return null;
            }

            List<float> chances = availableTiers.Select(tier => tier.chanceToRequest).ToList();
            float total = 0;
            for(int i = 0; i < chances.Count; i ++) {
                total += chances[i];
            }

            // Same subtract-until-below pick as request kinds. For chances 1 and 3, the total is
            // 4, and a roll of 2.5 skips the first (left 1.5) and returns the second.
            float value = UnityEngine.Random.Range(0, total);
            for (int j = 0; j < availableTiers.Count; j++)
            {
                if (value < availableTiers[j].chanceToRequest) {
                    return availableTiers[j];
                } else {
                    value -= availableTiers[j].chanceToRequest;
                    continue;
                }
            }

            // failsafe, shouldn't need to get here
            return availableTiers.OrderByDescending(tier => tier.chanceToRequest).ToArray()[0];
        }

        /// <summary>
        /// Finds the in-progress delivery addressed to this villager.
        /// </summary>
        public RequestDelivery GetDeliveryFor(VillagerData villager) {
            // Exact type comparison, so only plain RequestDelivery instances count here.
            IEnumerable<VillagerData> currentDeliveries = villagerManager.villagers.Where(v => v.request != null && v.request.GetType() == typeof(RequestDelivery));

            if(!currentDeliveries.Any()) {
                return null;
            }

            // Only InProgress deliveries count, so generated but not yet accepted deliveries are
            // not found.
            List<VillagerData> villagers = currentDeliveries.Where(o => ((RequestDelivery)o.request).recipient == villager.name.ToLowerInvariant() && o.request.status == RequestStatus.InProgress ).ToList();
            if(villagers.Count > 1) {
                Debug.LogError("More than one delivery for villager: " + villager?.ToString());
            }

            // When several match, the error is logged and the first is returned.
            return villagers.Count == 0 ? null : villagers[0].request as RequestDelivery;
        }

        /// <summary>
        /// Validates a player creation against a furniture request and moves it to placement. It
        /// fails on too little time or too few pieces, or when too few counted pieces use the
        /// required resource; on success it sets the cash reward from the creation's cost.
        /// </summary>
        public DialogAction.Result Complete(Request request, GameObject customCreation) {
            string guid = customCreation.GetComponent<Item>().guid;
            WUserCreatedObject userCreation = Globals.contentManager.customContentLookup.Find(guid);
            // Both limits must be met: with defaults at least 300 time units and at least 5 recipe
            // entries.
            if (userCreation.data.timeSpent < minutesRequiredCraftable * 60.0f || userCreation.data.recipe.Length < piecesRequiredCraftable) {
                return DialogAction.Result.fail_time;
            }

            RequestCreation castRequest = request as RequestCreation;
            if (castRequest.requiredResourceType != Item.ResourceType.None)
            {
                float totalWoodMatch = 0;
                float totalMatchCheck = 0;

                GameObject ingredient = null;

                foreach (WObjectIngredientData piece in userCreation.data.recipe) {
                    ingredient = Globals.contentManager.Search(piece.guid);
                    if (!ingredient) {
                        Debug.LogError("Tried to complete a request but could not find ingredient piece in content manager");
                        return DialogAction.Result.fail_item;
                    }

                    // populates a hashmap of material color type and its associated resource type
                    if (materialResourceLookup == null)
                    {
                        materialResourceLookup = new Dictionary<Material, Item.ResourceType>();
                        foreach (MaterialResource mr in materialResources)
                        {
                            if (!materialResourceLookup.ContainsKey(mr.material))
                            {
                                materialResourceLookup.Add(mr.material, mr.resource);
                            }
                        }
                    }

                    ItemMakerPiece piece2 = ingredient.GetComponent<ItemMakerPiece>();

                    // Pieces whose material is missing from the lookup are logged and counted in
                    // neither total.
                    if(!materialResourceLookup.ContainsKey(piece2.material)) {
                        WSDebug.LogWarning("Failed lookup of resource for material",ingredient);
                    } else {
                        if (materialResourceLookup[piece2.material] == castRequest.requiredResourceType)
                        {
                            // this piece is the right material
                            totalWoodMatch++;
                        }

                        // patterns don't count into the total percent match
                        // (they can be made of metal too)
                        if (typeof(Pattern) != piece2.GetType())
                        {
                            totalMatchCheck++;
                        }
                    }
                }

                if (totalWoodMatch / totalMatchCheck < typePercentRequired)
                {
                    // failure, they didn't match enough of the right pieces
                    return DialogAction.Result.fail_item;
                }
            }

            // The request waits for the creation to be placed before it can be finished with the
            // other Complete overload.
            request.status = RequestStatus.WaitingForPlacement;
            (request as RequestCreation).madeObjectId = guid;

            RequestCreation rc = (request as RequestCreation);

            // Cash paid is the creation's cost times the multiplier, rounded; a cost of 40 pays 50
            // at 1.25.
            request.cashReward = Mathf.RoundToInt(userCreation.CalculateCost() * creationRewardMultiplier);

            if (rc.outdoorObject)
            {
                return DialogAction.Result.placement_outdoors;
            }

            return DialogAction.Result.placement;
        }

        /// <summary>
        /// Pays out a finished request and clears it from the giver. The result is special_reward
        /// for a newly unlocked special reward, succeeded when no item was given, and rewarded
        /// otherwise.
        /// </summary>
        public DialogAction.Result Complete(Request request, Villager receiver, Avatar avatar) {
            avatar.inventory.Add(cashResource,request.cashReward);

            VillagerData toUpdate = receiver.villagerData;
            // For deliveries the reward goes to the giver's data, while the recipient also gains
            // relationship and a happy mood.
            if(request is RequestDelivery) {
                toUpdate = villagerManager.Find(request.giver);
                receiver.villagerData.IncreaseRelationship("player");
                receiver.SetMood(Emotion.happy);
            }


            bool unlockedItem = false;
            UnityEngine.GameObject itemReward = null;
            if (!string.IsNullOrEmpty(request.reward))
            {
                if (request.specialReward)
                {
                    GameObject reward = Globals.contentManager.Search(request.reward);

                    // Special reward guids may also be blueprint ids, so the blueprint list is
                    // searched when the content manager has no match.
                    if (!reward)
                    {
                        IEnumerable<GameObject> blueprint = allBlueprints.items.Where(bp => bp.GetComponent<MakerBlueprint>().id == request.reward);
                        if(blueprint.Any()) {
                            reward = blueprint.ToList()[0];
                        }
                    }

                    if(!toUpdate.specialRewards) {
                        itemReward = null;
                        WSDebug.LogWarning("Trying to give a special reward, no prefab found and special rewards list is empty. Nulling reward", null);
                    } else {
                        foreach(RequestSpecialReward possibleReward in toUpdate.specialRewards.rewards) {
                            if(possibleReward.item == reward) {
                                // Unlock rewards already present in progressTracker give a random
                                // shared reward instead; otherwise they are marked "true" and
                                // reported as special_reward.
                                if(possibleReward.isUnlock) {
                                    if(progressTracker.Get(request.reward) != "null") {
                                        GameObject itemToGive = rewards[UnityEngine.Random.Range(0, rewards.Count)].GetRandom();
                                        if(itemToGive == null) {
                                            Debug.LogError("Null reward found!");
                                        }
                                        itemReward = itemToGive;
                                    } else {
                                        progressTracker.Set(request.reward, "true");
                                        unlockedItem = true;
                                    }
                                } else {
                                    itemReward = reward;
                                }
                            }
                        }
                    }
                }
                else
                {
                    itemReward = UnityEngine.GameObject.FindObjectOfType<ContentManager>().Search(request.reward);
                }

                // With a full inventory the item is dropped, and the result becomes succeeded
                // rather than rewarded.
                if(itemReward && !avatar.inventory.HasSpace(itemReward)) {
                    itemReward = null;
                } else if(itemReward) {
                    avatar.inventory.Add(itemReward, 1);
                }
            }

            toUpdate.IncreaseRelationship("player");

            if (!String.IsNullOrEmpty(request.statIncrement))
            {
                GameStats.IncrementStat(request.statIncrement, 1);
            }


            // The first entry is the requested item itself, as added before its ingredients when
            // the request was built.
            if (request is RequestItemMultiple && (request as RequestItemMultiple).unlockFirstItemOnComplete)
            {
                progressTracker.Set((request as RequestItemMultiple).items[0].key, "true");
            }

            GameObject villagerGo = GameObject.Find(toUpdate.name);
            if(villagerGo) {
                villagerGo.GetComponent<Villager>().SetMood(Emotion.happy);
            }

            // Settings attached by AddDeliveryRequest are incremented when the request completes.
            if (request.instanceSetting != null)
            {
                SettingChange settingChange = new SettingChange();
                settingChange.settingName = request.instanceSetting;
                settingChange.increment = true;

                instanceSettings.Set(settingChange);
            }


            // Completed creation requests are recorded so later furniture picks can skip recent
            // designs and basic designs already done.
            RequestCreation asCreationRequest = request as RequestCreation;
            if(asCreationRequest != null) {
                toUpdate.status.saveData.AddCompletedRequest(asCreationRequest);
            }

            toUpdate.request = null;
            // Stamps the villager passed in; for deliveries that is the recipient, while the
            // giver's request is the one cleared.
            receiver.villagerData.status.saveData.lastDayRequested = Globals.gameWorldPlayTime;

            GameStats.IncrementStat("requests_completed", 1);

            if(!String.IsNullOrEmpty(requestCompletedAudio)) {
                Globals.audioManager.PlaySound(requestCompletedAudio, Avatar.player0.transform.position, false);
            }


            if (unlockedItem) {
                return DialogAction.Result.special_reward;
            } else if(!itemReward) {
                return DialogAction.Result.succeeded;
            } else {
                return DialogAction.Result.rewarded;
            }
        }

        /// <summary>
        /// Marks the start of the deadline; ProgressTimes only ages requests that have a startDay
        /// other than -1.
        /// </summary>
        public void RequestAccepted(Request request) {
            request.startDay = Globals.gameWorldPlayTime;
            request.status = RequestStatus.InProgress;
            if(!String.IsNullOrEmpty(requestAcceptedAudio)) {
                Globals.audioManager.PlaySound(requestAcceptedAudio, Avatar.player0.transform.position, false);
            }
        }

        /// <summary>
        /// Creates a scripted delivery with fixed amount 1 and cash 2. It is stored already
        /// InProgress on the giver, so GetDeliveryFor sees it immediately; it skips the random
        /// rolls and sets no item reward.
        /// </summary>
        public Request AddDeliveryRequest(VillagerData fromVillager, VillagerData toVillager, GameObject toDeliver, string instanceSetting = "") {
            Request currentToLocalRequest = toVillager.request;
            RequestDelivery returnRequestCheck = GetDeliveryFor(toVillager);
            RequestDelivery deliveryRequest = new RequestDelivery();
            deliveryRequest.giver = fromVillager.name.ToLowerInvariant();
            deliveryRequest.recipient = toVillager.name.ToLowerInvariant();
            deliveryRequest.itemGuid = toDeliver.GetComponent<ItemBase>().guid;
            deliveryRequest.status = RequestStatus.InProgress;
            deliveryRequest.amount = 1;
            deliveryRequest.cashReward = 2;

            if(instanceSetting != "") {
                deliveryRequest.instanceSetting = instanceSetting;
            }
            
            fromVillager.request = deliveryRequest;
            return deliveryRequest;
        }

        /// <summary>
        /// Ages accepted requests. With start 10 and duration 6, day 17 marks TimeLapsed, and after
        /// day 20 the request is removed.
        /// </summary>
        public void ProgressTimes() {
            List<VillagerData> activeRequests = villagerManager.villagers.Where(v => v.request != null)
                .ToList();
            foreach(var request in activeRequests) {
                if(request.request.startDay != -1) {
                    int current = _worldTime.GetPlaytimeGameDays();
                    if(current > request.request.startDay + request.request.duration) {
                        request.request.status = RequestStatus.TimeLapsed;
                    }

                    if(current > request.request.startDay + request.request.duration+4) {
                        request.request = null;
                    }
                }
            }
        }

        /// <summary>
        /// Removes every request already marked TimeLapsed.
        /// </summary>
        public void ClearElapsed() {
            IEnumerable<VillagerData> elapsedRequests =
                villagerManager.villagers.Where(v => v.request != null && v.request.status == RequestStatus.TimeLapsed);

            if(elapsedRequests.Any()) {
                foreach(VillagerData elapsed in elapsedRequests) {
                    elapsed.request = null;
                }
            }
        }

        /// <summary>
        /// Clears requests for residents and permanent residents. With -1 and 3 days between, they
        /// become eligible once play days reach 2.
        /// </summary>
        public void ResetRequests(bool setNew = true) {
            foreach(VillagerData villager in villagerManager.villagers.Where(v => v.resident || v.permanentResident)) {
                villager.request = null;
                villager.status.saveData.lastDayRequested = -1;
            }

            if(setNew) {
                SetupRequests();
            }

        }

        /// <summary>
        /// Decides whether an item can be requested now, or on overrideDay when given. It is based
        /// on growth season, insect or fish season, ingredient availability for craftables, and
        /// finally the required setting.
        /// </summary>
        public bool IsRequestable(GameObject item, int overrideDay = -1) {

            if(!item) {
                Debug.LogWarning("Tried to get requestable on null item");
                return false;
            }

            ItemBase itemBase = item.GetComponent<ItemBase>();

            // Requestable if it grows in this season
            if(itemBase.grownFrom) {
                PlantBase plantComponent = itemBase.grownFrom.GetComponent<PlantBase>();
                if(plantComponent != null) {
                    // Plants must be in season both on the check day and on the day they would be
                    // harvestable. For example, day 25 with harvest age 8 also checks the season
                    // of day 33.
                    Season seasonCheckDay = overrideDay == -1 ? _worldInfo.season : _worldInfo.GetSeasonFromDay(overrideDay);
                    if(plantComponent.activeSeasons.Contains(seasonCheckDay)) {
                        int daysCheckDay = overrideDay == -1 ? _worldTime.GetPlaytimeGameDays() : overrideDay;
                        int checkGrownDay = daysCheckDay + plantComponent.harvestAge;
                        Season seasonGrownDay = _worldInfo.GetSeasonFromDay(checkGrownDay);
                        if(plantComponent.activeSeasons.Contains(seasonGrownDay)) {
                            return true;
                        }
                    }
                }

                // Trees are checked against the current season only, whatever overrideDay is.
                TreeComponent tree = itemBase.grownFrom.GetComponentInChildren<TreeComponent>();

                if(tree && tree.activeSeasons.Contains(_worldInfo.season)) {
                    return true;
                }

                // Grown items stop here and skip the requiredBeforeRequestable check below.
                return false;
            } else {
                Insect insectComponent = item.GetComponent<Insect>();
                if(insectComponent) {
                    if(insectComponent.seasons.Contains(_worldInfo.season)) {
                        return true;
                    } else {
                        return false;
                    }
                }

                FishVariant fishComponent = item.GetComponent<FishVariant>();
                if(fishComponent) {
                    if(fishComponent.spawnCriteria.seasons.Contains(_worldInfo.season)) {
                        return true;
                    } else {
                        return false;
                    }
                }

                // Craftables are requestable only if every ingredient is, checked recursively with
                // the current day.
                CraftableInfo craftableComponent = item.GetComponent<CraftableInfo>();
                if(craftableComponent) {
                    foreach(ObjectAmount subItem in itemBase.costs) {
                        if(!IsRequestable(subItem.item)) {
                            return false;
                        }
                    }
                }
            }



            // Check for required before requestable in case none of the above were true
            if(!String.IsNullOrEmpty(itemBase.requiredBeforeRequestable.setting)) {
                bool settingsCheck = instanceSettings.Check(itemBase.requiredBeforeRequestable);
                return settingsCheck;
            }


            return true;
        }

        /// <summary>
        /// Returns a random recipe whose ingredients are available, with a flag set when they are
        /// only available on a later check day; null when none qualify.
        /// </summary>
        Tuple<GameObject,bool> GetRecipeItem(bool checkItemIsUnlocked) {
            List<GameObject> recipeRequestPool = new List<GameObject>(recipeRequestItems.items);
            if(checkItemIsUnlocked) {
                recipeRequestPool = recipeRequestPool.Where(i => progressTracker.Get(i.GetComponent<Item>().guid) == "true").ToList();
            }

            if(recipeRequestPool.Count == 0) {
                return null;
            }

            // Copy kept so removals from the pool do not disturb iteration and the second pass can
            // start from the full list.
            List<GameObject> preCheckList = new List<GameObject>(recipeRequestPool);

            // First filter any requests that have items that are not currently requestable
            // AKA they sell seasonal components
            foreach(GameObject recipe in preCheckList) {
                ItemBase recipeBase = recipe.GetComponent<ItemBase>();
                foreach(ObjectAmount item in recipeBase.costs) {
                    if(!IsRequestable(item.item)) {
                        recipeRequestPool.Remove(recipe);
                        break;
                    }
                }
            }

            bool requestAwaitingGrow = false;

            // Secondly, check if any are requestable if they grow overnight
            if(recipeRequestPool.Count == 0) {
                // The later check day is playDays + (playDays % 30) + 1; for 47 play days that is
                // 47 + 17 + 1 = 65.
                int currentDay =  _worldTime.GetPlaytimeGameDays() %30;
                recipeRequestPool = new List<GameObject>(preCheckList);
                foreach(GameObject recipe in preCheckList) {
                    ItemBase recipeBase = recipe.GetComponent<ItemBase>();
                    foreach(ObjectAmount item in recipeBase.costs) {
                        if(!IsRequestable(item.item,_worldTime.GetPlaytimeGameDays() + currentDay + 1)) {
                            recipeRequestPool.Remove(recipe);
                            break;
                        }
                    }
                }

                if(recipeRequestPool.Count == 0) {
                    return null;
                } else {
                    requestAwaitingGrow = true;
                }
            }

            return new Tuple<GameObject, bool>(recipeRequestPool[UnityEngine.Random.Range(0, recipeRequestPool.Count)], requestAwaitingGrow);
        }

        /// <summary>
        /// Returns the slowest grow time among an item's direct ingredients, or 0 when none are
        /// grown. For example, ingredients with harvest age 4 and tree regrow 7 give 7; flower time
        /// counts only when a tree is found.
        /// </summary>
        int GetLongestGrowTime(ItemBase item) {
            int additionalHarvestTime = 0;
            foreach (ObjectAmount subItem in item.costs)
            {
                ItemBase subItemBase = subItem.item.GetComponent<ItemBase>();
                GameObject grownFrom = subItemBase.grownFrom;
                if (subItemBase.grownFrom)
                {
                    PlantBase plantComponent = grownFrom.GetComponent<PlantBase>();
                    if (plantComponent && plantComponent.harvestAge > additionalHarvestTime)
                    {
                        additionalHarvestTime = plantComponent.harvestAge;
                    }

                    TreeComponent tree = grownFrom.GetComponentInChildren<TreeComponent>();
                    if (tree)
                    {
                        if (tree.regrowDays > additionalHarvestTime)
                        {
                            additionalHarvestTime = tree.regrowDays;
                        }

                        FlowerBase flower = grownFrom.GetComponent<FlowerBase>();
                        if (flower && flower.growTime > additionalHarvestTime)
                        {
                            additionalHarvestTime = flower.growTime;
                        }
                    }
                }
            }
            return additionalHarvestTime;
        }
    }
}
