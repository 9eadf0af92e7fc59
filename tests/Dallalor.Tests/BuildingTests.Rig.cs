/*
 * Sets up a started player town for building tests. The constructor waits for the intro cutscene
 * to end, keeps the avatar, settings, clock, inventory and building list, and then assembles the
 * wood, interior, donation box, pattern and house-base prefabs by adding components and setting
 * fields by name through Scenes.Set. Later helpers add rooms, town buildings, the builder with the
 * placement helper, and the selection board. Other helpers drive play through Host frames, button
 * presses, placement axes and clicks. The dialog helpers read the dialog's fields by name through
 * DialogTown.Get and step through lines with confirm presses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dallalor.Backpack;
using Dallalor.Building;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using Dallalor.Example;
using Dallalor.Online;
using Dallalor.Player;
using Dallalor.Quests;
using Dallalor.UI;
using Dallalor.UICore;
using Dallalor.World;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEditor.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Tests
{
    /// <summary>
    /// The start's town with the player (PlayerTown), and what building's jobs add to it: wood, a house base (its sign, door,
    /// ruin and donation box), the builder's board and placement helper, furniture, patterns, rooms and town buildings.
    /// </summary>
    internal sealed class BuildingTown
    {
        public readonly PlayerTown t;
        public readonly Avatar avatar;
        public readonly SettingsList settings;
        public readonly WorldTime time;
        public readonly Inventory inventory;
        public readonly BuildingsList buildings;
        public readonly GameObject cash, wood, housePrefab, interiorPrefab, donationBoxItem;
        public readonly Pattern plainWalls, plainRoof;
        public VillagerData builder;
        /// <summary>
        /// FindObjectOfType runs again on every read, so after a level change this gives the
        /// location that is current then. It gives null while no GameLocation exists.
        /// </summary>
        public GameLocation location => UnityEngine.Object.FindObjectOfType<GameLocation>();

        /// <summary>
        /// These are the axis names MoveCursorTo drives. The first is horizontal, the second
        /// vertical, and both are set back to zero when it finishes.
        /// </summary>
        public static readonly string[] Axes = { "placement horizontal", "placement vertical" };

        public BuildingTown(string conversation = null)
        {
            // The conversation is registered as a resource before the town is created, so it is
            // already present under Conversations/English/building_test when the start runs.
            if (conversation != null) Host.AddResource("Conversations/English/building_test", new TextAsset(conversation));
            t = new PlayerTown();
            // Waits for up to 600 frames for GameIntro to stop reporting active. The result is
            // ignored, so the constructor goes on even if the intro never ends.
            Host.RunUntil(() => !UnityEngine.Object.FindObjectOfType<Dallalor.Cutscenes.GameIntro>().active, 600);
            avatar = t.avatar;
            settings = t.a.instanceSettings;
            time = t.a.worldTime;
            inventory = t.inventory;
            buildings = t.a.buildingsList;
            cash = t.cash;
            wood = Item("wood");
            // Both settings are set through DoSet before any helper runs. Step uses the same call
            // to mark tutorials as complete.
            foreach (string s in new[] { "placement_unlocked", "visited_izakaya" }) settings.DoSet(s);
            // The avatar is put at the origin with no rotation, facing +Z, so tests can give
            // positions from a known start.
            avatar.transform.position = Vector3.zero;
            avatar.transform.rotation = Quaternion.identity;

            // The order matters here: HousePrefab reads interiorPrefab, donationBoxItem,
            // plainWalls, plainRoof and wood, so all of them must exist before it runs.
            interiorPrefab = Item("house_interior");
            donationBoxItem = Item("donation_box");
            plainWalls = Pattern("PlainWalls", "walls_plain", PatternType.Exterior_Wall);
            plainRoof = Pattern("PlainRoof", "roof_plain", PatternType.Exterior_Roof);
            housePrefab = HousePrefab();
            Host.Frame();
        }

        /// <summary>The save manager of a game start (its level data read from disk when asked).</summary>
        public SaveManager StartSaveManager() => Scenes.SaveManagerObject(t.a);

        /// <summary>A wall or floor pattern item.</summary>
        public Pattern Pattern(string name, string guid, PatternType area)
        {
            // After the guid, the arguments alternate between a field name and its value (area,
            // type, patternMaterial). Each call makes a new Standard-shader material named after
            // the pattern.
            return t.Item<Pattern>(guid, "area", area, "type", Core.DataObjects.Item.Type.Pattern, "patternMaterial", new Material(Shader.Find("Standard")) { name = name }).GetComponent<Pattern>();
        }

        /// <summary>A house room: the level manager takes the player into the start's custom interior with this interior (its wall and floor), as a house door does.</summary>
        public GameLocation Room(string levelName)
        {
            GameObject interior = Host.CreatePrefab("RoomInterior");
            GameObject wall = Child(interior, "Wall"), floor = Child(interior, "Floor");
            wall.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            floor.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // The interior gets exactly one wall object and one floor object, each with its own
            // renderer and material, passed as the wallObjects and floorObjects lists.
            On<CustomizedBuildingInterior>(interior, "wallObjects", new List<GameObject> { wall }, "floorObjects", new List<GameObject> { floor });
            // The room data is a CustomInterior that points at this interior and connects back to
            // the town location. indoors is set directly rather than through the name/value pairs.
            var data = Scenes.Asset<GameLocationData>(levelName, "locationType", GameLocationData.LocationType.CustomInterior, "interiorPrefab", interior, "connectedLocation", t.a.townLocation);
            data.indoors = true;
            Globals.levelManager.GoToLocation(data);
            // Waits for up to 600 frames until the current location holds this data and reports
            // loaded, then waits through CoreAMenu.WaitForLevel before returning that location.
            Host.RunUntil(() => location && location.locationData == data && location.loaded, 600);
            CoreAMenu.WaitForLevel();
            return location;
        }

        public static T On<T>(GameObject go, params object[] fieldsAndValues) where T : Component
        {
            // Adds T to the object and sets its fields from alternating name/value pairs through
            // Scenes.Set, then returns the component.
            return Scenes.Set(go.AddComponent<T>(), fieldsAndValues);
        }

        public static T Spawn<T>(string name, params object[] fieldsAndValues) where T : Component
        {
            var go = new GameObject(name);
            // Unity holds back Awake and OnEnable for components on an inactive object until it is
            // activated. Creating the object inactive lets those run with the fields already set.
            go.SetActive(false);
            T c = On<T>(go, fieldsAndValues);
            go.SetActive(true);
            return c;
        }

        public static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            // Passing worldPositionStays as false keeps the child's local transform at identity,
            // so the child sits exactly at its parent's position.
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>An item prefab (a plain ItemBase) kept in the content lookup.</summary>
        public GameObject Item(string guid) => t.Item<ItemBase>(guid);

        /// <summary>A piece of furniture: a placeable item on the Furniture layer with a box collider and a mesh of the given size.</summary>
        public GameObject Furniture(string name, string guid, string variant = "", float size = 1f, float height = 0f)
        {
            GameObject p = t.Item<PlaceableItem>(guid, "variant", variant, "placedWobbleCurve", AnimationCurve.Linear(0, 0, 1, 0));
            p.layer = LayerMask.NameToLayer("Furniture");
            // A height of zero or less makes a cube. For example, size 2 with height 0 gives (2,
            // 2, 2), and size 1 with height 3 gives (1, 3, 1).
            var box = new Vector3(size, height > 0 ? height : size, size);
            p.AddComponent<BoxCollider>().size = box;
            // The mesh holds just two vertices, at opposite corners of the box, so its bounds
            // equal the collider's size. It has no triangles.
            p.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { -box / 2, box / 2 } };
            p.AddComponent<InteractableObject>();
            return p;
        }

        /// <summary>A piece placed in the town as a level load leaves it.</summary>
        public GameObject PlaceAt(GameObject prefab, Vector3 at)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            // ItemPlaced goes to the location found at this moment, so a level must already be
            // loaded. The returned object is the scene copy, not the prefab.
            location.ItemPlaced(go);
            return go;
        }

        /// <summary>A house base: house, placeable item with its price and costs (placed actions: House.Place), settings, door, mailbox and sign post.</summary>
        GameObject HousePrefab()
        {
            // The base costs price 100 plus 5 wood. The donation requirement set at the end asks
            // for 10 wood.
            GameObject p = t.Item<PlaceableItem>("house_base", "price", 100, "costs", new List<ObjectAmount> { new ObjectAmount { item = wood, amount = 5 } },
                "placedWobbleCurve", AnimationCurve.Linear(0, 0, 1, 0));
            PlaceableItem placeable = p.GetComponent<PlaceableItem>();
            p.AddComponent<BoxCollider>().size = new Vector3(4, 3, 4);
            p.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { new Vector3(-2, -1.5f, -2), new Vector3(2, 1.5f, 2) } };
            ItemSettings itemSettings = On<ItemSettings>(p);
            House house = On<House>(p);
            // Placing the item calls house.Place with false through a persistent listener. The
            // settings' loaded event calls house.SettingsLoaded in the same way.
            UnityEventTools.AddBoolPersistentListener(placeable.placedActions, house.Place, false);
            UnityEventTools.AddPersistentListener(itemSettings.loadedEvent, house.SettingsLoaded);
            GameObject door = Child(p, "Door");
            // The door sits on the front edge (z = -2) of the 4 by 4 footprint. Its exit is one
            // unit further out, at local z = -3 from the house.
            door.transform.localPosition = new Vector3(0, 0, -2);
            door.AddComponent<BoxCollider>();
            On<InteractableObject>(door);
            Door d = On<Door>(door);
            d.exitTransform = Child(door, "Exit").transform;
            d.exitTransform.localPosition = new Vector3(0, 0, -1);
            GameObject mailbox = Child(p, "Mailbox");
            // The mailbox and the sign post stand 2.5 units to either side of the door, just
            // outside the footprint's half width of 2.
            mailbox.transform.localPosition = new Vector3(2.5f, 0, -2);
            GameObject sign = Child(p, "SignPost");
            sign.transform.localPosition = new Vector3(-2.5f, 0, -2);
            sign.AddComponent<BoxCollider>();
            HouseInteraction signInteraction = On<HouseInteraction>(sign, "house", house, "propertiesUIPrefab", PropertiesPrefab());
            // Interacting with the sign calls signInteraction.Interact, which holds the properties
            // panel prefab.
            OnInteract(On<InputReceiver>(sign), signInteraction.Interact);
            GameObject ruin = Child(p, "RuinInteractor");
            OnInteract(On<InputReceiver>(ruin), house.InteractAsRuin);
            GameObject box = Child(p, "DonationBox");
            box.AddComponent<Animation>();
            On<ItemSettings>(box);
            GameObject boxUI = Host.CreatePrefab("DonationResourceUI");
            Child(boxUI, "Icon").AddComponent<RawImage>();
            Child(boxUI, "Amount").AddComponent<TextMeshProUGUI>();
            GameObject boxPart = Child(box, "Box");
            // The donation box part gets a holder for resource entries and the entry prefab (an
            // icon and an amount text). Interacting with the part calls DonationBox.Donate.
            OnInteract(On<InputReceiver>(boxPart), On<DonationBox>(boxPart, "resourcesUIHolder", Child(boxPart, "Resources").transform, "resourceUIPrefab", boxUI).Donate);
            var locationTemplate = Scenes.Asset<GameLocationData>("HouseInteriorTemplate");
            // Each pair is set on the house by field name, in order. Calling Step("renovation")
            // also marks that tutorial complete before the house receives it.
            foreach (var (field, value) in new (string, object)[] { ("buildingList", buildings), ("settings", itemSettings), ("instanceSettings", settings), ("worldTime", time),
                ("villagerManager", t.a.villagerManager), ("locationDataTemplate", locationTemplate), ("houseDirt", Child(p, "Dirt")), ("donationBox", box),
                ("hiddenDuringConstruction", new List<GameObject> { Child(p, "Walls") }), ("visibleDuringConstruction", new List<GameObject> { Child(p, "Scaffold") }),
                ("visibleWhenRuined", new List<GameObject> { Child(p, "Ruin") }), ("ruinInteractor", ruin.AddComponent<BoxCollider>()),
                ("donationBoxPrefab", donationBoxItem), ("tutorialRenovationDonationBox", Step("renovation")), ("wallRenderers", new List<MeshRenderer> { Child(p, "WallMesh").AddComponent<MeshRenderer>() }),
                ("roofRenderers", new List<MeshRenderer> { Child(p, "RoofMesh").AddComponent<MeshRenderer>() }),
                ("mailboxAppearCurve", AnimationCurve.Linear(0, 0, 1, 0)), ("moveInFX", Host.CreatePrefab("MoveInFX")), ("demolishFXPrefab", Host.CreatePrefab("DemolishFX")),
                ("cashPrefab", cash) })
                Scenes.Set(house, field, value);
            // These members are assigned directly after the loop, not set by name.
            house.door = d;
            house.mailbox = mailbox;
            house.signPost = sign;
            house.interiorPrefab = interiorPrefab;
            house.startingWallPattern = plainWalls;
            house.startingRoofPattern = plainRoof;
            // Donations need 10 wood, which is twice the 5 wood in the placing cost.
            house.donationRequirements = new List<ObjectAmount> { new ObjectAmount { item = wood, amount = 10 } };
            return p;
        }

        public static void OnInteract(InputReceiver receiver, UnityAction call)
        {
            // A new event holding only this call replaces the receiver's interactStartEvent, so
            // any listener that was on that field before is dropped.
            var e = new UnityEvent();
            UnityEventTools.AddPersistentListener(e, call);
            Scenes.Set(receiver, "interactStartEvent", e);
        }

        /// <summary>A tutorial step the player has already seen (so it closes at once).</summary>
        TutorialStep Step(string id)
        {
            TutorialStep step = Scenes.Asset<TutorialStep>(id);
            step.tutorialID = id;
            // The flag name is built as tutorial_<id>_complete. For example, Step("renovation")
            // sets tutorial_renovation_complete.
            settings.DoSet("tutorial_" + id + "_complete");
            return step;
        }

        static AppearAnimation Appear(GameObject parent, string name)
        {
            GameObject go = Child(parent, name);
            // The child's own RectTransform serves as its scaleObject.
            return On<AppearAnimation>(go, "scaleObject", go.AddComponent<RectTransform>());
        }

        /// <summary>The house sign's properties panel (resident, move in, evict, demolish, move and the wall and roof buttons).</summary>
        GameObject PropertiesPrefab()
        {
            GameObject p = Host.CreatePrefab("BuildingProperties");
            InputReceiver receiver = On<InputReceiver>(p);
            // The same resident button is both a child of the panel and the panel's
            // residentButtonPrefab.
            GameObject residentButton = Child(p, "ResidentButton");
            On<UI_Button>(residentButton);
            Child(residentButton, "CharacterThumb").AddComponent<RawImage>();
            Child(residentButton, "Label").AddComponent<TextMeshProUGUI>();
            // One child provides both playerProfileCameraObject and, through its Camera,
            // playerProfileCamera.
            GameObject profileCamera = Child(p, "ProfileCamera");
            UI_BuildingProperties ui = On<UI_BuildingProperties>(p, "residentInfo", Child(p, "ResidentInfo"), "moveInButton", Child(p, "MoveIn"), "evictButton", Child(p, "Evict"),
                "demolishButton", Child(p, "Demolish"), "demolishPrompt", Appear(p, "DemolishPrompt").gameObject, "moveButton", Child(p, "Move"),
                "residentPortait", Child(p, "Portrait").AddComponent<RawImage>(), "residentName", Child(p, "Name").AddComponent<TextMeshProUGUI>(),
                "villagerManager", t.a.villagerManager, "instanceSettings", settings, "customizationPanel", Appear(p, "Panel").gameObject, "uiCanvas", Child(p, "Canvas").AddComponent<Canvas>(),
                "wallPatternThumb", Child(p, "WallThumb").AddComponent<RawImage>(), "roofPatternThumb", Child(p, "RoofThumb").AddComponent<RawImage>(),
                "changeWallButton", Child(p, "ChangeWall"), "changeRoofButton", Child(p, "ChangeRoof"), "residentButtonPrefab", residentButton,
                "residentButtonHolder", Child(p, "Residents").transform, "pendingResidentsPanel", Appear(p, "PendingResidents").gameObject,
                "mainCanvasGroup", Child(p, "Main").AddComponent<CanvasGroup>(), "evictPanel", Appear(p, "EvictPanel").gameObject, "requirementsPanel", Child(p, "Requirements"),
                "playerProfileCameraObject", profileCamera, "playerProfileCamera", profileCamera.AddComponent<Camera>(), "firstTimeTutorial", Step("building_properties"));
            // Interaction starting on the panel calls UI_BuildingProperties.InteractStart. Step
            // has already marked the building_properties tutorial complete.
            OnInteract(receiver, ui.InteractStart);
            return p;
        }

        /// <summary>Opens the backpack with the backpack button and uses the item by clicking its slot.</summary>
        public void UseFromBackpack(GameObject prefab)
        {
            Press("backpack");
            Choose(prefab);
        }

        /// <summary>Clicks the item's slot in the open backpack.</summary>
        public void Choose(GameObject prefab)
        {
            // Waits for up to 10 frames for a slot whose item id equals the prefab's ItemBase
            // guid. If none appears, the First call that follows throws.
            Host.RunUntil(() => UnityEngine.Object.FindObjectsOfType<UI_ItemInventory>().Any(s => s.itemData?.id == prefab.GetComponent<ItemBase>().guid), 10);
            Program.Click(UnityEngine.Object.FindObjectsOfType<UI_ItemInventory>().First(s => s.itemData?.id == prefab.GetComponent<ItemBase>().guid).gameObject);
            Host.Frame();
            Host.Frame();
        }

        /// <summary>A house of the town's first layout, placed as the town set-up places it (complete, or ruined).</summary>
        public House TownHouse(Vector3 at, bool ruined = false)
        {
            House house = UnityEngine.Object.Instantiate(housePrefab, at, Quaternion.identity).GetComponent<House>();
            Host.Frame();
            // This calls Place directly with true. The placing path instead reaches it with false
            // through placedActions.
            house.Place(true, ruined);
            return house;
        }

        /// <summary>A town building of the scene: its pre-build, construction and completed looks and the box it clears.</summary>
        public TownBuilding TownBuilding(string id, Vector3 at, int buildDuration)
        {
            // SceneBuilding does the set-up and this adds one frame. ReloadTown calls
            // SceneBuilding without that extra frame.
            TownBuilding building = SceneBuilding(id, at, buildDuration);
            Host.Frame();
            return building;
        }

        TownBuilding SceneBuilding(string id, Vector3 at, int buildDuration)
        {
            var go = new GameObject(id);
            // The object is built inactive and activated last, as in Spawn, so TownBuilding comes
            // up with its fields set.
            go.SetActive(false);
            go.transform.position = at;
            BoxCollider area = Child(go, "Area").AddComponent<BoxCollider>();
            // A 4 by 2 by 4 trigger, the same 4 by 4 footprint as the house base, is passed as
            // intersectDetectCollider.
            area.size = new Vector3(4, 2, 4);
            area.isTrigger = true;
            TownBuilding building = On<TownBuilding>(go, "worldTime", time, "instanceSettings", settings, "buildingID", id, "preBuildItems", Child(go, "PreBuild"),
                "underConstructionItems", Child(go, "Construction"), "completedItems", Child(go, "Completed"), "buildDuration", buildDuration, "intersectDetectCollider", area);
            go.SetActive(true);
            return building;
        }

        /// <summary>Leaves the town and comes back through the level manager, the town scene holding this building.</summary>
        public TownBuilding ReloadTown(string id, Vector3 at, int buildDuration)
        {
            TownBuilding building = null;
            // The callback builds the gameplay scene and the building once the town's scene loads.
            // Until then, building stays null.
            Host.RegisterScene(t.a.townLocation.name, () =>
            {
                Scenes.GameplayScene(t.a.townLocation);
                building = SceneBuilding(id, at, buildDuration);
            });
            Globals.levelManager.GoToLocation(t.a.townLocation);
            // Waits for up to 600 frames for the building, a loaded location and an active avatar.
            // If the callback never ran, this returns null.
            Host.RunUntil(() => building && location && location.loaded && avatar.gameObject.activeSelf, 600);
            return building;
        }

        /// <summary>The builder (a villager of the town, found by name) and the placement helper the builder's board holds.</summary>
        public BuildingPlacementHelper PlacementHelper(string name = "Builder")
        {
            // Sets the builder field that BuildingSelection reads for builderCharacter and
            // builderData, so call this before BuildingSelection.
            builder = Villager(name);
            Spawn(builder, new Vector3(2, 0, -2));
            GameObject follow = Host.CreatePrefab("BuilderFollow");
            On<Follower>(follow, "villagerBasePrefab", t.a.villagerManager.villagerPrefab);
            // placementStartLocation is the location's data at the time of this call.
            return Spawn<BuildingPlacementHelper>("BuildingPlacementHelper", "builderCharacter", builder, "followPrefab", follow, "placementStartLocation", location.locationData);
        }

        /// <summary>The builder's board: choosing a house base (its preview camera, cost and resource list).</summary>
        public UI_BuildingSelection BuildingSelection()
        {
            var go = new GameObject("BuildingSelection");
            go.SetActive(false);
            InputReceiver receiver = On<InputReceiver>(go);
            GameObject message = Host.CreatePrefab("Message");
            On<Message>(message, "text", Child(message, "Text").AddComponent<TextMeshProUGUI>(), "panel", Child(message, "Panel"));
            GameObject resource = Host.CreatePrefab("ResourceUI");
            On<UI_CraftingStat>(resource, "amountText", Child(resource, "Amount").AddComponent<TextMeshProUGUI>(), "itemIcon", Child(resource, "Icon").AddComponent<RawImage>());
            // buildingBases lists only housePrefab, so the board has one base to offer. One 1 by 1
            // sprite serves as the whole style icon list.
            UI_BuildingSelection ui = On<UI_BuildingSelection>(go, "instanceSettings", settings, "buildingBases", Scenes.Asset<ItemList>("BuildingBases", "items", new List<GameObject> { housePrefab }), "messagePrefab", message,
                "houseStyleIcon", Child(go, "StyleIcon").AddComponent<Image>(), "houseCostText", Child(go, "Cost").AddComponent<TextMeshProUGUI>(),
                "playerCashText", Child(go, "Cash").AddComponent<TextMeshProUGUI>(), "housePreview", Child(go, "Preview").AddComponent<RawImage>(),
                "buildingPreviewAnchor", Child(go, "PreviewAnchor").transform, "housePreviewCam", Child(go, "PreviewCamera").AddComponent<Camera>(),
                "builderCharacter", builder, "builderData", builder, "panelAnim", Appear(go, "Panel"), "houseStyleIcons", new List<Sprite> { Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero) },
                "resourceUIPrefab", resource, "resourceListContainer", Child(go, "Resources").transform, "firstInteractTutorial", Step("building_selection"));
            // Interaction starting on the board calls ui.Show. Activating the object last lets the
            // components start with all fields set.
            OnInteract(receiver, ui.Show);
            go.SetActive(true);
            return ui;
        }

        /// <summary>Moves the placement cursor with the placement axes until the piece floats over the spot (or frames run out).</summary>
        public bool MoveCursorTo(GameObject piece, Vector3 spot, int maxFrames = 600)
        {
            Rewired.Player input = avatar.rewiredPlayer;
            bool arrived = Host.RunUntil(() =>
            {
                Vector3 at = piece.transform.position;
                // This is the screen-space offset from the piece, taken at the spot's height, to
                // the spot. The signs of its x and y choose the direction of each axis.
                Vector3 d = Camera.main.WorldToScreenPoint(spot) - Camera.main.WorldToScreenPoint(new Vector3(at.x, spot.y, at.z));
                // Arrival is judged on the ground plane, as within 0.15 units in x and z. For
                // example, offsets of 0.1 and 0.1 give 0.141, which counts as arrived.
                bool there = new Vector2(spot.x - at.x, spot.z - at.z).magnitude < 0.15f;
                // Each axis is pushed at half strength toward the spot. It is left at zero after
                // arrival or when the spot is within 2 pixels on that screen axis. For example,
                // d.x = -30 gives -0.5.
                input.SetAxis(Axes[0], there || Mathf.Abs(d.x) < 2 ? 0 : Mathf.Sign(d.x) * 0.5f);
                input.SetAxis(Axes[1], there || Mathf.Abs(d.y) < 2 ? 0 : Mathf.Sign(d.y) * 0.5f);
                return there;
            }, maxFrames);
            // Both axes are set back to zero whether the piece arrived or the frames ran out, so
            // the cursor does not keep moving.
            foreach (string a in Axes) input.SetAxis(a, 0);
            Host.Frame();
            return arrived;
        }

        /// <summary>Leaves the player exactly this much cash.</summary>
        public void SetCash(int amount)
        {
            // Adding the amount first means the take that follows never asks for more than is
            // held. For example, 40 cash with amount 100 adds up to 140, takes 40 and leaves 100.
            inventory.Add(cash, amount, false);
            inventory.TakeCash(inventory.GetCash() - amount);
        }

        /// <summary>Presses a button for one frame, as the player's input does.</summary>
        public void Press(string button) => t.Press(button);

        /// <summary>A villager of the start, by name.</summary>
        public VillagerData Villager(string name) => t.a.villagers.Find(v => v.name == name);

        /// <summary>Spawns the villager into the town as VillagerManager does.</summary>
        public Villager Spawn(VillagerData data, Vector3 at)
        {
            // The location spawns the villager from the villager manager's prefab. One frame
            // passes before the Villager component is returned.
            GameObject go = location.SpawnVillager(t.a.villagerManager.villagerPrefab, data, at);
            Host.Frame();
            return go.GetComponent<Villager>();
        }

        // What the player sees and does in a conversation

        DialogUI Dialog => avatar.hud.dialog;
        /// <summary>
        /// Showing needs a dialog, with its uiCanvas enabled and its object active. The fields are
        /// read by name through DialogTown.Get.
        /// </summary>
        bool Showing => Dialog && ((Canvas)DialogTown.Get(Dialog, "uiCanvas")).enabled && Dialog.gameObject.activeSelf;
        /// <summary>
        /// Reads textDisplay from the dialog and then its _text field, both by name, and returns
        /// the text shown.
        /// </summary>
        string Text => ((TextMeshProUGUI)DialogTown.Get(DialogTown.Get(Dialog, "textDisplay"), "_text")).text;

        public List<string> Talk(Villager villager)
        {
            // The avatar interacts with the villager's object, and the lines that appear are
            // collected.
            avatar.InteractWith(villager.gameObject);
            return WaitForText();
        }

        /// <summary>Waits for a point's text and reads it to its last line, pressing confirm once each line is shown.</summary>
        public List<string> WaitForText()
        {
            var lines = new List<string>();
            // Returns an empty list if no dialog shows within 600 frames.
            if (!Host.RunUntil(() => Showing, 600)) return lines;
            Host.Frame(1.1f);
            lines.Add(Text);
            // Each pass waits for up to 10 frames for the continue icon. The loop ends when the
            // icon does not show or the filler reports its last line, so the last line is read but
            // not confirmed (Continue does that).
            while (Host.RunUntil(() => ((GameObject)DialogTown.Get(Dialog, "continueIcon")).activeSelf, 10) && !((TextFiller)DialogTown.Get(Dialog, "textDisplay")).lastLine)
            {
                Press("confirm");
                lines.Add(Text);
            }
            Host.Frame();
            return lines;
        }

        /// <summary>Clicks the response with this text.</summary>
        public List<string> Answer(string choice)
        {
            Transform holder = (Transform)DialogTown.Get(Dialog, "responseHolder");
            // Only active responses are considered, and the text must match exactly. If none
            // matches, First throws.
            Program.Click(holder.Cast<Transform>().First(r => r.gameObject.activeSelf && r.GetComponentInChildren<TextMeshProUGUI>().text == choice).gameObject);
            return WaitForText();
        }

        /// <summary>Presses confirm past the last line.</summary>
        public void Continue() => Press("confirm");
    }
}
