/*
 * Xunit tests that check dialog conditions and actions against a built test town. The Point helper
 * parses a one-point dialog text through DialogManager, Check validates condition lines against a
 * villager and avatar, and Run performs an action and reports which point its outcome leads to.
 * Each test sets up items, settings or scene objects, checks a fixed list of conditions, changes
 * the game state, and checks the same list again. The expected bool arrays follow the order of
 * each test's conditions array.
 */
using System.Collections.Generic;
using System.Linq;
using Dallalor.Character;
using Dallalor.Collecting;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using Dallalor.Example;
using Dallalor.Fishing;
using UnityEngine;
using Xunit;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Tests
{
    /// <summary>The dialog conditions and actions grouped by what they read or change: collecting and challenges, stats and achievements, the fishing tournament,
    /// locations, clothes and tools, cutscenes, the villager's and the world's state, and requests.</summary>
    public class DialogGroupTests : GameTest
    {
        /// <summary>
        /// Wraps the commands in a point named p, with ignore_relationship:true, a line x and a
        /// closing brace, then loads it with prefix "g" and returns the first point parsed. For
        /// example, "if:caught_new_fish" becomes the lines p, {, ignore_relationship:true,
        /// if:caught_new_fish, x and }.
        /// </summary>
        static DialogPoint Point(DialogManager manager, string commands)
            => manager.LoadPointsFromText(("p\n{\nignore_relationship:true\n" + commands + "\nx\n}").Split('\n'), true, "g").Item2[0];

        /// <summary>
        /// Parses each condition into its own point and validates it. The results keep the argument
        /// order, so tests compare them to a bool array. Tests with no villager in play pass null
        /// for it.
        /// </summary>
        static List<bool> Check(DialogManager manager, Villager villager, Avatar avatar, params string[] conditions)
            => conditions.Select(c => Point(manager, c).Validate(villager, avatar)).ToList();

        /// <summary>Runs a point's first action as DialogUI does when the point is shown; returns the id of the point its outcome leads to (thanks or later).</summary>
        static string Run(DialogManager manager, DialogUI dialog, string action)
        {
            // The pack holds three points: p, thanks and later. Outcome names such as
            // succeeded:thanks can then be resolved to the g_thanks or g_later point.
            var pack = new DialogPack();
            pack.AddRange(manager.LoadPointsFromText(("p\n{\nignore_relationship:true\naction:" + action + "\nx\n}\nthanks\n{\nT\n}\nlater\n{\nL\n}").Split('\n'), true, "g").Item2);
            // Links the points so that the outcome targets named in the action resolve to points
            // in this pack. Without this, GetNextPoint has nothing to return.
            pack.LinkPoints();
            DialogPoint point = pack.points[0];
            var steps = point.actions[0].Perform(point, dialog);
            // Drains the action's enumerator in one go instead of running it as a coroutine.
            // Actions that wait on frames or player input will not finish here; give_wearable is
            // started as a coroutine further down for that reason.
            while (steps.MoveNext()) { }
            // Returns null when the action named no outcome point.
            return point.actions[0].GetNextPoint()?.id;
        }

        /// <summary>
        /// Covers a reward being paid once per catch or record, and a timed bass challenge that is
        /// failed by its deadline, retried, won and paid per fish.
        /// </summary>
        [Fact]
        public void AFishingChallengeIsOfferedRunFailedRetriedAndRewardedInDialog()
        {
            var t = new PlayerTown();
            GameObject bass = t.Item<ItemBase>("fish_bass");
            PlayerTown.Fill(bass.AddComponent<FishVariant>(), children: false);
            GameObject timerUI = Host.CreatePrefab("ChallengeUI");
            PlayerTown.Fill(timerUI.AddComponent<Dallalor.UI.UI_ChallengeSeconds>());
            var challenge = Scenes.Asset<CollectingChallengeTimer>("CatchTwoBass", "collectType", Item.Type.Fish, "toCatch", new ObjectAmount(bass, 2), "deadlineSeconds", 60,
                "uiTemplate", timerUI, "completedAnimationPrefab", Host.CreatePrefab("Done"), "failedAnimationPrefab", Host.CreatePrefab("Failed"), "perItemCashReward", 10);
            PlayerTown.Set(t.collection, "newFishReward", 100, "fishRecordReward", 50, "challenges", new List<CollectingChallenge> { challenge });
            t.collection.allFish.items.Add(bass);
            DialogManager m = t.a.dialogManager;
            DialogUI dialog = t.avatar.hud.dialog;
            // The first slot's amount is the starting cash, which later assertions compare against
            // GetCash.
            int cash = t.inventory.inventoryItems[0].amount;
            string[] conditions = { "if:caught_new_fish", "if:new_fish_records", "if:fishing_challenge_available", "if:fishing_challenge_win", "if:fishing_challenge_fail", "!if:caught_new_fish" };

            // The first bass ever caught counts as a new fish, not as a record.
            t.collection.Catch("fish_bass", 25, CollectionSave.CollectedItem.Type.Fish);
            Assert.Equal(new[] { true, false, false, false, false, false }, Check(m, null, t.avatar, conditions));
            Assert.Equal("g_thanks", Run(m, dialog, "reward_new_fish,succeeded:thanks,failed:later"));
            // A second bass at 28 beats the 25 from before, so it is a record and no longer a new
            // catch. This is why the negated caught_new_fish now holds.
            t.collection.Catch("fish_bass", 28, CollectionSave.CollectedItem.Type.Fish);
            Assert.Equal(new[] { false, true, false, false, false, true }, Check(m, null, t.avatar, conditions));
            Run(m, dialog, "reward_fish_records");
            Run(m, dialog, "reward_fish_records");
            Run(m, dialog, "reward_new_fish");
            // 100 for the new fish plus 50 for the record makes 150. The repeated
            // reward_fish_records and the second reward_new_fish add nothing.
            Assert.Equal(cash + 150, t.inventory.GetCash());

            // Seven days pass before the challenge condition is checked, and only then is it
            // expected to hold.
            for (int day = 0; day < 7; day++) t.a.worldTime.NextDay(true);
            Assert.True(Check(m, null, t.avatar, conditions[2])[0]);
            // Assign, accept and commence run in this order. Afterwards the challenge is active.
            foreach (string step in new[] { "assign_fishing_challenge", "accept_fishing_challenge", "commence_fishing_challenge" }) Run(m, dialog, step);
            Assert.True(t.collection.currentFishingChallenge.active);
            // No bass is caught, so the 60 second deadline runs out and the challenge goes
            // inactive without success. The fail condition then holds.
            Assert.True(Host.RunUntil(() => !t.collection.currentFishingChallenge.active, 100, 1f));
            Assert.Equal(new[] { false, false, false, false, true, true }, Check(m, null, t.avatar, conditions));

            Run(m, dialog, "retry_fishing_challenge");
            Run(m, dialog, "commence_fishing_challenge");
            // Two bass meet the toCatch amount of 2, which is what makes the challenge succeed.
            t.collection.Catch("fish_bass", 20, CollectionSave.CollectedItem.Type.Fish);
            t.collection.Catch("fish_bass", 21, CollectionSave.CollectedItem.Type.Fish);
            Assert.True(Host.RunUntil(() => t.collection.currentFishingChallenge.succeeded, 10));
            Assert.Equal(new[] { false, false, false, true, false, true }, Check(m, null, t.avatar, conditions));
            Run(m, dialog, "complete_fishing_challenge");
            // One frame is let run before the cash is read.
            Host.Frame();
            // 170 is the earlier 150 plus 2 fish × perItemCashReward 10.
            Assert.Equal(cash + 170, t.inventory.GetCash());
            Assert.Equal(new[] { false, false, false, false, false, true }, Check(m, null, t.avatar, conditions));
        }

        /// <summary>
        /// Checks achievement, stat and town score conditions driven by one stat, and that the
        /// achievement reward is handed out once.
        /// </summary>
        [Fact]
        public void AchievementsStatsAndTownScoresAnswerFromTheGameStatsAndTheRewardIsGivenOnce()
        {
            var t = new DialogTown(setup: a =>
            {
                GameObject seeds = Host.CreatePrefab("seed_pack");
                // The seed pack gets a thumbnail and a guid, and is registered in contentLookup so
                // the reward can be resolved by id.
                Scenes.Set(seeds.AddComponent<ItemBase>(), "thumbnail", new Texture2D(1, 1)).SetGuid("seed_pack");
                a.contentLookup.Add("seed_pack", seeds);
                Scenes.Set(a.statsManager, "gameSumAchievements", new List<GameSumAchievement>
                    { new GameSumAchievement { id = "angler", unlockConditions = new List<StringInt> { new StringInt { key = "fish_caught", value = 3 } }, rewards = new List<ObjectAmount> { new ObjectAmount(seeds, 2) } } });
                // Fishing score counts fish_caught with weight 1 against a cap of 3. With no fish,
                // fishing is the lowest score; with three, it reaches the cap.
                Scenes.Set(a.townRatingObject, "capFishing", 3, "fishingStats", new List<StringValueInt> { new StringValueInt { key = Scenes.Asset<StringValue>("FishCaught", "value", "fish_caught"), value = 1 } });
            });
            DialogManager m = t.a.dialogManager;
            string[] conditions = { "if:achieved:angler", "if:achievement_rewarded:angler", "!if:achievement_rewarded:angler", "if:stat:fish_caught=3", "if:lowest_score:fishing", "if:score_max:fishing" };
            Assert.Equal(new[] { false, false, true, false, true, false }, Check(m, null, t.avatar, conditions));

            // Three catches meet the angler unlock of fish_caught 3. The achievement is granted
            // some frames later, so the test waits for it.
            GameStats.IncrementStat("fish_caught", 3);
            Assert.True(Host.RunUntil(() => GameStats.Achieved("angler"), 300));
            Assert.Equal(new[] { true, false, true, true, false, true }, Check(m, null, t.avatar, conditions));
            // The reward succeeds and puts the two seed packs from the achievement's rewards into
            // the player inventory.
            Assert.Equal("g_thanks", Run(m, t.avatar.hud.dialog, "give_achievement_reward:angler,succeeded:thanks,failed:later"));
            Assert.Equal(2, t.a.playerInventory.GetCountByID("seed_pack"));
            // Once rewarded, the negated rewarded condition turns false while the other answers
            // stay the same.
            Assert.Equal(new[] { true, true, false, true, false, true }, Check(m, null, t.avatar, conditions));
        }
    

        /// <summary>
        /// Covers fishing tournament conditions before and during a 9 to 15 event, and the
        /// end_event action that mails prizes and clears the event.
        /// </summary>
        [Fact]
        public void FishingTournamentConditionsFollowTheEventAndEndEventAwardsThePlayer()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right));
            VillagerData aiko = town.Villager("Aiko");
            aiko.home = "house_1";
            Villager villager = town.Spawned(aiko);
            GameObject carp = Host.CreatePrefab("Carp");
            FishVariant fish = Scenes.Set(carp.AddComponent<FishVariant>());
            // Carp spawns only in spring, and the world season is set to spring to match.
            fish.spawnCriteria.seasons = new List<Season> { Season.Spring };
            GameObject Prize(string guid) { GameObject go = Host.CreatePrefab(guid); Scenes.Set(go.AddComponent<ItemBase>()).SetGuid(guid); return go; }
            WorldInfo info = town.a.worldInfo;
            info.season = Season.Spring;
            info.currentWeather = Scenes.Asset<Dallalor.World.WeatherData>("Sunny");
            Dallalor.Online.MailInbox mail = town.a.mailInbox;
            var ev = Scenes.Asset<Dallalor.Script.Seasonal.CalendarEvent>("Tournament");
            ev.startTime = 9;
            ev.endTime = 15;
            var controller = DialogTown.Off<Dallalor.Script.Seasonal.FishingTournamentController>("FishingTournament");
            // The controller's fields are set by name before it is activated at 8:00, so its first
            // frame already sees them.
            foreach (var (field, value) in new (string, object)[] { ("_worldTime", town.time), ("_worldInfo", info), ("_villagerManager", town.villagers), ("mailbox", mail), ("eventDetails", ev),
                ("tournamentFish", new List<Dallalor.Script.Seasonal.FishingTournamentController.FishPrizeAmounts> { new Dallalor.Script.Seasonal.FishingTournamentController.FishPrizeAmounts { fish = fish, bronzeAmount = 2, silverAmount = 4, goldAmount = 6 } }),
                ("trophies", new List<ObjectObjectList> { new ObjectObjectList(carp, new List<GameObject> { Prize("trophy_bronze"), Prize("trophy_silver"), Prize("trophy_gold") }) }),
                ("topScorePrizes", new List<SeasonObject> { new SeasonObject { season = Season.Spring, item = Prize("golden_rod") } }) })
                Scenes.Set(controller, field, value);
            Globals.currentEvent = ev;
            town.time.SetTime(8f);
            controller.gameObject.SetActive(true);
            Host.Frame();
            string[] conditions = { "if:fishing_tournament:active", "if:fishing_tournament:started", "if:fishing_tournament:participant", "if:fishing_tournament:won_bronze",
                "if:fishing_tournament:got_topprize", "if:fishing_tournament:villager_topscore", "if:fishing_tournament:awarded", "!if:fishing_tournament:active" };
            // At 8:00 the event is neither active nor started. The participant condition is still
            // expected to hold at this point.
            Assert.Equal(new[] { false, false, true, false, false, false, false, true }, Check(town.manager, villager, town.avatar, conditions));

            town.time.SetTime(10f);
            // Three carp fall between bronzeAmount 2 and silverAmount 4, so bronze is won. The top
            // prize condition also holds.
            for (int i = 0; i < 3; i++) controller.CaughtFish(fish);
            Assert.Equal(new[] { true, true, true, true, true, false, false, false }, Check(town.manager, villager, town.avatar, conditions));
            // The setting is given a value here; after end_event and the queued settings are
            // processed it reads "null".
            town.settings.DoSet("fishing_tournament", "3");
            Run(town.manager, town.dialog, "fishing_tournament:end_event");
            Assert.True(controller.awarded);
            // The mail holds the bronze carp trophy and spring's top score prize, golden_rod.
            Assert.Equal(new[] { new[] { "trophy_bronze" }, new[] { "golden_rod" } }, mail.inbox.Select(l => l.attachments));
            Assert.Null(Globals.currentEvent);
            Host.Frame();
            town.settings.ProcessQueue();
            Assert.Equal("null", town.settings.Get("fishing_tournament"));
            Assert.Equal(new[] { false, false, false, false, false, false, false, true }, Check(town.manager, villager, town.avatar, conditions));
        }

        /// <summary>
        /// Covers location conditions for the town and a house, and which villager the house
        /// belongs to.
        /// </summary>
        [Fact]
        public void LocationConditionsTellTownFromHomesAndWhoseHomeItIs()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right));
            Villager aiko = town.Spawned(town.Villager("Aiko"));
            VillagerData bento = town.Villager("Bento");
            town.locationData.wondervilleLocation = true;
            town.locationData.indoors = false;
            town.locationData.locationType = GameLocationData.LocationType.Town;
            town.locationData.placingHousesEnabled = true;
            string[] conditions = { "if:location:empty_home", "if:location:villager_home", "!if:location:villager_home", "if:location:outdoors", "if:location:town", "if:building_placement:can_build_houses" };
            // In town, every home condition is false, while outdoors, town and house building
            // hold.
            Assert.Equal(new[] { false, false, true, true, true, true }, Check(town.manager, aiko, town.avatar, conditions));

            GameLocationData house = Scenes.Asset<GameLocationData>("house_1");
            house.placingHousesEnabled = false;
            // Inside house_1, the house counts as an empty home because no villager has it as
            // home, and the town-only conditions go false.
            town.location.locationData = house;
            Assert.Equal(new[] { true, false, true, false, false, false }, Check(town.manager, aiko, town.avatar, conditions));
            bento.home = "house_1";
            // Once Bento lives there it is no longer empty. It is also not a villager home for
            // Aiko, the villager being validated.
            Assert.Equal(new[] { false, false, true, false, false, false }, Check(town.manager, aiko, town.avatar, conditions));
            bento.home = "";
            aiko.villagerData.home = "house_1";
            // With Aiko's own home set to house_1, villager_home holds for her.
            Assert.Equal(new[] { false, true, false, false, false, false }, Check(town.manager, aiko, town.avatar, conditions));
        }

        /// <summary>
        /// Covers player clothing and tool conditions and the villager's tool condition.
        /// </summary>
        [Fact]
        public void WornClothesAndHeldToolsAnswerFromThePlayerAndTheVillager()
        {
            // The first villager entry is allowed to equip and always holds a fishing rod. This is
            // why villager_equipped:fishing_rod holds while bug_net does not.
            var town = new DialogTown(a => a.villagers[0].allowEquipping = a.villagers[0].alwaysEquipFishingRod = true, ("Aiko", Vector3.right));
            VillagerData data = town.Villager("Aiko");
            Villager aiko = town.Spawned(data);
            string[] conditions = { "if:wearing:upper", "if:wearing:upper,striped_top", "!if:wearing:upper", "if:equipped:fishing_rod", "!if:equipped:fishing_rod", "if:villager_equipped:fishing_rod", "if:villager_equipped:bug_net" };
            // An upper garment is already worn at the start, but it is not striped_top.
            Assert.Equal(new[] { true, false, false, false, true, true, false }, Check(town.manager, aiko, town.avatar, conditions));

            // Records an appearance action for the upper slot with plain_top. The specific-item
            // check stays false until striped_top is recorded.
            town.avatar.actionHistory.NewAction(Dallalor.Player.PlayerAction.ActionType.Appearance, "upper", "plain_top");
            GameObject rod = new GameObject("Rod");
            // The rod is matched by its variant "fishing_rod" once it is assigned as the avatar's
            // equipped object.
            Scenes.Set(rod.AddComponent<ItemBase>()).variant = "fishing_rod";
            town.avatar.equipped = rod;
            Assert.Equal(new[] { true, false, false, true, false, true, false }, Check(town.manager, aiko, town.avatar, conditions));
            town.avatar.actionHistory.NewAction(Dallalor.Player.PlayerAction.ActionType.Appearance, "upper", "striped_top");
            Assert.Equal(new[] { true, true, false, true, false, true, false }, Check(town.manager, aiko, town.avatar, conditions));
        }
    

        /// <summary>
        /// A cutscene triggers its dialog on the villager, and ends once that dialog has run.
        /// </summary>
        [Fact]
        public void ACutsceneOpensItsDialogAndTheDialogLetsTheCutsceneGoOn()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right));
            VillagerData data = town.Villager("Aiko");
            town.Spawned(data);
            var cutscene = DialogTown.Off<Dallalor.Cutscenes.CutsceneTemplate>("GardenParty");
            // With waitForContinueFlag set, the cutscene holds until the dialog lets it go on.
            // With dontFadeOnComplete set, no fade is expected on completion.
            foreach (var (field, value) in new (string, object)[] { ("canvas", new GameObject("Fade").AddComponent<Canvas>()), ("blackFadeOver", new GameObject("Black").AddComponent<UnityEngine.UI.Image>()),
                ("villagerManager", town.villagers), ("instanceSettings", town.settings), ("triggerDialogOn", data), ("dialogToTrigger", "garden_party"), ("waitForContinueFlag", true), ("dontFadeOnComplete", true) })
                Scenes.Set(cutscene, field, value);
            Scenes.Set(cutscene.gameObject.AddComponent<InputReceiver>());
            cutscene.gameObject.SetActive(true);
            Host.Frame();

            // Starting the cutscene registers it as the active cutscene right away.
            cutscene.StartCutscene();
            Assert.Same(cutscene, Dallalor.Quests.NarrativeManager.instance.activeCutscene);
            Assert.True(Host.RunUntil(() => town.dialog.gameObject.activeSelf, 100));
            Assert.Equal(new[] { "Welcome to my garden party!" }, town.WaitForText());
            // The active cutscene clears only after the dialog text has been shown.
            Assert.True(Host.RunUntil(() => !Dallalor.Quests.NarrativeManager.instance.activeCutscene, 100));
        }
    

        /// <summary>
        /// Covers bug reward actions for a new catch and for a record, and what happens when the
        /// backpack is full.
        /// </summary>
        [Fact]
        public void BugRewardsGoToNewCatchesAndRecordsButOnlyIntoABackpackWithRoom()
        {
            var t = new PlayerTown();
            t.Item<ItemBase>("butterfly_blue");
            GameObject jar = t.Item<ItemBase>("bug_jar"), trophy = t.Item<ItemBase>("bug_trophy");
            PlayerTown.Set(t.collection, "newBugRewards", new List<ObjectAmount> { new ObjectAmount(jar, 1) }, "bugRecordRewards", new List<ObjectAmount> { new ObjectAmount(trophy, 1) });
            DialogManager m = t.a.dialogManager;
            DialogUI dialog = t.avatar.hud.dialog;
            string[] conditions = { "if:caught_new_bugs", "if:new_bug_records" };

            t.collection.Catch("butterfly_blue", 5, CollectionSave.CollectedItem.Type.Bug);
            Assert.Equal(new[] { true, false }, Check(m, null, t.avatar, conditions));
            Assert.Equal("g_thanks", Run(m, dialog, "reward_new_bugs,succeeded:thanks,failed:later"));
            Assert.Equal(1, t.inventory.GetCountByID("bug_jar"));
            // With no new bug left, the action still leads to thanks but adds no second jar.
            Assert.Equal("g_thanks", Run(m, dialog, "reward_new_bugs,succeeded:thanks,failed:later")); // nothing new: nothing more given
            Assert.Equal(1, t.inventory.GetCountByID("bug_jar"));
            // A 7 beats the earlier 5, so the catch turns into a record and is no longer a new
            // catch.
            t.collection.Catch("butterfly_blue", 7, CollectionSave.CollectedItem.Type.Bug);
            Assert.Equal(new[] { false, true }, Check(m, null, t.avatar, conditions));

            // Fills the backpack with new junk items until it has no space. The bound of 100 stops
            // the loop if space never runs out.
            for (int i = 0; t.inventory.HasSpace() && i < 100; i++) { t.Item<ItemBase>("junk" + i); t.inventory.Add("junk" + i, 1); }
            // With no room, the record reward fails and leads to later, and no trophy is added.
            Assert.Equal("g_later", Run(m, dialog, "reward_bug_records,succeeded:thanks,failed:later"));
            Assert.Equal(0, t.inventory.GetCountByID("bug_trophy"));
            // The record stays unrewarded, so its condition still holds for a later try.
            Assert.Equal(new[] { false, true }, Check(m, null, t.avatar, conditions));
        }

        /// <summary>
        /// Covers villager, player, season, weather and settings conditions, then a few actions
        /// with visible effects.
        /// </summary>
        [Fact]
        public void VillagerPlayerAndWorldStateConditionsAnswerAndSmallActionsTakeEffect()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right));
            Villager aiko = town.Spawned(town.Villager("Aiko"));
            VillagerSaveData save = aiko.villagerData.status.saveData;
            save.movingStatus = VillagerSaveData.MovingStatus.Done;
            // The dialog targets Aiko, so the villager actions below change her.
            town.dialog.villager = aiko;
            GameManager game = Object.FindObjectOfType<GameManager>();
            game._worldInfo.season = Season.Spring;
            var weather = Object.FindObjectOfType<Dallalor.World.Weather>();
            weather.currentWeather = Scenes.Asset<Dallalor.World.WeatherData>("Sunny");
            // 5 cash is below has_cash:10. The second 5 added later brings it to exactly 10, which
            // is then expected to pass.
            town.avatar.inventory.Add("ResourceCash", 5);
            string[] conditions = { "if:villager:visiting", "if:villager:starting", "if:villager:has_requested_intro_item", "if:request:inprogress", "if:inventory:has_cash:10",
                "if:season:summer,autumn", "if:weather:rain", "!if:weather:rain", "if:day_after_first_house_placed" };
            // With the moving status at Done she is not visiting. Spring is not in summer,autumn,
            // and sunny weather makes only the negated rain check hold.
            Assert.Equal(new[] { false, false, false, false, false, false, false, true, false }, Check(town.manager, aiko, town.avatar, conditions));

            // NonResident makes her a visitor, and startingVillager makes villager:starting hold.
            save.movingStatus = VillagerSaveData.MovingStatus.NonResident;
            save.startingVillager = true;
            Run(town.manager, town.dialog, "set_villager_requested_intro_item");
            aiko.villagerData.request = new RequestItem { status = RequestStatus.InProgress };
            town.avatar.inventory.Add("ResourceCash", 5);
            game._worldInfo.season = Season.Summer;
            weather.currentWeather = Scenes.Asset<Dallalor.World.WeatherData>("Rain");
            // Setting this value makes day_after_first_house_placed hold.
            town.settings.DoSet("day_after_first_house_placed", "3");
            Assert.Equal(new[] { true, true, true, true, true, true, true, false, true }, Check(town.manager, aiko, town.avatar, conditions));

            GameObject marker = aiko.transform.Find("QuestMarker").gameObject;
            // The marker is shown first, so hiding it is what the assertion observes.
            aiko.SetQuestMarkerVisible(true);
            Run(town.manager, town.dialog, "remove_quest_marker");
            Assert.False(marker.activeSelf);
            GameObject backpack = town.avatar.hud.transform.Find("BackpackGroup").gameObject;
            // The backpack group is hidden first, so flash_backpack must reactivate it.
            backpack.SetActive(false);
            Run(town.manager, town.dialog, "flash_backpack");
            Assert.True(backpack.activeSelf);
        }
    

        /// <summary>
        /// Checks that locationcontains reads the stored level data of a named location, not the
        /// live scene.
        /// </summary>
        [Fact]
        public void ALocationContainsCheckReadsWhatTheLevelStoredOfThatLocation()
        {
            var t = new PlayerTown();
            GameObject lamp = t.Item<ItemBase>("lamp");
            GameLocation town = Object.FindObjectOfType<GameLocation>();
            // The location key is the location data's name in lower case.
            string here = town.locationData.name.ToLowerInvariant();
            string[] conditions = { "if:locationcontains:" + here + ",lamp", "!if:locationcontains:" + here + ",lamp", "if:locationcontains:nowhere,lamp", "!if:locationcontains:nowhere,lamp" };
            // The level is stored before the lamp exists, so the first check finds no lamp.
            Globals.saveManager.StoreLevelData(town);
            Assert.Equal(new[] { false, true, false, true }, Check(t.a.dialogManager, null, t.avatar, conditions));

            // The lamp is added to the level contents and the level stored again. Only after that
            // store does the check find it.
            Globals.levelManager.AddToLevelContents(Object.Instantiate(lamp, town.contentsTransform));
            Globals.saveManager.StoreLevelData(town);
            // "nowhere" is never stored, so its check stays false and its negation stays true.
            Assert.Equal(new[] { true, false, false, true }, Check(t.a.dialogManager, null, t.avatar, conditions));
        }
    

        /// <summary>
        /// A villager is forced into the ask_for_help dialog until she makes up a request, and the
        /// talk ends without the player closing it.
        /// </summary>
        [Fact]
        public void AVillagerMakesUpARequestAndEndsTheTalkHerself()
        {
            var town = new DialogTown(null, ("Aiko", Vector3.right));
            VillagerData data = town.Villager("Aiko");
            Villager aiko = town.Spawned(data);
            // Requests are enabled and a day passes before the villager is asked.
            town.settings.DoSet("requesting_unlocked");
            town.time.NextDay(false);

            for (int i = 0; i < 20 && data.request == null; i++) // she asks or not as the start's request odds have it
            {
                aiko.StartForcedDialog(town.avatar, "ask_for_help");
                // Each forced dialog must close by itself within 100 frames before the next try.
                Assert.True(Host.RunUntil(() => !town.dialog.gameObject.activeSelf, 100));
            }
            // The request made holds the bench_01 reward and aiko as giver.
            Assert.Equal(("bench_01", "aiko"), (data.request.reward, data.request.giver));
            Assert.False(aiko.conversationLocked);
        }
    

        /// <summary>
        /// Covers a visitor given a clothing pattern chosen in the backpack UI, who then wears it.
        /// </summary>
        [Fact]
        public void AVisitorIsGivenATopFromTheBackpackAndWearsIt()
        {
            var t = new PlayerTown();
            var material = new Material(Shader.Find("Standard"));
            material.SetTexture("_MainTex", new Texture2D(1, 1));
            // A clothing pattern for the upper body, with a material holding a 1×1 texture.
            GameObject top = t.Item<Pattern>("custom_top", "type", Item.Type.Clothing, "variant", "custom_top", "area", PatternType.UpperBody, "patternMaterial", material);
            VillagerData data = t.a.villagerManager.Find("Aiko");
            Villager aiko = Object.FindObjectOfType<GameLocation>().SpawnVillager(t.a.villagerManager.villagerPrefab, data, Vector3.right).GetComponent<Villager>();
            Host.Frame();
            SkinnedMeshRenderer body = aiko.GetComponentInChildren<SkinnedMeshRenderer>();
            DialogUI dialog = t.avatar.hud.dialog;
            dialog.villager = aiko;
            DialogManager m = t.a.dialogManager;
            Assert.Equal(new[] { false, true }, Check(m, aiko, t.avatar, "if:inventory:has_wearable", "!if:inventory:has_wearable"));
            t.inventory.Add("custom_top", 1);
            Assert.Equal(new[] { true, false }, Check(m, aiko, t.avatar, "if:inventory:has_wearable", "!if:inventory:has_wearable"));

            DialogPoint point = Point(m, "action:give_wearable");
            // Started as a coroutine rather than drained by Run, because the action waits for the
            // player to pick an item in the backpack.
            t.avatar.StartCoroutine(point.actions[0].Perform(point, dialog));
            Host.RunUntil(() => Object.FindObjectOfType<Dallalor.Backpack.UI_Backpack>(), 10);
            Host.Frame();
            // Clicks the inventory slot holding the custom top, which ends the action's wait.
            Program.Click(Object.FindObjectsOfType<Dallalor.Backpack.UI_ItemInventory>().First(s => s.itemData != null && s.itemData.id == "custom_top").gameObject);
            Assert.True(Host.RunUntil(() => point.actions[0].result == DialogAction.Result.succeeded, 120));
            Assert.Equal(0, t.inventory.GetCountByID("custom_top"));
            // The top is taken from the inventory and stored in her first custom clothing slot.
            // The second slot stays empty.
            Assert.Equal(new[] { "custom_top", "" }, data.status.saveData.customClothing);
            // The renderer's second material is replaced, named CustomMaterial.
            Assert.Equal("CustomMaterial", body.materials[1].name);
        }
    }
}
