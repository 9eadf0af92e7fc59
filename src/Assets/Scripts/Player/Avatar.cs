using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Dallalor.Core.DataObjects;
using Dallalor.Core;
using Dallalor.Player;
using System.Linq;
using Dallalor.Equipment;
using Dallalor.Cutscenes;
using Dallalor.Character;
using Dallalor.Maker;
using Rewired;

namespace Dallalor.Player
{
    /// <summary>
    /// Class that Controls the Players Avatar
    /// <para>Manages input and state of the player</para>
    /// </summary>
    public class Avatar : MonoBehaviour
    {
        /// <summary>
        /// A static reference to a the player's avatar. This is only valid when there is only 1 avatar.
        /// </summary>
        public static Avatar player0;

        //Interaction
        /// <summary>
        /// The prefab to spawn when the player is placing an item
        /// </summary>
        [SerializeField]

        private GameObject objectPlacerPrefab;

        /// <summary>
        /// The object the player is currently highlighting (if any)
        /// </summary>
        [HideInInspector]
        public GameObject highlightedObject;
        /// <summary>
        /// List of interactions the player has engaged with (<para>allows for nested UIs</para>)
        /// </summary>
        [HideInInspector]
        public List<GameObject> interactList;
        /// <summary>
        /// Collection of objects inside an interactPromptTrigger
        /// </summary>
        [HideInInspector]
        public List<GameObject> interactTriggerObjects = new List<GameObject>();
        /// <summary>
        /// The (top-level) interaction the player is currently engaged with.
        /// </summary>
        public GameObject currentInteractObject;

        /// <summary>
        /// The sound snapshot for the current interaction. StopInteraction fades it out and
        /// StopAllInteraction stops it at once; both release it.
        /// </summary>
        [HideInInspector] public FMOD.Studio.EventInstance currentInteractSnapshot;

        /// <summary>
        /// distance in front of player to check for resizable furniture
        /// </summary>
        private float interactSphereRadius = 0.6f;
        /// <summary>
        /// The current piece of furniture infront of the player
        /// </summary>
        [HideInInspector]
        public GameObject furnitureInfront;

        /// <summary>
        /// MoveState Controller for the player
        /// </summary>
        [HideInInspector]
        public PlayerMovement movement;

        //halt interact
        private Coroutine haltToInteractRoutine;
        /// <summary>
        /// Reference to the local instance store.
        /// </summary>
        public SettingsList instanceSettings;
        /// <summary>
        /// Reference to the local unlocks store.
        /// </summary>
        public SettingsList unlocks;

        //Inventory and Equipment
        [Header("Inventory and Equipment")]
        /// <summary>
        /// The player's inventory for storing objects
        /// </summary>
        public Inventory inventory;
        /// <summary>
        /// Prefab to spawn when opening inventory with quickbar
        /// </summary>
        [SerializeField]
        private GameObject inventoryUIPrefab;

        //requesting item
        private ObjectAmount holdingObjects;

        // transferring item
        private InventoryItem holdingItem;

        /// <summary>
        /// Reference to the equipped item inside the inventory
        /// </summary>
        [HideInInspector]
        public GameObject equipped;

        /// <summary>
        /// Reference to the instance of the carried equipment (<para> this is null when no equipment is equipped</para>
        /// </summary>
        [HideInInspector]
        public GameObject carriedEquipment;

        /// <summary>
        /// List of possible attach points for equipment and objects
        /// </summary>
        [SerializeField]
        private List<AttachPoint> attachPoints;
        /// <summary>
        /// Dictionary for mapping attachLocations to their transforms
        /// </summary>
        private Dictionary<AttachLocation, Transform> attachLookup;
        /// <summary>
        /// The transform that the camera uses to attach to when not attached to the player (used for getting item placement looking at player and the photo camera)
        /// </summary>
        public Transform backpackCameraAttach;
        //HUD
        /// <summary>
        /// Reference to HUD object for visual feedback
        /// </summary>
        [HideInInspector]
        public GameHUD hud;
        //Followers

        [HideInInspector]
        public List<GameObject> followers;

        /// <summary>
        /// Animator foro the player
        /// </summary>
        public Animator animator;

        //Content
        private ContentManager contentManager;

        /// <summary>
        /// Item to pickup next frame (used for Pickup state behaviour)
        /// </summary>
        private GameObject toPickup;

        //menu
        /// <summary>
        /// Use a decorative prefab for this avatar (for the menu)
        /// </summary>
        public bool menuAvatar;

        //Cutscenes
        /// <summary>
        /// The cutscene object to spawn when catching a fish
        /// </summary>
        [SerializeField]
        private GameObject catchFishCutscene;

        /// <summary>
        /// Prefab to spawn for a player-dropped pickup that can be collected with a radius
        /// </summary>
        [SerializeField]
        private GameObject droppedPickupPrefab;

        /// <summary>
        /// Reference to player customization object. Used to set oparating mode to Menu,
        /// </summary>
        [HideInInspector]
        public PlayerCustomization customization;

        /// <summary>
        /// History of actions to play back for player at the time of game saving
        /// </summary>
        public PlayerActionHistory actionHistory;

        /// <summary>
        /// Name of the weed stat
        /// <para>Used in event to draw water</para>
        /// </summary>
        [SerializeField]
        private StringValue weedPullStatName;

        /// <summary>
        /// GameObject to enable/disable when the weather changes
        /// </summary>
        public GameObject attachedWeatherFX;

        //Reaction
        [Header("Reactions")]
        /// <summary>
        /// Reference to the prefab for spawning event reaction objects
        /// </summary>
        [SerializeField]
        private GameObject eventObjectPrefab;

        /// <summary>
        /// Prefab to spawn when showing the wave reaction
        /// </summary>
        [SerializeField]
        private GameObject waveReactionPrefab;

        /// <summary>
        /// Coroutine reference for managing the state of the Wave reaction
        /// </summary>
        private Coroutine waveRoutine;

        /// <summary>
        /// stored zoom level so game camera doesnt zoom as we enter new areas on the map
        /// </summary>
        private float exteriorCameraZoom;

        /// <summary>
        /// Reference to local game camera
        /// </summary>
        private GameCameraBase _gameCamera;
        /// <summary>
        /// Cached location, used to decide whether a zoom change is remembered as the outdoor zoom.
        /// </summary>
        private GameLocation currentLocation;
        [HideInInspector]
        public Dallalor.Script.Player.MineDarkness darkness;

        /// <summary>
        /// Both are turned off while EnterLocation moves the avatar, but only the agent is turned
        /// back on.
        /// </summary>
        [SerializeField] private UnityEngine.AI.NavMeshObstacle _navMeshObstacle;
        [SerializeField] private UnityEngine.AI.NavMeshAgent _navMeshAgent;

        /// <summary>
        /// Object*(s)* the player is currently picking up
        /// </summary>
        private List<AutoPickup> currentPickups;

        /// <summary>
        /// Prefab for camera
        /// </summary>
        [SerializeField]
        private GameObject cameraPrefab;

        /// <summary>
        /// Object to *exclusively* interact with
        /// <para> Used to allow movement while "Interacting"</para>
        /// </summary>
        [HideInInspector]
        public GameObject cutsceneCanOnlyInteractWith;

        /// <summary>
        /// True iff the player can pull out the tool.
        /// </summary>
        private bool canTakeOutEquipment
        {
            get
            {
                // Equipment may change only when the current state has a BehaviourState with
                // allowEquipmentChange set. With no state the answer is false.
                BehaviourState state = animator.GetStateBehaviour();
                if (state && state.allowEquipmentChange) return true;
                return false;
            }
        }

        /// <summary>
        /// Rewired player object for this avatar
        /// </summary>
        [HideInInspector]
        public Rewired.Player rewiredPlayer
        {
            get
            {
                // This is looked up with GetComponent on each access, and Update reads it several
                // times a frame.
                return GetComponent<InputHandler>().rewiredPlayer;
            }
        }

        void Awake()
        {
            // A second non-menu avatar removes itself, so the first one and player0 stay as they
            // were. Menu avatars are exempt and are not kept across scene loads.
            if (FindObjectsOfType<Avatar>().Length > 1 && !menuAvatar){
                Destroy(gameObject);
                // Destroy only takes effect at the end of the frame, so the return is what keeps
                // the rest of Awake from overwriting player0.
                return;
            }

            if (!menuAvatar){
                DontDestroyOnLoad(gameObject);
            }

            // Every avatar that survives sets this, menu avatars included, so player0 is the
            // avatar that most recently ran Awake.
            player0 = this;
            hud = GetComponentInChildren<GameHUD>();
            customization = GetComponent<PlayerCustomization>();
            animator.ZeroLayers();
            darkness = GetComponent<Dallalor.Script.Player.MineDarkness>();
        }

        // Use this for initialization
        void Start()
        {
            // interactList is created in Start, not Awake, so it is null for calls made before
            // Start.
            interactList = new List<GameObject>();
            movement = GetComponent<PlayerMovement>();
            contentManager = FindObjectOfType<ContentManager>();
            InputHandler inputHandler = GetComponent<InputHandler>();
            // Input callbacks are all forwarded to whatever currentInteractObject is at the time.
            inputHandler.buttonPressReceiver = ButtonPress;
            inputHandler.buttonUpReceiver = ButtonUp;
            inputHandler.directionReceiver = TakeDirection;
            // All maps are turned off, then only Default is turned on. StopInteraction and
            // StopAllInteraction repeat the same pair.
            inputHandler.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
            inputHandler.rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Default");
            // The avatar itself as currentInteractObject means "not interacting"; many checks
            // compare it against gameObject.
            currentInteractObject = gameObject;
            SetupAttachLookup();            
        }

        /// <summary>
        /// Initializes the attachLookup dictionary with values from attachPoints
        /// </summary>
        private void SetupAttachLookup()
        {
            attachLookup = new Dictionary<AttachLocation, Transform>();
            foreach (AttachPoint point in attachPoints)
            {
                // Dictionary.Add throws on a repeated key, so each AttachLocation may appear only
                // once in attachPoints.
                attachLookup.Add(point.location, point.joint);
            }
        }

        /// <summary>
        /// Returns a reference to the transform specified by the passed attachlocation
        /// </summary>
        /// <param name="location">Enum for a type of attach pointee</param>
        /// <returns>Transform of the specified attach point referenced by the passed location</returns>
        public Transform GetAttachPoint(AttachLocation location)
        {
            // An unknown location logs an error and returns the avatar's own transform, so callers
            // always get a usable transform.
            if (attachLookup.ContainsKey(location))
            {
                return attachLookup[location];
            }
            else
            {
                Debug.LogError("No attach point for: " + location);
                return transform;
            }
        }

        // Update is called once per frame
        void Update()
        {
            if (menuAvatar) return;

            //Player zoom
            if (currentInteractObject == gameObject) {
                // Equipment use stops as soon as interact is no longer held while the equipment is
                // visible.
                if (carriedEquipment && carriedEquipment.activeInHierarchy && !rewiredPlayer.GetButton("interact")) {
                    carriedEquipment.GetComponent<EquipmentBase>().StopUsing();
                }
                
                float zoomAxis = 0f;
                if (rewiredPlayer != null)
                {
                    zoomAxis = rewiredPlayer.GetAxis("camera zoom");
                }

                // Zoom input below 0.05 is ignored as stick noise.
                if (Mathf.Abs(zoomAxis) > 0.05f) {
                    if (_gameCamera == null) {
                        _gameCamera = FindObjectOfType<GameCameraBase>();
                    }

                    if (_gameCamera != null) {
                        // Scaling by deltaTime makes zoom speed per second, independent of frame
                        // rate.
                        float newZoom = _gameCamera.PlayerZoom(zoomAxis * Time.deltaTime);
                        if (currentLocation == null) {
                            currentLocation = FindObjectOfType<GameLocation>();
                        }

                        // Only outdoor zoom is remembered. EnterLocation restores it outdoors, so
                        // zooming indoors does not carry outside.
                        if (currentLocation != null && !currentLocation.locationData.indoors) {
                            exteriorCameraZoom = newZoom;
                        }
                    }
                }
            }


            Vector2 direction = new Vector2(rewiredPlayer.GetAxis("move horizontal"), rewiredPlayer.GetAxis("move vertical"));
            
            // Movement uses a 0.01 dead zone on each axis and only applies when not interacting.
            if ((Mathf.Abs(direction.x) > 0.01f || Mathf.Abs(direction.y) > 0.01f) && currentInteractObject == gameObject) {
                BehaviourState animState = animator.GetStateBehaviour();
                BehaviourState nextState = animator.GetNextBehaviour();
                // Moves when the current state allows movement, and during a transition only if
                // the next state exists and also allows it.
                if (animState && animState.allowMovement && !(animator.IsInTransition(0) && (!animator.IsInTransition(0) || !nextState || !nextState.allowMovement))) {
                    movement.MovePlayer(direction, Time.deltaTime, false);
                }
            }
            else
            {
                // Moving the stick during an interaction ends it, but only when the state's
                // Interrupt returns true and the object has an InteractableObject.
                if ((Mathf.Abs(direction.x) > 0.01f || Mathf.Abs(direction.y) > 0.01f) && currentInteractObject != gameObject) {
                    BehaviourState state = animator.GetStateBehaviour();
                    if (state && state.Interrupt() && currentInteractObject) {
                        InteractableObject inter = currentInteractObject.GetComponent<InteractableObject>();
                        if (inter) {
                            inter.Interrupt();    
                        }                        
                    }
                }
                // With no movement input and no interaction, the avatar is stopped every frame.
                if (currentInteractObject == gameObject)
                    movement.Stop();                
            }
        }

        void FixedUpdate()
        {
            // Emptied every physics step, so it only holds what gets added after the latest step.
            interactTriggerObjects.Clear();
        }

        void LateUpdate()
        {
            // Calculated once per frame; InteractPressed reads this value.
            furnitureInfront = GetFurnitureInfrontOfPlayer();
            // Destroyed entries and the avatar itself are removed. Indices go highest first, so
            // earlier removals do not shift later ones.
            List<int> removeIndex = new List<int>();
            int i = 0;
            if (interactTriggerObjects.Count > 0){
                foreach (GameObject ob in interactTriggerObjects){
                    if (!ob){
                        removeIndex.Add(i);

                    }else if (ob == gameObject){
                        removeIndex.Add(i);
                    }
                    i += 1;
                }
                removeIndex.Sort();
                removeIndex.Reverse();
                foreach (int removed in removeIndex){
                    interactTriggerObjects.RemoveAt(removed);
                }
            }

            // Characters take priority over other objects. Among several, the one scoring highest
            // on the dot of forward with its offset wins. The offset is not normalized, so
            // distance counts: facing (0,0,1), an object at (0,0,3) scores 3 and one at (1,0,1)
            // scores 1.
            if (interactTriggerObjects.Count > 0) {
                var chars =
                    from ob in interactTriggerObjects
                    where ob.layer == LayerMask.NameToLayer("Character")
                    select ob;
                List<GameObject> characters = chars.ToList();

                if (characters.Count > 0) {
                    if(characters.Count == 1) {
                        highlightedObject = characters.ToList()[0];
                    }
                    if (characters.Count > 1) {
                        characters = characters.OrderByDescending(c => Vector3.Dot(transform.forward, c.transform.position - transform.position)).ToList();
                    }

                    highlightedObject = characters[0];
                } else {
                    // If there's only one InputReceiver or no characters in range, set the first/nearest one as the highlighted object
                    if (interactTriggerObjects.Count == 1) {
                        highlightedObject = interactTriggerObjects.ToList()[0];
                    }
                    List<GameObject> candidates = interactTriggerObjects;
                    if (interactTriggerObjects.Count > 1) {
                        candidates = interactTriggerObjects.OrderByDescending(c => Vector3.Dot(transform.forward, c.transform.position - transform.position)).ToList();
                    }
                    highlightedObject = candidates[0];
                }
            } else {
                // With no trigger objects the furniture in front is highlighted, or null when
                // there is none.
                highlightedObject = GetFurnitureInfrontOfPlayer();
            }
        }

        public void TakeDirection(string axis, float amount) {
            if (currentInteractObject == null)
            {
                return;
            }
            // Direction and button input goes only to currentInteractObject's InputReceiver;
            // without one it is dropped.
            InputReceiver receiver = currentInteractObject.GetComponent<InputReceiver>();
            if (receiver)
            {
                receiver.TakeDirection(axis, amount);
            }
        }

        //For active buttons like arrows
        public void ButtonPress(string button) {
            if (currentInteractObject == null) {
                return;
            }
            InputReceiver receiver = currentInteractObject.GetComponent<InputReceiver>();
            if (receiver) {
                receiver.TakeButtonPress(button);
            }
        }

        //For when a button is released
        public void ButtonUp(string button) {
            if (currentInteractObject == null) {
                return;
            }

            InputReceiver receiver = currentInteractObject.GetComponent<InputReceiver>();
            if (receiver) {
                receiver.TakeButtonUp(button);
            }
        }

        public void MoveItemPressed() {
            if (FindObjectOfType<Dallalor.UICore.UI_LoadingScreen>()) return;
            // Settings are strings, so any value other than exactly "true" blocks placement.
            if (instanceSettings.Get("placement_unlocked") != "true") return;
            if (cutsceneCanOnlyInteractWith) {
                return;
            }

            if (highlightedObject) {
                PlaceableItem placeable = highlightedObject.GetComponent<PlaceableItem>();
                // Placement needs a highlighted PlaceableItem that allows placement and is not
                // refusing interactions.
                if (placeable && !placeable.dontAllowPlacement) {
                    InteractableObject inter = highlightedObject.GetComponent<InteractableObject>();
                    if (inter && !inter.canReceiveInteractions) {
                        return;
                    }
                    // The tool is put away before placement mode takes over input.
                    PutAwayTool();
                    EnterPlacementMode(highlightedObject);
                }
            }
        }

        // Called from touch controls or keyboard
        public void InteractPressed() {
            if (FindObjectOfType<Dallalor.UICore.UI_LoadingScreen>()) return;
            // Under a cutscene lock, only that cutscene's object can be interacted with, and only
            // while it is highlighted.
            if (cutsceneCanOnlyInteractWith != null) {
                if (highlightedObject && cutsceneCanOnlyInteractWith != highlightedObject) {
                    return;
                }
                if (!highlightedObject) {
                    return;
                }
            }
            BehaviourState state = animator.GetStateBehaviour();
            // States with allowInteractActions off block every interact action. With no state,
            // interaction is allowed.
            if (state && !state.allowInteractActions) return;


            EquipmentBase equip = null;
            if (carriedEquipment) {
                equip = carriedEquipment.GetComponent<EquipmentBase>();
            }

            // Using equipment wins only when no interact triggers are active and the furniture
            // ahead, if any, is a PlaceableItem.
            if (carriedEquipment && carriedEquipment.activeInHierarchy && interactTriggerObjects.Count == 0) {
                if (!furnitureInfront || furnitureInfront.GetComponent<PlaceableItem>()) {
                    equip.Use();
                    instanceSettings.Set("has_used_equipment", "true");
                    return;
                }
            }

            // No new interaction starts while haltToInteractRoutine is set. DoInteract sets it
            // back to null.
            if (highlightedObject && highlightedObject.GetComponent<InputReceiver>() && haltToInteractRoutine == null) {
                DoInteract(highlightedObject);
                return;
            }

            // When there is nothing to use or interact with, the press interrupts the current
            // animation state.
            if (animator && animator.GetStateBehaviour() != null) animator.GetStateBehaviour().Interrupt();
        }

        private void DoInteract(GameObject interactObject, bool isPickup = false) {
            // Residents go through InteractWith, which can also turn the avatar to face them.
            // Other objects skip the facing step.
            if (interactObject.tag == "Resident") {
                PutAwayTool();
                InteractWith(interactObject);
                haltToInteractRoutine = null;
                return;
            }

            InteractableObject inter = interactObject.GetComponent<InteractableObject>();

            // Villagers are still interacted with when canReceiveInteractions is false.
            if (inter && !inter.canReceiveInteractions && !inter.GetComponent<Dallalor.Character.Villager>()) return;

            // This sets the object directly, without pushing the previous one onto interactList.
            currentInteractObject = interactObject;
            PutAwayTool();
            StartInteraction();
            haltToInteractRoutine = null;
        }

        /// <summary>
        /// Equips the item from the player's inventory
        /// </summary>
        /// <param name="selectedItem">InventoryItem to attempt to equip</param>
        /// <param name="force">Whether or not to bypass checking if tool can be selected</param> 
        public void EquipItem(InventoryItem selectedItem, bool force = false) {

            //Check if we are not allowed to equip the tool
            //override all checks if we are forcing the equipment
            if (!canTakeOutEquipment && !force) {
                return;
            }

            //If already equiped, unequip the equipment
            if (carriedEquipment) {
                // The old instance is unequipped and destroyed first, so at most one equipment
                // instance exists.
                carriedEquipment.GetComponent<EquipmentBase>().UnEquip();
                Destroy(carriedEquipment);
            }

            //Mark the item as equipped in the inventory
            inventory.SetEquipped(selectedItem);
            
            //Search content manager by the unique ID if the item
            GameObject itemSearch = contentManager.Search(inventory.equipped.id);
            //Instantiate the returned object in the inventory
            carriedEquipment = Instantiate(itemSearch);
            EquipmentBase equipment = carriedEquipment.GetComponent<EquipmentBase>();
            AttachLocation location = equipment.attachLocation;

            // Set the attach location by looking it up in the dictionary (make sure it's instantiated)
            Transform attachTransform = transform;
            // Covers equipping before Start has built the lookup.
            if (attachLookup == null) {
                SetupAttachLookup();
            }
            // An unknown location falls back to the avatar root without GetAttachPoint's error
            // log.
            if (attachLookup.ContainsKey(location)) {
                attachTransform = attachLookup[location];
            }

            equipment.attachedTransform = attachTransform;
            
            //Set the transform of the equipment based off the attached point (set when making equipment prefab)
            carriedEquipment.transform.position = attachTransform.position;
            carriedEquipment.transform.rotation = attachTransform.rotation;
            if (equipment.scaleObject) {
                // Scale is uniform: attachScale 0.5 gives (0.5, 0.5, 0.5).
                equipment.scaleObject.localScale = new Vector3(equipment.attachScale, equipment.attachScale, equipment.attachScale);
            }
            //Turn off the collider on it if it has one
            Collider c = carriedEquipment.GetComponent<Collider>();
            if (c) {
                c.enabled = false;
            }

            //Set parent and local pos of gameObject to attach to the bone of the armature
            carriedEquipment.transform.SetParent(attachTransform, true);
            // Parenting comes first, so attachOffset is measured in the attach point's local
            // space.
            carriedEquipment.transform.localPosition = equipment.attachOffset;
            // The instance starts hidden; EquipmentStartTakeOut makes it visible.
            carriedEquipment.SetActive(false);

            //Play take out equipment animation for player actions
            if (!string.IsNullOrEmpty(equipment.equipStateOverride))
            {
                animator.Play(equipment.equipStateOverride);
            }
            else
            {
                animator.Play("TakeOutEquipment");
            }

            //Equip the equipment
            carriedEquipment.GetComponent<EquipmentBase>().Equip(gameObject);

            // Saved item data restores bait and water level. The exact type is compared, so
            // subclasses of these data types do not match.
            if (selectedItem.itemData != null) {
                //If we are a fishing rod, assume we are adding the bait
                if (selectedItem.itemData.GetType() == typeof(InventoryItemDataFishingRod)) {
                    Dallalor.Fishing.FishingRod rod = carriedEquipment.GetComponent<Dallalor.Fishing.FishingRod>();
                    InventoryItemDataFishingRod itemData = selectedItem.itemData as InventoryItemDataFishingRod;
                    // An empty string means no bait is attached.
                    if (itemData.attachedBait != "") {
                        GameObject baitSearch = contentManager.Search(itemData.attachedBait);
                        rod.SetBait(baitSearch.GetComponent<Dallalor.Fishing.FishingBait>(), itemData.attachedBaitAmount);
                    }
                }
                if (selectedItem.itemData.GetType() == typeof(InventoryItemDataWateringCan)) {
                    Dallalor.Gardening.WateringCan wateringCan = carriedEquipment.GetComponent<Dallalor.Gardening.WateringCan>();
                    InventoryItemDataWateringCan itemData = selectedItem.itemData as InventoryItemDataWateringCan;
                    wateringCan.fillAmount = itemData.fillAmount;
                    wateringCan.UpdateUI();
                }
            }

            if (instanceSettings.Get("has_equipped_an_item") != "true"){
                instanceSettings.Set("has_equipped_an_item", "true");
            }
        }

        /// <summary>
        /// placeholder
        /// </summary>
        public void EquipmentAnimOut() {
            
        }
        /// <summary>
        /// Starts the Enable Equipment Prefab Routine
        /// </summary>
        public void EquipmentStartTakeOut() {
            // carriedEquipment must already exist when this is called.
            carriedEquipment.SetActive(true);
            if (carriedEquipment.GetComponent<EquipmentBase>().scaleOnEquip) {
                StartCoroutine(TakeOutEquipmentScale());
            }
        }

        /// <summary>
        /// Coroutine to delay enabling the equipment prefab from the inventory (for timing with animation)
        /// </summary>
        /// <returns></returns>
        IEnumerator TakeOutEquipmentScale() {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            float t = 0f;
            // Scale grows from 0 to 1 over 0.4 s; at t = 0.2 it is 0.5. The final set to 1 covers
            // the loop ending just short of full size.
            float duration = 0.4f;
            carriedEquipment.transform.localScale = new Vector3(0, 0, 0);
            while (t <= duration) {
                carriedEquipment.transform.localScale = new Vector3(t / duration, t / duration, t / duration);
                t += Time.deltaTime;
                yield return wait;
            }
            carriedEquipment.transform.localScale = new Vector3(1,1,1);
        }        

        /// <summary>
        /// Removes the InventoryItem reference in the Avatar, and removes the equipment prefab from hierarchy
        /// </summary>
        public void UnEquip(bool updateInventory = true) {
            // With updateInventory, a refused inventory UnEquip keeps the instance as it is.
            if (updateInventory && !inventory.UnEquip()) {
                return;
            }

            if (!carriedEquipment) {
                return;
            }

            // The instance is kept when the inventory has no room for it.
            if (!inventory.HasSpace(carriedEquipment)) {
                return;
            }
            carriedEquipment.GetComponent<EquipmentBase>().UnEquip();
            Destroy(carriedEquipment);
        }

        /// <summary>
        /// Unequips the equipment
        /// </summary>
        public void DestroyEquipped() {
            // carriedEquipment must be set when this is called.
            carriedEquipment.GetComponent<EquipmentBase>().UnEquip();
            Destroy(carriedEquipment);
        }

        /// <summary>
        /// Disable  the tool prefab in the hierarchy. Leaves the InventoryItem reference in the avatar
        /// </summary>
        /// <param name="overrideEquipmentCheck">Override whether or not we are in a state where we can put away the equipment</param>
        public void PutAwayTool(bool overrideEquipmentCheck = false) {
            if (!canTakeOutEquipment && !overrideEquipmentCheck) {
                return;
            }
            if (carriedEquipment) {
                carriedEquipment.GetComponent<EquipmentBase>().UnEquip();
                // The instance is only hidden, so GetOutTool can show it again without creating a
                // new one.
                carriedEquipment.SetActive(false);
            }
        }

        /// <summary>
        /// Enable the tool prefab in the hierarchy (Used at the end of animation state)
        /// </summary>
        /// <param name="overrideEquipmentCheck">Override whether or not we are in a state where we can put away the equipment</param>
        public void GetOutTool(bool overrideEquipmentCheck = false) {
            //If we are not allowed to take out the equipment, return
            if (!canTakeOutEquipment && !overrideEquipmentCheck) {
                return;
            }

            //RE-EQuip the equipment 
            if (carriedEquipment && !carriedEquipment.activeInHierarchy) {
                movement.Stop();
                string stateOverride = carriedEquipment.GetComponent<EquipmentBase>().equipStateOverride;
                if (!string.IsNullOrEmpty(stateOverride))
                {
                    animator.Play(stateOverride);
                }
                else
                {
                    animator.Play("TakeOutEquipment");
                }
                carriedEquipment.GetComponent<EquipmentBase>().Equip(gameObject);
                return;
            }
            
            if (carriedEquipment) {
                PutAwayTool();
                return;
            }

            //If we have an item equipped, take it out
            if (inventory.equipped != null) {
                // EquipItem checks canTakeOutEquipment again, since force is not passed.
                EquipItem(inventory.equipped);
            }
        }

        /// <summary>
        /// Toggles the equipment selection in the HUD
        /// </summary>
        public void ToggleEquipmentChoice() {
            if (cutsceneCanOnlyInteractWith) return;
            List<InventoryItem> equipment = inventory.GetEquipmentItems();
            // The selector only opens when equipment may change and there is at least one
            // equipment item.
            if (canTakeOutEquipment && equipment.Count > 0) {
                hud.equipmentHud.ToggleEquipmentSelect();
            }
        }

        /// <summary>
        /// Shows inventory quickbar and handles backpack behaviours
        /// </summary>
        public void ShowBackPack() {
            if (cutsceneCanOnlyInteractWith) return;
            if (currentInteractObject != gameObject) {
                return;
            }
            if (!canTakeOutEquipment) return;

            StartCoroutine(DelayBackpackOpen());
        }

        /// <summary>
        /// Coroutine used to speed up the interaction with the inventory browser (quickbar)
        /// <para>((If this isn't used, the interaction doesn't have time to start)</para>
        /// </summary>
        /// <returns></returns>
        IEnumerator DelayBackpackOpen() {
            yield return new WaitForEndOfFrame();
            GameObject backpack = OpenBackpack();
            InteractWith(backpack);
        }

        /// <summary>
        /// Opens the backpack (inventory)
        /// </summary>
        /// <returns></returns>
        public GameObject OpenBackpack() {
            // The avatar stops before the backpack opens, so it does not keep walking under the
            // menu.
            movement.Stop();
            animator.Play("BackpackOpen");
            GameObject backpack = Instantiate(inventoryUIPrefab);
            // The browser sends results back to this avatar, and ReceiveItem stores them.
            backpack.GetComponent<Backpack.InventoryBrowser>().receiver = gameObject;
            return backpack;
        }

        /// <summary>
        /// Opens the backpack in swap/place mode
        /// <para>This is used for swapping which item the player has equipped</para>
        /// </summary>
        /// <returns></returns>
        public GameObject OpenBackpackToSwap() {
            GameObject backpack = OpenBackpack();
            backpack.GetComponent<Backpack.InventoryBrowser>().mode =
                Backpack.InventoryBrowser.Mode.Swap;

            // SetInteractObject pushes the current interaction onto interactList, so closing the
            // backpack resumes it.
            SetInteractObject(backpack);
            StartInteraction();
            return backpack;
        }

        /// <summary>
        /// Opens the backpack in swap/place mode
        /// <para>This is used for transferring items between places in the game [W.I.P]</para>
        /// </summary>
        /// <returns></returns>
        public GameObject OpenBackpackToTransfer() {
            GameObject backpack = OpenBackpack();
            backpack.GetComponent<Backpack.InventoryBrowser>().mode =
                Backpack.InventoryBrowser.Mode.Transfer;

            SetInteractObject(backpack);
            StartInteraction();
            return backpack;
        }
        /// <summary>
        /// Opens the backpack to send the request item (by unique ID)
        /// </summary>
        /// <param name="request">StringInt of the unique ID of the object wanted</param>
        /// <param name="removeFromInventory">Whether or not to take the object from the player</param>
        /// <returns></returns>
        public GameObject OpenBackpack(StringInt request, bool removeFromInventory = true) {
            GameObject backpack = OpenBackpack();

            Backpack.InventoryBrowser inventoryBrowser = backpack.GetComponent<Backpack.InventoryBrowser>();
            inventoryBrowser.requestedItem = request;
            inventoryBrowser.mode = Backpack.InventoryBrowser.Mode.Giving;
            inventoryBrowser.removeFromInventory = removeFromInventory;

            SetInteractObject(backpack);
            StartInteraction();
            return backpack;
        }

        /// <summary>
        /// Opens the backpack to send the request TypeVariantInt {<para>{itemID, quantity}</para>}
        /// </summary>
        /// <param name="request">Describes the desired item to give back</param>
        /// <param name="removeFromInventory">Whether or not to take the object to give back</param>
        /// <param name="onlyCustomDesigns">If only custom (player created) designs are allowed</param>
        /// <returns></returns>
        public GameObject OpenBackpack(TypeVariantInt request, bool removeFromInventory = true, bool onlyCustomDesigns = false) {
            GameObject backpack = OpenBackpack();

            Backpack.InventoryBrowser inventoryBrowser = backpack.GetComponent<Backpack.InventoryBrowser>();
            inventoryBrowser.requestedTypeVariant = request;
            inventoryBrowser.onlyCustomItems = onlyCustomDesigns;
            inventoryBrowser.mode = Backpack.InventoryBrowser.Mode.Giving;
            inventoryBrowser.removeFromInventory = removeFromInventory;

            SetInteractObject(backpack);
            StartInteraction();
            return backpack;
        }

        /// <summary>
        /// Opens the backpack to find an item based on it's ItemType
        /// </summary>
        /// <returns></returns>
        public GameObject OpenBackpack(TypeListInt request, bool removeFromInventory = true, bool onlyCustomDesigns = false) {
            GameObject backpack = OpenBackpack();

            Backpack.InventoryBrowser inventoryBrowser = backpack.GetComponent<Backpack.InventoryBrowser>();
            inventoryBrowser.requestedTypes = request;
            inventoryBrowser.onlyCustomItems = onlyCustomDesigns;
            inventoryBrowser.mode = Backpack.InventoryBrowser.Mode.Giving;
            inventoryBrowser.removeFromInventory = removeFromInventory;

            SetInteractObject(backpack);
            StartInteraction();
            return backpack;
        }

        /// <summary>
        /// Open the backpack to request an item based on it's category
        /// </summary>
        /// <param name="makerCategory"></param>
        /// <param name="removeFromInventory"></param>
        /// <returns></returns>
        public GameObject OpenBackpack(Item.MakerCategory makerCategory, bool removeFromInventory = true) {
            GameObject backpack = OpenBackpack();

            Backpack.InventoryBrowser inventoryBrowser = backpack.GetComponent<Backpack.InventoryBrowser>();
            inventoryBrowser.requestedMakerCategory = makerCategory;
            inventoryBrowser.mode = Backpack.InventoryBrowser.Mode.Giving;
            inventoryBrowser.removeFromInventory = removeFromInventory;

            SetInteractObject(backpack);
            StartInteraction();
            return backpack;
        }

        /// <summary>
        /// Opens the backpack to send a crafting blueprint (policy)
        /// </summary>
        /// <param name="blueprintID"></param>
        /// <param name="removeFromInventory"></param>
        /// <returns></returns>
        public GameObject OpenBackpackForBlueprint(string blueprintID, bool removeFromInventory = true) {
            GameObject backpack = OpenBackpack();

            Backpack.InventoryBrowser inventoryBrowser = backpack.GetComponent<Backpack.InventoryBrowser>();
            inventoryBrowser.requestedBlueprint = blueprintID;
            inventoryBrowser.mode = Backpack.InventoryBrowser.Mode.Giving;
            inventoryBrowser.removeFromInventory = removeFromInventory;

            SetInteractObject(backpack);
            StartInteraction();
            return backpack;
        }

        /// <summary>
        /// Opens the backpack to sell the items. Player will receive coins for sold items
        /// </summary>
        /// <returns></returns>
        public GameObject OpenBackpackForSelling() {
            GameObject backpack = OpenBackpack();
            backpack.GetComponent<Backpack.InventoryBrowser>().mode = Backpack.InventoryBrowser.Mode.Selling;

            SetInteractObject(backpack);
            StartInteraction();
            return backpack;
        }

        /// <summary>
        /// Opens inventory to request an item by unique ID and takes it from the avatar
        /// </summary>
        /// <param name="request"></param>
        /// <param name="received"></param>
        /// <param name="removeFromInventory"></param>
        /// <returns></returns>
        public IEnumerator RequestItem(StringInt request,
            List<ObjectAmount> received, bool removeFromInventory = true) {
            // Cleared first so a result from an earlier request is not reused. ReceiveItem fills
            // it while the backpack is open.
            holdingObjects = null;
          
            // Open the back pack to the necessary settings and wait till it's close
            GameObject backPack = OpenBackpack(request, removeFromInventory);
            // The fixed 1 s delay means this coroutine lasts at least 1 s, even if the backpack
            // closes sooner.
            yield return new WaitForSeconds(1f);
            // Finishes once currentInteractObject has moved off the backpack.
            while (currentInteractObject == backPack) {
                yield return null;    }

            ItemBase item = contentManager.Search(request.key).GetComponent<ItemBase>();
            if (holdingObjects != null)
            {
                ItemBase heldItemBase = holdingObjects.item.GetComponent<ItemBase>();
                // Accepted when the held item matches request.key by variant or guid, is a player
                // creation requested as "custom_content", or is one of the requested item's
                // variations. Other items leave received unchanged.
                if (heldItemBase.variant == request.key ||
                    heldItemBase.guid == request.key ||
                    (heldItemBase.playerCreation && request.key == "custom_content") ||
                    (item.variations != null && item.variations.Contains(holdingObjects.item)))
                {
                    received.Add(new ObjectAmount(holdingObjects.item, holdingObjects.amount));
                }
                
            }
            else
            {
                // An empty list means cancelled; CompleteQuest checks for Count == 0.
                received.Clear();
            }
            
        }

        /// <summary>
        /// Opens the backpack to take a request by ItemType and Variant
        /// </summary>
        /// <param name="request"></param>
        /// <param name="received"></param>
        /// <param name="removeFromInventory"></param>
        /// <param name="onlyCustomItems"></param>
        /// <returns></returns>
        public IEnumerator RequestItem(TypeVariantInt request,
            List<ObjectAmount> received, bool removeFromInventory = true, bool onlyCustomItems = false) {
            holdingObjects = null;

            // Open the back pack to the necessary settings and wait till it's close
            GameObject backPack = OpenBackpack(request, removeFromInventory, onlyCustomItems);
            // Type requests wait 0.2 s before polling instead of 1 s.
            yield return new WaitForSeconds(0.2f);
            while (currentInteractObject == backPack) {
                yield return null;
            }

            if (holdingObjects != null) {
                received.Add(holdingObjects);
            } else {
                received.Clear();
            }
        }

        /// <summary>
        /// Opens the backpack to request an item based on ItemType (Only variant if 1 type exists)
        /// </summary>
        /// <param name="request"></param>
        /// <param name="received"></param>
        /// <param name="removeFromInventory"></param>
        /// <param name="onlyCustomItems"></param>
        /// <returns></returns>
        public IEnumerator RequestItem(TypeListInt request,
            List<ObjectAmount> received, bool removeFromInventory = true, bool onlyCustomItems = false) {
            holdingObjects = null;

            // Open the back pack to the necessary settings and wait till it's close
            GameObject backPack = OpenBackpack(request,
                removeFromInventory, onlyCustomItems);
            yield return new WaitForSeconds(0.2f);
            while (currentInteractObject == backPack) {
                yield return null;
            }

            if (holdingObjects != null) {
                received.Add(holdingObjects);
            } else {
                received.Clear();
            }
        }

        /// <summary>
        /// Opens the backpack to take a request by crafting blueprint
        /// </summary>
        /// <param name="blueprintID"></param>
        /// <param name="received"></param>
        /// <param name="removeFromInventory"></param>
        /// <returns></returns>
        public IEnumerator RequestItemFromBlueprint(string blueprintID,
          List<ObjectAmount> received, bool removeFromInventory = true) {
            holdingObjects = null;

            // Open the back pack to the necessary settings and wait till it's close
            GameObject backPack = OpenBackpackForBlueprint(blueprintID,
                removeFromInventory);
            yield return new WaitForSeconds(1f);
            while (currentInteractObject == backPack) {
                yield return null;
            }

            if (holdingObjects != null) {
                received.Add(holdingObjects);
            } else {
                received.Clear();
            }
        }

        /// <summary>
        /// Opens the backpack to request an item based on maker category
        /// </summary>
        /// <param name="makerCategory"></param>
        /// <param name="received"></param>
        /// <param name="removeFromInventory"></param>
        /// <returns></returns>
        public IEnumerator RequestItem(Item.MakerCategory makerCategory,
          List<ObjectAmount> received, bool removeFromInventory = true) {
            holdingObjects = null;

            // Open the back pack to the necessary settings and wait till it's close
            GameObject backPack = OpenBackpack(makerCategory, removeFromInventory);
            yield return new WaitForSeconds(1f);
            while (currentInteractObject == backPack) {
                yield return null;
            }

            if (holdingObjects != null) {
                received.Add(holdingObjects);
            } else {
                received.Clear();
            }
        }

        /// <summary>
        /// Opens the backpack to swap the avatar's equipped item
        /// </summary>
        /// <param name="received"></param>
        /// <returns></returns>
        public IEnumerator RequestSwapItem(List<ObjectAmount> received) {
            holdingObjects = null;

            // Open the back pack to the necessary settings and wait till it's close
            GameObject backPack = OpenBackpackToSwap();
            yield return new WaitForSeconds(1f);
            while (currentInteractObject == backPack) {
                yield return null;
            }

            if (holdingObjects != null) {
                received.Add(holdingObjects);
            } else {
                received.Clear();
            }
        }

        /// <summary>
        /// Opens the backpack to transfer items between places
        /// </summary>
        /// <param name="received"></param>
        /// <returns></returns>
        public IEnumerator RequestTransferItem(List<InventoryItem> received) {
            // Cleared first. ReceiveItem ignores null, so a cancel leaves this null.
            holdingItem = null;

            // Open the back pack to the necessary settings and wait till it's close
            GameObject backPack = OpenBackpackToTransfer();
            yield return new WaitForSeconds(1f);
            while (currentInteractObject == backPack) {
                yield return null;
            }

            if (holdingItem != null) {
                received.Add(holdingItem);
            } else {
                received.Clear();
            }
        }
        /// <summary>
        /// Takes the object amount (items) that the backpack sent
        /// </summary>
        /// <param name="itemAmount"></param>
        public void ReceiveItem(ObjectAmount itemAmount) {
            // A null result clears the held objects, which RequestItem reads as a cancel.
            if (itemAmount == null) {
                holdingObjects = null;
                return;
            }
            // A new ObjectAmount is stored, so later changes to the sender's object do not change
            // it.
            holdingObjects = new ObjectAmount(itemAmount.item, itemAmount.amount);
        }
        /// <summary>
        /// Takes the InventoryItem{<para>{item, amount, ItemData}</para>} the backpack sent
        /// </summary>
        /// <param name="item"></param>
        public void ReceiveItem(InventoryItem item) {
            // Null is ignored here, unlike the ObjectAmount overload.
            if (item != null) {
                holdingItem = item;
            }
        }

        /// <summary>
        /// Enter Placement mode for assesing the location where the player wants to place an item
        /// <para>(<para>{ghost item, attached to player}</para> is shown if the modified item is nested inside another UI)</para>
        /// <para>Moving the modified item only moves the avatar if the ghost item is attached)</para>
        /// </summary>
        /// <param name="modifyObject">Modified item. Used to find the nested UI to place the modified item back in</param>
        /// <param name="itemInfo"></param>
        /// <param name="inheritPosition"></param>
        /// <returns></returns>
        public Building.PlacerObject EnterPlacementMode(GameObject modifyObject = null, InventoryItem itemInfo = null, bool inheritPosition = true) {
            //Instantiate the placement object in the scene
            GameObject placerGO = Instantiate(objectPlacerPrefab, Vector3.zero, Quaternion.identity);
            // InteractWith runs the placer's InteractStart before SetAttach and StartPlacing are
            // called.
            InteractWith(placerGO);
            //Get the PlacerObject
            Building.PlacerObject placer = placerGO.GetComponent<Building.PlacerObject>();
            placer.SetAttach(gameObject);
            placer.StartPlacing(modifyObject, itemInfo, this, inheritPosition, true);
            return placer;
        }

        /// <summary>
        /// Get the furniture the player is facing in front of them (<para>{GO, or null}</para>)
        /// </summary>
        /// <returns></returns>
        public GameObject GetFurnitureInfrontOfPlayer()
        {
            int layerMask = LayerMask.GetMask(new string[] { "Furniture" });
            RaycastHit fhit;
            // Reversed size increase to account for lighting fixtures attached on ceilings
            RaycastHit[] hits = Physics.SphereCastAll(transform.position + transform.forward * 0.5f + new Vector3(0, 4, 0), interactSphereRadius, -Vector3.up, 4, layerMask);

            // First check: a 0.6 sphere swept 4 units down from 4 units above a point 0.5 ahead.
            // The hit with the highest transform wins, so ceiling fixtures come before what is
            // under them.
            if (hits.Length > 0)
                return hits.ToList().OrderByDescending(h => h.transform.position.y).ToList()[0].collider.gameObject;
            
            // Second check: a 0.2 sphere at 1 unit height swept 0.75 forward. The hit whose
            // transform is nearest wins.
            hits = Physics.SphereCastAll(transform.position + new Vector3(0, 1f, 0), 0.2f, transform.forward, 0.75f, layerMask);
            if (hits.Length > 0)
                return hits.ToList().OrderBy(h => Vector3.Distance(transform.position, h.transform.position)).ToList()[0].collider.gameObject;

            // Last check: a plain ray at 0.5 height reaching 0.75 forward.
            if (Physics.Raycast(transform.position + new Vector3(0, 0.5f, 0), transform.forward, out fhit, 0.75f, layerMask))
                return fhit.collider.gameObject;

            return null;
        }

        /// <summary>
        /// Makes the player interact with another object (setting currentinteractobject and player rotation and start interactions)
        /// </summary>
        /// <param name="interactable">The GameObject with an interactable script on it to interact with</param>
        public void InteractWith(GameObject interactable) {
            InputReceiver input = interactable.GetComponent<InputReceiver>();
            // The avatar faces the target when its receiver asks for it, or when it has no
            // receiver and is not tagged Water.
            if ((input && input.lookAtOnInteract) || (!input && interactable.tag != "Water")){
                transform.LookAt(interactable.transform.position);
                // Only yaw is kept, so the avatar stays upright when the target is higher or
                // lower.
                transform.localEulerAngles = new Vector3(0, transform.localEulerAngles.y, 0);
            }
            SetInteractObject(interactable);
            StartInteraction();
        }

        public void SetInteractObject(GameObject newObject)
        {
            if (currentInteractObject)
            {
                // Pushes the current object unless it is already on top, so the stack has no
                // repeated top entry. When idle, the avatar itself is pushed and can be what
                // StopInteraction later resumes.
                if (interactList.Count == 0 || (interactList.Count > 0 && interactList[interactList.Count - 1] != currentInteractObject))
                {
                    interactList.Add(currentInteractObject);
                }
            }
            currentInteractObject = newObject;
        }

        /// <summary>
        /// Adds GameObject to listing of characters currently following the player
        /// </summary>
        /// <param name="follower"></param>
        public void FollowedBy(GameObject follower) {
            if (followers == null) {
                followers = new List<GameObject>();
            }
            // Repeats are not checked, and UnFollowedBy removes only one occurrence.
            followers.Add(follower);
        }

        /// <summary>
        /// Remove GameObject from listing of characters currently following the player
        /// </summary>
        /// <param name="follower"></param>
        public void UnFollowedBy(GameObject follower) {
            if (followers != null) {
                if (followers.Contains(follower)) {
                    followers.Remove(follower);
                }
            }
        }

        /// <summary>
        /// Starts interactions with the currentInteractObject
        /// </summary>
        public void StartInteraction()
        {
            if (currentInteractObject == null)
            {
                return;
            }
            InputReceiver input = currentInteractObject.GetComponent<InputReceiver>();
            if (input)
            {
                input.InteractStart(gameObject);
            }
            else
            {
                // Without a receiver the current object becomes null, not the avatar. The input
                // handlers then ignore input until StopInteraction or StopAllInteraction reset it.
                WSDebug.LogWarning("No input receiver on interactable clicked: " + currentInteractObject, gameObject);
                currentInteractObject = null;
            }
        }

        /// <summary>
        /// Stop current parent interactions
        /// </summary>
        /// <param name="interactable"></param>
        /// <param name="stopInteractable"></param>
        public void StopInteraction(GameObject interactable, bool stopInteractable = true) {

            // Input maps go back to Default before anything else, whichever branch runs.
            rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
            rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Default");
            
            // With no current object, the avatar takes over and the interactable is dropped from
            // the stack without InteractEnd.
            if (currentInteractObject == null) {
                currentInteractObject = gameObject;
                if (interactList.Contains(interactable)) {
                    interactList.Remove(interactable);
                }
                return;
            }

            if (interactable != null & stopInteractable) {
                interactable.GetComponent<InputReceiver>().InteractEnd();
            }
            // List.Remove drops only the first match.
            interactList.Remove(interactable);
            if (interactList.Count > 0) {
                currentInteractObject = interactList[interactList.Count - 1];
                // The new top of the stack must have an InputReceiver to be resumed.
                currentInteractObject.GetComponent<InputReceiver>().InteractResume(gameObject);
            } else {
                currentInteractObject = gameObject;
            }

            if (currentInteractSnapshot.isValid()) {
                currentInteractSnapshot.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                currentInteractSnapshot.release();
            }
        }

        /// <summary>
        /// Switches the currently interacted object to the passed object &
        /// <para>Clears the interaction stack</para>
        /// </summary>
        /// <param name="interactable"></param>
        public void ReplaceInteraction(GameObject interactable) {
            // The current object must have an InputReceiver. The stack is cleared, so nothing
            // resumes after the new interaction ends.
            currentInteractObject.GetComponent<InputReceiver>().InteractEnd();
            currentInteractObject = interactable;
            interactList.Clear();
        }

        /// <summary>
        /// Stops all interactions for the player and sets currentInteractObject to self
        /// </summary>
        public void StopAllInteraction() {
            if (currentInteractObject) {
                InputReceiver input = currentInteractObject.GetComponent<InputReceiver>();
                if (input) {
                    // Reset is called here, not InteractEnd.
                    input.Reset();
                }
            }
            currentInteractObject = gameObject;
            interactList.Clear();

            rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
            rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Default");
            if (currentInteractSnapshot.isValid()) {
                currentInteractSnapshot.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                currentInteractSnapshot.release();
            }
        }

        /// <summary>
        /// Sets the player to restore their state after traveling between regions (PUBLIC)
        /// </summary>
        public void EnterLocation(Transform entryPosition)
        {
            gameObject.SetActive(true);
            Vector3 givenPosition = transform.position;
            Quaternion givenRotation = transform.rotation;

            if (entryPosition != null)
            {
                givenPosition = entryPosition.position;
                givenRotation = entryPosition.rotation;
            }

            // With both off, the transform can be set directly without the agent pulling the
            // avatar back.
            _navMeshObstacle.enabled = false;
            _navMeshAgent.enabled = false;

            // Snaps to the nearest navmesh point within 5 units. Farther than that, the raw
            // position is used.
            if (UnityEngine.AI.NavMesh.SamplePosition(givenPosition, out UnityEngine.AI.NavMeshHit hit, 5, UnityEngine.AI.NavMesh.AllAreas))
            {
                transform.position = hit.position;
            }
            else
            {
                transform.position = givenPosition;
            }

            transform.rotation = givenRotation;


            _navMeshAgent.enabled = true;
            currentInteractObject = gameObject;
            hud.SetActive(true, true);
            hud.SetAlpha(1f);
            hud.Init();
            hud.ResetFadeRoutine();
            animator.ResetParameters();
            animator.ZeroLayers();
            // Visible equipment is equipped again after the animator reset.
            if (carriedEquipment && carriedEquipment.activeInHierarchy)
            {
                carriedEquipment.GetComponent<EquipmentBase>().Equip(gameObject);
            }
            animator.Play("Idle");

            currentLocation = FindObjectOfType<GameLocation>();
            // A GameLocation must exist in the scene. exteriorCameraZoom is 0 until some outdoor
            // zoom input has been stored.
            if (!currentLocation.locationData.indoors) {
                _gameCamera = FindObjectOfType<GameCameraBase>();
                _gameCamera.SetZoom(exteriorCameraZoom);
            }

            GetComponent<Collider>().enabled = true;

            if (!darkness){
                darkness = GetComponent<Dallalor.Script.Player.MineDarkness>();
            }
            darkness.LevelLoad();
        }

        public void Wave() {
            // Only one wave runs at a time. PerformWave clears waveRoutine when it ends.
            if (waveRoutine != null) {
                return;
            }

            //Don't allow waving while tools are equipped
            if (carriedEquipment && carriedEquipment.activeInHierarchy) {
                return;
            }

            BehaviourState state = animator.GetStateBehaviour();
            if (!state) return;
            // In Idle the full Wave animation plays. Other states play it on the Waving layer, and
            // only if canWave is set.
            if (animator.GetCurrentAnimatorStateInfo(0).IsName("Idle")) {
                waveRoutine = StartCoroutine(PerformWave(false));
            } else {
                if (state.canWave) {
                    waveRoutine = StartCoroutine(PerformWave(true));
                }
            }
        }
        IEnumerator PerformWave(bool asLayer) {
            if (asLayer){
                animator.SetLayerWeight(animator.GetLayerIndex("Waving"), 1f);
                yield return new WaitForEndOfFrame();
                animator.Play("WaveAdditive", animator.GetLayerIndex("Waving"));
            }else{
                animator.Play("Wave");                
            }
            
            // The bubble appears 0.1 s after the animation starts. The Waving layer weight stays
            // at 1 afterwards.
            yield return new WaitForSeconds(0.1f);
            SpawnWaveBubble(true);
            waveRoutine = null;
        }

        public void SpawnWaveBubble(bool checkFacing) {
            WaveBubble bubble = Instantiate(waveReactionPrefab, transform.position, Quaternion.identity).GetComponent<WaveBubble>();
            bubble.sender = gameObject;
            bubble.checkFacing = checkFacing;
        }

        void RestoreItems(List<ObjectAmount> items) {
            foreach (ObjectAmount ob in items) {
                inventory.Add(ob.item, ob.amount, false);
            }
        }


        /// <summary>
        /// Open the backpack for a transaction. Requests an item. Number of item is taken from the avatar when the received list is equal to the number of items requested. 
        /// </summary>
        /// <param name="ob">{id, quantity} of the object to get from the player</param>
        /// <param name="received">The list of object amounts received (should be filled with the amount if successful, or empty on cancel)</param>
        /// <returns>Coroutine</returns>
        public IEnumerator GiveItem(StringInt ob, List<ObjectAmount> received) {
            
            // Waits on the nested request, so received is final when this coroutine ends.
            Coroutine routine = StartCoroutine(RequestItem(ob, received));
            yield return routine;
        }

        /// <summary>
        /// Open the backpack for a transaction. Requests an item. Number of item is taken from the avatar when the received list is equal to the number of items requested. 
        /// </summary>
        /// <param name="ob">{ItemType, Variant, number} of the object request </param>
        /// <param name="received">received The list of object amounts received (should be filled with the amount if successful, or empty on cancel)</param>
        /// <returns></returns>
        public IEnumerator GiveItem(TypeVariantInt request, List<ObjectAmount> received) {
            Coroutine routine = StartCoroutine(RequestItem(request, received, true, false));
            yield return routine;
        }

        /// <summary>
        /// Open the backpack for a transaction. Requests an item. Number of item is taken from the avatar when the received list is equal to the number of items requested. 
        /// </summary>
        /// <param name="blueprintID"></param>
        /// <param name="received">received received The list of object amounts received (should be filled with the amount if successful, or empty on cancel)</param>
        /// <returns></returns>
        public IEnumerator GiveItemFromBlueprint(string blueprintID, List<ObjectAmount> received) {
            Coroutine routine = StartCoroutine(RequestItemFromBlueprint(blueprintID, received));
            yield return routine;
        }   

        public IEnumerator GiveItem(Item.MakerCategory makerCategory, List<ObjectAmount> received) {
            Coroutine routine = StartCoroutine(RequestItem(makerCategory, received));
            yield return routine;
        }

        /// <summary>
        /// Complete the current stage in the quest, take the advertised items. Runs through all the chores
        /// </summary>
        /// <param name="quest">The currently active quest to progress.</param>
        /// <returns></returns>
        public IEnumerator CompleteQuest(Quests.Quest quest) {
            // Asks for each required type through the backpack until the given total matches. A
            // cancel returns items already given and ends without advancing the stage.
            Quests.QuestStage stage = quest.GetCurrentStage();

            List<ObjectAmount> taken = new List<ObjectAmount>();

            foreach (TypeVariantInt ob in stage.requiredObjectTypes) {
                // noChoice stages take the items automatically, unless dontTakeObjects is set,
                // without opening the backpack.
                if (stage.noChoice) {
                    if (!stage.dontTakeObjects) {
                        inventory.AutoTake(ob);
                    }
                    yield return null;
                    continue;
                }

                // initialize and clear request
                List<ObjectAmount> received = new List<ObjectAmount>();

                bool stillReceiving = true;

                while (stillReceiving) {
                    // receive request and wait until returned
                    Coroutine routine = StartCoroutine(RequestItem(
                        ob, received, !stage.dontTakeObjects));
                    // received keeps growing across passes, so partial gives add up.
                    yield return routine;

                    // check if canceled
                    if (received.Count == 0) {

                        // restore any already given items
                        RestoreItems(taken);

                        // end routine
                        yield break;
                    }

                    // record items the player has given
                    taken.Add(received[received.Count - 1]);

                    // check if given all items
                    int numberReceived = 0;
                    foreach (ObjectAmount item in received) {
                        numberReceived += item.amount;
                    }

                    // The loop only ends on an exact total: giving 2 then 3 meets a value of 5.
                    if (numberReceived == ob.value) {
                        stillReceiving = false;
                    }

                    yield return null;
                }
            }

            // take items
            if (!stage.dontTakeObjects) {
                // Fixed requirements are removed directly, without the backpack.
                foreach (ObjectAmount amntObj in stage.requiredObjects) {
                    inventory.DecreaseItem(amntObj.item, amntObj.amount);
                }

                foreach (StringInt amntObj in stage.requiredObjectGUIDs) {
                    string itemGuid = amntObj.key;
                    // A "setting:" key names an instance setting whose value is the guid;
                    // "setting:foo" reads setting "foo".
                    if (amntObj.key.StartsWith("setting:")) {
                        itemGuid = instanceSettings.Get(amntObj.key.Replace("setting:", ""));
                    }
                    inventory.DecreaseItem(itemGuid, amntObj.value);
                }

                foreach (Dallalor.Core.DataObjects.StringValueInt design in stage.requiredDesigns) {
                    string itemGuid = design.key.value;
                    if (design.key.value.StartsWith("setting:")) {
                        itemGuid = instanceSettings.Get(design.key.value.Replace("setting:", ""));
                    }
                    inventory.DecreaseItem(itemGuid, design.value);
                }
            }

            // Unlocks run after the items are taken and before the stage advances.
            PerformQuestStageUnlocks(stage);
            

            // set time back to normal if last stage slowed time
            if (stage.setTimeToNormal) {
                quest.worldTime.SetTimeScale(1f);
            }

            if (stage.mainQuestTracker) {
                stage.mainQuestTracker.CompleteCurrentStage(this);               
            }

            if (stage.showRequestCompletePopup) {
                // This uses player0's HUD, not this avatar's.
                player0.hud.dialog.ShowRequestPopup();
            }

            // advance quest stage
            quest.AdvanceStage();
        }
        /// <summary>
        /// Give items and unlock what the passed stage contains
        /// </summary>
        /// <param name="questStage"></param>
        public void PerformQuestStageUnlocks(Quests.QuestStage questStage) {
            //Give items decided by the stage
            foreach (ObjectAmount ob in questStage.givenObjects) {
                inventory.AddWithPrompt(new ObjectAmount(ob.item, ob.amount), this, false);
            }

            //Give objects by season
            WorldInfo worldInfo = FindObjectOfType<GameManager>()._worldInfo;
            foreach (SeasonObjectAmount sea in questStage.seasonalGivenObjects) {
                // Seasonal gifts are given only when they match the current season.
                if (worldInfo.season == sea.season) {
                    inventory.AddWithPrompt(new ObjectAmount(sea.objectAmount.item, sea.objectAmount.amount),
                        this, false);
                }
            }

            foreach (SettingChange change in questStage.settingsChanges) {
                instanceSettings.Set(change);
            }

            // give when items based on streamingAssets id
            foreach (StringInt givenCustom in questStage.givenCustomCreations) {
                string itemGuid = givenCustom.key;
                if (givenCustom.key.StartsWith("setting:")) {
                    itemGuid = instanceSettings.Get(givenCustom.key.Replace("setting:", ""));
                }
                GameObject custom = contentManager.Search(itemGuid);
                // Unknown ids are logged and skipped, so the remaining gifts still go through.
                if (!custom) {
                    WSDebug.LogWarning("Couldn't find custom object with id: " + givenCustom.key + "to give in quest", null);
                    continue;
                }
                inventory.AddWithPrompt(new ObjectAmount(custom, givenCustom.value), this, false);
            }

            // give player design copies of items
            foreach (StringValueInt givenDesign in questStage.givenCustomDesigns) {
                string itemGuid = givenDesign.key.value;
                if (givenDesign.key.value.StartsWith("setting:")) {
                    itemGuid = instanceSettings.Get(givenDesign.key.value.Replace("setting:", ""));
                }
                GameObject custom = contentManager.Search(itemGuid);
                if (!custom) {
                    WSDebug.LogWarning("Couldn't find custom object with id: " + givenDesign.key + "to give in quest", null);
                    continue;
                }
                inventory.AddWithPrompt(new ObjectAmount(custom, givenDesign.value), this, false);
            }

            // unlock items
            foreach (GameObject unlock in questStage.unlockedObjects) {
                Unlock(unlock, questStage.showUnlockPopup);
            }

            // unlock items
            foreach (string unlock in questStage.unlockedGuids) {
                Unlock(unlock, questStage.showUnlockPopup);
            }

            // unlock items
            foreach (StringValue unlock in questStage.unlockedGuidValues) {
                Unlock(unlock.value, questStage.showUnlockPopup);
            }

            // Lock items 
            foreach (GameObject toLock in questStage.lockedObjects) {
                Lock(toLock);
            }

            if (questStage.triggeredTutorial) {
                UI.TutorialManager.instance.ShowStep(questStage.triggeredTutorial);
            }

            // unlock villagers
            if (questStage.unlockVillager) {
                questStage.unlockVillager.status.saveData.unlocked = true;
            }

            // trigger narrative event
            if (!string.IsNullOrEmpty(questStage.narrativeEventTrigger)) {
                Quests.NarrativeManager.instance.TriggerEvent(questStage.narrativeEventTrigger,gameObject);
            }

            // only save if there is an actual content unlock
            if (questStage.unlockedObjects.Count > 0 || questStage.lockedObjects.Count > 0) {
                // Saves only for object unlocks or locks. Guid unlocks, gifts and setting changes
                // alone do not save.
                Globals.saveManager.Save(false);
            }
        }

        public bool HasUnlocked(GameObject unlock) {
            ItemUnlockPack unlockPack = unlock.GetComponent<ItemUnlockPack>();
            // Packs marked unlockedFromStart count as unlocked without any stored setting.
            if (unlockPack && unlockPack.unlockedFromStart) {
                return true;
            }
            string guid = unlock.GetComponent<ItemBase>().guid;
            // Any stored value other than the string "null" counts as unlocked.
            return unlocks.Get(guid) != "null";
        }

        public void Unlock(GameObject unlock, bool showPopup = false) {
            if (!unlock) {
                WSDebug.LogWarning("Trying to unlock a null item!", null);
                return;
            }
            ItemUnlockPack unlockPack = unlock.GetComponent<ItemUnlockPack>();
            // Packs set to unlock individually also unlock their contents, and the pack's own guid
            // is stored as well.
            if (unlockPack && unlockPack.unlockIndividually) {
                unlockPack.Unlock(this);
            }
            string guid = unlock.GetComponent<ItemBase>().guid;
            unlocks.Set(guid, "true");

            UI.Analytics.WSAnalytics.ItemUnlocked(unlock);
            if (showPopup)
                hud.ShowUnlock(unlock);
        }

        public void Unlock(string id, bool showPopup) {
            // The guid is stored even if Search finds no object; only the popup needs a found
            // object.
            unlocks.Set(id, "true");
            GameObject toUnlock = ContentManager.manager.Search(id);
            if (showPopup && toUnlock) {
                hud.ShowUnlock(toUnlock);
            }
        }

        private void Lock(GameObject toLock) {
            // Locking removes the setting instead of writing a false value.
            unlocks.RemoveSetting(toLock.GetComponent<ItemBase>().guid);
        }

        /// <summary>
        /// Triggers a Reaction based off the EmotionType{None, Happy, Sad,
        /// Angry}
        /// </summary>
        /// <param name="emotion"></param>
        public void TriggerReaction(Emotion emotion) {
            WaveBubble bubble = Instantiate(eventObjectPrefab, transform.position, Quaternion.identity).GetComponent<WaveBubble>();
            bubble.emotion = emotion;
            bubble.sender = gameObject;
        }

        /// <summary>
        /// Callback function to trigger the start of an equipments use animation
        /// </summary>
        public void EquipmentAnimStart() {
            if (carriedEquipment) {
                carriedEquipment.GetComponent<EquipmentBase>().AnimStart();
            }
        }

        /// <summary>
        /// Callback function to trigger an equipments HIT frame for its use animation
        /// </summary>
        public void EquipmentAnimHit() {
            if (carriedEquipment) {
                carriedEquipment.GetComponent<EquipmentBase>().AnimHit();
            }
        }

        /// <summary>
        /// Callback function to trigger the end of an equipment's use animation
        /// </summary>
        public void EquipmentAnimEnd() {
            if (carriedEquipment) {
                carriedEquipment.GetComponent<EquipmentBase>().AnimEnd();
            }
        }

        /// <summary>
        /// Shows the settings menu
        /// </summary>
        public void ShowPauseMenu() {
            //Only allow if pause is allowed
            BehaviourState state = animator.GetStateBehaviour();
            // With no state, the pause menu is allowed.
            if (state && !state.allowPauseMenu) return;

            FindObjectOfType<GameManager>().ShowPauseMenu();
        }

        /// <summary>
        /// Makes the player do a catch animation (animations only play client-side atm)
        /// </summary>
        /// <param name="collected">The object to be caught</param>
        public void Collect(GameObject collected) {
            CollectCutscene collectPrefab = Instantiate(catchFishCutscene)
                .GetComponent<CollectCutscene>();
            collectPrefab.Collect(collected, this);
        }

        /// <summary>
        /// Drops a pickup (an item with the AutoPickup Script) in the world to be collected by walking near it
        /// <para>(<para>{dropped equipment} or trash cans)</para>)</para>
        /// </summary>
        /// <param name="toDrop"></param>
        /// <param name="takeFromInventory"></param>
        /// <returns></returns>
        public GameObject DropPickup(ObjectAmount toDrop, bool takeFromInventory = false)
        {
            AutoPickup pickup
                = Instantiate(droppedPickupPrefab, transform.position, Quaternion.identity)
                    .GetComponent<AutoPickup>();
            pickup.Spawn(toDrop, transform.position, 3, 8, 2);
            if (takeFromInventory) {
                // The inventory is reduced only after the pickup has been spawned.
                inventory.DecreaseItem(toDrop.item, toDrop.amount);
            }
            return pickup.gameObject;
        }
        /// <summary>
        /// Add an auto pickup object to the list of things being picked up by the player
        /// </summary>
        /// <param name="pickup"></param>
        public void PickingUp(AutoPickup pickup) {
            // The list is created on the first PickingUp; RemovePickup and IsPickingUpSomething
            // read it directly.
            if (currentPickups == null) {
                currentPickups = new List<AutoPickup>();
            }
            currentPickups.Add(pickup);
        }
        /// <summary>
        /// Remove an item from the list of things being picked up by the player{<para>{Pickups that are placed down}</para>}
        /// </summary>
        /// <param name="pickup"></param>
        public void RemovePickup(AutoPickup pickup) {
            if (currentPickups.Contains(pickup)) {
                currentPickups.Remove(pickup);
            }
        }

        /// <summary>
        /// Returns true if the player is currently picking up an auto pickup object
        /// </summary>
        /// <param name="sender"></param>
        /// <returns></returns>
        public bool IsPickingUpSomething(AutoPickup sender) {
            // Destroyed entries and the caller itself are ignored.
            return currentPickups.Where(p => p != null && p != sender).Any();
        }

        /// <summary>
        /// Pops out the player, and the players backpack opens.
        /// Camera mode is locked to only allow zooming, rotating, and a photo screenshot
        /// </summary>
        public void StartPhotoMode() {
            GameObject photoCamera = Instantiate(cameraPrefab);
            // The camera prefab must carry an InputReceiver, or StartInteraction clears
            // currentInteractObject.
            InteractWith(photoCamera);
        }

        /// <summary>
        /// Toggles the lights in the current location
        /// </summary>
        public void ToggleLights() {
            // A GameLocation must exist in the scene.
            FindObjectOfType<GameLocation>().SwitchLights();
        }
    }
}
