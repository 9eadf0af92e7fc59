/*
 * End-to-end tests of the player in the loaded town. Each fact creates a PlayerTown and builds the
 * objects it needs in code: items, tools, world props, shops and UI prefabs. It then drives them
 * with simulated buttons, axes and clicks while stepping frames, and checks the inventory, cash,
 * item settings, stats and progress tracker. Props are created inactive, configured through
 * PlayerTown.Set and Fill (often by private field name through reflection) and only then
 * activated, so their start-up code already sees those values. Helpers such as Open, Slot,
 * PopupEntry, Equip, Swing and UseAt repeat the player's steps across tests, and builders such as
 * Farm, Pond and Chest return the pieces each test inspects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dallalor.Backpack;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Crafting;
using Dallalor.Equipment;
using Dallalor.Fishing;
using Dallalor.Example;
using Dallalor.Gardening;
using Dallalor.Shopping;
using Dallalor.UICore;
using Dallalor.Player;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Avatar = Dallalor.Player.Avatar;
using Object = UnityEngine.Object;

namespace Dallalor.Tests
{
    /// <summary>
    /// Every fact builds its own PlayerTown, which loads the boot scene and then the town afresh.
    /// </summary>
    public class PlayerTests : GameTest
    {
        /// <summary>
        /// Holding the horizontal axis at 1 for 60 frames must move the avatar 8 to 12 units. The
        /// distance is taken as the fall in x, so the avatar is expected to travel toward −x. After
        /// one sprint press, the next 60 frames must cover more than 1.5 times the walk. An avatar
        /// playing the SitOnBench clip must not move for 30 frames.
        /// </summary>
        [Fact]
        public void P1_WalkThenSprintGoesFaster()
        {
            var t = new PlayerTown();
            Vector3 start = t.avatar.transform.position;
            t.input.SetAxis("move horizontal", 1f);
            for (int i = 0; i < 60; i++) Host.Frame();
            Vector3 walked = t.avatar.transform.position;
            // Sprint is held for only one frame while the axis stays at 1, so the faster second
            // leg depends on that press switching sprinting on.
            t.Press("sprint");
            // The sprint leg is measured from after the press, so the two frames Press spends
            // count in neither leg.
            Vector3 from = t.avatar.transform.position;
            for (int i = 0; i < 60; i++) Host.Frame();
            float walk = start.x - walked.x, sprint = from.x - t.avatar.transform.position.x;
            Assert.InRange(walk, 8f, 12f);
            Assert.True(sprint > 1.5f * walk);

            // The clip is played straight on the animator. The position is sampled one frame later
            // and must be unchanged 30 frames on.
            t.avatar.animator.Play("SitOnBench");
            Host.Frame();
            Vector3 sitting = t.avatar.transform.position;
            Host.RunUntil(() => false, 30);
            Assert.Equal(sitting, t.avatar.transform.position);
        }

        /// <summary>
        /// Clicks an inventory slot and allows two frames for the click's effect, such as using the
        /// item or closing the backpack.
        /// </summary>
        static void Click(UI_ItemInventory slot)
        {
            Program.Click(slot.gameObject);
            Host.Frame();
            Host.Frame();
        }

        /// <summary>
        /// Returns the first shown slot whose item id matches. First throws if no slot holds that
        /// guid, so a missing item fails the test at the lookup.
        /// </summary>
        static UI_ItemInventory Slot(string guid) => Object.FindObjectsOfType<UI_ItemInventory>().First(s => s.itemData != null && s.itemData.id == guid);

        /// <summary>
        /// Presses the backpack button, waits up to 10 frames for the backpack UI and one more
        /// frame, then returns it. Using an item closes the backpack, so tests call this again
        /// before each next use.
        /// </summary>
        UI_Backpack Open(PlayerTown t)
        {
            t.Press("backpack");
            Host.RunUntil(() => Object.FindObjectOfType<UI_Backpack>(), 10);
            Host.Frame();
            return Object.FindObjectOfType<UI_Backpack>();
        }

        /// <summary>Clicks a control of the open backpack (a tab, a sort button).</summary>
        static void Click(UI_Backpack backpack, string control)
        {
            // The control is found by child name under the backpack and clicked through its
            // EventTrigger with a fresh pointer event, then given one frame.
            backpack.transform.Find(control).GetComponent<EventTrigger>().OnPointerClick(new PointerEventData(EventSystem.current));
            Host.Frame();
        }

        /// <summary>
        /// Walks through the backpack. It checks that 20 slots show and sorts by amount and by
        /// value. It then uses a money bag, a crate, a shirt and an axe, and finally unequips the
        /// axe from the equipped slot.
        /// </summary>
        [Fact]
        public void P2_BackpackOpensSortsAndUsesItems()
        {
            var t = new PlayerTown();
            GameObject apple = t.Item<ItemBase>("apple", "price", 5);
            GameObject bag = t.Item<ItemBase>("money_bag");
            bag.AddComponent<MoneyBag>().value = 250;
            GameObject crate = t.Item<ItemBase>("apple_crate");
            // The crate holds 3 apples, so opening it with 2 apples already held leaves 5.
            crate.GetComponent<ItemBase>().containsItem = new ObjectAmount(apple, 3);
            t.Tool<EquipmentRaycastSwingable>("axe", EquipmentType.Axe);
            t.inventory.Add("axe", 1);
            // oldShirt is the guid of the shirt the avatar wears at the start; wearing upper_02
            // must put it into the backpack.
            string shirt = "upper_02", oldShirt = t.a.upper.GetComponent<ItemBase>().guid;
            t.Item<PlayerWearable>(shirt, "location", PlayerWearable.Location.Upper).AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            t.inventory.Add("money_bag", 1);
            t.inventory.Add("apple", 2);
            t.inventory.Add("apple_crate", 1);
            t.inventory.Add(shirt, 1);

            UI_Backpack backpack = Open(t);
            // Twenty inventory slots show once the backpack is open; the full-backpack test fills
            // exactly that many.
            Assert.Equal(20, Object.FindObjectsOfType<UI_ItemInventory>().Length);
            Click(backpack, "Sort_amount");
            // After sorting by amount, apple is expected at the first index after the reserved
            // slots.
            Assert.Equal("apple", t.inventory.inventoryItems[t.inventory.reservedSlotsCount].id);
            t.Press("menu page right"); // the next sort button: by value
            Assert.Equal("Sorted by value", ((TMPro.TextMeshProUGUI)DialogTown.Get(backpack, "sortInfoText")).text);

            int cash = t.inventory.GetCash();
            // Using the bag adds its 250 to the cash, removes the bag and closes the backpack.
            Click(Slot("money_bag"));
            Assert.Equal(cash + 250, t.inventory.GetCash());
            Assert.Equal(0, t.inventory.GetCountByID("money_bag"));
            Assert.False(Object.FindObjectOfType<UI_Backpack>());

            Open(t);
            Click(Slot("apple_crate"));
            Assert.Equal(5, t.inventory.GetCountByID("apple"));
            Assert.Equal(0, t.inventory.GetCountByID("apple_crate"));

            // Open is asserted non-null here to check that the backpack reopens after the crate
            // was used.
            Assert.NotNull(Open(t));
            Click(Slot(shirt));
            Assert.Equal(0, t.inventory.GetCountByID(shirt));
            Assert.Equal(1, t.inventory.GetCountByID(oldShirt));
            Assert.Equal(shirt, t.avatar.customization.GetWornItemFor(PlayerWearable.Location.Upper).guid);
            // Waits up to 30 frames for the clothes-change particle clone to appear.
            Assert.True(Host.RunUntil(() => Object.FindObjectsOfType<ParticleSystem>().Any(fx => fx.name == "ChangeClothesFX(Clone)"), 30));

            // Seventy frames pass before reopening, the same wait Equip gives the take-out clip.
            Host.RunUntil(() => false, 70);
            Open(t);
            // Clicking the axe slot equips it: the inventory's equipped entry and the carried
            // equipment both have guid axe.
            Click(Slot("axe"));
            Assert.Equal("axe", t.inventory.equipped.id);
            Assert.Equal("axe", t.avatar.carriedEquipment.GetComponent<ItemBase>().guid);
            Host.RunUntil(() => false, 70);
            Open(t);
            // The equipped slot is a separate UI_ItemEquipped; clicking it clears the equipped
            // entry.
            Click(Object.FindObjectOfType<UI_ItemEquipped>());
            Assert.Null(t.inventory.equipped);
        }

        /// <summary>
        /// Wearing a shirt puts the old one into the backpack. With no free slot the swap must be
        /// refused, so the old shirt stays worn and both new shirts stay in the backpack.
        /// </summary>
        [Fact]
        public void P2_PuttingOnAShirtWithAFullBackpackKeepsBothShirts()
        {
            var t = new PlayerTown();
            string shirt = "upper_02", oldShirt = t.a.upper.GetComponent<ItemBase>().guid;
            t.Item<PlayerWearable>(shirt, "location", PlayerWearable.Location.Upper).AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            t.inventory.Add(shirt, 2);
            // Adds fresh items filler_0, filler_1 and so on, one each, until HasSpace reports no
            // room.
            for (int i = 0; t.inventory.HasSpace(); i++) t.inventory.Add(t.Item<ItemBase>("filler_" + i), 1, false);

            Open(t);
            Click(Slot(shirt));

            Assert.Equal(oldShirt, t.avatar.customization.GetWornItemFor(PlayerWearable.Location.Upper).guid);
            Assert.Equal(2, t.inventory.GetCountByID(shirt));
        }

        /// <summary>A town with ground, the placer and a lamp (furniture) in the backpack.</summary>
        static PlayerTown LampTown()
        {
            // The field's box is 20×20 and one unit tall, centred half a unit down, so its top
            // lies at y = 0.
            var t = new PlayerTown();
            PlayerTown.Thing("Field", "Ground", new Vector3(0, -0.5f, 0)).GetComponent<BoxCollider>().size = new Vector3(20, 1, 20);
            // The lamp counts placements in the items_placed stat and sits on the Furniture layer
            // with a collider.
            GameObject lamp = t.Item<PlaceableItem>("lamp", "placementStat", Scenes.Asset<StringValue>("PlacedStat", "value", "items_placed"));
            lamp.layer = LayerMask.NameToLayer("Furniture");
            lamp.AddComponent<BoxCollider>();
            t.inventory.Add("lamp", 1);
            return t;
        }

        /// <summary>
        /// Clicking the lamp before placement_unlocked is true must do nothing. Once it is set, the
        /// click takes the lamp from the backpack and spawns a PlacerObject. After 90 frames,
        /// pressing place ends the placer and parents the lamp under the location's contents within
        /// 2 units of the avatar. It must also count one placement and give control back to the
        /// avatar.
        /// </summary>
        [Fact]
        public void P2_PlaceALampFromTheBackpackOnceItIsUnlocked()
        {
            var t = LampTown();
            Open(t);
            Click(Slot("lamp"));
            Assert.Equal(1, t.inventory.GetCountByID("lamp"));
            Assert.Null(Object.FindObjectOfType<Dallalor.Building.PlacerObject>());

            t.a.instanceSettings.Set("placement_unlocked", "true");
            // One frame passes after the setting changes, before the second click.
            Host.Frame();
            Click(Slot("lamp"));
            Assert.Equal(0, t.inventory.GetCountByID("lamp"));
            Assert.NotNull(Object.FindObjectOfType<Dallalor.Building.PlacerObject>());
            Host.RunUntil(() => false, 90);
            t.Press("place");
            Host.Frame();
            Assert.Null(Object.FindObjectOfType<Dallalor.Building.PlacerObject>());
            PlaceableItem placed = Object.FindObjectsOfType<PlaceableItem>().Single(p => p.guid == "lamp");
            Assert.Same(Object.FindObjectOfType<GameLocation>().contentsTransform, placed.transform.parent);
            Assert.InRange(Vector3.Distance(placed.transform.position, t.avatar.transform.position), 0f, 2f);
            Assert.Equal(1, GameStats.GetStat("items_placed").value);
            Assert.Equal(t.avatar.gameObject, t.avatar.currentInteractObject);
        }

        /// <summary>
        /// Cancelling the placer must put the lamp back in the backpack, leaving no placed lamp and
        /// no counted placement.
        /// </summary>
        [Fact]
        public void P2_CancellingThePlacementPutsTheLampBack()
        {
            var t = LampTown();
            t.a.instanceSettings.Set("placement_unlocked", "true");
            Open(t);
            Click(Slot("lamp"));
            Assert.Equal(0, t.inventory.GetCountByID("lamp"));
            Host.RunUntil(() => false, 90);
            t.Press("cancel");
            Host.Frame();
            Assert.Null(Object.FindObjectOfType<Dallalor.Building.PlacerObject>());
            Assert.DoesNotContain(Object.FindObjectsOfType<PlaceableItem>(), p => p.guid == "lamp");
            Assert.Equal(1, t.inventory.GetCountByID("lamp"));
            Assert.Equal(0, GameStats.GetStat("items_placed").value);
            Assert.Equal(t.avatar.gameObject, t.avatar.currentInteractObject);
        }

        /// <summary>Opens the item's popup menu with a right click and presses its n-th entry (drop, destroy).</summary>
        static void PopupEntry(PlayerTown t, UI_ItemInventory slot, string label)
        {
            // Right-clicks the slot to open its popup menu and waits two frames. It then selects
            // the entry whose text equals label and confirms it; First throws if no entry has that
            // text.
            Program.Click(slot.gameObject, PointerEventData.InputButton.Right);
            Host.Frame();
            Host.Frame();
            EventSystem.current.SetSelectedGameObject(Object.FindObjectsOfType<UI_ButtonPopupMenu>().First(b => b.GetComponentInChildren<TMPro.TextMeshProUGUI>().text == label).gameObject);
            t.Press("confirm");
        }

        /// <summary>
        /// Dropping one of two apples leaves one and spawns an AutoPickup carrying an apple;
        /// destroying one of four stones leaves three. After the backpack closes and 90 frames
        /// pass, the drop must lie away from the avatar. Standing on it picks it up, bringing the
        /// apples back to 2.
        /// </summary>
        [Fact]
        public void P4_P5_DropAnItemThenWalkOverItAndDestroyAnother()
        {
            var t = new PlayerTown();
            t.Item<ItemBase>("apple");
            t.Item<ItemBase>("stone");
            t.inventory.Add("apple", 2);
            t.inventory.Add("stone", 4);
            Open(t);

            PopupEntry(t, Slot("apple"), "Drop");
            Assert.Equal(1, t.inventory.GetCountByID("apple"));
            AutoPickup dropped = Object.FindObjectOfType<AutoPickup>();
            Assert.Equal("apple", dropped.attachedObject.name);
            PopupEntry(t, Slot("stone"), "Destroy");
            Assert.Equal(3, t.inventory.GetCountByID("stone"));

            t.Press("cancel");
            Host.RunUntil(() => false, 90);
            // The drop must not be at the avatar's own position, or the avatar would already stand
            // on it.
            Assert.NotEqual(t.avatar.transform.position, dropped.transform.position);
            t.avatar.transform.position = dropped.transform.position;
            Host.RunUntil(() => !dropped, 120);
            Assert.False(dropped);
            Assert.Equal(2, t.inventory.GetCountByID("apple"));
        }

        /// <summary>
        /// A tulip carrying flower data (age 5, picked) is dropped and collected again; the item in
        /// the backpack must keep isPicked and age 5.
        /// </summary>
        [Fact]
        public void P4_P5_APickedFlowerDroppedAndPickedUpStaysPicked()
        {
            var t = new PlayerTown();
            t.Item<ItemBase>("tulip").AddComponent<Dallalor.World.FlowerBase>().growTime = 2;
            t.inventory.Add(new InventoryItem("tulip", 1) { itemData = new InventoryItemDataFlower { age = 5, isPicked = true } });
            Open(t);
            PopupEntry(t, Slot("tulip"), "Drop");
            AutoPickup dropped = Object.FindObjectOfType<AutoPickup>();
            t.Press("cancel");
            Host.RunUntil(() => false, 90);
            // Collect first moves the avatar away and then onto the pickup, so its trigger is
            // entered fresh rather than from the drop spot.
            t.Collect(new[] { dropped });
            var flower = (InventoryItemDataFlower)t.inventory.idLookup["tulip"].Single().itemData;
            Assert.True(flower.isPicked);
            Assert.Equal(5, flower.age);
        }

        /// <summary>
        /// Twenty non-stackable items fill the twenty slots. An apple pickup the avatar stands on
        /// must stay in the world, and the backpack must hold no apple.
        /// </summary>
        [Fact]
        public void P5_PickupStaysWhenTheBackpackIsFull()
        {
            var t = new PlayerTown();
            GameObject apple = t.Item<ItemBase>("apple");
            for (int i = 0; i < 20; i++) t.Item<ItemBase>("thing" + i, "inventoryStackable", false);
            for (int i = 0; i < 20; i++) t.inventory.Add("thing" + i, 1);
            AutoPickup pickup = t.avatar.DropPickup(new ObjectAmount(apple, 1)).GetComponent<AutoPickup>();
            // Ninety frames let the drop settle before the avatar moves onto it; sixty more give
            // it time to be collected if it could be.
            Host.RunUntil(() => false, 90);
            t.avatar.transform.position = pickup.transform.position;
            Host.RunUntil(() => false, 60);
            Assert.True(pickup);
            Assert.Equal(0, t.inventory.GetCountByID("apple"));
        }

        /// <summary>Moves the choice's selection to the tool's button, as the pad's navigation does, and presses confirm.</summary>
        static void Choose(string guid)
        {
            // Selects the equipment switch button whose private prefab field names the given guid,
            // read through reflection, then presses confirm.
            EventSystem.current.SetSelectedGameObject(Object.FindObjectsOfType<UI_EquipmentSwitchButton>().First(b => ((GameObject)typeof(UI_EquipmentSwitchButton).GetField("prefab", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(b)).name == guid).gameObject);
            Example.Program.Press("confirm");
        }

        /// <summary>
        /// Opens the equipment choice with two tools and checks that both cancel and the equipment
        /// button close it. It then equips the axe, switches to the pickaxe, hides it with cancel,
        /// and finally unequips it from its backpack popup menu.
        /// </summary>
        [Fact]
        public void P3_EquipSwitchAndPutAwayTools()
        {
            var t = new PlayerTown();
            t.Tool<EquipmentRaycastSwingable>("axe", EquipmentType.Axe);
            t.Tool<EquipmentRaycastSwingable>("pickaxe", EquipmentType.Pickaxe);
            t.inventory.Add("axe", 1);
            t.inventory.Add("pickaxe", 1);

            t.Press("equipment");
            Assert.Equal(2, Object.FindObjectsOfType<UI_EquipmentSwitchButton>().Length);
            // After each close the choice is reopened, so the panel is open for Choose when the
            // loop ends.
            foreach (string close in new[] { "cancel", "equipment" })
            {
                t.Press(close);
                Host.RunUntil(() => false, 30);
                Assert.False(t.avatar.hud.equipmentHud.choicePanelVisible);
                t.Press("equipment");
            }
            Choose("axe");
            Host.RunUntil(() => false, 70);
            Assert.Equal("axe", t.inventory.equipped.id);
            Assert.True(t.avatar.carriedEquipment.activeInHierarchy);
            Assert.Equal(EquipmentType.Axe, t.avatar.carriedEquipment.GetComponent<EquipmentBase>().equipmentType);

            t.Press("equipment");
            Choose("pickaxe");
            Host.RunUntil(() => false, 70);
            Assert.Equal("pickaxe", t.inventory.equipped.id);
            // Switching puts the axe back in the backpack, and exactly one EquipmentBase is found
            // in the scene.
            Assert.Equal(1, t.inventory.GetCountByID("axe"));
            Assert.Single(Object.FindObjectsOfType<EquipmentBase>());

            // Cancel hides the carried tool but keeps the pickaxe as the equipped item.
            t.Press("equipment");
            t.Press("cancel");
            Host.RunUntil(() => false, 30);
            Assert.False(t.avatar.carriedEquipment.activeInHierarchy);
            Assert.Equal("pickaxe", t.inventory.equipped.id);
            Open(t);
            // The slot's context menu is enabled by hand before the right click, then the first
            // popup entry is clicked directly. This unequips the pickaxe and destroys the carried
            // object, which Unity's null check then reports as false.
            Slot("pickaxe").disableContextMenu = false;
            Program.Click(Slot("pickaxe").gameObject, PointerEventData.InputButton.Right);
            Host.Frame();
            Host.Frame();
            Object.FindObjectOfType<UI_ButtonPopupMenu>().Clicked();
            Host.Frame();
            Assert.Null(t.inventory.equipped);
            Assert.Equal(1, t.inventory.GetCountByID("pickaxe"));
            Assert.False(t.avatar.carriedEquipment);
        }

        /// <summary>Opens the backpack, clicks the tool's slot and lets the take-out clip run.</summary>
        void Equip(PlayerTown t, string guid)
        {
            // Used for every tool the tests take out; the same 70-frame wait also follows the
            // backpack uses in P2.
            Open(t);
            Click(Slot(guid));
            Host.RunUntil(() => false, 70);
        }

        /// <summary>Presses interact with the tool out and lets its use clip (start, hit, end) play back to idle.</summary>
        static void Swing(PlayerTown t)
        {
            t.Press("interact");
            // Sixty-five frames are allowed for the use clip. The rock, bomb, net and cast steps
            // each call this once per use.
            Host.RunUntil(() => false, 65);
        }

        /// <summary>
        /// Builds a rock on the Hittable layer, 1 unit ahead of the avatar and 2 up, that needs a
        /// pickaxe; the theory test probes tool levels 0 and 1 against it. It is built inactive and
        /// activated last, so its spawner starts with these settings. It breaks after exactly 2
        /// hits (min and max are both 2) and drops 2 stone pickups.
        /// </summary>
        GameObject Rock(PlayerTown t, int level)
        {
            GameObject pickup = PlayerTown.PickupPrefab(t.Item<ItemBase>("stone"));
            GameObject rock = PlayerTown.Thing("Rock", "Hittable", t.avatar.transform.position + t.avatar.transform.forward + Vector3.up * 2);
            rock.SetActive(false);
            var spawner = PlayerTown.Fill(rock.AddComponent<ItemSpawner>(), children: false);
            spawner.equipmentType = EquipmentType.Pickaxe;
            spawner.equipmentLevel = level;
            PlayerTown.Set(spawner, "settings", rock.AddComponent<ItemSettings>(), "destroyAfterHitsMin", 2, "destroyAfterHitsMax", 2,
                "spawnOnDestroy", new ItemSpawner.ItemDrop { items = new List<ItemSpawner.ItemDrop.ItemProbability> { new ItemSpawner.ItemDrop.ItemProbability { item = pickup, weight = 1 } }, numberToDrop = 2 });
            rock.SetActive(true);
            return rock;
        }

        /// <summary>
        /// The first swing leaves the rock standing with hits = 1. The second breaks it within 30
        /// frames, and both dropped stones are collected.
        /// </summary>
        [Fact]
        public void P6_MineARockWithThePickaxeAndCollectTheStones()
        {
            var t = new PlayerTown();
            t.Tool<EquipmentRaycastSwingable>("pickaxe", EquipmentType.Pickaxe);
            t.inventory.Add("pickaxe", 1);
            GameObject rock = Rock(t, 1);
            Equip(t, "pickaxe");

            Swing(t);
            Assert.True(rock);
            Assert.Equal("1", rock.GetComponent<ItemSettings>().Get("hits"));
            Swing(t);
            Host.RunUntil(() => !rock, 30);
            Assert.False(rock);
            Assert.Equal(2, Object.FindObjectsOfType<AutoPickup>().Length);
            t.Collect(Object.FindObjectsOfType<AutoPickup>());
            Assert.Equal(2, t.inventory.GetCountByID("stone"));
        }

        /// <summary>
        /// The axe is the wrong tool at the right level, and the pickaxe is level 0 against a
        /// level-1 rock. Neither may break the rock or record a hit.
        /// </summary>
        [Theory]
        [InlineData("axe", 1)]
        [InlineData("pickaxe", 0)]
        public void P6_RockIgnoresTheWrongToolOrTooLowALevel(string tool, int level)
        {
            var t = new PlayerTown();
            t.Tool<EquipmentRaycastSwingable>(tool, tool == "axe" ? EquipmentType.Axe : EquipmentType.Pickaxe, level);
            t.inventory.Add(tool, 1);
            GameObject rock = Rock(t, 1);
            Equip(t, tool);
            Swing(t);
            Swing(t);
            Host.RunUntil(() => false, 30);
            Assert.True(rock);
            // A hits setting that is missing and one that holds the text null both count as no
            // hit; any other string is kept and fails Assert.Null.
            Assert.Null(rock.GetComponent<ItemSettings>().Get("hits") is string h && h != "null" ? h : null);
        }

        /// <summary>
        /// Builds a tree on the Hittable layer at (5, 0, 5) with three fruit spots at local x −1, 0
        /// and 1, 3 units up. fruitSpawnAmount (2, 2) gives exactly 2 fruits. Its fruit
        /// interactable sits 1.5 units ahead of the avatar and is parented keeping that world
        /// position, so it stays within reach wherever the tree stands. The tree is activated last.
        /// </summary>
        TreeComponent FruitTree(PlayerTown t, GameObject fruit, Season season)
        {
            GameObject tree = PlayerTown.Thing("AppleTree", "Hittable", new Vector3(5, 0, 5));
            tree.SetActive(false);
            var settings = tree.AddComponent<ItemSettings>();
            PlayerTown.Fill(tree.AddComponent<ItemSpawner>(), children: false);
            var component = PlayerTown.Fill(tree.AddComponent<TreeComponent>(), children: false);
            var spots = new List<Transform>();
            for (int i = 0; i < 3; i++)
            {
                spots.Add(PlayerTown.Child(tree.transform, "Fruit" + i).transform);
                spots[i].localPosition = new Vector3(i - 1, 3, 1);
            }
            component.activeSeasons = new List<Season> { season };
            PlayerTown.Set(component, "_worldInfo", t.a.worldInfo, "_worldTime", t.a.worldTime, "fruitPrefab", PlayerTown.PickupPrefab(fruit), "settings", settings,
                "fruitSpawnLocations", spots, "fruitSpawnAmount", new Vector2(2, 2), "shakeTimes", new List<float> { 0.1f }, "fallingDuration", 0.5f, "trunk", PlayerTown.Child(tree.transform, "Trunk"));
            // FruitTreeSettingsLoaded runs when the ItemSettings load, so each test makes fruit
            // appear by calling LoadFromStrings.
            settings.loadedEvent = PlayerTown.Event(component.FruitTreeSettingsLoaded);
            GameObject picking = PlayerTown.Thing("FruitPicking", "Interactable", t.avatar.transform.position + t.avatar.transform.forward * 1.5f);
            picking.transform.SetParent(tree.transform, true);
            var interactable = PlayerTown.Set(picking.AddComponent<InteractableObject>(), "animSetLayers", new List<string>(),
                "events", new List<InteractEvent> { new InteractEvent { triggeredEvent = PlayerTown.Event(component.PickFruit) } });
            PlayerTown.Set(picking.AddComponent<InputReceiver>(), "functionMappings", new List<InputReceiver.InputFunctionMapping>());
            PlayerTown.Set(component, "fruitInteractable", interactable);
            tree.SetActive(true);
            return component;
        }

        /// <summary>
        /// Four days pass before the tree exists. Loading empty settings grows 2 fruits. Picking
        /// stores today's day in fruit_last_picked_day, clears fruit_attach_locations and drops
        /// both fruits as pickups. The tree is then rebuilt on each following day from the saved
        /// pick day, and fruit is back only on the fourth day.
        /// </summary>
        [Fact]
        public void P7_FruitGrowsOnTheTreeFallsWhenPickedAndRegrows()
        {
            var t = new PlayerTown();
            GameObject apple = t.Item<ItemBase>("apple");
            for (int i = 0; i < 4; i++) t.a.worldTime.NextDay(true);
            TreeComponent tree = FruitTree(t, apple, t.a.worldInfo.season);
            var settings = tree.GetComponent<ItemSettings>();
            settings.LoadFromStrings(new StringString[0]);
            Host.Frame();
            Assert.Equal(2, tree.GetComponentsInChildren<AutoPickup>().Length);

            Assert.True(Host.RunUntil(() => t.avatar.highlightedObject == tree.GetComponentInChildren<InteractableObject>().gameObject, 10));
            t.Press("interact");
            // Waits up to 120 frames for the pick to be recorded, then up to 120 more for the
            // avatar to take control back.
            Host.RunUntil(() => settings.Get("fruit_last_picked_day") != null, 120);
            Assert.True(Host.RunUntil(() => t.avatar.currentInteractObject == t.avatar.gameObject, 120));
            Assert.Equal(t.a.worldTime.GetPlaytimeGameDays().ToString(), settings.Get("fruit_last_picked_day"));
            Assert.Null(settings.Get("fruit_attach_locations"));
            AutoPickup[] fallen = Object.FindObjectsOfType<AutoPickup>();
            Assert.Equal(2, fallen.Length);
            t.Collect(fallen);
            Assert.Equal(2, t.inventory.GetCountByID("apple"));

            var saved = new[] { new StringString { key = "fruit_last_picked_day", value = settings.Get("fruit_last_picked_day") } };
            // Each pass destroys the tree and builds a new one loaded with only the saved pick
            // day, as a level reload would. Days 1 to 3 give 0 fruits and day 4 gives 2.
            for (int day = 1; day <= 4; day++)
            {
                t.a.worldTime.NextDay(true);
                Object.Destroy(tree.gameObject);
                Host.Frame();
                tree = FruitTree(t, apple, t.a.worldInfo.season);
                tree.GetComponent<ItemSettings>().LoadFromStrings(saved);
                Host.Frame();
                Assert.Equal(day < 4 ? 0 : 2, tree.GetComponentsInChildren<AutoPickup>().Length);
            }
        }

        /// <summary>
        /// A tree active only in another season grows no fruit. Interacting still starts an
        /// interaction, which must end within 30 frames without dropping anything.
        /// </summary>
        [Fact]
        public void P7_NoFruitOutOfSeasonAndPickingEndsAtOnce()
        {
            var t = new PlayerTown();
            for (int i = 0; i < 4; i++) t.a.worldTime.NextDay(true);
            // Picks a season that cannot be the current one: Summer when it is Winter, Winter
            // otherwise.
            Season other = t.a.worldInfo.season == Season.Winter ? Season.Summer : Season.Winter;
            TreeComponent tree = FruitTree(t, t.Item<ItemBase>("apple"), other);
            tree.GetComponent<ItemSettings>().LoadFromStrings(new StringString[0]);
            Host.Frame();
            Assert.Empty(tree.GetComponentsInChildren<AutoPickup>());
            Host.RunUntil(() => t.avatar.highlightedObject == tree.GetComponentInChildren<InteractableObject>().gameObject, 10);
            t.Press("interact");
            // Right after interact, the avatar is busy with the tree, so its current interact
            // object is not the avatar itself.
            Assert.NotEqual(t.avatar.gameObject, t.avatar.currentInteractObject);
            Assert.True(Host.RunUntil(() => t.avatar.currentInteractObject == t.avatar.gameObject, 30));
            Assert.Empty(Object.FindObjectsOfType<AutoPickup>());
        }

        /// <summary>
        /// Builds a timed spawner with radius 3 and maxSpawnCount 2 whose drop asks for 3. The test
        /// sees 2 pickups per spawn, the smaller of the two.
        /// </summary>
        ItemSpawnerTimed Forage(PlayerTown t, GameObject shellPickup)
        {
            var go = new GameObject("Beach Spawner");
            go.SetActive(false);
            var spawner = go.AddComponent<ItemSpawnerTimed>();
            PlayerTown.Set(spawner, "worldTime", t.a.worldTime, "instanceSettings", t.a.instanceSettings, "radius", 3f, "maxSpawnCount", 2,
                "items", new ItemSpawner.ItemDrop { items = new List<ItemSpawner.ItemDrop.ItemProbability> { new ItemSpawner.ItemDrop.ItemProbability { item = shellPickup, weight = 1 } }, numberToDrop = 3 });
            go.SetActive(true);
            return spawner;
        }

        /// <summary>
        /// The first spawner spawns 2 shells and stores today's day under BeachSpawner_spawndate,
        /// the object's name without its space. A second spawner built the same day adds none.
        /// After the next day a third adds 2 more, for 4 pickups in all.
        /// </summary>
        [Fact]
        public void P8_ForageSpawnsAtMostOncePerDay()
        {
            var t = new PlayerTown();
            GameObject shell = PlayerTown.PickupPrefab(t.Item<ItemBase>("shell"));
            Forage(t, shell);
            Host.RunUntil(() => false, 5);
            Assert.Equal(2, Object.FindObjectsOfType<AutoPickup>().Length);
            Assert.Equal(t.a.worldTime.GetPlaytimeGameDays().ToString(), t.a.instanceSettings.Get("BeachSpawner_spawndate"));

            Forage(t, shell);
            Host.RunUntil(() => false, 5);
            Assert.Equal(2, Object.FindObjectsOfType<AutoPickup>().Length);

            t.a.worldTime.NextDay(true);
            Forage(t, shell);
            Host.RunUntil(() => false, 5);
            Assert.Equal(4, Object.FindObjectsOfType<AutoPickup>().Length);
        }

        /// <summary>A farm: tilled-able ground, a pond, a hoe, a can, carrot seeds, fertilizer, and the carrot plant the seeds grow.</summary>
        sealed class Farm
        {
            /// <summary>
            /// Builds a 10×10 field whose top lies at y = 0, a pond on the Water layer at z = −8, a
            /// plant patch prefab for the hoe, the hoe, can, fertilizer and seed tools, and a
            /// carrot plant prefab. Only ground with this dirt material can be tilled, as it is the
            /// sole entry in the hoe's acceptedGroundMaterials.
            /// </summary>
            public readonly Material dirt = new Material(Shader.Find("Standard"));
            public readonly GameObject carrot, plant;

            public Farm(PlayerTown t, int harvestAge = 2)
            {
                GameObject ground = PlayerTown.Thing("Field", "Ground", new Vector3(0, -0.5f, 0));
                ground.GetComponent<BoxCollider>().size = new Vector3(10, 1, 10);
                ground.AddComponent<MeshRenderer>().sharedMaterial = dirt;
                PlayerTown.Thing("Pond", "Water", new Vector3(0, -0.3f, -8));
                // The patch prefab the hoe spawns sits on the PlantPatch layer; its ItemSettings
                // call SettingsLoaded when loaded.
                GameObject patch = Host.CreatePrefab("PlantPatch");
                patch.layer = LayerMask.NameToLayer("PlantPatch");
                patch.AddComponent<BoxCollider>();
                var patchSettings = patch.AddComponent<ItemSettings>();
                var plantPatch = PlayerTown.Fill(patch.AddComponent<PlantPatch>());
                PlayerTown.Set(plantPatch, "worldInfo", t.a.worldInfo);
                patchSettings.loadedEvent = PlayerTown.Event(plantPatch.SettingsLoaded);
                var hoe = t.Tool<Hoe>("hoe", EquipmentType.Shovel);
                PlayerTown.Set(hoe, "plantPatchPrefab", patch, "hitFXPrefab", Host.CreatePrefab("HoeFX"), "acceptedGroundMaterials", new List<Material> { dirt });
                // The can holds 3 waterings; the farm test expects fillAmount 3 after filling at
                // the pond.
                PlayerTown.Set(t.Tool<WateringCan>("can", EquipmentType.Shovel), "capacity", 3);
                t.Tool<PlantFertilizer>("fertilizer", EquipmentType.Shovel);

                carrot = t.Item<ItemBase>("carrot");
                plant = Host.CreatePrefab("CarrotPlant");
                var plantSettings = plant.AddComponent<ItemSettings>();
                plant.AddComponent<InputReceiver>();
                plant.AddComponent<BoxCollider>();
                var plantBase = PlayerTown.Fill(plant.AddComponent<PlantBase>());
                // PlantStage is a private nested type, so the stage list is created by reflection
                // as a List of that type and filled with three stages.
                Type stageType = typeof(PlantBase).GetNestedType("PlantStage", System.Reflection.BindingFlags.NonPublic);
                var stages = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(stageType));
                for (int i = 0; i < 3; i++)
                {
                    object stage = Activator.CreateInstance(stageType);
                    // Stages at ages 0, 0.5 and 1, each with a Healthy and a Dry child.
                    PlayerTown.Set(stage, "age", i / 2f, "healthy", PlayerTown.Child(plant.transform, "Healthy" + i), "unhealthy", PlayerTown.Child(plant.transform, "Dry" + i));
                    stages.Add(stage);
                }
                // harvestAge defaults to 2, so two watered days bring grow_complete.
                plantBase.harvestAge = harvestAge;
                plantBase.produce = carrot;
                plantBase.activeSeasons = new List<Season> { Season.Spring, Season.Summer, Season.Autumn, Season.Winter };
                PlayerTown.Set(plantBase, "worldTime", t.a.worldTime, "worldInfo", t.a.worldInfo, "_progressTracker", t.a.progressTracker, "stages", stages,
                    "harvestStat", Scenes.Asset<StringValue>("HarvestStat", "value", "crops_harvested"), "harvestHighQualityStat", Scenes.Asset<StringValue>("HarvestHQ", "value", "crops_harvested_hq"));
                plantSettings.loadedEvent = PlayerTown.Event(plantBase.SettingsLoaded);
                // The plant answers interact with DigUp, and disableWithEquipment is true; the
                // harvest step puts the can away before interacting.
                PlayerTown.Set(plant.GetComponent<InputReceiver>(), "interactStartEvent", PlayerTown.Event(plantBase.DigUp), "functionMappings", new List<InputReceiver.InputFunctionMapping>(), "disableWithEquipment", true);
                var seed = t.Tool<Seed>("carrot_seed", EquipmentType.Shovel);
                seed.plant = plant;
            }
        }

        /// <summary>Stands the avatar at a spot facing +z, equips the tool and uses it once (the use clip's events included).</summary>
        void UseAt(PlayerTown t, string tool, Vector3 at)
        {
            // Equips only when another tool is held, so repeated uses of the same tool skip the
            // 70-frame take-out.
            if (t.inventory.equipped?.id != tool) Equip(t, tool);
            t.avatar.transform.position = at;
            t.avatar.transform.forward = Vector3.forward;
            Swing(t);
        }

        static PlantPatch Patch() => Object.FindObjectOfType<PlantPatch>();

        /// <summary>
        /// Tills from (0, 0, −1) facing +z, which puts the patch at the origin. It then plants a
        /// seed (3 → 2), fertilises (2 → 1), fills the can at the pond and waters. Two days of
        /// growth with watering complete the carrot. The carrot is rebuilt from its saved settings
        /// as a reload would, then harvested in one of three qualities and recorded in the tracker
        /// and stats.
        /// </summary>
        [Fact]
        public void P9_P10_TillPlantFertiliseWaterGrowAndHarvest()
        {
            var t = new PlayerTown();
            var farm = new Farm(t);
            foreach (string tool in new[] { "hoe", "can" }) t.inventory.Add(tool, 1);
            t.inventory.Add("carrot_seed", 3);
            t.inventory.Add("fertilizer", 2);

            UseAt(t, "hoe", new Vector3(0, 0, -1));
            Assert.Equal(new Vector3(0, 0, 0), Patch().transform.position);
            UseAt(t, "carrot_seed", new Vector3(0, 0, -1));
            PlantBase carrot = Patch().GetComponentInChildren<PlantBase>();
            Assert.NotNull(carrot);
            Assert.Equal(2, t.inventory.GetCountByID("carrot_seed"));
            var settings = carrot.GetComponent<ItemSettings>();
            // GetComponentSetting reads the setting stored for this component; age starts at 0
            // when planted.
            Assert.Equal("0", settings.GetComponentSetting(carrot, "age"));
            UseAt(t, "fertilizer", new Vector3(0, 0, -1));
            Assert.Equal("fertilizer", settings.GetComponentSetting(carrot, "fertilizer"));
            Assert.Equal(1, t.inventory.GetCountByID("fertilizer"));

            // Standing at z = −9 and facing +z puts the pond at z = −8 in front of the can.
            UseAt(t, "can", new Vector3(0, 0, -9));
            Host.RunUntil(() => false, 30);
            // Reads the can's fillAmount, or −1 when the equipped data is not can data; 3 is the
            // full capacity.
            Assert.Equal(3, t.inventory.equipped.itemData is InventoryItemDataWateringCan can ? can.fillAmount : -1);
            UseAt(t, "can", new Vector3(0, 0, -1));
            Assert.Equal("1", settings.GetComponentSetting(carrot, "hydration"));
            // The patch stores today's day as watered_on.
            Assert.Equal(t.a.worldTime.GetPlaytimeGameDays().ToString(), Patch().GetComponent<ItemSettings>().GetComponentSetting(Patch(), "watered_on"));

            // Each day advances the clock and reloads the carrot's settings from null input. One
            // frame later the age equals the day number, and watering again keeps the carrot
            // growing.
            for (int day = 1; day <= 2; day++)
            {
                t.a.worldTime.NextDay(true);
                settings.LoadFromStrings(null);
                Host.Frame();
                Assert.Equal(day.ToString(), settings.GetComponentSetting(carrot, "age"));
                UseAt(t, "can", new Vector3(0, 0, -1));
            }
            Assert.Equal("true", settings.GetComponentSetting(carrot, "grow_complete"));
            // The next load of the level brings the grown crop back from its prefab with its saved settings.
            StringString[] saved = settings.GetAll().Select(s => new StringString { key = s.Key, value = s.Value }).ToArray();
            // The grown carrot is destroyed and a new one is instantiated from the plant prefab
            // under the patch, then loaded with the copied settings.
            Object.Destroy(carrot.gameObject);
            Host.Frame();
            carrot = Object.Instantiate(farm.plant, Patch().transform).GetComponent<PlantBase>();
            carrot.GetComponent<ItemSettings>().LoadFromStrings(saved);
            Open(t);
            // Clicking the equipped can in the backpack unequips it, so nothing is carried when
            // interacting with the plant.
            Click(Slot("can"));
            Assert.Null(t.inventory.equipped);
            Assert.False(t.avatar.carriedEquipment);
            Assert.Equal(1, t.inventory.GetCountByID("can"));
            t.Press("cancel");
            Assert.True(Host.RunUntil(() => t.avatar.highlightedObject == carrot.gameObject, 10));
            t.Press("interact");
            // Harvesting destroys the plant within 200 frames. The single carrot may be the plain,
            // mq or hq item, so the three counts are summed, as are the two harvest stats.
            Host.RunUntil(() => !carrot, 200);
            Assert.False(carrot);
            Assert.True(Host.RunUntil(() => t.avatar.currentInteractObject == t.avatar.gameObject, 60));
            Assert.Equal(1, t.inventory.GetCountByID("carrot") + t.inventory.GetCountByID("carrot_mq") + t.inventory.GetCountByID("carrot_hq"));
            Host.Frame();
            // One frame later the progress tracker marks carrot.
            Assert.Equal("true", t.a.progressTracker.Get("carrot"));
            Assert.Equal(1, GameStats.GetStat("crops_harvested").value + GameStats.GetStat("crops_harvested_hq").value);

            // The emptied can has no item data; dropping it takes it out of the backpack.
            Open(t);
            PopupEntry(t, Slot("can"), "Drop");
            Assert.Equal(0, t.inventory.GetCountByID("can"));
        }

        [Fact]
        public void P11_PullAWeedAndPickUpWhatItLeaves()
        {
            // Places a weed 1.5 units ahead. Interact counts weeds_pulled at once and removes the
            // weed within 60 frames. The 70-frame wait covers the 0.5 s spawn delay, after which
            // one plant fibre pickup is left to collect.
            var t = new PlayerTown();
            GameObject fibre = PlayerTown.PickupPrefab(t.Item<ItemBase>("plant_fibre"));
            GameObject weed = PlayerTown.Thing("Weed", "Interactable", t.avatar.transform.position + t.avatar.transform.forward * 1.5f);
            weed.SetActive(false);
            var pull = weed.AddComponent<Dallalor.Script.Player.Weed>();
            PlayerTown.Set(pull, "weedResourceSpawnDelay", 0.5f, "weedResource", fibre, "weedPullStatName", Scenes.Asset<StringValue>("WeedStat", "value", "weeds_pulled"), "weedPullFX", Host.CreatePrefab("WeedFX"));
            PlayerTown.Set(weed.AddComponent<InputReceiver>(), "interactStartEvent", PlayerTown.Event(pull.InteractWith), "functionMappings", new List<InputReceiver.InputFunctionMapping>());
            weed.SetActive(true);
            Assert.True(Host.RunUntil(() => t.avatar.highlightedObject == weed, 10));

            t.Press("interact");
            Assert.Equal(1, GameStats.GetStat("weeds_pulled").value);
            Host.RunUntil(() => !weed, 60);
            Assert.False(weed);
            Assert.Equal(t.avatar.gameObject, t.avatar.currentInteractObject);
            Host.RunUntil(() => false, 70);
            t.Collect(Object.FindObjectsOfType<AutoPickup>());
            Assert.Equal(1, t.inventory.GetCountByID("plant_fibre"));
        }

        /// <summary>
        /// A seed used at (3, 0, −1), where nothing was tilled, plants nothing and keeps both
        /// seeds. A seed planted in a tilled patch and not watered is gone after the next day's
        /// settings load, while the patch stays.
        /// </summary>
        [Fact]
        public void P9_P10_SeedOnUntilledGroundFailsAndAnUnwateredCropDies()
        {
            var t = new PlayerTown();
            new Farm(t);
            t.a.worldTime.NextDay(true);
            t.inventory.Add("hoe", 1);
            t.inventory.Add("carrot_seed", 2);
            UseAt(t, "carrot_seed", new Vector3(3, 0, -1));
            Assert.Null(Object.FindObjectOfType<PlantBase>());
            Assert.Equal(2, t.inventory.GetCountByID("carrot_seed"));

            UseAt(t, "hoe", new Vector3(0, 0, -1));
            UseAt(t, "carrot_seed", new Vector3(0, 0, -1));
            PlantBase carrot = Object.FindObjectOfType<PlantBase>();
            t.a.worldTime.NextDay(true);
            carrot.GetComponent<ItemSettings>().LoadFromStrings(null);
            Host.RunUntil(() => !carrot, 5);
            Assert.False(carrot);
            Assert.True(Patch());
        }

        /// <summary>
        /// Builds an input mapping that calls call when action is pressed; the release event is
        /// empty but not null.
        /// </summary>
        static InputReceiver.InputFunctionMapping Mapping(string action, UnityEngine.Events.UnityAction call)
            => new InputReceiver.InputFunctionMapping { action = action, function = PlayerTown.Event(call), upFunction = new UnityEngine.Events.UnityEvent() };

        /// <summary>A shop counter in front of the player, with its UI and confirm popup as the scene gives them.</summary>
        static Shop Counter(PlayerTown t, params GameObject[] forSale)
        {
            // The shop UI prefab gets PlayerTown's item button as itemUIPrefab.
            GameObject ui = Host.CreatePrefab("ShopUI");
            PlayerTown.Set(PlayerTown.Fill(ui.AddComponent<UI_Shop>()), "itemUIPrefab", PlayerTown.ItemButtonPrefab());
            GameObject counter = PlayerTown.Thing("Counter", "Interactable", t.avatar.transform.position + t.avatar.transform.forward * 1.5f);
            counter.SetActive(false);
            var receiver = counter.AddComponent<InputReceiver>();
            var shop = PlayerTown.Fill(counter.AddComponent<Shop>());
            // confirmPopup is private. It is read after Fill and must already hold a GameObject,
            // because an InputReceiver is added to it next. In the popup, confirm buys and cancel
            // hides it; on the counter, cancel closes the shop.
            GameObject popup = shop.GetType().GetField("confirmPopup", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(shop) as GameObject;
            PlayerTown.Set(popup.AddComponent<InputReceiver>(), "functionMappings", new List<InputReceiver.InputFunctionMapping> { Mapping("confirm", shop.Purchase), Mapping("cancel", shop.HideConfirmationPopup) });
            PlayerTown.Set(receiver, "interactStartEvent", PlayerTown.Event(shop.InteractStart), "functionMappings", new List<InputReceiver.InputFunctionMapping> { Mapping("cancel", shop.Close) });
            PlayerTown.Set(shop, "forSale", Scenes.Asset<ItemList>("ForSale", "items", new List<GameObject>(forSale)), "uiPrefab", ui,
                "storeTracker", Scenes.Asset<SettingsList>("StoreTracker"), "storeName", "general_store");
            counter.SetActive(true);
            // Returns once the avatar highlights the counter, or after 10 frames.
            Host.RunUntil(() => t.avatar.highlightedObject == counter, 10);
            return shop;
        }

        /// <summary>
        /// Returns the first shown item button whose item has the given guid.
        /// </summary>
        static UI_Item Button(string guid) => Object.FindObjectsOfType<UI_Item>().First(b => b.GetObject().GetComponent<ItemBase>().guid == guid);

        /// <summary>
        /// Adds 99 cash to the starting 1. Buys 3 apples at 5 each (100 − 15 = 85), then one melon
        /// at 40 (85 − 40 = 45). Cancel then leaves the shop and gives control back.
        /// </summary>
        [Fact]
        public void P17_BuyThreeAtTheCounter()
        {
            var t = new PlayerTown();
            t.inventory.Add("ResourceCash", 99);
            Shop shop = Counter(t, t.Item<ItemBase>("apple", "price", 5), t.Item<ItemBase>("melon", "price", 40));
            t.Press("interact");
            Assert.Equal(2, Object.FindObjectsOfType<UI_Item>().Length);

            Button("apple").Clicked(null);
            Host.Frame();
            Host.Frame();
            // Holding the menu axis right for 30 frames raises the amount, which the asserts
            // expect to reach 3.
            t.input.SetAxis("menu horizontal", 1f);
            Host.RunUntil(() => false, 30);
            t.input.SetAxis("menu horizontal", 0f);
            t.Press("confirm");
            Assert.Equal(100 - 15, t.inventory.GetCash());
            Assert.Equal(3, t.inventory.GetCountByID("apple"));

            Button("melon").Clicked(null);
            Host.Frame();
            Host.Frame();
            t.Press("confirm");
            t.Press("confirm");
            Assert.Equal(85 - 40, t.inventory.GetCash());
            Assert.Equal(1, t.inventory.GetCountByID("melon"));
            t.Press("cancel");
            Assert.Equal(t.avatar.gameObject, t.avatar.currentInteractObject);
        }

        /// <summary>
        /// The starting cash of 1, shown on the HUD, cannot buy a 40-coin melon, neither through
        /// confirm nor by calling Purchase directly. It does buy the 1-coin seed, leaving 0.
        /// </summary>
        [Fact]
        public void P17_ANewGamesCoinBuysAOneCoinSeedButNoMelon()
        {
            var t = new PlayerTown();
            Shop shop = Counter(t, t.Item<ItemBase>("seed", "price", 1), t.Item<ItemBase>("melon", "price", 40));
            Assert.Equal("1", HudTown.Text(t.avatar.hud, "cashText").text);
            t.Press("interact");
            Button("melon").Clicked(null);
            Host.Frame();
            Host.Frame();
            t.Press("confirm");
            shop.Purchase();
            Assert.Equal((1, 0), (t.inventory.GetCash(), t.inventory.GetCountByID("melon")));

            Button("seed").Clicked(null);
            Host.Frame();
            Host.Frame();
            t.Press("confirm");
            t.Press("confirm");
            Assert.Equal((0, 1), (t.inventory.GetCash(), t.inventory.GetCountByID("seed")));
        }

        /// <summary>A crafting table in front of the player whose recipe list offers the given craftables.</summary>
        static void CraftingTable(PlayerTown t, params GameObject[] craftables)
        {
            GameObject row = Host.CreatePrefab("RecipeRow");
            row.AddComponent<RectTransform>();
            var rowItem = PlayerTown.Fill(row.AddComponent<CraftableListItem>());
            // resultImage, craftingPopup and craftingProgressUI are private GameObject fields,
            // read after Fill. Each receives a filled UI_ItemSimple or AppearAnimation.
            PlayerTown.Fill(((GameObject)typeof(CraftableListItem).GetField("resultImage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(rowItem)).AddComponent<Dallalor.UI.UI_ItemSimple>());
            GameObject ui = Host.CreatePrefab("RecipeUI");
            var receiver = ui.AddComponent<InputReceiver>();
            var list = PlayerTown.Fill(ui.AddComponent<CraftablesList>());
            foreach (string popup in new[] { "craftingPopup", "craftingProgressUI" })
                PlayerTown.Fill(((GameObject)typeof(CraftablesList).GetField(popup, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(list)).AddComponent<AppearAnimation>());
            PlayerTown.Set(list, "instanceSettings", t.a.instanceSettings, "progressTracker", t.a.progressTracker, "listItemPrefab", row,
                "craftablesList", Scenes.Asset<Craftables>("Craftables", "craftables", new List<GameObject>(craftables)), "craftStat", Scenes.Asset<StringValue>("CraftStat", "value", "items_crafted"));
            // The recipe list gets a ScrollRect on a Scroll child, and cancel on its receiver
            // closes the list.
            list.scrollView = PlayerTown.Child(ui.transform, "Scroll").AddComponent<UnityEngine.UI.ScrollRect>();
            PlayerTown.Set(receiver, "functionMappings", new List<InputReceiver.InputFunctionMapping> { Mapping("cancel", list.Close) });

            // The table stands 1.5 units ahead on the Interactable layer, is activated last, and
            // the helper returns once it is highlighted or 10 frames pass.
            GameObject table = PlayerTown.Thing("CraftingTable", "Interactable", t.avatar.transform.position + t.avatar.transform.forward * 1.5f);
            table.SetActive(false);
            var crafting = PlayerTown.Fill(table.AddComponent<CraftingInteractable>());
            PlayerTown.Set(crafting, "recipeUIPrefab", ui, "instanceSettings", t.a.instanceSettings, "progressTracker", t.a.progressTracker, "introQuest", t.a.introQuest,
                "firstUseTutorial", Scenes.Asset<Dallalor.UI.TutorialStep>("CraftingTutorial", "tutorialID", "popupmenu"), "stageForPostCraftChat", 99);
            PlayerTown.Set(table.AddComponent<InputReceiver>(), "interactStartEvent", PlayerTown.Event(crafting.InteractStart), "functionMappings", new List<InputReceiver.InputFunctionMapping>());
            table.SetActive(true);
            Host.RunUntil(() => t.avatar.highlightedObject == table, 10);
        }

        /// <summary>
        /// Plank costs 2 wood and chair 9, with 5 wood held. locked_stool is never unlocked, so the
        /// list shows 2 rows, and the chair cannot be crafted (9 &gt; 5). The plank craft, after
        /// one decrease of the amount, makes 2 planks for 4 wood, leaving 1, and adds 2 to
        /// items_crafted.
        /// </summary>
        [Fact]
        public void P16_CraftTwoPlanksTakesTheirCostsAndRecordsTheCraft()
        {
            var t = new PlayerTown();
            GameObject wood = t.Item<ItemBase>("wood");
            GameObject plank = t.Item<ItemBase>("plank", "costs", new List<ObjectAmount> { new ObjectAmount(wood, 2) });
            PlayerTown.Fill(plank.AddComponent<CraftableInfo>(), children: false);
            GameObject chair = t.Item<ItemBase>("chair", "costs", new List<ObjectAmount> { new ObjectAmount(wood, 9) });
            t.inventory.Add("wood", 5);
            t.a.instanceSettings.Set("crafting_table_unlocked", "true");
            t.avatar.Unlock(plank);
            t.avatar.Unlock(chair);
            Host.Frame();
            CraftingTable(t, plank, chair, t.Item<ItemBase>("locked_stool"));

            t.Press("interact");
            CraftableListItem[] rows = Object.FindObjectsOfType<CraftableListItem>();
            Assert.Equal(2, rows.Length);
            var list = Object.FindObjectOfType<CraftablesList>();
            // Rows are matched by the guid of their private item. Selecting the chair row must
            // still leave the chair uncraftable.
            rows.First(r => r.GetComponentInChildren<Dallalor.UI.UI_ItemSimple>() && Row(r) == "chair").Craft();
            Assert.False(list.CanCraft(chair.GetComponent<ItemBase>()));
            rows.First(r => Row(r) == "plank").Craft();
            list.ChangeCraftAmount(-1);
            list.DoCraft();
            Host.RunUntil(() => t.inventory.GetCountByID("plank") > 0, 120);
            Assert.Equal(2, t.inventory.GetCountByID("plank"));
            Assert.Equal(1, t.inventory.GetCountByID("wood"));
            Assert.Equal(2, GameStats.GetStat("items_crafted").value);
            Host.Frame();
            Assert.Equal("true", t.a.progressTracker.Get("plank"));
        }

        /// <summary>
        /// Adds the plank to the recipe list the backpack prefab carries, then unlocks the plank
        /// and crafting. The Recipes tab must show exactly that one row.
        /// </summary>
        [Fact]
        public void P16_TheBackpacksRecipesTabListsTheUnlockedRecipes()
        {
            var t = new PlayerTown();
            GameObject plank = t.Item<ItemBase>("plank");
            PlayerTown.Fill(plank.AddComponent<CraftableInfo>(), children: false);
            // The list asset is reached through the avatar's backpack prefab, its recipe list
            // prefab and that list's craftablesList, so the backpack opened from the prefab sees
            // the added plank.
            var backpackPrefab = ((GameObject)DialogTown.Get(t.avatar, "inventoryUIPrefab")).GetComponent<UI_Backpack>();
            ((Craftables)DialogTown.Get(((GameObject)DialogTown.Get(backpackPrefab, "recipeListPrefab")).GetComponent<CraftablesList>(), "craftablesList")).craftables.Add(plank);
            t.avatar.Unlock(plank);
            t.a.instanceSettings.Set("crafting_unlocked", "true");
            Host.Frame();

            UI_Backpack backpack = Open(t);
            Click(backpack, "RecipesTab");
            Assert.True(((GameObject)DialogTown.Get(backpack, "_craftingPanel")).activeInHierarchy);
            Assert.Equal(new[] { "plank" }, Object.FindObjectsOfType<CraftableListItem>().Select(Row));
        }

        /// <summary>
        /// Resets the request-list tutorial that the town setup marked complete. Gives the first
        /// villager an in-progress request for 2 bench_01, started today and lasting 5 days. The
        /// Tasks tab must show one line for it, and the tutorial header must read Requests.
        /// </summary>
        [Fact]
        public void P2_TheBackpacksTasksTabListsTheVillagersRequestsAndShowsItsTutorial()
        {
            var t = new PlayerTown();
            t.a.instanceSettings.Set("tutorial_requestlist_complete", "false");
            t.a.villagers[0].request = new RequestItem { itemGuid = "bench_01", amount = 2, status = RequestStatus.InProgress, startDay = t.a.worldTime.GetPlaytimeGameDays(), duration = 5 };
            UI_Backpack backpack = Open(t);
            Click(backpack, "TasksTab");
            var panel = (GameObject)DialogTown.Get(backpack, "_tasksPanel");
            Assert.True(panel.activeInHierarchy);
            // The single line is the villager's name followed by 5 in brackets, the request's
            // duration, since it starts today.
            Assert.Equal(new[] { "Aiko (5)" }, panel.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(text => text.text));
            Assert.Equal("Requests", Dallalor.UI.TutorialManager.instance.GetComponentInChildren<Canvas>(true).transform.Find("Header").GetComponent<TMPro.TextMeshProUGUI>().text);
        }

        /// <summary>
        /// Reads a recipe row's private item field and returns its guid.
        /// </summary>
        static string Row(CraftableListItem row) => ((ItemBase)typeof(CraftableListItem).GetField("item", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(row)).guid;

        /// <summary>
        /// Bass sells at 40 × 0.75 = 30 each, so selling 2 of 3 adds 60 and leaves 1. The
        /// not-sellable heirloom opens no amount choice and stays.
        /// </summary>
        [Fact]
        public void P21_SellTwoThroughTheShopkeepersDialog()
        {
            var t = new PlayerTown();
            t.Item<ItemBase>("fish_bass", "price", 40, "saleMultiplier", 0.75f);
            t.Item<ItemBase>("heirloom", "price", 500, "notSellable", true);
            t.inventory.Add("fish_bass", 3);
            t.inventory.Add("heirloom", 1);
            int cash = t.inventory.GetCash();
            var keeper = new GameObject("Shopkeeper").AddComponent<Dallalor.Character.DialogToShopInterface>();
            keeper.interactor = t.avatar.gameObject;

            keeper.Sell();
            Host.RunUntil(() => Object.FindObjectOfType<UI_Backpack>(), 30);
            Host.Frame();
            Assert.Equal(InventoryBrowser.Mode.Selling, Object.FindObjectOfType<InventoryBrowser>().mode);
            Click(Slot("heirloom"));
            Assert.Null(Object.FindObjectOfType<UI_SaleAmountChoice>());
            Click(Slot("fish_bass"));
            Assert.NotNull(Object.FindObjectOfType<UI_SaleAmountChoice>());
            // Ten frames of right axis raise the amount to sell, which the asserts expect to reach
            // 2.
            t.input.SetAxis("menu horizontal", 1f);
            Host.RunUntil(() => false, 10);
            t.input.SetAxis("menu horizontal", 0f);
            t.Press("confirm");
            Assert.Equal(1, t.inventory.GetCountByID("fish_bass"));
            Assert.Equal(cash + 2 * 30, t.inventory.GetCash());
            Assert.Equal(1, t.inventory.GetCountByID("heirloom"));
        }

        /// <summary>
        /// Asking the shopkeeper's dialog for FishShop must activate the inactive shop within 30
        /// frames.
        /// </summary>
        [Fact]
        public void P21_TheShopkeepersDialogOpensHisShopThatWaitsInactive()
        {
            var t = new PlayerTown();
            var keeper = new GameObject("Shopkeeper").AddComponent<Dallalor.Character.DialogToShopInterface>();
            keeper.interactor = t.avatar.gameObject;
            GameObject shop = DialogTown.Off<InteractableObject>("FishShop").gameObject;

            keeper.Shop("FishShop");
            Host.RunUntil(() => false, 30);
            Assert.True(shop.activeSelf);
        }

        /// <summary>
        /// Giving runs as a coroutine on the avatar. Clicking a stone does not meet the apple
        /// request and keeps the backpack open. Clicking an apple hands over 2, leaving 3, and
        /// records them in received.
        /// </summary>
        [Fact]
        public void P22_GiveTheRequestedItemToAVillager()
        {
            var t = new PlayerTown();
            t.Item<ItemBase>("apple");
            t.Item<ItemBase>("stone");
            t.inventory.Add("apple", 5);
            t.inventory.Add("stone", 1);
            var received = new List<ObjectAmount>();
            bool done = false;
            // A local iterator wraps GiveItem's coroutine and sets done when it completes, which
            // the wait below polls.
            IEnumerator<object> Give()
            {
                yield return t.avatar.StartCoroutine(t.avatar.GiveItem(new StringInt { key = "apple", value = 2 }, received));
                done = true;
            }
            t.avatar.StartCoroutine(Give());
            Host.RunUntil(() => Object.FindObjectOfType<UI_Backpack>(), 10);
            Host.Frame();
            Assert.Equal(InventoryBrowser.Mode.Giving, Object.FindObjectOfType<InventoryBrowser>().mode);
            Click(Slot("stone"));
            Assert.NotNull(Object.FindObjectOfType<UI_Backpack>());
            Click(Slot("apple"));
            Host.RunUntil(() => done, 120);
            Assert.True(done);
            Assert.Equal("apple", received.Single().item.name);
            Assert.Equal(2, received.Single().amount);
            Assert.Equal(3, t.inventory.GetCountByID("apple"));
            Assert.Equal(1, t.inventory.GetCountByID("stone"));
        }

        /// <summary>A placed chest in front of the player: the chest item with its storage (UI included) on a child, loaded from the level.</summary>
        static StorageItem Chest(PlayerTown t)
        {
            // Instantiates the chest item 1.5 units ahead with a Storage child on the Interactable
            // layer. Two UI_Storage panels, one for the chest side and one for the backpack side,
            // share the slot prefab. Capacity is 16. After activation, LoadFromStrings(null) runs
            // SettingsLoaded; the test later reads the storage_id setting it expects there.
            GameObject chestItem = t.Item<ItemBase>("chest");
            GameObject chest = Object.Instantiate(chestItem, t.avatar.transform.position + t.avatar.transform.forward * 1.5f, Quaternion.identity);
            GameObject box = PlayerTown.Thing("Storage", "Interactable", chest.transform.position);
            box.SetActive(false);
            box.transform.SetParent(chest.transform, true);
            var receiver = box.AddComponent<InputReceiver>();
            var settings = box.AddComponent<ItemSettings>();
            var storage = box.AddComponent<StorageItem>();
            GameObject slot = Scenes.ItemSlotPrefab();
            foreach (string side in new[] { "storageUI", "backpackUI" })
            {
                GameObject panel = PlayerTown.Child(box.transform, side);
                PlayerTown.Fill(panel.AddComponent<AppearAnimation>());
                PlayerTown.Set(PlayerTown.Fill(panel.AddComponent<Dallalor.UI.UI_Storage>()), "itemPrefab", slot, "backpackContents", side == "backpackUI");
                PlayerTown.Set(storage, side, panel.GetComponent<Dallalor.UI.UI_Storage>());
            }
            PlayerTown.Set(PlayerTown.Fill(storage), "storageList", t.inventories, "settings", settings, "capacity", 16);
            PlayerTown.Set(receiver, "interactStartEvent", PlayerTown.Event(storage.InteractStart), "functionMappings", new List<InputReceiver.InputFunctionMapping>
            {
                Mapping("confirm", storage.ConfirmPressed), Mapping("cancel", storage.CancelPressed)
            });
            settings.loadedEvent = PlayerTown.Event(storage.SettingsLoaded);
            box.SetActive(true);
            settings.LoadFromStrings(null);
            Host.RunUntil(() => t.avatar.highlightedObject == box, 10);
            return storage;
        }

        /// <summary>
        /// Returns the first slot on the given side (backpack or chest) that holds the guid.
        /// </summary>
        static UI_ItemInventory StorageSlot(string guid, bool backpack) => Object.FindObjectsOfType<UI_ItemInventory>().First(s => s.backpackStorageItem == backpack && s.itemData != null && s.itemData.id == guid);

        /// <summary>
        /// Opening the chest shows 36 slots: 16 chest places plus 20 backpack places. The first
        /// move takes 4 of 5 apples into the chest, leaving 1 in the backpack. The second brings 3
        /// of the chest's 4 back, leaving backpack 4 and chest 1. The chest is saved under its
        /// storage id, and a fresh InventoriesList loaded from the file holds the one apple there.
        /// </summary>
        [Fact]
        public void P23_StoreItemsBothWaysAndTheChestIsSaved()
        {
            var t = new PlayerTown();
            t.Item<ItemBase>("apple");
            t.inventory.Add("apple", 5);
            StorageItem chest = Chest(t);
            t.Press("interact");
            Host.RunUntil(() => Object.FindObjectsOfType<UI_ItemInventory>().Length == 36, 30);
            Assert.Equal(36, Object.FindObjectsOfType<UI_ItemInventory>().Length);

            Click(StorageSlot("apple", true));
            t.input.SetAxis("menu horizontal", -1f);
            Host.RunUntil(() => false, 5);
            t.input.SetAxis("menu horizontal", 0f);
            t.Press("confirm");
            Assert.Equal(1, t.inventory.GetCountByID("apple"));
            Assert.Equal(4, chest.inventory.GetCountByID("apple"));

            Host.Frame();
            Click(StorageSlot("apple", false));
            t.input.SetAxis("menu horizontal", -1f);
            Host.RunUntil(() => false, 5);
            t.input.SetAxis("menu horizontal", 0f);
            t.Press("confirm");
            Assert.Equal(4, t.inventory.GetCountByID("apple"));
            Assert.Equal(1, chest.inventory.GetCountByID("apple"));
            t.Press("cancel");
            Assert.Equal(t.avatar.gameObject, t.avatar.currentInteractObject);
            Assert.Equal(chest.storageID, chest.GetComponent<ItemSettings>().Get("storage_id"));

            // The save folder is created before saving; the asset reloaded under the file name
            // inventories must find exactly one non-empty entry in the chest's inventory.
            System.IO.Directory.CreateDirectory(Globals.savePath);
            t.inventories.Save();
            var reloaded = Scenes.Asset<InventoriesList>("InventoriesList", "_fileName", "inventories");
            reloaded.Load();
            InventoryItem kept = reloaded.GetInventory(chest.storageID).inventoryItems.Single(i => i != null);
            Assert.Equal("apple", kept.id);
            Assert.Equal(1, kept.amount);
        }

        /// <summary>
        /// With the rod equipped and a chest highlighted, interact must open the chest's 36 slots
        /// and cast no bob.
        /// </summary>
        [Fact]
        public void P23_WithTheRodOutInteractOpensTheChestInFront()
        {
            var t = new PlayerTown();
            Pond(t);
            t.inventory.Add("rod", 1);
            Equip(t, "rod");
            Chest(t);
            t.Press("interact");
            Assert.True(Host.RunUntil(() => Object.FindObjectsOfType<UI_ItemInventory>().Length == 36, 30));
            Assert.Null(Object.FindObjectOfType<FishBob>());
        }

        /// <summary>
        /// Equip bait moves all 5 worms onto the rod's data, and ReduceBait takes one (4 left).
        /// After the rod is unequipped, Remove bait on its slot returns the 4 worms and leaves
        /// attachedBait as an empty string.
        /// </summary>
        [Fact]
        public void P13_PutBaitOnTheRodUseItUpAndTakeTheRestOff()
        {
            var t = new PlayerTown();
            t.Tool<FishingRod>("rod", EquipmentType.FishingRod);
            t.Item<ItemBase>("worm").AddComponent<FishingBait>();
            t.inventory.Add("rod", 1);
            t.inventory.Add("worm", 5);
            Equip(t, "rod");
            Open(t);

            PopupEntry(t, Slot("worm"), "Equip bait");
            var rodData = (InventoryItemDataFishingRod)t.inventory.equipped.itemData;
            Assert.Equal("worm", rodData.attachedBait);
            Assert.Equal(5, rodData.attachedBaitAmount);
            Assert.Equal(0, t.inventory.GetCountByID("worm"));
            var rod = t.avatar.carriedEquipment.GetComponent<FishingRod>();
            Assert.Equal("worm", rod.equippedBait.name);

            rod.ReduceBait();
            Assert.Equal(4, ((InventoryItemDataFishingRod)t.inventory.equipped.itemData).attachedBaitAmount);

            t.Press("cancel");
            // UnEquip is called directly, and 70 frames let the put-away finish before the
            // backpack reopens.
            t.avatar.UnEquip();
            Host.RunUntil(() => false, 70);
            Open(t);
            // The slot's item is captured before Remove bait so its data can be checked
            // afterwards.
            InventoryItem unequipped = Slot("rod").itemData;
            PopupEntry(t, Slot("rod"), "Remove bait");
            Assert.Equal(4, t.inventory.GetCountByID("worm"));
            Assert.Equal("", ((InventoryItemDataFishingRod)unequipped.itemData).attachedBait);
        }

        /// <summary>An insect species (item prefab with its Insect), listed in the collection, and one of them in front of the player.</summary>
        static Dallalor.World.Insect Butterfly(PlayerTown t)
        {
            GameObject species = t.Item<ItemBase>("butterfly_blue");
            species.layer = LayerMask.NameToLayer("Hittable");
            species.AddComponent<BoxCollider>();
            var insect = PlayerTown.Fill(species.AddComponent<Dallalor.World.Insect>());
            insect.equipmentType = EquipmentType.BugNet;
            // Sizes range from 20 to 40 mm; the catch test rounds the instance's size to compare
            // it with the record and the sticker.
            insect.sizeRangeMM = new Vector2(20, 40);
            insect.spawnLocationType = GameLocationData.LocationType.Town;
            PlayerTown.Set(insect, "progressTracker", t.a.progressTracker);
            t.collection.allBugs.items.Add(species);
            // The flying copy uses the rock's offset, 1 unit ahead and 2 up, and SetScale is
            // called on it.
            var flying = Object.Instantiate(species, t.avatar.transform.position + t.avatar.transform.forward + Vector3.up * 2, Quaternion.identity).GetComponent<Dallalor.World.Insect>();
            flying.SetScale();
            return flying;
        }

        /// <summary>
        /// A net swing catches the butterfly and starts a collect cutscene. Confirm shows the
        /// collection book with one sticker reading the rounded size plus mm. The butterfly reaches
        /// the backpack within 300 frames and the world copy is gone. The collection record, the
        /// bugs_caught stat and the tracker are all set.
        /// </summary>
        [Fact]
        public void P14_CatchAnInsectWithTheNet()
        {
            var t = new PlayerTown();
            t.Tool<EquipmentRaycastSwingable>("bug_net", EquipmentType.BugNet);
            t.inventory.Add("bug_net", 1);
            Dallalor.World.Insect insect = Butterfly(t);
            int size = Mathf.RoundToInt(insect.size);
            Equip(t, "bug_net");

            Swing(t);
            Host.RunUntil(() => Object.FindObjectOfType<Dallalor.Cutscenes.CollectCutscene>(), 30);
            Assert.NotNull(Object.FindObjectOfType<Dallalor.Cutscenes.CollectCutscene>());
            Host.RunUntil(() => false, 120);
            t.Press("confirm");
            Assert.Equal(("butterfly_blue", size + "mm"), BookSticker());
            Host.RunUntil(() => t.inventory.GetCountByID("butterfly_blue") > 0, 300);
            Assert.Equal(1, t.inventory.GetCountByID("butterfly_blue"));
            Assert.False(insect);
            CollectionSave.CollectedItem record = t.collection.GetCollectionData("butterfly_blue");
            Assert.Equal(CollectionSave.CollectedItem.Type.Bug, record.type);
            Assert.Equal(size, record.sizeRecord);
            Assert.True(record.inCollectionBook);
            Assert.Equal(1, GameStats.GetStat("bugs_caught").value);
            Assert.Equal("true", t.a.progressTracker.Get("butterfly_blue"));
        }

        /// <summary>The collection book the catch opens: the one sticker it animates in, as its item and record text.</summary>
        static (string, string) BookSticker()
        {
            // Waits up to 60 frames for the book; Single throws unless it holds exactly one
            // sticker.
            Host.RunUntil(() => Object.FindObjectOfType<Dallalor.UI.CollectionBook>(), 60);
            Dallalor.UI.CollectionBookSticker sticker = Object.FindObjectOfType<Dallalor.UI.CollectionBook>().GetComponentsInChildren<Dallalor.UI.CollectionBookSticker>().Single();
            return (sticker.item.name, ((TMPro.TextMeshProUGUI)DialogTown.Get(sticker, "recordText")).text);
        }

        /// <summary>A pond in front of the player, its banks, its fishing area with the spawn mesh, one bass species, and a rod whose bob, line and minigame are as the prefabs give them.</summary>
        static FishingArea Pond(PlayerTown t)
        {
            // The pond's 6×6 box is 5 units ahead and 0.4 down, with four Ground banks 3 units out
            // on each side and 0.5 up. Each bank is 1 thick across its side and 7 long, so the
            // forward bank (side.x = 0, side.z ≠ 0) gets size (7, 1, 1).
            GameObject lake = PlayerTown.Thing("Pond", "Water", t.avatar.transform.position + t.avatar.transform.forward * 5 + Vector3.down * 0.4f);
            lake.GetComponent<BoxCollider>().size = new Vector3(6, 1, 6);
            foreach (Vector3 side in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                PlayerTown.Thing("Bank", "Ground", lake.transform.position + Vector3.up * 0.5f + side * 3f).GetComponent<BoxCollider>().size = new Vector3(side.x != 0 ? 1 : 7, 1, side.z != 0 ? 1 : 7);
            var stats = Scenes.Asset<FishGameStats>("BassGame", "progressIncreaseSpeed", 0.6f, "progressDecreaseSpeed", 0.05f, "stressIncreaseSpeed", 0.2f,
                "stressCoolSpeed", 0.5f, "bpm", 120f, "beatHoldRange", new Vector2(1, 2), "beatIntervalRange", new Vector2(1, 2), "sweetSpotSize", 0.3f);
            GameObject bass = t.Item<ItemBase>("fish_bass");
            var variant = PlayerTown.Fill(bass.AddComponent<FishVariant>(), children: false);
            variant.gameStats = stats;
            variant.minMaxSizeCM = new Vector2(20, 30);
            variant.spawnCriteria.location = FishingArea.LocationType.Pond;
            variant.spawnCriteria.seasons = new List<Season> { Season.Spring, Season.Summer, Season.Autumn, Season.Winter };
            // All four seasons and every TimeOfDay value are listed, so the bass qualifies at any
            // time.
            variant.spawnCriteria.appearsDuring = new List<TimeOfDay>((TimeOfDay[])Enum.GetValues(typeof(TimeOfDay)));
            t.collection.allFish.items.Add(bass);

            GameObject swimming = Host.CreatePrefab("SwimmingFish");
            PlayerTown.Fill(swimming.AddComponent<Fish>());
            GameObject areaObject = new GameObject("PondArea");
            areaObject.SetActive(false);
            areaObject.transform.position = lake.transform.position;
            GameObject surface = PlayerTown.Child(areaObject.transform, "SpawnMesh");
            surface.transform.localPosition = Vector3.up * 0.5f;
            // The spawn surface is a 4×4 square of two triangles, half a unit above the area's
            // origin.
            surface.AddComponent<MeshFilter>().mesh = new Mesh { vertices = new[] { new Vector3(-2, 0, -2), new Vector3(-2, 0, 2), new Vector3(2, 0, 2), new Vector3(2, 0, -2) }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
            var area = PlayerTown.Fill(areaObject.AddComponent<FishingArea>(), children: false);
            area.locationType = FishingArea.LocationType.Pond;
            // chanceToBoobyPrize 0 and an empty booby list leave the bass as the only species this
            // area can give.
            PlayerTown.Set(area, "worldTime", t.a.worldTime, "_collectionSave", t.collection, "allFish", t.collection.allFish, "boobyPrizes", Scenes.Asset<ItemListWeighted>("Booby", "items", new List<ObjectRange>()),
                "chanceToBoobyPrize", 0f, "maxAmount", 1f, "swimmingFishPrefab", swimming, "spawnMesh", surface);
            areaObject.SetActive(true);

            GameObject bob = Host.CreatePrefab("Bob");
            GameObject bobChild = PlayerTown.Child(bob.transform, "Bob");
            bobChild.AddComponent<Animator>();
            bobChild.layer = LayerMask.NameToLayer("FishBob");
            bobChild.AddComponent<SphereCollider>().radius = 0.3f;
            PlayerTown.Set(PlayerTown.Fill(bobChild.AddComponent<FishBob>()), "promptCanvas", PlayerTown.Child(bobChild.transform, "Prompt").AddComponent<Canvas>());
            bobChild.transform.Find("Prompt").gameObject.AddComponent<Animation>();
            GameObject line = Host.CreatePrefab("Line");
            line.AddComponent<MeshFilter>().mesh = new Mesh { vertices = new Vector3[4] };
            GameObject game = Host.CreatePrefab("FishingGame");
            game.AddComponent<RectTransform>();
            GameObject crate = Host.CreatePrefab("TreasureBox");
            PlayerTown.Set(PlayerTown.Fill(crate.AddComponent<ContainerBox>()), "settings", crate.AddComponent<ItemSettings>());
            GameObject bag = t.Item<ItemBase>("money_bag");
            bag.AddComponent<MoneyBag>().value = 100;
            var gameReceiver = game.AddComponent<InputReceiver>();
            var minigame = PlayerTown.Set(PlayerTown.Fill(game.AddComponent<FishingGameNew>()), "progressTracker", t.a.progressTracker, "fishingStat", Scenes.Asset<StringValue>("FishStat", "value", "fish_caught"),
                "containerBoxPrefab", crate, "moneyBagPrize", bag, "prizes", Scenes.Asset<ItemListWeighted>("Prizes", "items", new List<ObjectRange> { new ObjectRange(bag, 1) }));
            ((RectTransform)typeof(FishingGameNew).GetField("mainPanel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(minigame)).gameObject.AddComponent<Animation>();
            PlayerTown.Set(gameReceiver, "interactStartEvent", PlayerTown.Event(minigame.InteractStart), "functionMappings", new List<InputReceiver.InputFunctionMapping>());
            var rod = t.Tool<FishingRod>("rod", EquipmentType.FishingRod);
            PlayerTown.Set(rod, "bobPrefab", bob, "linePrefab", line, "minigamePrefab", game);
            // On the rod's own receiver, interact calls Pull; the early-pull test relies on this.
            PlayerTown.Set(rod.gameObject.AddComponent<InputReceiver>(), "functionMappings", new List<InputReceiver.InputFunctionMapping> { Mapping("interact", rod.Pull) });
            return area;
        }

        /// <summary>Plays the reeling minigame as a player would: holds the button its lit icon asks for, easing off when the line strains.</summary>
        static void PlayMinigame(PlayerTown t, FishingGameNew game)
        {
            // Each frame reads the stress bar's fill. Above 0.6, every button is released;
            // otherwise each of reel, left and right is held only while its icon is active. The
            // loop stops when the game object is destroyed or after 1200 frames, then all three
            // buttons are released.
            var fields = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            for (int i = 0; i < 1200 && game; i++)
            {
                bool strained = ((UnityEngine.UI.Image)typeof(FishingGameNew).GetField("stressBar", fields).GetValue(game)).fillAmount > 0.6f;
                foreach (var (icon, button) in new[] { ("upIcon", "fishing reel"), ("leftIcon", "fishing left"), ("rightIcon", "fishing right") })
                    t.input.SetButton(button, !strained && ((UnityEngine.UI.Image)typeof(FishingGameNew).GetField(icon, fields).GetValue(game)).gameObject.activeSelf);
                Host.Frame();
            }
            foreach (string button in new[] { "fishing reel", "fishing left", "fishing right" }) t.input.SetButton(button, false);
        }

        /// <summary>
        /// Equipping the rod and waiting up to 200 frames brings a fish of this pond. A cast lands
        /// the bob and makes the rod the avatar's interact object; within 3600 frames a bass locks
        /// onto the bob within 0.3 units. The minigame is played until it ends. The catch then goes
        /// through the cutscene and the book into the backpack, stats and tracker with a 20–30 cm
        /// record, and the pond fills again.
        /// </summary>
        [Fact]
        public void P12_CastHookReelInAndKeepTheFish()
        {
            var t = new PlayerTown();
            FishingArea area = Pond(t);
            t.inventory.Add("rod", 1);
            Equip(t, "rod");
            Host.RunUntil(() => Object.FindObjectOfType<Fish>(), 200);
            Fish fish = Object.FindObjectOfType<Fish>();
            Assert.Same(area, fish.area);

            Swing(t);
            FishBob bob = Object.FindObjectOfType<FishBob>();
            Assert.NotNull(bob);
            Host.RunUntil(() => !bob.inAir, 30);
            Assert.Equal(t.avatar.carriedEquipment, t.avatar.currentInteractObject);
            Assert.True(Host.RunUntil(() => fish.fish, 3600));
            Assert.Same(fish, bob.lockedOnFish);
            Assert.InRange(Vector3.Distance(fish.transform.position, bob.transform.position), 0f, 0.3f);
            Assert.Equal("fish_bass", fish.fish.name);
            Host.RunUntil(() => false, 20);
            // Twenty frames after the bite, the interact press starts the reeling minigame.
            t.Press("interact");
            FishingGameNew game = Object.FindObjectOfType<FishingGameNew>();
            Assert.NotNull(game);
            PlayMinigame(t, game);
            Assert.False(game);
            Host.RunUntil(() => Object.FindObjectOfType<Dallalor.Cutscenes.CollectCutscene>(), 30);
            Host.RunUntil(() => false, 120);
            t.Press("confirm");
            (string stuck, string record) = BookSticker();
            Host.RunUntil(() => t.inventory.GetCountByID("fish_bass") > 0, 300);
            Assert.Equal(1, t.inventory.GetCountByID("fish_bass"));
            Assert.Equal(1, GameStats.GetStat("fish_caught").value);
            Assert.InRange(t.collection.GetCollectionData("fish_bass").sizeRecord, 20, 30);
            // The book's sticker shows the stored size record followed by cm.
            Assert.Equal(("fish_bass", t.collection.GetCollectionData("fish_bass").sizeRecord + "cm"), (stuck, record));
            Assert.Equal("true", t.a.progressTracker.Get("fish_bass"));
            Assert.True(Host.RunUntil(() => Object.FindObjectOfType<Fish>(), 200)); // the pond refills
        }

        /// <summary>
        /// With 3 worms on the rod, pulling after the bob lands but before a bite destroys the bob
        /// and uses one worm (3 → 2). It starts no minigame and gives control back.
        /// </summary>
        [Fact]
        public void P12_PullingBeforeABiteEndsTheCastAndUsesUpBait()
        {
            var t = new PlayerTown();
            Pond(t);
            t.Item<ItemBase>("worm").AddComponent<FishingBait>();
            t.inventory.Add(new InventoryItem("rod", 1) { itemData = new InventoryItemDataFishingRod { attachedBait = "worm", attachedBaitAmount = 3 } });
            Equip(t, "rod");
            Swing(t);
            FishBob bob = Object.FindObjectOfType<FishBob>();
            Host.RunUntil(() => !bob.inAir, 30);
            t.Press("interact");
            Host.Frame();
            Assert.False(bob);
            Assert.Equal(2, ((InventoryItemDataFishingRod)t.inventory.equipped.itemData).attachedBaitAmount);
            Assert.Null(Object.FindObjectOfType<FishingGameNew>());
            Assert.Equal(t.avatar.gameObject, t.avatar.currentInteractObject);
        }

        /// <summary>
        /// A small floating log 0.6 units ahead of a resting fish must make it move away within 60
        /// frames. The log is put ahead of it twice more, after 120 frames each, and each time the
        /// fish must move.
        /// </summary>
        [Fact]
        public void P12_ARestingFishTurnsFromAFloatingLogAhead()
        {
            var t = new PlayerTown();
            Pond(t);
            Host.RunUntil(() => Object.FindObjectOfType<Fish>(), 200);
            Fish fish = Object.FindObjectOfType<Fish>();
            Host.RunUntil(() => false, 90);
            GameObject log = PlayerTown.Thing("Log", "Water", fish.transform.position + fish.transform.forward * 0.6f);
            log.GetComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
            float before = Vector3.Distance(fish.transform.position, log.transform.position);
            Host.RunUntil(() => false, 60);
            Assert.True(Vector3.Distance(fish.transform.position, log.transform.position) > before);
            for (int i = 0; i < 2; i++) // the log floats ahead of it again: it turns again, never stopping for good
            {
                Host.RunUntil(() => false, 120);
                log.transform.position = fish.transform.position + fish.transform.forward * 0.6f;
                Vector3 at = fish.transform.position;
                Host.RunUntil(() => false, 60);
                Assert.NotEqual(at, fish.transform.position);
            }
        }

        /// <summary>
        /// Adds a pike with base probability 0.9 but a season other than the current one.
        /// Twenty-one Configure calls, before and after a fish_caught increment, must all choose
        /// the bass.
        /// </summary>
        [Fact]
        public void P12_AnOutOfSeasonFishIsNeverHooked()
        {
            var t = new PlayerTown();
            Pond(t);
            GameObject pike = t.Item<ItemBase>("fish_pike");
            var variant = PlayerTown.Fill(pike.AddComponent<FishVariant>(), children: false);
            variant.baseProbability = 0.9f;
            variant.spawnCriteria.location = FishingArea.LocationType.Pond;
            variant.spawnCriteria.seasons = new List<Season> { t.a.worldInfo.season == Season.Winter ? Season.Summer : Season.Winter };
            variant.spawnCriteria.appearsDuring = new List<TimeOfDay>((TimeOfDay[])Enum.GetValues(typeof(TimeOfDay)));
            t.collection.allFish.items.Add(pike);
            Host.RunUntil(() => Object.FindObjectOfType<Fish>(), 200);
            Fish fish = Object.FindObjectOfType<Fish>();

            fish.Configure(null);
            Assert.Equal("fish_bass", fish.fish.name);
            GameStats.IncrementStat("fish_caught");
            for (int i = 0; i < 20; i++)
            {
                fish.Configure(null);
                Assert.Equal("fish_bass", fish.fish.name);
            }
        }

        /// <summary>
        /// Starting cash is 1 + 149 = 150. The 400-coin table cannot be unlocked; the 120-coin
        /// stool can, leaving 30, and clicking it again charges nothing.
        /// </summary>
        [Fact]
        public void P18_UnlockARecipeAtTheCarpenter()
        {
            var t = new PlayerTown();
            t.inventory.Add("ResourceCash", 149);
            GameObject stool = t.Item<ItemBase>("stool", "requiresUnlock", true);
            PlayerTown.Fill(stool.AddComponent<CraftableInfo>(), children: false).unlockCost = 120;
            GameObject table = t.Item<ItemBase>("table", "requiresUnlock", true);
            PlayerTown.Fill(table.AddComponent<CraftableInfo>(), children: false).unlockCost = 400;

            GameObject counter = PlayerTown.Thing("CarpenterCounter", "Interactable", t.avatar.transform.position + t.avatar.transform.forward * 1.5f);
            counter.SetActive(false);
            var store = PlayerTown.Fill(counter.AddComponent<CarpenterStore>());
            foreach (string panel in new[] { "uiBlueprints", "uiCraftRecipes", "uiPiecePacks", "uiBrushPacks" })
                PlayerTown.Set(store, panel, PlayerTown.Set(PlayerTown.Fill(PlayerTown.Child(counter.transform, panel).AddComponent<UI_ItemSelector>()), "itemUIPrefab", PlayerTown.ItemButtonPrefab()));
            GameObject tab = PlayerTown.Child(counter.transform, "RecipesTab");
            tab.AddComponent<EventTrigger>();
            PlayerTown.Set(store, "blueprints", Scenes.Asset<ItemList>("Blueprints", "items", new List<GameObject>()), "piecePacks", Scenes.Asset<ItemList>("Pieces", "items", new List<GameObject>()),
                "brushPacks", Scenes.Asset<ItemList>("Brushes", "items", new List<GameObject>()), "craftables", Scenes.Asset<Craftables>("Recipes", "craftables", new List<GameObject> { stool, table }),
                "tabs", new List<GameObject> { tab }, "firstOpenTutorial", Scenes.Asset<Dallalor.UI.TutorialStep>("CarpenterTutorial", "tutorialID", "popupmenu"), "storeTracker", Scenes.Asset<SettingsList>("StoreTracker"), "cashNotification", PlayerTown.Fill(PlayerTown.Child(counter.transform, "Cash").AddComponent<UI_CashNotification>()));
            PlayerTown.Set(counter.AddComponent<InputReceiver>(), "interactStartEvent", PlayerTown.Event(store.InteractStart), "functionMappings", new List<InputReceiver.InputFunctionMapping>());
            counter.SetActive(true);
            Host.RunUntil(() => t.avatar.highlightedObject == counter, 10);

            t.Press("interact");
            Assert.Equal(2, Object.FindObjectsOfType<UI_Item>().Length);
            Button("table").Clicked(null);
            Host.Frame();
            Host.Frame();
            Button("stool").Clicked(null);
            Host.Frame();
            Host.Frame();
            Assert.Equal(150 - 120, t.inventory.GetCash());
            Assert.True(t.avatar.HasUnlocked(stool));
            Assert.False(t.avatar.HasUnlocked(table));
            Button("stool").Clicked(null);
            Host.Frame();
            Host.Frame();
            Assert.Equal(30, t.inventory.GetCash());
        }

        /// <summary>The shop floor: its controller and one display per item, restocked on load as the shop scene does.</summary>
        static ShopController ShopFloor(PlayerTown t, SettingsList catalog, params GameObject[] stock)
        {
            // Displays stand 3 units apart at x = 3, 6 and so on, z = 4. Each holds one stock item
            // and shares the catalogue list. The controller is activated after them, and the
            // helper waits up to 10 frames for loaded.
            var controllerObject = new GameObject("ShopController");
            controllerObject.SetActive(false);
            var controller = PlayerTown.Set(PlayerTown.Fill(controllerObject.AddComponent<ShopController>()), "worldTime", t.a.worldTime);
            for (int i = 0; i < stock.Length; i++)
            {
                GameObject display = PlayerTown.Thing("Display" + i, "Interactable", new Vector3(3 * i + 3, 0, 4));
                display.SetActive(false);
                display.AddComponent<ItemSettings>();
                var location = PlayerTown.Fill(display.AddComponent<ShopItemLocation>());
                PlayerTown.Set(location, "items", new List<GameObject> { stock[i] }, "catalogList", catalog);
                PlayerTown.Set(display.AddComponent<InputReceiver>(), "interactStartEvent", PlayerTown.Event(location.InteractedWith), "functionMappings", new List<InputReceiver.InputFunctionMapping>
                {
                    Mapping("confirm", location.BuyPressed), Mapping("cancel", location.Cancel)
                });
                display.SetActive(true);
            }
            controllerObject.SetActive(true);
            Host.RunUntil(() => controller.loaded, 10);
            return controller;
        }

        /// <summary>
        /// Restocking records the lamp in the catalogue and today's day as shop_restock_day. Buying
        /// the lamp costs 60 (100 → 40) and empties its display, whose stored_item becomes the text
        /// null. The 80-coin rug stays unbought with 40 left.
        /// </summary>
        [Fact]
        public void P19_BuyTheOnlyLampFromTheShopFloor()
        {
            var t = new PlayerTown();
            t.inventory.Add("ResourceCash", 99);
            var catalog = Scenes.Asset<SettingsList>("OfflineCatalog");
            t.a.saveObjects.Add(catalog);
            ShopController controller = ShopFloor(t, catalog, t.Item<ItemBase>("lamp", "price", 60, "onlyOneInStore", true), t.Item<ItemBase>("rug", "price", 80));
            Host.RunUntil(() => false, 3);
            Assert.Equal("true", catalog.Get("lamp"));
            Assert.Equal(t.a.worldTime.GetPlaytimeGameDays().ToString(), t.a.instanceSettings.Get("shop_restock_day"));
            ShopItemLocation lamp = Object.FindObjectsOfType<ShopItemLocation>().First(l => l.item.GetComponent<ItemBase>().guid == "lamp");

            t.avatar.InteractWith(lamp.gameObject);
            Host.Frame();
            t.Press("confirm");
            lamp.Buy();
            Host.Frame();
            Assert.Equal(100 - 60, t.inventory.GetCash());
            Assert.Equal(1, t.inventory.GetCountByID("lamp"));
            Assert.Equal("null", lamp.GetComponent<ItemSettings>().Get("stored_item"));
            Assert.False(lamp.item);
            Assert.Equal(t.avatar.gameObject, t.avatar.currentInteractObject);

            ShopItemLocation rug = Object.FindObjectsOfType<ShopItemLocation>().First(l => l.item);
            t.avatar.InteractWith(rug.gameObject);
            Host.Frame();
            rug.Buy();
            Assert.Equal(40, t.inventory.GetCash());
            Assert.Equal(0, t.inventory.GetCountByID("rug"));
        }

        /// <summary>
        /// The items the shop floor showed appear in the catalogue. Ordering the rug costs 80 (100
        /// → 20), so the 60-coin lamp cannot be bought. Closing the catalogue leaves one letter in
        /// the inbox, and its attachments hold only the rug.
        /// </summary>
        [Fact]
        public void P20_OrderFromTheCatalogueWhatTheShopHasShownAndItComesByMail()
        {
            var t = new PlayerTown();
            t.inventory.Add("ResourceCash", 99);
            var catalog = Scenes.Asset<SettingsList>("OfflineCatalog", "_fileName", "catalog");
            t.a.saveObjects.Add(catalog);
            catalog.Load();
            ShopFloor(t, catalog, t.Item<ItemBase>("lamp", "price", 60), t.Item<ItemBase>("rug", "price", 80));
            Host.RunUntil(() => false, 3);
            var mail = Scenes.Asset<Dallalor.Online.MailInbox>("MailInbox", "instanceSettings", t.a.instanceSettings, "worldTime", t.a.worldTime, "_worldInfo", t.a.worldInfo);

            GameObject row = Host.CreatePrefab("CatalogRow");
            PlayerTown.Fill(row.AddComponent<UI_CatalogItem>());
            GameObject book = PlayerTown.Thing("Catalogue", "Interactable", t.avatar.transform.position + t.avatar.transform.forward * 1.5f);
            book.SetActive(false);
            PlayerTown.Fill(book.AddComponent<AppearAnimation>());
            var ui = PlayerTown.Fill(book.AddComponent<UI_Catalog>());
            PlayerTown.Set(ui, "_mailInbox", mail, "offlineCatalogItems", catalog, "itemUIPrefab", row, "_scrollRect", PlayerTown.Child(book.transform, "Scroll").AddComponent<UnityEngine.UI.ScrollRect>(),
                "_cashNotification", PlayerTown.Fill(PlayerTown.Child(book.transform, "Cash").AddComponent<UI_CashNotification>()));
            PlayerTown.Set(book.AddComponent<InputReceiver>(), "interactStartEvent", PlayerTown.Event(ui.InteractStart), "functionMappings", new List<InputReceiver.InputFunctionMapping> { Mapping("cancel", ui.CancelPressed) });
            book.SetActive(true);
            Host.RunUntil(() => t.avatar.highlightedObject == book, 10);

            t.Press("interact");
            Host.RunUntil(() => Object.FindObjectsOfType<UI_CatalogItem>().Length == 2, 30);
            Host.RunUntil(() => false, 3);
            UI_CatalogItem[] rows = Object.FindObjectsOfType<UI_CatalogItem>();
            Assert.Equal(2, rows.Length);
            UI_CatalogItem rug = rows.First(r => r.itemInfo.guid == "rug"), lamp = rows.First(r => r.itemInfo.guid == "lamp");
            rug.Hover(true);
            rug.Clicked();
            lamp.Hover(true);
            lamp.Clicked();
            Assert.Equal(100 - 80, t.inventory.GetCash());
            t.Press("cancel");
            Dallalor.Online.LetterBase letter = mail.inbox.Single();
            Assert.Equal(new[] { "rug" }, letter.attachments);
            Assert.Equal(t.avatar.gameObject, t.avatar.currentInteractObject);
        }

        /// <summary>
        /// With two bombs, one throw leaves 1 and blows up the boulder 4 units ahead, within the
        /// projectile's radius of 4, setting boulder_cleared. The boulder 15 units away keeps
        /// far_cleared unset, which reads as the text null.
        /// </summary>
        [Fact]
        public void P24_BombBlowsUpTheBoulderAndIsUsedUp()
        {
            var t = new PlayerTown();
            GameObject ground = PlayerTown.Thing("Field", "Ground", new Vector3(0, -0.5f, 0));
            ground.GetComponent<BoxCollider>().size = new Vector3(20, 1, 20);
            GameObject projectile = Host.CreatePrefab("BombProjectile");
            PlayerTown.Set(PlayerTown.Fill(projectile.AddComponent<EquipmentBombProjectile>()), "timer", 1f, "fallTime", 0.5f, "radius", 4f);
            PlayerTown.Set(t.Tool<EquipmentBomb>("bomb", EquipmentType.Shovel), "bombPrefab", projectile);
            t.inventory.Add("bomb", 2);
            GameObject boulder = PlayerTown.Thing("Boulder", "Default", t.avatar.transform.position + t.avatar.transform.forward * 4);
            var explodable = PlayerTown.Fill(boulder.AddComponent<ExplodableObject>());
            PlayerTown.Set(explodable, "instanceSettings", t.a.instanceSettings, "settingChanges", new List<SettingChange> { new SettingChange { settingName = "boulder_cleared", value = "true" } });
            GameObject far = PlayerTown.Thing("FarBoulder", "Default", t.avatar.transform.position + t.avatar.transform.forward * 15);
            PlayerTown.Set(PlayerTown.Fill(far.AddComponent<ExplodableObject>()), "instanceSettings", t.a.instanceSettings, "settingChanges", new List<SettingChange> { new SettingChange { settingName = "far_cleared", value = "true" } });
            Equip(t, "bomb");

            Swing(t);
            Assert.Equal(1, t.inventory.GetCount(t.avatar.carriedEquipment));
            Host.RunUntil(() => !Object.FindObjectOfType<EquipmentBombProjectile>(), 120);
            Host.Frame();
            Assert.Equal("true", t.a.instanceSettings.Get("boulder_cleared"));
            Assert.Equal("null", t.a.instanceSettings.Get("far_cleared"));

            // Off the field there is no ground in front: no bomb is thrown.
            t.avatar.transform.position = new Vector3(40, 0, 40);
            Swing(t);
            Assert.Null(Object.FindObjectOfType<EquipmentBombProjectile>());
            // Still 1, so the failed throw used no bomb.
            Assert.Equal(1, t.inventory.GetCountByID("bomb"));
        }

        /// <summary>
        /// The balloon's string is 2 long and its wind curve is flat at 1; after 120 frames it
        /// floats 1.8 to 2.0 above the hand. Photo mode then confirm must write exactly one PNG to
        /// a folder under the user's Documents, and cancel gives control back.
        /// </summary>
        [Fact]
        public void P24_BalloonFloatsAboveTheHandAndThePhotoCameraSavesAPicture()
        {
            CoreAMenu.WriteSave("instance", "visited_izakaya", "true"); // past the intro's storm: the town's own weather
            var t = new PlayerTown();
            var balloon = t.Tool<EquipmentBalloon>("balloon", EquipmentType.Shovel);
            ((MeshFilter)balloon.GetType().GetField("lineRender", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(balloon)).mesh = new Mesh { vertices = new Vector3[4] };
            PlayerTown.Set(balloon, "stringLength", 2f, "moveSpeed", 5f, "windVariation", AnimationCurve.Linear(0, 1, 1, 1));
            t.inventory.Add("balloon", 1);
            Equip(t, "balloon");
            Host.RunUntil(() => false, 120);
            // balloon is a private Transform, read from the equipped copy rather than from the
            // tool's prefab component.
            var knot = (Transform)balloon.GetType().GetField("balloon", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(t.avatar.carriedEquipment.GetComponent<EquipmentBalloon>());
            Assert.InRange(knot.position.y - t.avatar.carriedEquipment.GetComponent<EquipmentBalloon>().attachedTransform.position.y, 1.8f, 2.0f);

            t.Press("photo mode");
            t.Press("confirm");
            Host.RunUntil(() => false, 5);
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Dallalor Life");
            Assert.Single(System.IO.Directory.GetFiles(folder, "*.png"));
            t.Press("cancel");
            Assert.Equal(t.avatar.gameObject, t.avatar.currentInteractObject);
        }

        /// <summary>
        /// Catches go straight through CollectionSave. A first bass at 25 cm is a new catch worth
        /// 100; 20 cm sets no record, while 28 cm does and is worth 50 more. After seven days a
        /// two-bass challenge paying 10 per fish succeeds on its second bass and adds 20, a total
        /// of +170, then closes. The collection tab shows 28cm, paging right switches to insects,
        /// and the record survives a save and reload.
        /// </summary>
        [Fact]
        public void P15_CollectionRewardsRecordsAndATimedChallenge()
        {
            var t = new PlayerTown();
            GameObject bass = t.Item<ItemBase>("fish_bass");
            PlayerTown.Fill(bass.AddComponent<FishVariant>(), children: false);
            GameObject boot = t.Item<ItemBase>("old_boot");
            PlayerTown.Fill(boot.AddComponent<FishVariant>(), children: false).boobyPrize = true;
            var booby = Scenes.Asset<ItemListWeighted>("Booby", "items", new List<ObjectRange> { new ObjectRange(boot, 1) });
            GameObject timerUI = Host.CreatePrefab("ChallengeUI");
            PlayerTown.Fill(timerUI.AddComponent<Dallalor.UI.UI_ChallengeSeconds>());
            var challenge = Scenes.Asset<Dallalor.Collecting.CollectingChallengeTimer>("CatchTwoBass", "collectType", Item.Type.Fish, "toCatch", new ObjectAmount(bass, 2),
                "deadlineSeconds", 60, "uiTemplate", timerUI, "completedAnimationPrefab", Host.CreatePrefab("Done"), "failedAnimationPrefab", Host.CreatePrefab("Failed"), "boobyPrizes", booby, "perItemCashReward", 10);
            PlayerTown.Set(t.collection, "boobyPrizes", booby, "challenges", new List<Dallalor.Collecting.CollectingChallenge> { challenge });
            t.collection.allFish.items.AddRange(new[] { bass, boot });
            int cash = t.inventory.inventoryItems[0].amount;

            // Catch returns true for the new bass. The boot, a booby prize, is not listed among
            // the new catches.
            Assert.True(t.collection.Catch("fish_bass", 25, CollectionSave.CollectedItem.Type.Fish));
            t.collection.Catch("old_boot", 30, CollectionSave.CollectedItem.Type.Fish);
            Assert.Equal(new[] { "fish_bass" }, t.collection.GetNewFishCatches());
            t.collection.RewardNewFish(t.avatar);
            Assert.Equal(cash + 100, t.inventory.GetCash());
            Assert.Null(t.collection.GetNewFishCatches());

            Assert.False(t.collection.Catch("fish_bass", 20, CollectionSave.CollectedItem.Type.Fish));
            Assert.Null(t.collection.GetNewFishRecords());
            Assert.True(t.collection.Catch("fish_bass", 28, CollectionSave.CollectedItem.Type.Fish));
            t.collection.RewardFishRecords(t.avatar);
            Assert.Equal(cash + 150, t.inventory.GetCash());
            Assert.Null(t.collection.GetNewFishRecords());

            Assert.False(t.collection.fishChallengeAvailable);
            for (int day = 0; day < 7; day++) t.a.worldTime.NextDay(true);
            Assert.True(t.collection.fishChallengeAvailable);
            t.collection.AssignRandomChallenge(Item.Type.Fish);
            // The challenge is started by assigning, accepting and commencing it, in that order.
            t.collection.AcceptChallenge(Item.Type.Fish, t.avatar);
            t.collection.CommenceChallenge(Item.Type.Fish);
            t.collection.Catch("old_boot", 10, CollectionSave.CollectedItem.Type.Fish);
            t.collection.Catch("fish_bass", 22, CollectionSave.CollectedItem.Type.Fish);
            Host.RunUntil(() => false, 3);
            // The boot does not count toward the two bass, and one bass is not yet enough.
            Assert.False(t.collection.currentFishingChallenge.succeeded);
            t.collection.Catch("fish_bass", 23, CollectionSave.CollectedItem.Type.Fish);
            Host.RunUntil(() => t.collection.currentFishingChallenge.succeeded, 5);
            Assert.True(t.collection.currentFishingChallenge.succeeded);
            t.collection.CompleteChallenge(Item.Type.Fish, t.avatar);
            Assert.Equal(cash + 170, t.inventory.GetCash());
            Assert.Equal(1, GameStats.GetStat("fishing_challenges_completed").value);
            Assert.False(t.collection.fishChallengeAvailable);

            t.a.instanceSettings.Set("fishing_unlocked", "true");
            UI_Backpack backpack = Open(t);
            Click(backpack, "CollectionTab");
            var panel = (GameObject)DialogTown.Get(backpack, "_collectionPanel");
            Assert.True(panel.activeInHierarchy);
            var bassSticker = panel.GetComponentsInChildren<Dallalor.UI.CollectionBookSticker>().Single(s => s.item == bass);
            Assert.Equal("28cm", ((TMPro.TextMeshProUGUI)DialogTown.Get(bassSticker, "recordText")).text);
            t.Press("menu page right");
            Assert.True(panel.transform.Find("CollectionBook(Clone)/Canvas/Insects").gameObject.activeInHierarchy);
            Assert.False(bassSticker.gameObject.activeInHierarchy);

            Globals.saveManager.SaveAndCompress(t.collection);
            var reloaded = Scenes.Asset<CollectionSave>("CollectionSave", "_fileName", "collection", "worldTime", t.a.worldTime);
            reloaded.Load();
            CollectionSave.CollectedItem record = reloaded.GetCollectionData("fish_bass");
            Assert.Equal(28, record.sizeRecord);
            // The reloaded record keeps size 28 and a catch count of 4, and is no longer marked
            // new.
            Assert.Equal(4, record.catchCount);
            Assert.False(record.newCatch);
        }
    }
}
