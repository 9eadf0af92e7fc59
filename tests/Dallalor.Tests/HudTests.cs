using System;
using System.IO;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.DebugTools;
using Dallalor.Equipment;
using Dallalor.Online;
using Dallalor.Example;
using Dallalor.Script.Seasonal;
using Dallalor.World;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.UICore;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using Rewired.Components;
using Object = UnityEngine.Object;

namespace Dallalor.Tests
{
    public class HudTests : GameTest, IDisposable
    {
        readonly ITestOutputHelper output;
        readonly TextWriter console = Console.Out;
        readonly StringWriter log = new StringWriter();

        public HudTests(ITestOutputHelper output)
        {
            this.output = output;
            Console.SetOut(log);
        }

        void IDisposable.Dispose()
        {
            Console.SetOut(console);
            output.WriteLine(log.ToString());
            Globals.gamePadMode = false;
            Dispose();
            Loc.currentLanguage = SupportedLanguages.English;
            Loc.LoadLanguages();
        }

        void AssertNoExceptions() => Assert.DoesNotContain("Exception: ", log.ToString());

        static void Run(float seconds) { for (float s = 0; s < seconds; s += 1f / 60f) Host.Frame(); }

        [Fact]
        public void H1_HudShowsCashNewItemPromptNameThoughtAndClock()
        {
            var h = new HudTown();
            GameObject apple = h.t.Item<ItemBase>("apple");
            h.t.inventory.Add("ResourceCash", 150);
            h.t.inventory.Add(apple, 2, false);
            Host.Frame();
            string cash = h.t.inventory.GetCash().ToString();
            Assert.Equal(cash, HudTown.Text(h.hud, "cashText").text);
            UI_Notification note = Object.FindObjectOfType<UI_Notification>();
            Assert.Equal("Apple", note.newItemText.GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("2", HudTown.Text(note, "counter").text);
            Run(3f);
            Assert.False(note);
            Assert.Equal(cash, HudTown.Text((Component)DialogTown.Get(h.hud, "standardCashNotification"), "amountText").text);
            Assert.True(HudTown.Obj(h.hud, "backpackIcon").activeSelf);

            GameObject bench = Object.FindObjectsOfType<PlaceableItem>().Single(p => p.guid == "bench_01").gameObject;
            h.t.avatar.transform.SetPositionAndRotation(bench.transform.position - bench.transform.forward * 0.8f, bench.transform.rotation);
            Globals.instanceSettings.Set("placement_unlocked", "true");
            Host.Frame();
            Assert.Equal(bench, h.t.avatar.highlightedObject);
            Assert.Equal("Sit", HudTown.Text(h.hud, "interactPromptRightText").text);
            Assert.Equal("Move", HudTown.Text(h.hud, "interactPromptLeftText").text);
            Assert.Equal("E", HudTown.Text((Component)DialogTown.Get(h.hud, "interactPromptRightIcon"), "keyName").text);
            Assert.Equal("R", HudTown.Text((Component)DialogTown.Get(h.hud, "interactPromptLeftIcon"), "keyName").text);
            Assert.Equal("Bench", HudTown.Text(h.hud, "interactableName").text);

            h.hud.ShowThought(UI_HUDMessages.ThoughtType.Equipment, bench, EquipmentType.Axe);
            Run(0.5f);
            UI_HUDMessages messages = Object.FindObjectOfType<UI_HUDMessages>();
            Assert.Equal("I need a stronger axe", HudTown.Text(messages, "messageText").text);
            GameObject bubble = ((RectTransform)DialogTown.Get(messages, "thoughtBubble")).gameObject;
            Assert.True(bubble.activeSelf);
            Run(2.5f);
            Assert.False(bubble.activeSelf);
            h.hud.ShowThought(UI_HUDMessages.ThoughtType.Equipment, bench, EquipmentType.Axe);
            Run(0.5f);
            Assert.False(bubble.activeSelf);
            h.hud.ShowThought(UI_HUDMessages.ThoughtType.CustomNavObject, bench);
            Run(0.5f);
            Assert.True(bubble.activeSelf);
            Assert.Equal("Not here", HudTown.Text(messages, "messageText").text);

            h.t.a.worldTime.SetTime(15f + 35f / 60f);
            Clock clock = HudTown.Part<Clock>(h.hud.transform, "Clock", "worldTime", h.t.a.worldTime);
            Host.Frame();
            Assert.Equal("15:30", HudTown.Text(clock, "timeText").text);
            Assert.Equal(0f, Mathf.DeltaAngle(((RectTransform)DialogTown.Get(clock, "minuteHand")).localEulerAngles.z, -180f), 2);
            Assert.Equal(0f, Mathf.DeltaAngle(((RectTransform)DialogTown.Get(clock, "hourHand")).localEulerAngles.z, -450f), 2);

            h.t.Press("interact");
            Run(0.5f);
            Assert.Equal(bench, h.t.avatar.currentInteractObject);
            Assert.True(h.t.avatar.animator.GetBool("sitting"));
            Assert.Equal(bench.transform.Find("Seat").position, h.t.avatar.transform.position);
            h.t.input.SetAxis("move horizontal", 1f); // the move stick gets the player up and walks away from the bench
            Run(1f);
            h.t.input.SetAxis("move horizontal", 0f);
            Assert.False(h.t.avatar.animator.GetBool("sitting"));
            Assert.Equal(h.t.avatar.gameObject, h.t.avatar.currentInteractObject);
            Assert.True(Vector3.Distance(bench.transform.position, h.t.avatar.transform.position) > 2f);
            Assert.False(HudTown.Text(h.hud, "interactableName").gameObject.activeInHierarchy);
            Assert.Equal(0f, h.t.avatar.transform.position.y, 2); // walks on the ground, not at seat height
            AssertNoExceptions();
        }

        [Fact]
        public void H1_AFlashedBackpackStaysThreeSecondsThenHidesOnlyWhileTheHudIsHidden()
        {
            var h = new HudTown();
            GameObject backpack = HudTown.Obj(h.hud, "backpackGroup");
            Canvas canvas = (Canvas)DialogTown.Get(h.hud, "hudCanvas");
            int order = canvas.sortingOrder;
            Run(5f); // the start's intro shows the HUD when it ends
            h.hud.SetActive(false);
            h.hud.FlashBackpack();
            Run(2f);
            h.hud.FlashBackpack();
            Run(1.5f);
            Assert.True(backpack.activeSelf); // the second flash keeps it three seconds more
            Run(2f);
            Assert.False(backpack.activeSelf);
            Assert.Equal(order, canvas.sortingOrder);

            h.hud.SetActive(true);
            h.hud.FlashBackpack();
            Run(3.5f);
            Assert.True(backpack.activeSelf);
            Assert.Equal(order, canvas.sortingOrder);

            h.hud.SetActive(false);
            h.hud.FlashBackpack();
            Run(1f);
            h.hud.SetActive(true); // the HUD shown again ends the flash
            Assert.Equal(order, canvas.sortingOrder);
            Run(3f);
            Assert.True(backpack.activeSelf);
            AssertNoExceptions();
        }

        static UI_Button Button(string tooltip)
        {
            var go = new GameObject("Button");
            go.SetActive(false);
            go.AddComponent<RectTransform>();
            go.AddComponent<Image>().sprite = PlayerTown.Blank();
            UI_Button button = PlayerTown.Fill(PlayerTown.Set(go.AddComponent<UI_Button>(), "tooltipLocID", tooltip, "hoverVisible", new System.Collections.Generic.List<GameObject> { PlayerTown.Child(go.transform, "Glow") }));
            go.SetActive(true);
            return button;
        }

        [Fact]
        public void H2_ButtonTooltipInfoPanelsAndAutoLoc()
        {
            var h = new HudTown();
            Tooltip tip = Object.FindObjectOfType<Tooltip>();
            UI_Button button = Button("hud_tip");
            GameObject panel = ((RectTransform)DialogTown.Get(tip, "toolTip")).gameObject;
            button.HoverEnter();
            Assert.True(panel.activeSelf);
            Assert.Equal("A tip", HudTown.Text(tip, "text").text);
            Assert.Same(DialogTown.Get(button, "overSprite"), button.GetComponent<Image>().sprite);
            Assert.True(((System.Collections.Generic.List<GameObject>)DialogTown.Get(button, "hoverVisible"))[0].activeSelf);
            button.HoverExit();
            Assert.False(panel.activeSelf);

            var holder = new GameObject("InfoPanels");
            holder.SetActive(false);
            UI_InfoPanel item = HudTown.Part<UI_InfoPanel>(holder.transform, "Item");
            UI_InfoPanelBlueprint plan = HudTown.Part<UI_InfoPanelBlueprint>(holder.transform, "Blueprint");
            var info = PlayerTown.Fill(PlayerTown.Set(holder.AddComponent<UI_InfoPanelHolder>(), "itemUI", item.gameObject, "blueprintUI", plan.gameObject));
            holder.SetActive(true);
            GameObject apple = h.t.Item<ItemBase>("apple", "price", 5);
            GameObject chair = h.t.Item<ItemBase>("chair_plan");
            PlayerTown.Set(chair.AddComponent<Dallalor.Maker.MakerBlueprint>(), "id", "chair", "unlockPrice", 40, "rules", new System.Collections.Generic.List<Dallalor.Maker.BlueprintRule>());
            h.t.inventory.Add("apple", 2);
            string coin = Loc.GetSpriteCodeFor("currency_normal");
            info.Show(apple, h.t.avatar);
            Assert.True(item.gameObject.activeSelf);
            Assert.Equal(new[] { "Apple", "A red apple", "2", coin + " 4" }, new[] { "itemNameText", "itemDescriptionText", "backpackAmount", "priceText" }.Select(f => HudTown.Text(item, f).text));
            info.Show(chair, h.t.avatar);
            Assert.False(item.gameObject.activeSelf);
            Assert.True(plan.gameObject.activeSelf);
            Assert.Equal(new[] { "Chair plan", coin + " 40" }, new[] { "itemNameText", "priceText" }.Select(f => HudTown.Text(plan, f).text));
            Assert.False(plan.unlockedTag.activeSelf);
            GameObject tulip = h.t.Item<ItemBase>("tulip");
            tulip.AddComponent<FlowerBase>().growTime = 2;
            item.Show(tulip, h.t.avatar, new InventoryItem("tulip", 1) { itemData = new InventoryItemDataFlower { age = 1 } });
            Assert.Equal("Young tulip", HudTown.Text(item, "itemNameText").text);
            item.Show(apple, h.t.avatar, null);
            Assert.Equal("Apple", HudTown.Text(item, "itemNameText").text); // no flower name left over from the infant tulip

            var label = new GameObject("Title");
            label.SetActive(false);
            label.AddComponent<TextMeshProUGUI>().text = "loc:hud_title";
            PlayerTown.Set(label.AddComponent<AutoLoc>(), "deleteAfter", false);
            label.SetActive(true);
            Host.Frame();
            Assert.Equal("Title", label.GetComponent<TextMeshProUGUI>().text);
            Loc.SwitchLanguage(SupportedLanguages.French);
            label.GetComponent<AutoLoc>().Refresh();
            Assert.Equal("Titre", label.GetComponent<TextMeshProUGUI>().text);
            AssertNoExceptions();
        }

        [Fact]
        public void H2_InfoPanelsForSeedPiecePackBrushPackAndCraftable()
        {
            var h = new HudTown();
            GameObject wood = h.t.Item<ItemBase>("wood"), turnip = h.t.Item<ItemBase>("turnip");
            GameObject plant = Host.CreatePrefab("TurnipPlant");
            PlayerTown.Set(plant.AddComponent<Dallalor.Gardening.PlantBase>(), "harvestAge", 6, "produce", turnip, "activeSeasons", new System.Collections.Generic.List<Season> { Season.Spring, Season.Autumn });
            GameObject seed = h.t.Item<ItemBase>("turnip_seed");
            PlayerTown.Set(seed.AddComponent<Dallalor.Gardening.Seed>(), "plant", plant, "groundType", Dallalor.Gardening.PlantingArea.Type.Hole);
            GameObject Pack(string id, Dallalor.Maker.ItemUnlockPack.PackType type, params GameObject[] pieces)
            {
                GameObject go = h.t.Item<ItemBase>(id, "price", 30);
                PlayerTown.Set(go.AddComponent<Dallalor.Maker.ItemUnlockPack>(), "packType", type, "pieces", pieces.ToList());
                return go;
            }
            GameObject Piece(string id) => h.t.Item<ItemBase>(id, "hideCostsInMaker", false, "costs", new System.Collections.Generic.List<ObjectAmount> { new ObjectAmount(wood, 2) });
            GameObject pieces = Pack("chair_pieces", Dallalor.Maker.ItemUnlockPack.PackType.PIECES, Piece("chair_leg"), Piece("chair_seat"));
            GameObject brushes = Pack("brush_set", Dallalor.Maker.ItemUnlockPack.PackType.Brushes, h.t.Item<ItemBase>("brush_round"));
            GameObject stool = h.t.Item<ItemBase>("stool", "costs", new System.Collections.Generic.List<ObjectAmount> { new ObjectAmount(wood, 3) });
            stool.AddComponent<Dallalor.Crafting.CraftableInfo>().unlockCost = 120;
            h.t.inventory.Add("wood", 1);

            var holder = new GameObject("InfoPanels");
            holder.SetActive(false);
            var seasons = Enumerable.Range(0, 4).Select(i => HudTown.Part<Image>(holder.transform, "Season" + i)).ToList();
            UI_InfoPanelSeed seedUI = HudTown.Part<UI_InfoPanelSeed>(holder.transform, "Seed", "seasonIcons", seasons);
            UI_InfoPanelPiecePack pieceUI = HudTown.Part<UI_InfoPanelPiecePack>(holder.transform, "PiecePack");
            UI_InfoPanelBrushPack brushUI = HudTown.Part<UI_InfoPanelBrushPack>(holder.transform, "BrushPack");
            GameObject stat = HudTown.Template<UI_CraftingStat>("CraftingStat");
            stat.AddComponent<Image>();
            var filler = HudTown.Part<ItemAreaFillerResources>(holder.transform, "Resources", "uiPrefab", stat, "container", holder.transform, "showAvatarAmount", true);
            UI_InfoPanelCraftable craftUI = HudTown.Part<UI_InfoPanelCraftable>(holder.transform, "Craftable", "resourceFiller", filler, "showAvatarAmounts", true);
            var info = PlayerTown.Fill(PlayerTown.Set(holder.AddComponent<UI_InfoPanelHolder>(), "itemUI", HudTown.Part<UI_InfoPanel>(holder.transform, "Item").gameObject,
                "seedUI", seedUI.gameObject, "piecePackUI", pieceUI.gameObject, "brushPackUI", brushUI.gameObject, "craftableUI", craftUI.gameObject, "showRecipe", true));
            holder.SetActive(true);
            string coin = Loc.GetSpriteCodeFor("currency_normal");
            Texture Shown(Component panel, string field) => ((RawImage)DialogTown.Get(panel, field)).texture;
            Texture[] Pieces(Component panel) => ((Transform)DialogTown.Get(panel, "piecesArea")).Cast<Transform>().Select(c => c.GetComponent<RawImage>().texture).ToArray();

            info.Show(seed, h.t.avatar);
            Assert.True(seedUI.gameObject.activeSelf);
            Assert.Equal("6 days", HudTown.Text(seedUI, "growDaysText").text);
            Assert.Same(turnip.GetComponent<ItemBase>().thumbnail, Shown(seedUI, "produceImage"));
            Assert.Equal(new[] { true, false, true, false }, seasons.Select(i => i.gameObject.activeSelf));
            Assert.Same(DialogTown.Get(seedUI, "holeIcon"), ((Image)DialogTown.Get(seedUI, "plantAreaIcon")).sprite);

            info.Show(pieces, h.t.avatar);
            Assert.False(seedUI.gameObject.activeSelf);
            Assert.True(pieceUI.gameObject.activeSelf);
            Assert.Equal(new[] { "chair_leg", "chair_seat" }.Select(id => h.t.a.contentLookup.Find(id).GetComponent<ItemBase>().thumbnail), Pieces(pieceUI));
            Assert.Same(wood.GetComponent<ItemBase>().thumbnail, Shown(pieceUI, "materialUsed"));
            Assert.False(HudTown.Obj(pieceUI, "mixedResourceMessage").activeSelf);
            Assert.Equal(coin + " 30", HudTown.Text(pieceUI, "priceText").text);
            Assert.False(pieceUI.unlockedTag.activeSelf);

            h.t.avatar.Unlock(brushes);
            Host.Frame();
            info.Show(brushes, h.t.avatar);
            Assert.False(pieceUI.gameObject.activeSelf);
            Assert.Equal(new[] { h.t.a.contentLookup.Find("brush_round").GetComponent<ItemBase>().thumbnail }, Pieces(brushUI));
            Assert.True(brushUI.unlockedTag.activeSelf);

            info.Show(stool, h.t.avatar);
            Assert.False(brushUI.gameObject.activeSelf);
            Assert.True(craftUI.gameObject.activeSelf);
            Assert.Equal(coin + " 120", HudTown.Text(craftUI, "priceText").text);
            UI_CraftingStat cost = holder.GetComponentsInChildren<UI_CraftingStat>().Single();
            Assert.Equal(new[] { "Wood", "1 / 3" }, new[] { cost.nameText.text, cost.amountText.text });
            AssertNoExceptions();
        }

        /// <summary>The game was started with these command-line arguments (the runtime's start-up arguments, put back by the returned action).</summary>
        static Action LaunchedWith(params string[] args)
        {
            var field = typeof(Environment).GetField("s_commandLineArgs", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            object before = field.GetValue(null);
            field.SetValue(null, Environment.GetCommandLineArgs().Concat(args).ToArray());
            return () => field.SetValue(null, before);
        }

        static void Key(KeyCode key)
        {
            Input.SetKey(key, true);
            Host.Frame();
            Input.SetKey(key, false);
            Host.Frame();
        }

        static void Click(string label) => Object.FindObjectsOfType<Button>().First(b => b.GetComponentInChildren<Text>().text == label).onClick.Invoke();

        DebugHUD DebugMenu(HudTown h)
        {
            GameObject button = Host.CreatePrefab("MenuButton");
            button.AddComponent<RectTransform>();
            button.AddComponent<Button>();
            PlayerTown.Child(button.transform, "Label").AddComponent<Text>();
            GameObject area = Host.CreatePrefab("MenuArea");
            area.AddComponent<RectTransform>();
            PlayerTown.Child(area.transform, "Contents").AddComponent<RectTransform>();
            GameObject tournament = Host.CreatePrefab("FishingTournament");
            PlayerTown.Set(tournament.AddComponent<FishingTournamentController>(), "tournamentFish", new System.Collections.Generic.List<FishingTournamentController.FishPrizeAmounts>());
            var go = new GameObject("DebugHUD");
            go.SetActive(false);
            DebugHUD debug = PlayerTown.Fill(PlayerTown.Set(go.AddComponent<DebugHUD>(), "menuButtonPrefab", button, "menuAreaPrefab", area, "fishingTournamentPrefab", tournament,
                "villagerManager", h.t.a.villagerManager, "requestManager", h.t.a.requestManager, "levelList", new System.Collections.Generic.List<GameLocationData> { h.t.a.townLocation },
                "cashPrefab", h.t.cash, "_worldInfo", h.t.a.worldInfo));
            go.SetActive(true);
            Host.Frame();
            return debug;
        }

        [Fact]
        public void H2_TooltipStaysForOtherSendersAndHidesWhenItsSenderIsGoneOrAfterFiveSeconds()
        {
            new HudTown();
            Tooltip tip = Object.FindObjectOfType<Tooltip>();
            GameObject panel = ((RectTransform)DialogTown.Get(tip, "toolTip")).gameObject;
            UI_Button first = Button("hud_tip"), second = Button("hud_title");
            first.HoverEnter();
            Globals.HideTooltip(second.gameObject);
            Assert.True(panel.activeSelf);
            Run(4.5f);
            Assert.True(panel.activeSelf);
            Run(0.6f);
            Assert.False(panel.activeSelf);

            second.HoverEnter();
            Assert.Equal("Title", HudTown.Text(tip, "text").text);
            Object.Destroy(second.gameObject);
            Run(0.1f);
            Assert.False(panel.activeSelf);
            AssertNoExceptions();
        }

        [Fact]
        public void H3_DebugMenuOpensWithTheDevArgumentAndItsCheatsWork()
        {
            var h = new HudTown();
            DebugHUD debug = DebugMenu(h);
            Key(KeyCode.Period);
            Assert.Empty(Object.FindObjectsOfType<Button>());

            Action restore = LaunchedWith("Dev29WERFi£$");
            try { Key(KeyCode.Period); }
            finally { restore(); }
            Assert.True(Globals.gameCursor.visible);
            Assert.Null(h.t.avatar.currentInteractObject);
            Click("Review Cheats");
            int cash = h.t.inventory.GetCash();
            Click("Give 1000 Cash");
            Assert.Equal(cash + 1000, h.t.inventory.GetCash());
            Click("<< Back");
            Click("Time & Weather");
            Click("Evening");
            Assert.Equal(17, h.t.a.worldTime.GetHour());
            string[] labels = Object.FindObjectsOfType<Button>(true).Select(b => b.GetComponentInChildren<Text>(true).text).ToArray();
            Assert.Contains("Aiko", labels);
            Assert.Contains("All Deliver: " + h.t.a.bench, labels); // the start's request items
            Click("<< Back");
            Click("Request Test Tools");
            var residents = h.t.a.villagerManager.villagers.Take(2).ToList();
            residents.ForEach(v => v.status.saveData.home = v.name + "_house"); // two residents, as a save has them
            Click("All Request: " + h.t.a.bench);
            Assert.Equal(residents.Select(v => v.name.ToLowerInvariant()), residents.Select(v => v.request.giver)); // each resident gives her own request
            debug.ShowError("boom");
            Assert.EndsWith("\nboom", ((Text)DialogTown.Get(debug, "debugTextArea")).text);

            restore = LaunchedWith("Dev29WERFi£$");
            try { Key(KeyCode.Period); }
            finally { restore(); }
            Assert.Empty(Object.FindObjectsOfType<Button>());
            Assert.False(Globals.gameCursor.visible);
            Assert.Equal(h.t.avatar.gameObject, h.t.avatar.currentInteractObject);

            GameObject bench = Object.FindObjectsOfType<PlaceableItem>().First().gameObject;
            bench.AddComponent<BoxCollider>();
            bench.layer = LayerMask.NameToLayer("Furniture");
            DebugTool tool = new GameObject("DebugTool").AddComponent<DebugTool>();
            tool.VillagerInteractWith(bench);
            Assert.True(tool.active);
            Input.mousePosition = Camera.main.WorldToScreenPoint(bench.transform.position + Vector3.up * 0.5f);
            Key(KeyCode.Mouse0);
            Assert.Null(DialogTown.Get(tool, "selected"));
            Assert.True(tool.active);
            AssertNoExceptions();
        }

        UI_TextInputPrompt Prompt(HudTown h)
        {
            UI_TextInputPrompt prompt = HudTown.Part<UI_TextInputPrompt>(h.hud.transform, "NamePrompt", "_inputReceiver", h.t.receiver);
            ((TMP_InputField)DialogTown.Get(prompt, "inputField")).onValueChanged.AddListener(prompt.ValidateInput);
            return prompt;
        }

        [Fact]
        public void H4_NamePromptUnlockPopupSystemAndOnlineErrors()
        {
            var h = new HudTown();
            UI_TextInputPrompt prompt = Prompt(h);
            prompt.Text = "My Garden-2";
            Assert.True(prompt.validated);
            Assert.Equal("My Garden-2", prompt.Text);
            Assert.True(HudTown.Obj(prompt, "okButton").activeSelf);
            prompt.OnInputFocusChange(true);
            Assert.True(h.t.receiver.disableFunctionCalls);

            GameObject chair = h.t.Item<ItemBase>("chair_plan");
            chair.AddComponent<Dallalor.Maker.MakerBlueprint>().id = "chair";
            h.t.avatar.Unlock(chair, true);
            UI_UnlockPopup popup = Object.FindObjectOfType<UI_UnlockPopup>();
            Run(0.2f);
            Assert.Equal("Chair plan", popup.GetComponentInChildren<TextMeshProUGUI>().text);
            Assert.True(h.t.avatar.HasUnlocked(chair));
            Run(2f);
            Assert.False(popup);

            GameObject errorPrefab = HudTown.Template<UI_SystemError>("SystemError");
            Object.Instantiate(errorPrefab).GetComponent<UI_SystemError>().SetError("Corrupt save file");
            Assert.True(Object.FindObjectOfType<GameManager>().loadingFailed);
            Assert.Equal("\nCorrupt save file", HudTown.Text(Object.FindObjectOfType<UI_SystemError>(), "uiErrorMessage").text);

            UI_OnlineError error = OnlineError(h);
            GameObject online = error.gameObject;
            Assert.False(online.activeSelf);
            Globals.gameCursor.visible = false;
            error.Show("Server down", false);
            h.t.avatar.SetInteractObject(online);
            h.t.avatar.StartInteraction();
            Assert.True(online.activeSelf);
            Assert.Equal("Server down", HudTown.Text(error, "messageText").text);
            Assert.True(Globals.gameCursor.visible);
            Run(0.5f);
            h.t.Press("confirm");
            Assert.False(error);
            Assert.Equal(h.t.avatar.gameObject, h.t.avatar.currentInteractObject);
            AssertNoExceptions();
        }

        static UI_OnlineError OnlineError(HudTown h)
        {
            var online = new GameObject("OnlineError");
            online.SetActive(false);
            PlayerTown.Fill(online.AddComponent<AppearAnimation>());
            UI_OnlineError error = PlayerTown.Fill(PlayerTown.Set(online.AddComponent<UI_OnlineError>(), "exitLocation", h.t.a.townLocation));
            PlayerTown.Set(online.AddComponent<InputReceiver>(), "functionMappings", new System.Collections.Generic.List<InputReceiver.InputFunctionMapping>
                { new InputReceiver.InputFunctionMapping { action = "confirm", function = PlayerTown.Event(error.Confirm), upFunction = new UnityEngine.Events.UnityEvent() } });
            online.SetActive(true);
            return error;
        }

        [Fact]
        public void H4_OnlineErrorThatQuitsOnOkLeavesForTheExitLocation()
        {
            var h = new HudTown();
            h.t.a.instanceSettings.Set("visited_izakaya", "true");
            UI_OnlineError error = OnlineError(h);
            GameLocation left = Object.FindObjectOfType<GameLocation>();
            error.Show("Store closed", true);
            h.t.avatar.SetInteractObject(error.gameObject);
            h.t.avatar.StartInteraction();
            Run(0.5f);
            h.t.Press("confirm");
            Assert.False(h.t.avatar.gameObject.activeSelf);
            CoreAMenu.WaitForLevel();
            Assert.False(error);
            Assert.False(left);
            Assert.Same(h.t.a.townLocation, Object.FindObjectOfType<GameLocation>().locationData);
            Assert.True(Dallalor.Player.Avatar.player0.gameObject.activeSelf);
            AssertNoExceptions();
        }

        [Theory]
        [InlineData("abcdefghijklmnopqrstuvwx", true, "")]
        [InlineData("abcdefghijklmnopqrstuvwxy", false, "Too long")]
        [InlineData("Cat_Tree!", false, "Only letters, numbers, spaces and -")]
        public void H4_NamePromptAcceptsUpTo24LettersDigitsSpacesAndHyphens(string name, bool ok, string reason)
        {
            var h = new HudTown();
            UI_TextInputPrompt prompt = Prompt(h);
            prompt.Text = "Before";
            prompt.Text = name;
            Assert.Equal(ok, prompt.validated);
            Assert.Equal(ok, HudTown.Obj(prompt, "okButton").activeSelf);
            Assert.Equal(reason, HudTown.Text(prompt, "reasonText").text);
        }

        [Fact]
        public void H5_CursorAndPromptsFollowTheLastUsedController()
        {
            var h = new HudTown();
            var pad = new Rewired.Joystick { hardwareIdentifier = "XInput Gamepad" };
            Sprite padButton = ((System.Collections.Generic.List<ActionIconLookup.ControllerSpriteLookup>)DialogTown.Get(h.icons, "_controllerSpriteLookups"))
                .Single(c => c.controllerID == pad.hardwareIdentifier).sprites.Single(s => s.key == "6").sprite;
            UI_ActionIcon icon = h.Icon("InteractIcon", "interact");
            var hint = new GameObject("PadHint");
            hint.SetActive(false);
            UI_GamepadVisible visible = PlayerTown.Fill(PlayerTown.Set(hint.AddComponent<UI_GamepadVisible>(), "visibleOnGamepad", true,
                "visibleObjects", new System.Collections.Generic.List<GameObject> { PlayerTown.Child(hint.transform, "Shown") }));
            hint.SetActive(true);
            Host.Frame();
            Assert.False(hint.transform.GetChild(0).gameObject.activeSelf);
            Assert.Equal("E", HudTown.Text(icon, "keyName").text);

            h.t.input.controllers.Joysticks.Add(pad);
            try
            {
                h.t.input.SetButton("confirm", true, pad);
                Host.Frame();
                Assert.True(Globals.gamePadMode);
                Assert.True(hint.transform.GetChild(0).gameObject.activeSelf);
                Assert.Same(padButton, ((Image)DialogTown.Get(icon, "_graphic")).sprite);
                Assert.True(HudTown.Obj(icon, "gamepadGraphic").activeSelf);
                Assert.False(HudTown.Obj(icon, "keyboardGraphic").activeSelf);
                h.t.input.SetButton("confirm", false, pad);
                Host.Frame();
                Assert.True(Globals.gamePadMode);
            }
            finally
            {
                h.t.input.SetButton("confirm", true);
                Host.Frame();
                h.t.input.SetButton("confirm", false);
                h.t.input.controllers.Joysticks.Remove(pad);
            }
            Assert.False(Globals.gamePadMode);
            Assert.False(hint.transform.GetChild(0).gameObject.activeSelf);
            Assert.True(HudTown.Obj(icon, "keyboardGraphic").activeSelf);

            GameCursor cursor = Globals.gameCursor;
            cursor.visible = true;
            Assert.True(((RectTransform)DialogTown.Get(cursor, "_canvasRect")).gameObject.activeSelf);
            RectTransform target = HudTown.Part<RectTransform>(h.hud.transform, "Target");
            target.position = new Vector3(400, 300, 0);
            cursor.SnapCursorTo(target.gameObject);
            Vector2 at = Object.FindObjectOfType<PlayerMouse>().screenPosition;
            Assert.InRange(at.x, 350f, 450f);
            Assert.InRange(at.y, 250f, 350f);
            AssertNoExceptions();
        }

        [Theory]
        [InlineData("2", "0.5")]
        [InlineData(null, null)]
        public void H5_TitleScreenSetsCursorSizeAndSpeedFromTheSettingsAndTheLeftClickActionSwaps(string size, string speed)
        {
            CoreAMenu.SaveRoot();
            GameAssets a = Scenes.Register();
            a.gameSettings.dontCompress = true;
            a.gameSettings.DoSet("save_slot", "01");
            if (size != null) a.gameSettings.DoSet("cursor_size", size);
            if (speed != null) a.gameSettings.DoSet("cursor_speed", speed);
            a.gameSettings.Save();
            Host.Reset();
            a = Scenes.Register();
            UnityEngine.SceneManagement.SceneManager.LoadScene("Boot");
            CoreAMenu.WaitForMenu();

            GameCursor cursor = Globals.gameCursor;
            var mouse = Object.FindObjectOfType<PlayerMouse>();
            Vector2 normal = (Vector2)DialogTown.Get(cursor, "defaultSize");
            Assert.Equal(normal * (size == null ? 1f : 2f), ((RectTransform)DialogTown.Get(cursor, "_selectionCursor")).sizeDelta);
            Assert.Equal(speed == null ? 1f : Globals.defaultRewiredCursorSpeed * 0.5f, mouse.pointerSpeed, 3);
            string click = mouse.leftButton.actionName;
            cursor.SetLeftClickAction("paint");
            Assert.Equal("paint", mouse.leftButton.actionName);
            cursor.ResetLeftClickAction();
            Assert.Equal(click, mouse.leftButton.actionName);
        }

        [Fact]
        public void H6_LoadingScreenFadeAndOnlineLoadingScreen()
        {
            var h = new HudTown();
            h.t.avatar.movement.levelLoaded = false;
            var screen = Object.Instantiate(h.t.a.loadingScreenPrefab).GetComponent<UI_LoadingScreen>();
            Image fade = (Image)DialogTown.Get(screen, "fadeImage");
            Assert.Equal(1f, fade.color.a);
            Assert.True(((FMOD.Studio.EventInstance)DialogTown.Get(screen, "loadingSnapshotEvent")).isValid());
            Object.Instantiate(h.t.a.loadingScreenPrefab); // a second one while the first shows goes again
            screen.Transition();
            Run(1.1f);
            Assert.True(screen.transitioning);
            Run(0.15f);
            Assert.InRange(fade.color.a, 0.2f, 0.9f);
            Run(0.3f);
            Assert.False(screen);
            Assert.False(((FMOD.Studio.EventInstance)DialogTown.Get(screen, "loadingSnapshotEvent")).isValid());
            Assert.DoesNotContain(FMODUnity.RuntimeManager.Instances, i => i.isValid() && i.getDescription(out var d) == FMOD.RESULT.OK && d.getPath(out string path) == FMOD.RESULT.OK && path == "snapshot:/Loading");
            Assert.True(h.t.avatar.movement.levelLoaded);

            ScreenFade wipe = HudTown.Part<ScreenFade>(h.hud.transform, "Wipe", "fadeIn", true);
            wipe.Fade();
            Run(0.5f);
            Assert.False(wipe.fading);
            Assert.Equal(1f, ((Image)DialogTown.Get(wipe, "fadeImage")).color.a);
            Assert.True(wipe);
            Object.Instantiate(h.t.a.loadingScreenPrefab);
            Run(0.1f);
            Assert.False(wipe);

            UI_OnlineLoadingScreen online = Object.Instantiate(Scenes.OnlineLoadingScreenPrefab()).GetComponent<UI_OnlineLoadingScreen>();
            var shop = new GameObject("Shop");
            var mail = new GameObject("Mail");
            online.RegisterWaitingObject(shop);
            online.RegisterWaitingObject(mail);
            online.ShowLoadingBar();
            online.SetLoadingBarProgress(0.5f);
            Assert.Equal(0.5f, ((Image)DialogTown.Get(online, "loadingBarImage")).fillAmount);
            Run(0.5f);
            online.RemoveWaitingObject(shop);
            Object.Destroy(mail);
            Assert.True(online);
            Run(0.1f);
            Assert.False(online);
            AssertNoExceptions();
        }

        [Fact]
        public void H1_EquipmentPanelListsToolsAndEquipsTheChosenOne()
        {
            var h = new HudTown();
            foreach (string tool in new[] { "axe", "hoe" }) h.t.Item<ItemBase>(tool).AddComponent<EquipmentBase>();
            h.t.inventory.Add("axe", 1);
            h.t.inventory.Add("hoe", 1);
            h.t.Press("equipment");
            Run(0.5f);
            Assert.True(h.equipment.choicePanelVisible);
            UI_EquipmentSwitchButton[] buttons = Object.FindObjectsOfType<UI_EquipmentSwitchButton>();
            Assert.Equal(2, buttons.Length);
            buttons[1].Hover();
            Assert.Equal("Hoe", HudTown.Text(h.equipment, "hoverText").text);
            buttons[1].Clicked();
            Run(0.5f);
            Assert.Equal("hoe", h.t.inventory.equipped.id);
            Assert.False(h.equipment.choicePanelVisible);
            Assert.Same(h.t.a.contentLookup.Find("hoe").GetComponent<ItemBase>().thumbnail, ((RawImage)DialogTown.Get(h.equipment, "equippedThumb")).texture);
            AssertNoExceptions();
        }
    }
}
