using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dallalor.Backpack;
using Dallalor.Building;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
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
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Tests
{
    /// <summary>
    /// DialogTown's town and player with what building needs, as the town scene and the prefabs give them: walkable ground with a
    /// nav mesh, a camera that follows the player, the level, content, save, tutorial and narrative managers, the placer prefab,
    /// the placement rules, cash and wood, a house base and the builder.
    /// </summary>
    internal sealed class BuildingTown
    {
        public readonly DialogTown town;
        public readonly Avatar avatar;
        public readonly SettingsList settings;
        public readonly WorldTime time;
        public readonly Inventory inventory;
        public readonly BuildingsList buildings = DialogTown.Asset<BuildingsList>("BuildingsList");
        public readonly ContentLookup lookup;
        public readonly PlaceableRule defaultRule = Rule("default"), tableRule = Rule("table", under: true), lampRule = Rule("lamp", onTop: true),
            rugRule = Rule("rug", floorOnly: true), bridgeRule = Rule("bridge");
        public readonly PlaceableRuleScale bigRule = DialogTown.Asset<PlaceableRuleScale>("big");
        public readonly PlaceableRuleList rules = DialogTown.Asset<PlaceableRuleList>("PlaceableRuleList");
        public readonly GameObject cash, wood, housePrefab, interiorPrefab, donationBoxItem;
        public readonly Pattern plainWalls, plainRoof;
        readonly MailInbox mail;
        readonly StatsManager stats;
        public VillagerData builder;
        public GameLocation location => town.location;

        public static readonly string[] Buttons = { "place", "cancel", "backpack" };
        public static readonly string[] Axes = { "placement horizontal", "placement vertical" };

        public BuildingTown(string conversation = null)
        {
            if (conversation != null) Host.AddResource("Conversations/English/building_test", new TextAsset(conversation));
            foreach (string b in Buttons) ReInput.mapping.AddAction(b, InputActionType.Button);
            foreach (string a in Axes) ReInput.mapping.AddAction(a, InputActionType.Axis);
            town = new DialogTown();
            avatar = town.avatar;
            settings = town.settings;
            time = town.time;

            lookup = town.a.contentLookup;
            lookup.Clear();
            cash = Item("ResourceCash", "ResourceCash");
            cash.GetComponent<ItemBase>().dontNotify = true;
            wood = Item("Wood", "wood");

            mail = DialogTown.Asset<MailInbox>("Mail");
            DialogTown.Set(mail, "_fileName", "mail");
            DialogTown.Set(mail, "instanceSettings", settings);
            DialogTown.Set(mail, "worldTime", time);
            StartSaveManager();
            UnityEngine.Object.Instantiate(Dallalor.Example.Scenes.LevelManagerPrefab(settings, Host.CreatePrefab("LoadingScreen"), null, null, buildings));
            GameObject tutorialParts = new GameObject("TutorialParts");
            Spawn<TutorialManager>("TutorialManager", "_uiCanvas", tutorialParts.AddComponent<Canvas>(), "_instanceSettings", settings,
                "_inputReceiver", On<InputReceiver>(tutorialParts), "textAnimator", Child(tutorialParts, "Text").AddComponent<Febucci.UI.TextAnimator>());
            var narrative = new List<StringEvent>();
            foreach (string id in new[] { "house_renovated", "house_2_renovated", "first_house_completed" })
                narrative.Add(new StringEvent { id = id, events = new UnityEvent() });
            Spawn<NarrativeManager>("NarrativeManager", "events", narrative);
            DialogTown.Set(town.villagers, "_fileName", "villagers");
            town.villagers.Load();
            stats = DialogTown.Asset<StatsManager>("Stats");
            DialogTown.Set(stats, "_fileName", "stats");
            stats.Load();
            UnityEngine.Object.FindObjectOfType<GameManager>().statsManager = stats;
            DialogTown.Set(buildings, "_fileName", "buildings");
            buildings.Load();

            inventory = DialogTown.Asset<Inventory>("Inventory");
            DialogTown.Set(inventory, "_fileName", "inventory");
            DialogTown.Set(inventory, "backPackSizes", new List<int> { 20 });
            DialogTown.Set(inventory, "hasReservedSlots", true);
            DialogTown.Set(inventory, "capacityFromBackpackSize", true);
            inventory.Load();
            inventory.RebuildIDLookup();
            avatar.inventory = inventory;
            GameHUD hud = avatar.hud;
            var notification = new GameObject("CashNotification").AddComponent<UI_CashNotification>();
            notification.transform.SetParent(hud.transform, false);
            DialogTown.Set(notification, "amountText", new GameObject("Amount").AddComponent<TextMeshProUGUI>());
            DialogTown.Set(hud, "standardCashNotification", notification);
            DialogTown.Set(hud.equipmentHud, "_inventory", inventory);
            GameObject note = Host.CreatePrefab("Notification");
            note.AddComponent<RectTransform>();
            On<UI_Notification>(note, "icon", Child(note, "Icon").AddComponent<RawImage>(), "counterIcon", Child(note, "CounterIcon"),
                "counter", Child(note, "Counter").AddComponent<TextMeshProUGUI>(), "newItemText", Child(note, "NewItem"));
            note.transform.Find("NewItem").gameObject.AddComponent<TextMeshProUGUI>();
            DialogTown.Set(hud, "notificationPrefab", note);
            DialogTown.Set(hud.equipmentHud, "equippedItemUI", Child(hud.equipmentHud.gameObject, "Equipped").AddComponent<UI_ItemEquipped>());
            DialogTown.Set(hud.equipmentHud, "_canvas", Child(hud.equipmentHud.gameObject, "EquipmentCanvas").AddComponent<Canvas>());

            SceneParts();
            bigRule.underObjects = true;
            DialogTown.Set(bigRule, "averageDimension", 1.5f);
            DialogTown.Set(bigRule, "greaterThan", true);
            DialogTown.Set(rules, "rules", new List<PlaceableRule> { tableRule, lampRule, rugRule, bridgeRule, bigRule });
            DialogTown.Set(rules, "defaultRule", defaultRule);
            DialogTown.Set(avatar, "objectPlacerPrefab", PlacerPrefab());
            DialogTown.Set(avatar, "instanceSettings", settings);
            DialogTown.Set(avatar, "_navMeshAgent", avatar.GetComponent<NavMeshAgent>());
            DialogTown.Set(avatar, "_navMeshObstacle", avatar.gameObject.AddComponent<NavMeshObstacle>());
            avatar.gameObject.AddComponent<CapsuleCollider>();
            On<Dallalor.Script.Player.MineDarkness>(avatar.gameObject);
            DialogTown.Set(avatar, "inventoryUIPrefab", BackpackPrefab());
            settings.DoSet("placement_unlocked");
            DialogTown.Set(avatar.GetComponent<LookAround>(), "headJoint", Child(avatar.gameObject, "Head").transform);
            avatar.transform.position = Vector3.zero;
            avatar.transform.rotation = Quaternion.identity;

            interiorPrefab = Item("HouseInterior", "house_interior");
            donationBoxItem = Item("DonationBox", "donation_box");
            plainWalls = Pattern("PlainWalls", "walls_plain", PatternType.Exterior_Wall);
            plainRoof = Pattern("PlainRoof", "roof_plain", PatternType.Exterior_Roof);
            housePrefab = HousePrefab();
            Host.Frame();
        }

        /// <summary>What the town scene holds besides DialogTown's scene objects: the contents folder.</summary>
        void SceneParts()
        {
            location.locationData.indoors = false;
            location.contentsTransform = new GameObject("Contents").transform;
            location.contentsTransform.SetParent(location.transform, false);
            UnityEngine.Object.FindObjectOfType<GameManager>().statsManager = stats;
        }

        /// <summary>Registers the town scene for level changes: the scene's objects, then the level start the GameManager runs (load, then the player placed).</summary>
        public void TownSceneLoads()
        {
            town.locationData.wondervilleLocation = true;
            Spawn<FMODUnity.StudioBankLoader>("AudioManager");
            AudioManager audio = On<AudioManager>(UnityEngine.Object.FindObjectOfType<FMODUnity.StudioBankLoader>().gameObject, "gameSettings", town.gameSettings, "_worldTime", time,
                "_worldInfo", DialogTown.Asset<WorldInfo>("WorldInfo"), "musicEventName", "event:/Music/Main");
            Host.RegisterScene(town.locationData.name, () =>
            {
                typeof(DialogTown).GetMethod("BuildScene", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(town, new object[] { null });
                SceneParts();
                location.StartCoroutine(LevelStart(location));
            });
            location.StartCoroutine(LevelStart(location));
            Host.RunUntil(() => location.loaded);
            Host.Frame();
        }

        static System.Collections.IEnumerator LevelStart(GameLocation location)
        {
            yield return location.StartCoroutine(location.Load());
            location.PlaceAvatar();
        }

        /// <summary>The save manager of a game start (its level data read from disk when asked).</summary>
        public SaveManager StartSaveManager() => Spawn<SaveManager>("SaveManager", "_worldTime", time, "_saveObjects", new List<SaveObject> { settings, buildings },
            "mailInbox", mail, "busyUIPrefab", Host.CreatePrefab("BusyUI"), "systemErrorPrefab", Host.CreatePrefab("SystemError"));

        /// <summary>A wall or floor pattern item.</summary>
        public Pattern Pattern(string name, string guid, PatternType area)
        {
            GameObject p = Host.CreatePrefab(name);
            Pattern pattern = On<Pattern>(p, "area", area, "type", Core.DataObjects.Item.Type.Pattern, "patternMaterial", new Material(Shader.Find("Standard")) { name = name });
            pattern.SetGuid(guid);
            lookup.Add(guid, p);
            return pattern;
        }

        /// <summary>A room as the interior scene gives it (GameLocation with its WallsFloors, walls and floor), loaded as the level load does.</summary>
        public GameLocation Room(string levelName, Pattern startWall, Pattern startFloor)
        {
            var data = DialogTown.Asset<GameLocationData>(levelName);
            data.indoors = true;
            var go = new GameObject("Room");
            go.SetActive(false);
            GameObject wall = Child(go, "Wall"), floor = Child(go, "Floor");
            wall.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            floor.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            On<WallsFloors>(go, "_villagerManager", town.villagers, "wallObjects", new List<GameObject> { wall }, "floorObjects", new List<GameObject> { floor },
                "startWallMaterial", startWall, "startFloorMaterial", startFloor);
            GameObject bar = Child(go, "LoadingBar");
            GameLocation room = On<GameLocation>(go, "locationData", data, "contentsTransform", Child(go, "Contents").transform, "villagerManager", town.villagers,
                "interactables", DialogTown.Asset<ItemList>("Interactables"), "loadingBarCanvas", bar, "loadingBar", bar.AddComponent<Image>());
            go.SetActive(true);
            room.StartCoroutine(room.Load());
            Host.RunUntil(() => room.loaded);
            return room;
        }

        static PlaceableRule Rule(string name, bool under = false, bool onTop = false, bool floorOnly = false)
        {
            PlaceableRule r = DialogTown.Asset<PlaceableRule>(name);
            r.underObjects = under;
            r.ontopOfObjects = onTop;
            r.floorOnly = floorOnly;
            return r;
        }

        public static T On<T>(GameObject go, params object[] fieldsAndValues) where T : Component
        {
            T c = go.AddComponent<T>();
            typeof(DialogTown).GetMethod("Fill", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { c });
            for (int i = 0; i < fieldsAndValues.Length; i += 2) DialogTown.Set(c, (string)fieldsAndValues[i], fieldsAndValues[i + 1]);
            return c;
        }

        public static T Spawn<T>(string name, params object[] fieldsAndValues) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            T c = On<T>(go, fieldsAndValues);
            go.SetActive(true);
            return c;
        }

        public static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>An item prefab (a plain ItemBase) kept in the content lookup.</summary>
        public GameObject Item(string name, string guid)
        {
            GameObject p = Host.CreatePrefab(name);
            On<ItemBase>(p).SetGuid(guid);
            lookup.Add(guid, p);
            return p;
        }

        /// <summary>A piece of furniture: a placeable item on the Furniture layer with a box collider and a mesh of the given size.</summary>
        public GameObject Furniture(string name, string guid, string variant = "", float size = 1f, float height = 0f)
        {
            GameObject p = Host.CreatePrefab(name);
            p.layer = LayerMask.NameToLayer("Furniture");
            var box = new Vector3(size, height > 0 ? height : size, size);
            p.AddComponent<BoxCollider>().size = box;
            p.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { -box / 2, box / 2 } };
            p.AddComponent<InteractableObject>();
            On<PlaceableItem>(p, "variant", variant, "placedWobbleCurve", AnimationCurve.Linear(0, 0, 1, 0)).SetGuid(guid);
            lookup.Add(guid, p);
            return p;
        }

        /// <summary>A piece placed in the town as a level load leaves it.</summary>
        public GameObject PlaceAt(GameObject prefab, Vector3 at)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            location.ItemPlaced(go);
            return go;
        }

        GameObject PlacerPrefab() => Dallalor.Example.Scenes.ObjectPlacerPrefab(rules, bridgeRule, town.villagers);

        /// <summary>A house base: house, placeable item with its price and costs (placed actions: House.Place), settings, door, mailbox and sign post.</summary>
        GameObject HousePrefab()
        {
            GameObject p = Host.CreatePrefab("HouseBase");
            p.AddComponent<BoxCollider>().size = new Vector3(4, 3, 4);
            ItemSettings itemSettings = On<ItemSettings>(p);
            House house = On<House>(p);
            PlaceableItem placeable = On<PlaceableItem>(p, "price", 100, "costs", new List<ObjectAmount> { new ObjectAmount { item = wood, amount = 5 } },
                "placedWobbleCurve", AnimationCurve.Linear(0, 0, 1, 0));
            placeable.SetGuid("house_base");
            UnityEventTools.AddBoolPersistentListener(placeable.placedActions, house.Place, false);
            UnityEventTools.AddPersistentListener(itemSettings.loadedEvent, house.SettingsLoaded);
            GameObject door = Child(p, "Door");
            door.transform.localPosition = new Vector3(0, 0, -2);
            door.AddComponent<BoxCollider>();
            On<InteractableObject>(door);
            Door d = On<Door>(door);
            d.exitTransform = Child(door, "Exit").transform;
            d.exitTransform.localPosition = new Vector3(0, 0, -1);
            GameObject mailbox = Child(p, "Mailbox");
            mailbox.transform.localPosition = new Vector3(2.5f, 0, -2);
            GameObject sign = Child(p, "SignPost");
            sign.transform.localPosition = new Vector3(-2.5f, 0, -2);
            sign.AddComponent<BoxCollider>();
            HouseInteraction signInteraction = On<HouseInteraction>(sign, "house", house, "propertiesUIPrefab", PropertiesPrefab());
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
            OnInteract(On<InputReceiver>(boxPart), On<DonationBox>(boxPart, "resourcesUIHolder", Child(boxPart, "Resources").transform, "resourceUIPrefab", boxUI).Donate);
            var locationTemplate = DialogTown.Asset<GameLocationData>("HouseInteriorTemplate");
            foreach (var (field, value) in new (string, object)[] { ("buildingList", buildings), ("settings", itemSettings), ("instanceSettings", settings), ("worldTime", time),
                ("villagerManager", town.villagers), ("locationDataTemplate", locationTemplate), ("houseDirt", Child(p, "Dirt")), ("donationBox", box),
                ("hiddenDuringConstruction", new List<GameObject> { Child(p, "Walls") }), ("visibleDuringConstruction", new List<GameObject> { Child(p, "Scaffold") }),
                ("visibleWhenRuined", new List<GameObject> { Child(p, "Ruin") }), ("ruinInteractor", ruin.AddComponent<BoxCollider>()),
                ("donationBoxPrefab", donationBoxItem), ("tutorialRenovationDonationBox", Step("renovation")), ("wallRenderers", new List<MeshRenderer> { Child(p, "WallMesh").AddComponent<MeshRenderer>() }),
                ("roofRenderers", new List<MeshRenderer> { Child(p, "RoofMesh").AddComponent<MeshRenderer>() }),
                ("mailboxAppearCurve", AnimationCurve.Linear(0, 0, 1, 0)), ("moveInFX", Host.CreatePrefab("MoveInFX")), ("demolishFXPrefab", Host.CreatePrefab("DemolishFX")),
                ("cashPrefab", cash) })
                DialogTown.Set(house, field, value);
            house.door = d;
            house.mailbox = mailbox;
            house.signPost = sign;
            house.interiorPrefab = interiorPrefab;
            house.startingWallPattern = plainWalls;
            house.startingRoofPattern = plainRoof;
            house.donationRequirements = new List<ObjectAmount> { new ObjectAmount { item = wood, amount = 10 } };
            lookup.Add("house_base", p);
            return p;
        }

        public static void OnInteract(InputReceiver receiver, UnityAction call)
        {
            var e = new UnityEvent();
            UnityEventTools.AddPersistentListener(e, call);
            DialogTown.Set(receiver, "interactStartEvent", e);
        }

        /// <summary>A tutorial step the player has already seen (so it closes at once).</summary>
        TutorialStep Step(string id)
        {
            TutorialStep step = DialogTown.Asset<TutorialStep>(id);
            step.tutorialID = id;
            settings.DoSet("tutorial_" + id + "_complete");
            return step;
        }

        static AppearAnimation Appear(GameObject parent, string name)
        {
            GameObject go = Child(parent, name);
            return On<AppearAnimation>(go, "scaleObject", go.AddComponent<RectTransform>());
        }

        /// <summary>The house sign's properties panel (resident, move in, evict, demolish, move and the wall and roof buttons).</summary>
        GameObject PropertiesPrefab()
        {
            GameObject p = Host.CreatePrefab("BuildingProperties");
            InputReceiver receiver = On<InputReceiver>(p);
            GameObject residentButton = Child(p, "ResidentButton");
            On<UI_Button>(residentButton);
            Child(residentButton, "CharacterThumb").AddComponent<RawImage>();
            Child(residentButton, "Label").AddComponent<TextMeshProUGUI>();
            GameObject profileCamera = Child(p, "ProfileCamera");
            UI_BuildingProperties ui = On<UI_BuildingProperties>(p, "residentInfo", Child(p, "ResidentInfo"), "moveInButton", Child(p, "MoveIn"), "evictButton", Child(p, "Evict"),
                "demolishButton", Child(p, "Demolish"), "demolishPrompt", Appear(p, "DemolishPrompt").gameObject, "moveButton", Child(p, "Move"),
                "residentPortait", Child(p, "Portrait").AddComponent<RawImage>(), "residentName", Child(p, "Name").AddComponent<TextMeshProUGUI>(),
                "villagerManager", town.villagers, "instanceSettings", settings, "customizationPanel", Appear(p, "Panel").gameObject, "uiCanvas", Child(p, "Canvas").AddComponent<Canvas>(),
                "wallPatternThumb", Child(p, "WallThumb").AddComponent<RawImage>(), "roofPatternThumb", Child(p, "RoofThumb").AddComponent<RawImage>(),
                "changeWallButton", Child(p, "ChangeWall"), "changeRoofButton", Child(p, "ChangeRoof"), "residentButtonPrefab", residentButton,
                "residentButtonHolder", Child(p, "Residents").transform, "pendingResidentsPanel", Appear(p, "PendingResidents").gameObject,
                "mainCanvasGroup", Child(p, "Main").AddComponent<CanvasGroup>(), "evictPanel", Appear(p, "EvictPanel").gameObject, "requirementsPanel", Child(p, "Requirements"),
                "playerProfileCameraObject", profileCamera, "playerProfileCamera", profileCamera.AddComponent<Camera>(), "firstTimeTutorial", Step("building_properties"));
            OnInteract(receiver, ui.InteractStart);
            return p;
        }

        GameObject BackpackPrefab()
        {
            GameObject p = Host.CreatePrefab("Backpack");
            On<InputReceiver>(p);
            GameObject popup = Child(p, "Popup");
            On<UI_Backpack>(p, "popupCanvas", popup.AddComponent<Canvas>(), "popupUI", On<UI_InventoryPopupMenu>(popup), "chooseInfoPanel", Child(p, "ChooseInfo"),
                "creatorCodeUI", Child(p, "CreatorCode"));
            On<InventoryBrowser>(p, "instanceSettings", settings, "inventory", inventory, "cashResource", cash, "requestedTypes", new TypeListInt { types = new List<Item.Type>() });
            return p;
        }

        /// <summary>Opens the backpack as the player's backpack button does (its item grid left out) and uses the item, as clicking its slot does.</summary>
        public void UseFromBackpack(GameObject prefab)
        {
            avatar.SetInteractObject(avatar.OpenBackpack());
            Choose(prefab);
        }

        /// <summary>Clicks the item's slot in the open backpack.</summary>
        public void Choose(GameObject prefab)
        {
            InventoryBrowser browser = UnityEngine.Object.FindObjectOfType<InventoryBrowser>();
            browser.avatar = avatar;
            browser.uiObj = browser.GetComponent<UI_Backpack>();
            UI_ItemInventory slot = DialogTown.Off<UI_ItemInventory>("Slot");
            slot.itemInfo = prefab.GetComponent<ItemBase>();
            slot.itemData = inventory.idLookup[slot.itemInfo.guid][0];
            browser.Selected(slot);
            Host.Frame();
        }

        /// <summary>A house of the town's first layout, placed as the town set-up places it (complete, or ruined).</summary>
        public House TownHouse(Vector3 at, bool ruined = false)
        {
            House house = UnityEngine.Object.Instantiate(housePrefab, at, Quaternion.identity).GetComponent<House>();
            Host.Frame();
            house.Place(true, ruined);
            return house;
        }

        /// <summary>A town building of the scene: its pre-build, construction and completed looks and the box it clears.</summary>
        public TownBuilding TownBuilding(string id, Vector3 at, int buildDuration)
        {
            var go = new GameObject(id);
            go.SetActive(false);
            go.transform.position = at;
            BoxCollider area = Child(go, "Area").AddComponent<BoxCollider>();
            area.size = new Vector3(4, 2, 4);
            area.isTrigger = true;
            TownBuilding building = On<TownBuilding>(go, "worldTime", time, "instanceSettings", settings, "buildingID", id, "preBuildItems", Child(go, "PreBuild"),
                "underConstructionItems", Child(go, "Construction"), "completedItems", Child(go, "Completed"), "buildDuration", buildDuration, "intersectDetectCollider", area);
            go.SetActive(true);
            Host.Frame();
            return building;
        }

        /// <summary>The builder (a villager of the town, found by name) and the placement helper the builder's board holds.</summary>
        public BuildingPlacementHelper PlacementHelper(string name = "Builder")
        {
            builder = town.Villager(name);
            town.Spawn(builder, new Vector3(2, 0, -2));
            GameObject follow = Host.CreatePrefab("BuilderFollow");
            On<Follower>(follow, "villagerBasePrefab", town.villagerPrefab);
            var helper = Spawn<BuildingPlacementHelper>("BuildingPlacementHelper", "builderCharacter", builder, "followPrefab", follow, "placementStartLocation", location.locationData);
            return helper;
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
            UI_BuildingSelection ui = On<UI_BuildingSelection>(go, "instanceSettings", settings, "buildingBases", DialogTown.Asset<ItemList>("BuildingBases"), "messagePrefab", message,
                "houseStyleIcon", Child(go, "StyleIcon").AddComponent<Image>(), "houseCostText", Child(go, "Cost").AddComponent<TextMeshProUGUI>(),
                "playerCashText", Child(go, "Cash").AddComponent<TextMeshProUGUI>(), "housePreview", Child(go, "Preview").AddComponent<RawImage>(),
                "buildingPreviewAnchor", Child(go, "PreviewAnchor").transform, "housePreviewCam", Child(go, "PreviewCamera").AddComponent<Camera>(),
                "builderCharacter", builder, "builderData", builder, "panelAnim", Appear(go, "Panel"), "houseStyleIcons", new List<Sprite> { Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero) },
                "resourceUIPrefab", resource, "resourceListContainer", Child(go, "Resources").transform, "firstInteractTutorial", Step("building_selection"));
            OnInteract(receiver, ui.Show);
            DialogTown.Set(ui, "buildingBases", DialogTown.Asset<ItemList>("BuildingBases"));
            ((ItemList)DialogTown.Get(ui, "buildingBases")).items = new List<GameObject> { housePrefab };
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
                Vector3 d = Camera.main.WorldToScreenPoint(spot) - Camera.main.WorldToScreenPoint(new Vector3(at.x, spot.y, at.z));
                bool there = new Vector2(spot.x - at.x, spot.z - at.z).magnitude < 0.15f;
                input.SetAxis(Axes[0], there || Mathf.Abs(d.x) < 2 ? 0 : Mathf.Sign(d.x) * 0.5f);
                input.SetAxis(Axes[1], there || Mathf.Abs(d.y) < 2 ? 0 : Mathf.Sign(d.y) * 0.5f);
                return there;
            }, maxFrames);
            foreach (string a in Axes) input.SetAxis(a, 0);
            Host.Frame();
            return arrived;
        }

        /// <summary>Presses a button for one frame, as the player's input does.</summary>
        public void Press(string button)
        {
            avatar.rewiredPlayer.SetButton(button, true);
            Host.Frame();
            avatar.rewiredPlayer.SetButton(button, false);
            Host.Frame();
        }
    }
}
