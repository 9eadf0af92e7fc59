/*
 * Runs one house through its life: placement, timed construction, completion, ruin and
 * donation-box renovation, exterior patterns, and demolition with a partial refund. Place records
 * a new building and then does one of two things: it charges the avatar and starts the build, or,
 * during initial town setup, it shows the house complete or ruined straight away. SettingsLoaded
 * later rebuilds the same visible state from the "House:" settings and the stored placement day.
 * Visibility works by switching lists of GameObjects on and off, and ShowConstruction always calls
 * HideRuined first. Progress flags are shared with other systems through the instanceSettings
 * string store, where values are compared as strings such as "true" and "null".
 */
using UnityEngine;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using System.Collections;
using System.Collections.Generic;
using Dallalor.Character;
using Dallalor.UI;
using Dallalor.Player;
using FMODUnity;
using System.Linq;
using Dallalor.Quests;
using System.Globalization;
using Dallalor.Building;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.World
{
    public class House : MonoBehaviour
    {
        [SerializeField] private int buildDays = 3; //Number of days it takes to build this house
        [SerializeField] private BuildingsList buildingList;
        [SerializeField] private ItemSettings settings;
        [SerializeField] private SettingsList instanceSettings;
        [SerializeField] private WorldTime worldTime;
        [SerializeField] private VillagerManager villagerManager;
        /// <summary>
        /// Gets a fresh GUID in Place or is restored from "House:id" in SettingsLoaded, and keys
        /// the buildings list, the door's location data, resident lookups and the shared progress
        /// flags.
        /// </summary>
        [HideInInspector] public string buildingID;
        [SerializeField] private GameLocationData locationDataTemplate;
        /// <summary>
        /// Found in Start and looked up again in Place, because Place can run for houses set up
        /// before Start.
        /// </summary>
        private GameLocation location;
        private ContentManager contentManager;
        public Door door;
        public GameObject interiorPrefab;
        public List<MeshRenderer> wallRenderers;
        public List<MeshRenderer> roofRenderers;
        public Pattern startingRoofPattern;
        public Pattern startingWallPattern;

        [Header("Construction Meshes")]
        [SerializeField] private List<GameObject> hiddenDuringConstruction;
        [SerializeField] private List<GameObject> visibleDuringConstruction;
        [SerializeField] private GameObject houseDirt;

        public HouseStyle houseStyle;

        [HideInInspector]public Pattern wallPattern;
        [HideInInspector]public Pattern roofPattern;

        [Header("Ruined Meshes")]
        [SerializeField] private List<GameObject> hiddenWhenRuined;
        [SerializeField] private List<GameObject> visibleWhenRuined;
        [SerializeField] private List<GameObject> ruinedLogs;
        [SerializeField] private BoxCollider ruinInteractor;
        [SerializeField] private GameObject donationBoxPrefab;
        /// <summary>
        /// Child object kept hidden until InteractAsRuin activates it and moves it under the
        /// location contents.
        /// </summary>
        [SerializeField] private GameObject donationBox;
        public List<ObjectAmount> donationRequirements;

        [Header("Intro")]
        [SerializeField] private GameObject lostScarfPrefab;
        [SerializeField] private Transform lostScarfLocator;
        [SerializeField] private TutorialStep tutorialRenovationDonationBox;

        [Header("Worker")]
        [SerializeField] private List<Transform> workerAttachPoints;
        [SerializeField] private GameObject workerPrefab;

        [HideInInspector]public Avatar avatar;

        [Header("Mailbox")]
        [HideInInspector]public string status = "building";
        public GameObject mailbox;
        public GameObject signPost;
        [SerializeField] private AnimationCurve mailboxAppearCurve;
        [SerializeField] private GameObject moveInFX;
        [SerializeField] private GameObject chimneyEffect;
        [SerializeField] private LightOnOff lightsOnOff;

        [Header("Demolishing")]
        [SerializeField]private GameObject demolishFXPrefab;
        private bool demolishing;
        [SerializeField] [EventRef] private string demolishAudioEvent;
        /// <summary>
        /// Fraction of the build cost returned on demolition, rounded up per item and for cash; at
        /// 0.6, a price of 250 returns 150.
        /// </summary>
        [SerializeField] private float demolishReturnMultiplier = .6f;
        [SerializeField] private GameObject cashPrefab;

        /// <summary>
        /// While set, PlacementStart and Place do nothing; Place clears it, so only the move that
        /// set it is skipped.
        /// </summary>
        [HideInInspector] public bool beingRepositioned;
        [HideInInspector] public bool inCutscene;

        /// <summary>
        /// Describes one required content by item type and variant; the copy constructor copies all
        /// four fields, including requirementMet.
        /// </summary>
        [System.Serializable]
        public class ContentsRequirement
        {
            public Item.Type type;
            public string variant;
            [HideInInspector]public bool requirementMet;
            public bool startsWith = true;

            public ContentsRequirement(ContentsRequirement copyFrom)
            {
                type = copyFrom.type;
                variant = copyFrom.variant;
                requirementMet = copyFrom.requirementMet;
                startsWith = copyFrom.startsWith;
            }
        }

        /// <summary>
        /// The mailbox and donation box start hidden; the mailbox comes back through SettingsLoaded
        /// for the player's home or through PlayerMoveIn.
        /// </summary>
        private void Start()
        {
            location = FindObjectOfType<GameLocation>();
            contentManager = FindObjectOfType<ContentManager>();
            
            mailbox.SetActive(false);
            donationBox.SetActive(false);
        }

        /// <summary>
        /// Hides the scaffolding and ruin visuals while a new house is being positioned.
        /// </summary>
        public void PlacementStart()
        {
            if (beingRepositioned)
                return;

            foreach(GameObject g in visibleDuringConstruction)
                g.SetActive(false);

            HideRuined();
        }

        /// <summary>
        /// A call with a single argument binds to this overload and is never treated as a ruined
        /// house.
        /// </summary>
        public void Place(bool initialTownSetup)
        {
            Place(initialTownSetup, false);
        }

        public void Place(bool initialTownSetup = false, bool ruinedHouse = false)
        {
            // A moved house keeps its ID and saved state, so nothing is re-registered or charged
            // again.
            if (beingRepositioned)
            {
                beingRepositioned = false;
                return;
            }

            location = FindObjectOfType<GameLocation>();

            buildingID = System.Guid.NewGuid().ToString();

            buildingList.BuildingAdded(buildingID, interiorPrefab.GetComponent<ItemBase>().guid, location.locationData.name);

            location.ItemPlaced(gameObject);

            // Detaches the dirt while keeping its world position, so it stays visible after the
            // house object is deactivated below.
            houseDirt.transform.SetParent(null, true);

            settings.Set("House:id", buildingID);

            if (!initialTownSetup)
            {
                // Stores the placement day; SettingsLoaded compares it against the current day and
                // buildDays to choose the construction stage.
                settings.Set("House:placed", worldTime.GetPlaytimeGameDays().ToString());

                ShowConstruction("started");

                ItemBase itemBase = GetComponent<ItemBase>();
                // Charges the item's price and each listed cost to the avatar, so avatar must be
                // assigned before Place runs.
                avatar.inventory.TakeCash(itemBase.price);
                foreach(ObjectAmount objAmount in itemBase.costs)
                    avatar.inventory.DecreaseItem(objAmount.item, objAmount.amount);

                // The builders stay busy until today plus buildDays, e.g. day 10 with 3 build days
                // stores 13.
                instanceSettings.Set("builders_free", (worldTime.GetPlaytimeGameDays() + buildDays).ToString());

                gameObject.SetActive(false);

                FindObjectOfType<BuildingPlacementHelper>().ShowConfirmDialog();

                //Check if buying first house
                if (instanceSettings.Get("day_after_first_house_placed") == "null")
                {
                    // Get returns "null" for an unset key, so only the first house ever placed
                    // records these two values.
                    instanceSettings.Set("day_after_first_house_placed", (worldTime.GetPlaytimeGameDays() + 1).ToString(CultureInfo.InvariantCulture));
                    instanceSettings.Set("first_placed_house_id", buildingID);
                }
            }
            else
            {
                // Houses from initial setup skip the timed build, so their door is configured here
                // rather than in SettingsLoaded.
                ConfigureDoor();
                
                if (ruinedHouse)
                {
                    ShowRuined();

                    // Each log is activated, moved under the location contents, dropped onto the
                    // navmesh near where it stands and registered as level content.
                    foreach(GameObject g in ruinedLogs)
                    {
                        g.SetActive(true);
                        g.transform.SetParent(location.contentsTransform);
                        g.transform.position = Globals.GetDropOnNavMeshPos(g.transform.position, 0, 4);
                        Globals.levelManager.AddToLevelContents(g);
                    }
                    
                    status = "ruined";
                    settings.Set("House:ruined", "true");
                }
                else
                {
                    HideRuined();
                    // Backdating the placement by 5 days makes the completion check in
                    // SettingsLoaded pass whenever buildDays is 5 or less.
                    settings.Set("House:placed", (worldTime.GetPlaytimeGameDays() - 5).ToString());
                 
                    ShowConstruction("complete");
                    status = "complete";
                }
                
                // SettingsLoaded turns the sign post back on once "house_properties_unlocked" is
                // "true".
                signPost.SetActive(false);
            }
        }

        /// <summary>
        /// Creates a separate copy of the location template for this house, so each door leads to
        /// its own interior. The copy is named by buildingID, so buildingID must be set before this
        /// runs. It links back to the current outdoor location and allows one villager.
        /// </summary>
        private void ConfigureDoor()
        {
            //Set up the door
            GameLocationData newLocationData = Instantiate(locationDataTemplate);
            newLocationData.villagersCanEquip = false;
            newLocationData.wondervilleLocation = false;
            newLocationData.name = buildingID;
            newLocationData.connectedLocation = FindObjectOfType<GameLocation>().locationData;
            newLocationData.interiorPrefab = interiorPrefab;
            newLocationData.maxVillagers = 1;
            door.location = newLocationData;
        }

        /// <summary>
        /// Rebuilds the house from its "House:" settings, whose keys arrive without the prefix. The
        /// "placed" case uses buildingID, so "id" has to be processed before it.
        /// </summary>
        public void SettingsLoaded()
        {
            foreach(KeyValuePair<string, string> setting in settings.GetComponentSettings("House"))
            {
                switch (setting.Key)
                {
                    case "id":
                        buildingID = setting.Value;
                        break;
                    case "wall":
                        // Both "wall" and "roof" go through LoadPattern, which picks the slot from
                        // the pattern's own area rather than from the key.
                        LoadPattern(setting.Value);
                        break;
                    case "roof":
                        LoadPattern(setting.Value);
                        break;
                    case "placed":
                        // For placement day 10 and 3 build days: day 10 shows "started", days
                        // 11–12 show "building", and day 13 onward is complete. int.Parse throws
                        // if the stored value is not an integer.
                        if (worldTime.GetPlaytimeGameDays() >= int.Parse(setting.Value) + buildDays)
                        {
                            status = "complete";
                            ShowConstruction("complete");

                            ConfigureDoor();

                            //If this is the first house built, don't let player enter it until they've moved out of their temp room
                            if (instanceSettings.Get("first_placed_house_id") == buildingID && instanceSettings.Get("first_built_house_move_complete") != "true")
                            {
                                // Disabling the door collider blocks entry, and the narrative
                                // event fires on every load until the move-out flag is "true".
                                door.GetComponent<BoxCollider>().enabled = false;
                                NarrativeManager.instance.TriggerEvent("first_house_completed", gameObject);
                            }
                        }
                        else if (worldTime.GetPlaytimeGameDays() >= int.Parse(setting.Value) + 1)
                        {
                            ShowConstruction("building");
                            status = "building";
                        }
                        else
                        {
                            ShowConstruction("started");
                            status = "building";
                        }

                        break;
                    case "ruined":
                        if (setting.Value == "true")
                            ShowRuined();
                        break;
                }
            }
            
            // At the player's home, villagers cannot interact with the door and the mailbox is
            // shown.
            if (instanceSettings.Get("player_home") == buildingID)
            {
                door.GetComponent<InteractableObject>().dontAllowVillagerInteractions = true;

                mailbox.SetActive(true);
            }

            VillagerData resident = villagerManager.GetResidentForBuilding(buildingID);
            if (resident)
            {
                // A resident who has not been seen recently and is not wandering counts as
                // indoors, so the lights and chimney turn on.
                if (resident.status.seenRecently == false && !resident.wandering)
                {
                    if (lightsOnOff)
                        lightsOnOff.someoneHome = true;

                    if (chimneyEffect)
                        chimneyEffect.SetActive(true);
               }
               else
               {
                    if (lightsOnOff)
                        lightsOnOff.someoneHome = false;
                    if (chimneyEffect)
                        chimneyEffect.SetActive(false);
                }

                //Check if time has passed and they're still in here
                if (resident.status.saveData.lastLocation == buildingID &&
                    resident.status.seenRecently == true)
                {
                    if (lightsOnOff)
                        lightsOnOff.someoneHome = true;

                    if (chimneyEffect)
                        chimneyEffect.SetActive(true);

                    StartCoroutine(CheckAtHome(resident));
                }
            }

            signPost.SetActive(instanceSettings.Get("house_properties_unlocked") == "true");
        }

        private IEnumerator CheckAtHome(VillagerData villager)
        {
            // Waits the resident's forget time plus 5 seconds, e.g. 35 s for a forget time of 30.
            yield return new WaitForSeconds(villager.status.forgetTime + 5);

            if (villager.status.saveData.lastLocation == buildingID && 
                villager.status.seenRecently == false && !villager.wandering)
            {
                if (lightsOnOff)
                    lightsOnOff.someoneHome = false;

                if (chimneyEffect)
                    chimneyEffect.SetActive(false);
            }
        }

        /// <summary>
        /// A missing id only logs a warning and leaves the current pattern in place. The slot is
        /// filled before SetPattern runs, so SetPattern finds no change, and loading neither bumps
        /// the stat nor stamps the resident's decoration day.
        /// </summary>
        private void LoadPattern(string id)
        {
            GameObject patternObject = contentManager.Search(id);
            if (!patternObject)
            {
                WSDebug.LogWarning("Couldn't find pattern: " + id + "\nBuilding:" + gameObject.name);
                return;
            }

            Pattern loadedPattern = patternObject.GetComponent<Pattern>();
            if (loadedPattern.area == PatternType.Exterior_Roof)
                roofPattern = loadedPattern;
            else
                wallPattern = loadedPattern;

            SetPattern(loadedPattern);
        }

        public void SetPattern(Pattern pattern, Avatar avatar = null)
        {
            // Only Exterior_Wall paints the wall renderers; every other area paints the roof
            // renderers.
            List<MeshRenderer> renderers = pattern.area == PatternType.Exterior_Wall ? wallRenderers : roofRenderers;
            foreach (MeshRenderer m in renderers)
                m.sharedMaterial = pattern.patternMaterial;

            Pattern previousPattern = roofPattern;
            if (pattern.area == PatternType.Exterior_Roof)
            {
                roofPattern = pattern;
            }
            else
            {
                previousPattern = wallPattern;
                wallPattern = pattern;
            }

            // A real change stamps the resident's last exterior-decoration day and increments the
            // global change stat.
            if (previousPattern != pattern)
            {
                VillagerData villager = villagerManager.GetResidentForBuilding(buildingID);
                if (villager)
                    villager.status.saveData.lastHouseDecorationExterior = worldTime.GetPlaytimeGameDays();

                GameStats.IncrementStat("house_exterior_changes", 1);
            }
        }

        /// <summary>
        /// Stores only the pattern guid; on load LoadPattern resolves it and applies it. Any area
        /// other than Exterior_Wall is saved as the roof.
        /// </summary>
        public void SaveCustomization(Pattern change)
        {
            if (change.area == PatternType.Exterior_Wall)
                settings.Set("House:wall", change.guid);
            else
                settings.Set("House:roof", change.guid);
        }

        /// <summary>
        /// "started" and "building" both show scaffolding and spawn a new worker on each call;
        /// "building" also hides the door. "complete" restores the finished meshes. Any other
        /// string only hides the ruins.
        /// </summary>
        private void ShowConstruction(string state)
        {
            HideRuined();

            switch (state)
            {
                case "started":
                    foreach (GameObject g in hiddenDuringConstruction)
                        g.SetActive(false);
                
                    foreach (GameObject g in visibleDuringConstruction)
                        g.SetActive(true);

                    ShowWorker();
                    break;
                case "building":
                    foreach (GameObject g in hiddenDuringConstruction)
                        g.SetActive(false);

                    foreach (GameObject g in visibleDuringConstruction)
                        g.SetActive(true);

                    ShowWorker();

                    door.gameObject.SetActive(false);
                    break;
                case "complete":
                    foreach (GameObject g in hiddenDuringConstruction)
                        g.SetActive(true);

                    foreach (GameObject g in visibleDuringConstruction)
                        g.SetActive(false);
                    break;
            }        
        }

        private void ShowRuined()
        {
            foreach(GameObject g in hiddenWhenRuined)
                g.SetActive(false);

            foreach(GameObject g in visibleWhenRuined)
                g.SetActive(true);

            foreach(GameObject g in ruinedLogs)
                g.SetActive(false);

            // While a donation box is out, the ruin interactor stays off, matching what
            // InteractAsRuin sets.
            if (settings.Get("House:donating") == "true")
                ruinInteractor.enabled = false;
        }

        private void HideRuined()
        {
            foreach(GameObject g in visibleWhenRuined)
                g.SetActive(false);

            foreach(GameObject g in ruinedLogs)
                g.SetActive(false);

            // Also hides the donation box, so any call to ShowConstruction hides it too.
            donationBox.SetActive(false);
        }

        private void ShowWorker()
        {
            if (workerPrefab && workerAttachPoints.Count > 0)
            {
                // The integer Random.Range excludes its upper bound, so 3 attach points give index
                // 0, 1 or 2.
                int i = Random.Range(0, workerAttachPoints.Count);
                Transform t = workerAttachPoints[i];

                GameObject builder = Instantiate(workerPrefab);
                builder.transform.SetParent(t, false);
                builder.GetComponentInChildren<Animator>().Play("Hammering");
                builder.transform.localPosition = Vector3.zero;
            }
        }

        /// <summary>
        /// Same as the "complete" branch of ShowConstruction but leaves the ruin visuals alone.
        /// </summary>
        public void HideConstruction()
        {
            foreach (GameObject g in hiddenDuringConstruction)
                g.SetActive(true);

            foreach (GameObject g in visibleDuringConstruction)
                g.SetActive(false);
        }

        public void HideRuins()
        {
            foreach (GameObject g in ruinedLogs)
                g.SetActive(false);

            foreach (GameObject g in visibleWhenRuined)
                g.SetActive(false);
        }

        public void PlayerMoveIn()
        {
            instanceSettings.Set("catalog_unlocked", "true");

            StartCoroutine(AnimateMailbox());
            // The move-in effect instance is destroyed after 2 seconds.
            Destroy(Instantiate(moveInFX, transform.position, Quaternion.identity), 2);
        }

        /// <summary>
        /// Raises the mailbox by the curve evaluated at normalized time over 1 second, then snaps
        /// it back to its start position. The curve's final value is therefore never the resting
        /// point.
        /// </summary>
        private IEnumerator AnimateMailbox()
        {
            float t = 0;
            float duration = 1.0f;
            Vector3 mailboxStartPos = mailbox.transform.position;

            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            mailbox.transform.position = new Vector3(mailboxStartPos.x, mailboxStartPos.y + mailboxAppearCurve.Evaluate(0.0f), mailboxStartPos.z);
            mailbox.SetActive(true);

            while (t < duration)
            {
                mailbox.transform.position = new Vector3(mailboxStartPos.x, mailboxStartPos.y + mailboxAppearCurve.Evaluate(t/duration), mailboxStartPos.z);

                t += Time.deltaTime;
                yield return wait;
            }

            mailbox.transform.position = mailboxStartPos;
        }

        public void RemoveMailbox()
        {
            mailbox.SetActive(false);
        }

        /// <summary>
        /// The coroutine runs on the avatar because this object is destroyed partway through, which
        /// would stop a coroutine hosted here.
        /// </summary>
        public void Demolish()
        {
            if (demolishing)
                return;

            FindObjectOfType<GameCameraBase>().Shake(0.5f);

            avatar.StartCoroutine(PerformDemolish());
            demolishing = true;
        }

        private IEnumerator PerformDemolish()
        {
            Instantiate(demolishFXPrefab, transform.position, transform.rotation);

            WaitForSeconds wait = new WaitForSeconds(0.05f);

            foreach (BoxCollider b in GetComponents<BoxCollider>())
                b.enabled = false;

            yield return new WaitForEndOfFrame();

            if (!string.IsNullOrEmpty(demolishAudioEvent))
                Globals.audioManager.PlaySound(demolishAudioEvent, transform.position, false);

            // The cost list, price and position are read before Destroy, because this component is
            // gone after the next frame.
            PlaceableItem placeable = GetComponent<PlaceableItem>();
            List<ObjectAmount> costs = placeable.costs;
            int price = placeable.price;
            Vector3 pos = transform.position;

            Destroy(gameObject);

            yield return new WaitForEndOfFrame();

            //Return resources scattered
            foreach(ObjectAmount cost in costs)
            {
                // Returns ceil(amount × multiplier) pieces per cost, e.g. 4 logs at 0.6 give
                // ceil(2.4) = 3, each spawned 0.05 s apart.
                for (int i = 0; i < Mathf.CeilToInt(cost.amount * demolishReturnMultiplier); i++)
                {
                    GameObject resourcePiece = Instantiate(cost.item);
                    
                    Vector2 randomCircle = Random.insideUnitCircle;
                    // Each piece starts within 3 units horizontally and 0–3 units up, then flies
                    // to its own navmesh drop point near the house.
                    Vector3 initialPosition = pos + new Vector3(randomCircle.x * 3, Random.Range(0, 3), randomCircle.y * 3);
                    resourcePiece.transform.position = initialPosition;

                    Vector3 targetPosition = Globals.GetDropOnNavMeshPos(pos, Mathf.RoundToInt(1), Mathf.RoundToInt(8));

                    AutoPickup autoPickup = resourcePiece.GetComponent<AutoPickup>();
                    if (autoPickup)
                    {
                        autoPickup.targetLocation = targetPosition;
                        autoPickup.startLocation = initialPosition;
                        autoPickup.StartAnimation();
                    }
                    
                    yield return wait;
                }
            }

            // Cash is added only after every piece has spawned.
            avatar.inventory.Add(cashPrefab, Mathf.CeilToInt(price * demolishReturnMultiplier));
        }

        public void SpawnLostScarf()
        {
            GameObject scarf = Instantiate(lostScarfPrefab, lostScarfLocator.position, lostScarfLocator.rotation);
            // Registered with the location in the same way as a placed item.
            location.ItemPlaced(scarf);
        }

        public void InteractAsRuin()
        {
            Avatar player = Avatar.player0;

            // Without a donation box item in the inventory, the interaction simply ends.
            if (player.inventory.GetCount(donationBoxPrefab) == 0)
            {
                player.StopAllInteraction();
                return;
            }

            player.inventory.DecreaseItem(donationBoxPrefab, 1);

            donationBox.SetActive(true);
            donationBox.GetComponent<Animation>().Play();

            donationBox.GetComponentInChildren<DonationBox>().Placed();
            donationBox.GetComponentInChildren<DonationBox>().SetupResourcesUI();

            donationBox.transform.SetParent(location.contentsTransform);
            // Links the box to this house by buildingID, so the box can call FixRuin on this house
            // later.
            donationBox.GetComponent<ItemSettings>().Set("linked_building", buildingID);

            ruinInteractor.enabled = false;

            Globals.levelManager.AddToLevelContents(donationBox);

            settings.Set("House:donating", "true");

            // The first box sets flag 1; the second and every later box set flag 2.
            if (instanceSettings.Get("placed_donation_box_1") != "true")
                instanceSettings.Set("placed_donation_box_1", "true");
            else
                instanceSettings.Set("placed_donation_box_2", "true");

            player.StopAllInteraction();

            if (instanceSettings.Get("house_donation_box_intro_complete") != "true")
            {
                // The tutorial step is shown only once per save.
                TutorialManager.instance.ShowStep(tutorialRenovationDonationBox);
                instanceSettings.Set("house_donation_box_intro_complete", "true");
            }
        }

        /// <summary>
        /// Clears the ruin flags, backdates the placement so the house loads as complete, and
        /// removes the donation box's parent object from the level. The first renovated house
        /// becomes the player's home; any later one overwrites the "house_2" flags.
        /// </summary>
        public void FixRuin(DonationBox fromBox)
        {
            settings.Set("House:donating", "false");
            settings.Set("House:ruined", "false");
            settings.Set("House:placed", (worldTime.GetPlaytimeGameDays() - 5).ToString());

            Globals.levelManager.RemoveFromLevelContents(fromBox.transform.parent.gameObject);
            Destroy(fromBox.transform.parent.gameObject);

            HideRuined();
            ShowConstruction("complete");
            status = "complete";

            if (instanceSettings.Get("house_1_renovated") != "true")
            {
                instanceSettings.Set("house_1_renovated", "true");
                instanceSettings.Set("player_home", buildingID);
                instanceSettings.Set("player_home_interior", interiorPrefab.GetComponent<ItemBase>().guid);
                instanceSettings.Set("catalog_unlocked", "true");

                NarrativeManager.instance.TriggerEvent("house_renovated", gameObject);
            }
            else
            {
                instanceSettings.Set("house_2_renovated", "true");
                instanceSettings.Set("house_2_id", buildingID);

                NarrativeManager.instance.TriggerEvent("house_2_renovated", gameObject);
            }
        }

        public enum HouseStyle
        {
            Style01
        }
    }
}
