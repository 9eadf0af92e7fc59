/*
 * Runs scripted story beats. One persistent instance maps string ids to UnityEvents set in the
 * inspector, and TriggerEvent records the sending object before it fires the event for an id. The
 * public handler methods read that recorded sender and do one of three things: spawn a cutscene
 * prefab and call StartCutscene on it, read or write flags in Globals.instanceSettings, or
 * complete quests through the player avatar. Handlers such as the pickups and the house cutscenes
 * use lastSender, so they act on the right object only when TriggerEvent reaches them.
 * TriggerEvent itself only works after Start has built the lookup.
 */
using Dallalor.Character;
using Dallalor.Core.DataObjects;
using Dallalor.Core;
using Dallalor.Cutscenes;
using Dallalor.Player;
using Dallalor.World;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Events;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Quests
{

    public class NarrativeManager : MonoBehaviour
    {
        /// <summary>
        /// Pairs of id and UnityEvent. Start copies them into _lookup, so each id must be unique; a
        /// repeated id makes Dictionary.Add throw, and the entries after it are not registered.
        /// </summary>
        [SerializeField] private List<StringEvent> events = null;
        private Dictionary<string, UnityEvent> _lookup;
        /// <summary>
        /// Set in Awake by the copy that survives the duplicate check.
        /// </summary>
        public static NarrativeManager instance;
        [HideInInspector] public CutsceneTemplate activeCutscene;

        [SerializeField] private VillagerManager _villagerManager = null;
        [SerializeField] private VillagerData firstVillager;
        [SerializeField] private WorldTime worldTime = null;
        /// <summary>
        /// Object that sent the most recent TriggerEvent. Handlers use it as the item to pick up or
        /// as the place to spawn a cutscene, so it still holds the previous sender, or null, when a
        /// handler is called some other way.
        /// </summary>
        private GameObject lastSender;

        [Header("Cutscenes")]
        [SerializeField] private GameObject csfirstHouseRenovated;
        [SerializeField] private GameObject csfirstHouseRenovatedShopKeeperChat;
        [SerializeField] private GameObject csSecondHouseRenovated;
        [SerializeField] private GameObject csFirstVillagerMoveIn;
        [SerializeField] private GameObject csBuildersHutComplete;
        [SerializeField] private GameObject csFirstHouseBuilt;
        [SerializeField] private GameObject csMineLantern;
        [SerializeField] private GameObject csFisherIntro;
        [SerializeField] private GameObject csScarf;

        [Header("Initial Requests")]
        public GameObject firstRequestsItem0;
        public GameObject firstRequestsItem1;
        public GameObject brokenChairRequiredResource;

        /// <summary>
        /// Target value of the first stat check in stage plantTreesStatStage. For example, if that
        /// stage checks a stat against 10, this returns 10. plantFlowersAmount reads the same quest
        /// and differs only in the stage index.
        /// </summary>
        public int plantTreesAmount {
            get {
                return plantTreeQuest.stages[plantTreesStatStage].statsToCheck[0].value;
            }
        }
        public int plantFlowersAmount {
            get {
                return plantTreeQuest.stages[plantFlowersStatStage].statsToCheck[0].value;
            }
        }
        /// <summary>
        /// Amount of the first required object at stage benchQuestAmountStage of benchQuest.
        /// </summary>
        public int benchQuestAmount {
            get {
                return benchQuest.stages[benchQuestAmountStage].requiredObjects[0].amount;
            }
        }
    
        public GameObject piecePackEventPrefab;

        [Header("Bridge placement")]
        [SerializeField] private Quest introQuest;
        [SerializeField] private int bridgePlaceQuestStage;
        [SerializeField] private GameObject csBridgePlaced;
        [SerializeField] private Quest stairsQuest;

        [Header("House Built")]
        [SerializeField] private int houseBuiltQuestStage;
        [SerializeField] private Quest brokenPickaxeQuest;

        [SerializeField] private Quest plantTreeQuest;
        [SerializeField] private int plantTreesStatStage;
        [SerializeField] private int plantFlowersStatStage;

        public int bridgePlankAmount;

        [SerializeField] private Quest benchQuest;
        [SerializeField] private int benchQuestAmountStage;

        private void Awake()
        {
            // Keeps a single instance across scene loads. A second copy, for example one created
            // when the scene holding this object is loaded again, destroys itself before it can
            // replace instance.
            if(FindObjectsOfType<NarrativeManager>().Length > 1){
                Destroy(gameObject);
                return;
            }

            DontDestroyOnLoad(gameObject);
            instance = this;
        }

        private void Start()
        {
            // The lookup is built here, not in Awake, so a TriggerEvent call that runs before
            // Start finds _lookup still null.
            _lookup = new Dictionary<string, UnityEvent>();
            foreach(var ev in events)
            {
                _lookup.Add(ev.id, ev.events);
            }
        }

        public void TriggerEvent(string eventID, GameObject sender)
        {
            // An unknown id is logged with the sender as context and nothing else happens. The
            // message reads sender.name, so a null sender throws here.
            if(!_lookup.ContainsKey(eventID))
            {
                Debug.LogError("Could not trigger narrative event with id: " + eventID + " from sender: " + sender.name, sender);
                return;
            }
            
            // Stored before Invoke so that every listener of this event sees the current sender in
            // lastSender.
            lastSender = sender;
            _lookup[eventID].Invoke();
        }

        public void PickupIntroScarf()
        {

            // With a full inventory the player only gets a thought bubble, and the sender object
            // is not added.
            if(!Avatar.player0.inventory.HasSpace())
            {
                Avatar.player0.hud.ShowThought(UI_HUDMessages.ThoughtType.Generic, lastSender, Loc.Translate("inventory_full"));
                return;
            }

            Avatar.player0.inventory.Add(lastSender, 1, true);
        }

        public void PickupIntroPickaxe()
        {

            if(!Avatar.player0.inventory.HasSpace())
            {
                Avatar.player0.hud.ShowThought(UI_HUDMessages.ThoughtType.Generic, lastSender, Loc.Translate("inventory_full"));
                return;
            }
            
            Avatar.player0.inventory.Add(lastSender, 1, true);
            
            // The thought follows a successful add only, because a full inventory has already
            // returned above.
            Avatar.player0.hud.ShowThought(UI_HUDMessages.ThoughtType.Generic, lastSender, Loc.Translate("thought_broken_pickaxe"));

            // Completes the quest only while it is at stage 0, so a later pickup does not advance
            // it again.
            if(brokenPickaxeQuest.stage == 0){
                StartCoroutine(Avatar.player0.CompleteQuest(brokenPickaxeQuest));
            }
        }

        public void HouseRenovated(bool secondHouse)
        {
            CutsceneHouseRenovated(secondHouse);
        }

        private void CutsceneHouseRenovated(bool secondHouse)
        {
            if(!secondHouse)
            {
                // The cutscene is spawned as a child of the sender and then detached, which keeps
                // the world pose it took relative to the sender. The second-house cutscene takes
                // only the sender's position, with identity rotation.
                GameObject instance = Instantiate(csfirstHouseRenovated, lastSender.transform);
                instance.transform.SetParent(null);
                instance.GetComponent<CutsceneTemplate>().StartCutscene();
                return;
            }

            GameObject instanceSh = Instantiate(csSecondHouseRenovated, lastSender.transform.position, Quaternion.identity);
            instanceSh.GetComponent<CutsceneTemplate>().StartCutscene();
        }

        public void CutsceneAfterFirstRenovation()
        {
            GameObject instance = Instantiate(csfirstHouseRenovatedShopKeeperChat);
            instance.GetComponent<CutsceneTemplate>().StartCutscene();
        }

        public void BridgePlacedCutscene()
        {
            // Fires only while the intro quest is at the bridge stage; bridges placed at any other
            // stage do nothing here.
            if(introQuest.stage == bridgePlaceQuestStage)
            {
                GameObject instance = Instantiate(csBridgePlaced);
                instance.GetComponent<CutsceneTemplate>().StartCutscene();
            }
        }

        public void DialogAfterFirstBridge(){
            StartCoroutine(DialogAfterFirstBridgeWait());
        }

        private IEnumerator DialogAfterFirstBridgeWait() {
            // Polls once per frame until the player's current interaction target is the player
            // object itself. It then finds a GameLocation in the scene and starts the "carpenter"
            // villager's forced dialog.
            while (Avatar.player0.currentInteractObject != Avatar.player0.gameObject){
                yield return null;
            }
            FindObjectOfType<GameLocation>().FindVillager("carpenter").GetComponent<Villager>().StartForcedDialog(Avatar.player0, "first_bridge_made");
        }

        public void CutsceneMoveFirstVillagerIn()
        {
            // The house_2_id setting names the building firstVillager moves into, and the same id
            // locates the House where the cutscene spawns.
            string house = Globals.instanceSettings.Get("house_2_id");
            
            // Move villager in
            _villagerManager.MoveVillagerInToHome(firstVillager, house);

            // Unlock him
            firstVillager.status.saveData.unlocked = true;
            firstVillager.IncreaseRelationship("player");
            
            // Spawn cutscene
            House[] houses = FindObjectsOfType<House>();
            // Takes the first House whose buildingID equals the setting. If none matches, indexing
            // the empty list throws after the move-in and unlock steps above have already run.
            House vilHouse = houses.Where(h => h.buildingID == house).ToList()[0];

            GameObject instance = Instantiate(csFirstVillagerMoveIn, vilHouse.transform.position, Quaternion.identity);
            instance.GetComponent<CutsceneTemplate>().StartCutscene();
        }

        public void CutsceneIntroduceBuildersHut()
        {
            GameObject buildersHut = GameObject.Find("BuildersHut");
            GameObject instance = Instantiate(csBuildersHutComplete, buildersHut.transform.position, Quaternion.identity);
            instance.GetComponent<CutsceneTemplate>().StartCutscene();
        }

        public void CutsceneFirstHouseBuildComplete()
        {
            // Only acts while the intro quest is at its house-built stage, so any other house
            // completion returns without changes.
            if(introQuest.stage != houseBuiltQuestStage){
                return;
            }
            // Find resident 1 and move in, start cutscene
            VillagerData resident1 = _villagerManager.Find(Globals.instanceSettings.Get("first_house_resident"));
            // Passes the previous playtime day as an invariant-culture string; for example, on day
            // 5 it passes "4".
            resident1.SetHome((worldTime.GetPlaytimeGameDays() - 1).ToString(CultureInfo.InvariantCulture));
            resident1.status.saveData.movingStatus = VillagerSaveData.MovingStatus.Pending;
            resident1.status.saveData.unlocked = true;
            resident1.IncreaseRelationship("player");
            Globals.instanceSettings.Set("first_built_house_move_complete", "true");


            // Open cutscene
            GameObject instance = Instantiate(csFirstHouseBuilt, lastSender.transform.position, Quaternion.identity);
            instance.GetComponent<CutsceneTemplate>().StartCutscene();
        }

        public void SetPickaxeReadyDay()
        {
            // Stores tomorrow's playtime day; for example, on day 3 it stores "4". A QuestStage
            // whose unlocksOnDaySetting names this key is not completable in
            // QuestList.IsCompletable until GetPlaytimeGameDays reaches 4.
            Globals.instanceSettings.Set("pickaxe_complete_day", (worldTime.GetPlaytimeGameDays() + 1).ToString(CultureInfo.InvariantCulture));
        }

        public void MineLanternCutscene()
        {
            GameObject instance = Instantiate(csMineLantern, Vector3.zero, Quaternion.identity);
            instance.GetComponent<CutsceneTemplate>().StartCutscene();
        }

        public void FisherIntroCutscene()
        {
            GameObject instance = Instantiate(csFisherIntro, Vector3.zero, Quaternion.identity);
            instance.GetComponent<CutsceneTemplate>().StartCutscene();
        }

        public void SetupSpruceUpQuestVillager()
        {
            // Candidates are the resident villagers, minus the one whose name exactly equals
            // brokenchair_requester. If several match, only the first is removed.
            List<VillagerData> options = _villagerManager.villagers.Where(vil => vil.resident).ToList();
            IEnumerable<VillagerData> removeOption = options.Where(vil => vil.name == Globals.instanceSettings.Get("brokenchair_requester"));
            if(removeOption.Any())
            {
                options.Remove(removeOption.ToList()[0]);
            }

            if(options.Count == 0)
            {
                Debug.LogError("Couldn't set up Spruce Up quest: No villagers");
                return;
            }
            // With int arguments, Random.Range excludes the upper bound, so the index always lies
            // within the list. The chosen name is stored lower-cased.
            Globals.instanceSettings.Set("spruceup_requester", options[Random.Range(0, options.Count)].name.ToLowerInvariant());
        }

        public void StairsPlaced()
        {
            // The stairs_placed flag limits the quest completion to the first placement.
            if(Globals.instanceSettings.Get("stairs_placed") != "true")
            {
                Globals.instanceSettings.Set("stairs_placed", "true");
                // The coroutine runs on the avatar, not on this object.
                Avatar.player0.StartCoroutine(Avatar.player0.CompleteQuest(stairsQuest));
            }
        }

        public void ScarfCutscene()
        {
             GameObject instance = Instantiate(csScarf, Vector3.zero, Quaternion.identity);
            instance.GetComponent<CutsceneTemplate>().StartCutscene();
        }

        public void IntroducePiecePacks()
        {
            // The method reads introduced_piece_packs but never sets it, so each call made while
            // the flag is not "true" spawns and triggers another event.
            if(Globals.instanceSettings.Get("introduced_piece_packs") != "true"){
                GameEvent instance = Instantiate(piecePackEventPrefab).GetComponent<GameEvent>();
                instance.transform.SetParent(null);
                instance.gameObject.SetActive(true);
                instance.TriggerEvents();
            }
        }
    }
}
