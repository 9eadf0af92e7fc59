using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using Dallalor.Example;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.World;
using Dallalor.UICore;
using Rewired;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Avatar = Dallalor.Player.Avatar;
using Object = UnityEngine.Object;

namespace Dallalor.Tests
{
    /// <summary>The town with the player in it (the example's builders), plus the parts of the player prefab and town scene the builders do not make yet:
    /// the avatar's animator controller and button mappings, backpack, pickup, cutscene and HUD prefabs, cursor, weather, follow camera and stats.</summary>
    internal sealed class PlayerTown
    {
        public readonly GameAssets a;
        public readonly Avatar avatar;
        public readonly Rewired.Player input;
        public readonly InputReceiver receiver;
        public Inventory inventory => a.playerInventory;
        static readonly string[] Stats = { "weeds_pulled", "crops_harvested", "crops_harvested_hq", "fish_caught", "bugs_caught", "items_crafted", "rocks_broken", "fishing_challenges_completed", "items_placed" };
        public readonly InventoriesList inventories;
        public readonly GameObject cash;
        public readonly CollectionSave collection;

        public PlayerTown()
        {
            a = Scenes.Register();
            foreach (string axis in new[] { "move horizontal", "move vertical", "camera zoom", "menu horizontal", "menu vertical" }) ReInput.mapping.AddAction(axis, InputActionType.Axis);
            foreach (string button in new[] { "sprint", "backpack", "equipment", "place" }) ReInput.mapping.AddAction(button, InputActionType.Button);
            Scenes.Set(a.loadingScreenPrefab.GetComponent<UI_LoadingScreen>(), "setPlayerMovementEnabledOnFinish", true);
            Transform hud = a.playerPrefab.GetComponentInChildren<GameHUD>(true).transform;
            Scenes.Set(hud.GetComponent<GameHUD>(), "standardCashNotification", Fill(Child(hud, "CashNotification").AddComponent<UI_CashNotification>()));
            GameObject notification = Host.CreatePrefab("Notification");
            notification.AddComponent<RectTransform>();
            Fill(notification.AddComponent<UI_Notification>()).newItemText.AddComponent<TMPro.TextMeshProUGUI>();
            Scenes.Set(hud.GetComponent<GameHUD>(), "notificationPrefab", notification);
            GameObject message = Host.CreatePrefab("Message");
            Fill(message.AddComponent<Message>());
            Scenes.Set(hud.GetComponent<GameHUD>(), "messageUI", message);
            var messages = hud.GetComponentInChildren<UI_HUDMessages>(true);
            Scenes.Set(Fill(messages), "_avatar", a.playerPrefab.GetComponent<Avatar>());
            Scenes.Set(messages, "_animation", Fill(Child(messages.transform, "Appear").AddComponent<AppearAnimation>()));
            EquipmentHUD equipment = hud.GetComponentInChildren<EquipmentHUD>(true);
            GameObject selection = (GameObject)typeof(EquipmentHUD).GetField("selectionUI", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(equipment);
            Set(selection.AddComponent<InputReceiver>(), "interactStartEvent", Event(equipment.ShowEquipmentSelect), "functionMappings", new List<InputReceiver.InputFunctionMapping>());
            GameObject switchButton = Host.CreatePrefab("EquipmentButton");
            switchButton.AddComponent<RectTransform>();
            Fill(switchButton.AddComponent<UI_EquipmentSwitchButton>());
            Set(Fill(equipment), "equipmentItemPrefab", switchButton);
            Set(a.playerPrefab.GetComponent<PlayerMovement>(), "lightSweatImage", Child(hud, "LightSweat").AddComponent<UnityEngine.UI.Image>(),
                "heavySweatImage", Child(hud, "HeavySweat").AddComponent<UnityEngine.UI.Image>(), "headTransform", a.playerPrefab.transform.Find("Head"),
                "hudCanvas", hud.GetComponent<Canvas>(), "sprintSpeedBoost", 1f,
                "sweatSprites", new List<Sprite> { Blank(), Blank(), Blank() });
            Scenes.Set(a.tutorialPrefab.GetComponent<TutorialManager>(), "textAnimator", Child(a.tutorialPrefab.transform, "Text").AddComponent<Febucci.UI.TextAnimator>());
            a.townLocation.canFarmHere = true;
            a.playerInventory.hasReservedSlots = a.playerInventory.capacityFromBackpackSize = true;
            inventories = Scenes.Asset<InventoriesList>("InventoriesList", "_fileName", "storage");
            cash = Item<ItemBase>("ResourceCash");
            Scenes.Set(a.playerPrefab.GetComponent<Avatar>(), "inventoryUIPrefab", BackpackPrefab());
            GameObject pickup = Host.CreatePrefab("DroppedPickup");
            pickup.AddComponent<BoxCollider>().isTrigger = true;
            pickup.AddComponent<ItemSettings>();
            Set(Fill(pickup.AddComponent<AutoPickup>(), children: false), "spriteRenderer", pickup.AddComponent<MeshRenderer>());
            pickup.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            Scenes.Set(a.playerPrefab.GetComponent<Avatar>(), "droppedPickupPrefab", pickup);
            a.playerPrefab.GetComponent<Avatar>().backpackCameraAttach = Child(a.playerPrefab.transform, "BackpackCamera").transform;
            GameObject detection = Child(a.playerPrefab.transform, "InteractDetection");
            detection.transform.localPosition = new Vector3(0, 0.5f, 1);
            detection.AddComponent<SphereCollider>().isTrigger = true;
            detection.AddComponent<PlayerInteractDetection>();
            collection = Scenes.Asset<CollectionSave>("CollectionSave", "_fileName", "collection", "worldTime", a.worldTime, "cashRewardPrefab", cash,
                "allFish", Scenes.Asset<ItemList>("AllFish", "items", new List<GameObject>()), "allBugs", Scenes.Asset<ItemList>("AllBugs", "items", new List<GameObject>()),
                "boobyPrizes", Scenes.Asset<ItemListWeighted>("BoobyPrizes", "items", new List<ObjectRange>()), "challenges", new List<Dallalor.Collecting.CollectingChallenge>());
            GameObject book = Host.CreatePrefab("CollectionBook");
            var bookReceiver = book.AddComponent<InputReceiver>();
            var collectionBook = Fill(book.AddComponent<CollectionBook>());
            Set(collectionBook, "collectionSave", collection, "allFish", collection.allFish, "allInsects", collection.allBugs);
            Set(bookReceiver, "functionMappings", new List<InputReceiver.InputFunctionMapping> { Map("cancel", collectionBook.Close) });
            GameObject cutscene = Host.CreatePrefab("CollectCutscene");
            var cutsceneReceiver = cutscene.AddComponent<InputReceiver>();
            var collect = Set(Fill(cutscene.AddComponent<Dallalor.Cutscenes.CollectCutscene>()), "collectionSave", collection, "collectionUI", book);
            Set(cutsceneReceiver, "functionMappings", new List<InputReceiver.InputFunctionMapping> { Map("confirm", collect.EndCutscene) });
            Scenes.Set(a.playerPrefab.GetComponent<Avatar>(), "catchFishCutscene", cutscene);
            GameObject bubble = Host.CreatePrefab("ReactionBubble");
            bubble.AddComponent<WaveBubble>();
            Scenes.Set(a.playerPrefab.GetComponent<Avatar>(), "eventObjectPrefab", bubble);
            a.playerPrefab.AddComponent<FaceAnimation>().headMaterial = new Material(Shader.Find("Standard"));
            var look = a.playerPrefab.AddComponent<LookAround>();
            look.eyeMaterial = new Material(Shader.Find("Standard"));
            Fill(hud.GetComponent<GameHUD>());
            SceneManager.LoadScene("Boot");
            Host.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 10);
            SceneManager.LoadScene(Scenes.Town);
            Host.RunUntil(() => Object.FindObjectOfType<GameManager>()?.levelLoaded == true && !Object.FindObjectOfType<UI_LoadingScreen>(), 1200);
            avatar = Avatar.player0;
            a.worldInfo.SetSeason();
            collection.Load();
            var weather = new GameObject("Weather").AddComponent<Weather>();
            weather.updateWorld = false;
            weather.worldInfo = a.worldInfo;
            weather.currentWeather = a.worldInfo.currentWeather;
            if (!Object.FindObjectOfType<GameCameraFollow>())
            {
                Object.Destroy(Object.FindObjectOfType<GameCameraBase>());
                var follow = new GameObject("FollowCamera");
                follow.SetActive(false);
                Fill(follow.AddComponent<GameCameraFollow>()).followTransform = avatar.transform;
                follow.SetActive(true);
            }
            var stats = Scenes.Asset<StatsManager>("Stats", "_fileName", "stats", "gameStats",
                Stats.Select(id => new GameStat { id = id }).ToList());
            stats.Load();
            Object.FindObjectOfType<GameManager>().statsManager = stats;
            new GameObject("PlayerMouse").AddComponent<Rewired.Components.PlayerMouse>();
            var cursor = new GameObject("GameCursor");
            cursor.SetActive(false);
            var cursorCanvas = Child(cursor.transform, "Canvas").AddComponent<Canvas>();
            Set(cursor.AddComponent<GameCursor>(), "gameSettings", a.gameSettings, "canvas", cursorCanvas,
                "_canvasRect", cursorCanvas.gameObject.AddComponent<RectTransform>(), "_selectionCursor", Child(cursorCanvas.transform, "Cursor").AddComponent<RectTransform>());
            cursor.SetActive(true);
            input = avatar.rewiredPlayer;
            avatar.animator.runtimeAnimatorController = Controller();
            receiver = avatar.gameObject.AddComponent<InputReceiver>();
            Scenes.Set(receiver, "functionMappings", new List<InputReceiver.InputFunctionMapping>
            {
                Map("interact", avatar.InteractPressed), Map("sprint", avatar.movement.Sprint), Map("backpack", avatar.ShowBackPack), Map("equipment", avatar.ToggleEquipmentChoice)
            });
            Scenes.Set(receiver, "readyForInteract", true);
            foreach (string tutorial in new[] { "collectionbook", "popupmenu", "requestlist" }) a.instanceSettings.Set("tutorial_" + tutorial + "_complete", "true");
            Host.Frame();
        }

        /// <summary>An item definition (a prefab with its ItemBase) known to the content lookup under its guid.</summary>
        public GameObject Item<T>(string guid, params object[] fieldsAndValues) where T : ItemBase
        {
            GameObject go = Host.CreatePrefab(guid);
            T item = go.AddComponent<T>();
            item.SetGuid(guid);
            item.thumbnail = new Texture2D(1, 1);
            Set(Fill(item, children: false), fieldsAndValues);
            a.contentLookup.Add(guid, go);
            Scenes.Set(a.contentLookup, "_lookup", null);
            return go;
        }

        /// <summary>A tool: an item whose prefab carries its equipment.</summary>
        public T Tool<T>(string guid, EquipmentType type, int level = 1) where T : Dallalor.Equipment.EquipmentBase
        {
            GameObject go = Item<ItemBase>(guid);
            T tool = Fill(go.AddComponent<T>());
            tool.equipmentType = type;
            tool.level = level;
            return tool;
        }

        /// <summary>A pickup prefab carrying an item, as the world's drops are.</summary>
        public static GameObject PickupPrefab(GameObject item, int amount = 1)
        {
            GameObject pickup = Host.CreatePrefab(item.name + "Pickup");
            pickup.AddComponent<BoxCollider>().isTrigger = true;
            pickup.AddComponent<ItemSettings>();
            Set(Fill(pickup.AddComponent<AutoPickup>(), children: false), "attachedObject", item, "amount", amount, "spriteRenderer", pickup.AddComponent<MeshRenderer>());
            pickup.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return pickup;
        }

        /// <summary>Walks the avatar over each pickup in turn (leaving between them) until it is picked up.</summary>
        public void Collect(IEnumerable<AutoPickup> pickups)
        {
            var list = new List<AutoPickup>(pickups);
            foreach (AutoPickup p in list.Concat(list))
            {
                if (!p) continue;
                avatar.transform.position = new Vector3(50, 0, 50);
                Host.Frame();
                avatar.transform.position = p.transform.position;
                Host.RunUntil(() => !p, 120);
            }
        }

        /// <summary>The item buttons of the item selectors (shops, catalogues).</summary>
        public static GameObject ItemButtonPrefab()
        {
            GameObject button = Host.CreatePrefab("ItemButton");
            button.AddComponent<RectTransform>();
            Fill(button.AddComponent<UI_Item>());
            Child(button.transform, "UnlockedTick");
            return button;
        }

        /// <summary>A thing in the world on a physics layer, with a box collider around its position.</summary>
        public static GameObject Thing(string name, string layer, Vector3 position)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = position;
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>The backpack screen the avatar opens: browser, backpack UI, popup menu and item slots.</summary>
        GameObject BackpackPrefab()
        {
            GameObject go = Host.CreatePrefab("InventoryUI");
            var receiver = go.AddComponent<InputReceiver>();
            var browser = go.AddComponent<Dallalor.Backpack.InventoryBrowser>();
            var ui = go.AddComponent<Dallalor.Backpack.UI_Backpack>();
            var popupCanvas = Child(go.transform, "PopupCanvas").AddComponent<Canvas>();
            var popup = popupCanvas.gameObject.AddComponent<Dallalor.Backpack.UI_InventoryPopupMenu>();
            GameObject slot = Host.CreatePrefab("ItemSlot");
            slot.AddComponent<RectTransform>();
            slot.AddComponent<UnityEngine.UI.Image>();
            slot.AddComponent<UnityEngine.EventSystems.EventTrigger>();
            Fill(slot.AddComponent<Dallalor.Backpack.UI_ItemInventory>());
            GameObject equippedSlot = Host.CreatePrefab("EquippedSlot");
            equippedSlot.AddComponent<RectTransform>();
            equippedSlot.AddComponent<UnityEngine.UI.Image>();
            equippedSlot.AddComponent<UnityEngine.EventSystems.EventTrigger>();
            Fill(equippedSlot.AddComponent<Dallalor.Backpack.UI_ItemEquipped>());
            GameObject lantern = Host.CreatePrefab("MineLantern");
            lantern.AddComponent<Dallalor.Maker.MakerBlueprint>().id = "mine_lantern";
            GameObject sale = Host.CreatePrefab("SaleAmount");
            var saleReceiver = sale.AddComponent<InputReceiver>();
            var saleChoice = Fill(sale.AddComponent<Dallalor.Backpack.UI_SaleAmountChoice>());
            Set(saleReceiver, "functionMappings", new List<InputReceiver.InputFunctionMapping> { Map("confirm", saleChoice.ConfirmPressed), Map("cancel", saleChoice.CancelPressed) });
            Set(browser, "instanceSettings", a.instanceSettings, "cashResource", cash, "saleAmountPrefab", sale);
            browser.inventory = a.playerInventory;
            browser.inventories = inventories;
            Set(ui, "itemPrefab", slot, "equippedPrefab", equippedSlot, "popupCanvas", popupCanvas, "popupUI", popup, "mainQuest", a.introQuest, "popupUnlockQuest", a.introQuest,
                "instanceSettings", a.instanceSettings, "mineLanternBlueprint", lantern.GetComponent<Dallalor.Maker.MakerBlueprint>(),
                "tutorialCollectionBook", Scenes.Asset<TutorialStep>("CollectionBook", "tutorialID", "collectionbook"), "tutorialPopupMenu", Scenes.Asset<TutorialStep>("PopupMenu", "tutorialID", "popupmenu"),
                "tutorialRequestList", Scenes.Asset<TutorialStep>("RequestList", "tutorialID", "requestlist"));
            GameObject button = Host.CreatePrefab("PopupButton");
            button.AddComponent<RectTransform>();
            button.AddComponent<UnityEngine.UI.Button>();
            Fill(button.AddComponent<UI_Button>());
            Fill(button.AddComponent<Dallalor.Backpack.UI_ButtonPopupMenu>());
            Set(popup, "inventoryBrowser", browser, "popupButtonPrefab", button);
            Set(ui, "_cashNotification", Fill(Child(go.transform, "CashNotification").AddComponent<UI_CashNotification>()));
            Set(receiver, "interactStartEvent", Event(browser.OpenInventory), "functionMappings", new List<InputReceiver.InputFunctionMapping>());
            foreach (Component c in new Component[] { browser, ui, popup }) Fill(c);
            return go;
        }

        public static UnityEvent Event(UnityAction call)
        {
            var e = new UnityEvent();
            e.AddListener(call);
            return e;
        }

        /// <summary>Sets fields (pairs of name and value) as the scene or asset file gives them.</summary>
        public static T Set<T>(T target, params object[] fieldsAndValues)
        {
            for (int i = 0; i < fieldsAndValues.Length; i += 2) Scenes.Set(target, (string)fieldsAndValues[i], fieldsAndValues[i + 1]);
            return target;
        }

        /// <summary>As a prefab gives its UI leaves: every unset serialized reference to an engine or UI component, object, transform, texture or
        /// material is a child object or a blank asset; strings, lists, arrays and [Serializable] classes are never null.</summary>
        public static T Fill<T>(T target, int depth = 0, bool children = true) where T : class
        {
            Transform owner = children ? (target as Component)?.transform : null;
            for (Type t = target.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null || f.GetValue(target) is object current && !(current is Object o && !o) && !f.FieldType.IsValueType) continue;
                    Type ft = f.FieldType;
                    if (f.GetCustomAttribute<HideInInspector>() != null && typeof(Object).IsAssignableFrom(ft)) continue;
                    if (ft.IsValueType)
                    {
                        if (depth < 3 && !ft.IsPrimitive && !ft.IsEnum && ft.IsDefined(typeof(SerializableAttribute), false) && ft.Assembly == typeof(Avatar).Assembly)
                            f.SetValue(target, Fill(f.GetValue(target), depth + 1, children));
                        continue;
                    }
                    object value = null;
                    if (ft == typeof(string)) value = "";
                    else if (ft.IsArray) value = Array.CreateInstance(ft.GetElementType(), 0);
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) value = Activator.CreateInstance(ft);
                    else if (ft == typeof(AnimationCurve)) value = AnimationCurve.Linear(0, 0, 1, 1);
                    else if (ft == typeof(Texture2D) || ft == typeof(Texture)) value = new Texture2D(1, 1);
                    else if (ft == typeof(Sprite)) value = Blank();
                    else if (ft == typeof(Material)) value = new Material(Shader.Find("Standard"));
                    else if (owner && ft == typeof(GameObject)) value = Child(owner, f.Name);
                    else if (owner && ft == typeof(Transform)) value = Child(owner, f.Name).transform;
                    else if (owner && typeof(Component).IsAssignableFrom(ft) && !ft.IsAbstract && ft.Assembly != typeof(Avatar).Assembly) value = Child(owner, f.Name).AddComponent(ft);
                    else if (depth < 3 && ft.IsClass && !typeof(Object).IsAssignableFrom(ft) && ft.IsDefined(typeof(SerializableAttribute), false) && ft.GetConstructor(Type.EmptyTypes) != null)
                        value = Fill(Activator.CreateInstance(ft), depth + 1, children);
                    if (value is Renderer renderer) renderer.sharedMaterial = new Material(Shader.Find("Standard"));
                    if (value != null) f.SetValue(target, value);
                }
            return target;
        }

        public static Sprite Blank() => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);

        public static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        static InputReceiver.InputFunctionMapping Map(string action, UnityAction call)
        {
            var e = new UnityEvent();
            e.AddListener(call);
            return new InputReceiver.InputFunctionMapping { action = action, function = e, upFunction = new UnityEvent() };
        }

        /// <summary>The avatar's controller: an idle state that allows moving, tools and interaction.</summary>
        static RuntimeAnimatorController Controller()
        {
            var idle = ScriptableObject.CreateInstance<BehaviourState>();
            idle.allowMovement = idle.allowEquipmentChange = idle.allowInteractActions = idle.allowPauseMenu = true;
            Scenes.Set(idle, "parameterChange", new StringBool { key = "" });
            Scenes.Set(idle, "parameterChanges", new List<StringBool>());
            Scenes.Set(idle, "setOnInterrupt", new StringBool { key = "" });
            var controller = new RuntimeAnimatorController { layers = { "EquippedUpper" } };
            controller.states.Add(new RuntimeAnimatorController.State { name = "Idle", behaviours = { idle } });
            controller.transitions.Add(new RuntimeAnimatorController.Transition { to = "Idle", exitTime = 1f });
            return controller;
        }

        /// <summary>Holds a button down for one frame, then releases it.</summary>
        public void Press(string action)
        {
            input.SetButton(action, true);
            Host.Frame();
            input.SetButton(action, false);
            Host.Frame();
        }
    }
}
