/*
 * Tests the game's core jobs through xUnit: scripted conditions, town rating, stats and
 * achievements, villager requests, calendar events and the fishing tournament, mail, quests and
 * story events, tutorials, audio, the content lookup and the pause menu. Most tests follow the
 * same order. They write save data or content prefabs, load the town through Town, then skip days,
 * run dialog actions, press buttons or step frames, and assert on the results. The Town callback
 * copies the loaded assets into the fields so that helpers such as Villager, Tournament and
 * Mailbox can use them. Console output goes into log, which AssertNoExceptions and some tests
 * search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using Dallalor.Online;
using Dallalor.Quests;
using Dallalor.Script.Seasonal;
using Dallalor.UI;
using Dallalor.UICore;
using Dallalor.Player;
using Dallalor.World;
using UnityEngine;
using Xunit;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Tests
{
    /// <summary>C14-C26. Objects are built here as their scene/asset files would give them.</summary>
    public partial class CoreJobsTests : GameTest, IDisposable
    {
        /// <summary>
        /// Holds the console writer that was active before the test, so Dispose can put it back.
        /// </summary>
        readonly TextWriter console = Console.Out;
        /// <summary>
        /// Collects everything written to the console during one test. AssertNoExceptions scans it
        /// for logged exceptions, and tests scan it for messages such as "Application.Quit".
        /// </summary>
        readonly StringWriter log = new StringWriter();

        /// <summary>
        /// Filled by the Town callback from the loaded GameAssets. They stay null until a test
        /// calls Town, and a second Town call replaces them with the new load's objects.
        /// </summary>
        SettingsList settings, progress;
        WorldTime worldTime;
        WorldInfo worldInfo;
        StatsManager stats;
        SaveManager saveManager;
        GameManager game;
        VillagerManager villagers;
        RequestManager requests;
        CalendarEventManager calendar;
        MailInbox mail;
        GameObject cash;

        /// <summary>
        /// xUnit builds a new instance for each test method, so every test gets its own Documents
        /// folder check and its own log.
        /// </summary>
        public CoreJobsTests()
        {
            // MyDocuments resolves to "" (saves land in /Taldelin) unless the folder exists.
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            // Redirected last, so anything the game writes from here on lands in log rather than
            // on the real console.
            Console.SetOut(log);
        }

        /// <summary>
        /// The console is restored before the rest of the cleanup runs, so output from that cleanup
        /// goes to the real console again.
        /// </summary>
        void IDisposable.Dispose()
        {
            Console.SetOut(console);
            Dispose();
            // Runs only when Strings added a pack. The languages are reloaded first, then the
            // language saved by Strings is switched back on.
            if (stringsAdded) Loc.LoadLanguages();
            if (stringsAdded) Loc.SwitchLanguage(language);
        }

        /// <summary>
        /// Set by Strings. language is the language that was active when Strings last ran.
        /// </summary>
        bool stringsAdded;
        SupportedLanguages language;

        // A language pack of the given category beside the shipped ones ("id,English" lines).
        void Strings(string category, params string[] lines)
        {
            // Builds a pack whose first line is the header and whose other lines are the given
            // "id,text" pairs joined by newlines. Strings("Villager", "a,b") gives "LANGUAGE
            // PACK,English\na,b", named after the category.
            var pack = new TextAsset("LANGUAGE PACK,English\n" + string.Join("\n", lines)) { name = category };
            // Registered under "LanguagePacks/" plus the category, beside the packs the game
            // already has.
            Host.AddResource("LanguagePacks/" + category, pack);
            // Saved before the switch below, so Dispose can return to it.
            language = Loc.currentLanguage;
            // The reload makes the new resource part of the loaded languages. The switch to
            // English then makes the test's English column the text that is shown.
            Loc.LoadLanguages();
            Loc.SwitchLanguage(SupportedLanguages.English);
            stringsAdded = true;
        }

        // The game's own code logs caught exceptions; a job that logged one did not run clean.
        void AssertNoExceptions() => Assert.False(log.ToString().Contains("Exception: "), log.ToString());

        // ---- building objects as the asset/scene files would give them ----

        static T Set<T>(T o, params object[] kv) => Example.Scenes.Set(o, kv);

        /// <summary>
        /// The asset is named after its type, and the key/value pairs fill its fields.
        /// </summary>
        static T Asset<T>(params object[] kv) where T : ScriptableObject => Example.Scenes.Asset<T>(typeof(T).Name, kv);

        /// <summary>
        /// A component added to an inactive object does not run Awake until the object is
        /// activated, so its fields can be filled first.
        /// </summary>
        static GameObject Inactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        // A component as a scene would hold it: fields filled before Awake runs.
        static T Add<T>(GameObject go, params object[] kv) where T : Component => Set(go.AddComponent<T>(), kv);

        /// <summary>
        /// Fills the component while its object is inactive, then activates it, so Awake and
        /// OnEnable already see the given fields.
        /// </summary>
        static T Spawn<T>(string name, params object[] kv) where T : Component
        {
            GameObject go = Inactive(name);
            T c = Add<T>(go, kv);
            go.SetActive(true);
            return c;
        }

        /// <summary>
        /// Makes a prefab through Host. A guid adds an ItemBase carrying that guid, and each extra
        /// component type is added and passed through Set with no pairs.
        /// </summary>
        static GameObject Prefab(string name, string guid = null, params Type[] components)
        {
            GameObject p = Host.CreatePrefab(name);
            // Only prefabs given a guid get an ItemBase. Prefab("Market") has none, while
            // Prefab("Carp", "carp", typeof(FishVariant)) has both an ItemBase and a FishVariant.
            if (guid != null) Set(p.AddComponent<ItemBase>()).SetGuid(guid);
            foreach (Type t in components) Set(p.AddComponent(t));
            return p;
        }

        /// <summary>
        /// Wraps the prefabs into an ItemList asset's "items" field, in the order given.
        /// </summary>
        static ItemList List(params GameObject[] items) => Asset<ItemList>("items", items.ToList());

        /// <summary>
        /// A StringValue asset whose "value" field is the given text, used where the game expects a
        /// stat or setting key as an asset.
        /// </summary>
        static StringValue Key(string value) => Asset<StringValue>("value", value);

        // Item prefabs the content lookup holds (add before Town()).
        readonly List<GameObject> content = new List<GameObject>();

        /// <summary>
        /// The assets of the most recent Town load. Talk, the quest and audio tests, and the
        /// completion test read parts of it that have no field of their own.
        /// </summary>
        Example.GameAssets a;

        // The start's town (Boot, title, Town loaded as the game does) with the content's items, the asset data set by setup before the load; its residents are the test's own.
        GameManager Town(Action<Example.GameAssets> setup = null, bool fresh = false)
        {
            // Without this folder the load would not find a slot to read or write.
            Directory.CreateDirectory(Globals.savePath); // the slot folder a new game makes
            // The callback receives the assets before the town is loaded. That lets the test's
            // objects and data be in place when the game's own start-up code runs.
            CoreAMenu.Town(g =>
            {
                a = g;
                (settings, progress, worldInfo, worldTime, villagers, requests) = (a.instanceSettings, a.progressTracker, a.worldInfo, a.worldTime, a.villagerManager, a.requestManager);
                (calendar, mail, stats, cash, inventory) = (a.calendarEventManager, a.mailInbox, a.statsManager, a.cash, a.playerInventory);
                // Starts the villager list empty, so the manager holds only the VillagerData the
                // test adds through Villager or assigns itself.
                villagers.villagers = new List<VillagerData>();
                // Registers each content prefab under its ItemBase guid. Every prefab put in
                // content must therefore carry an ItemBase, as Prefab gives it when a guid is
                // passed.
                foreach (GameObject item in content) g.contentLookup.Add(item.GetComponent<ItemBase>().guid, item);
                // Runs last, so setup already sees the fields and the content lookup filled above.
                setup?.Invoke(g);
            }, fresh);
            // Taken after the load, from the objects the loaded scenes hold.
            saveManager = Globals.saveManager;
            game = UnityEngine.Object.FindObjectOfType<GameManager>();
            avatar = Avatar.player0;
            return game;
        }

        // The town continued on a saved day at 8:00, as the instance save gives the day, its season and the time.
        GameManager Town(int day, Action<Example.GameAssets> setup = null, bool fresh = false)
        {
            // The season is derived from the day: day 32 gives 32 / 30 % 4 = 1, which the tests
            // call summer, and day 2 gives 0, spring. The day within the season is day % 30
            // counted from zero, so 32 is summer day 3. The time 480 is 8 × 60 minutes, that is
            // 8:00.
            CoreAMenu.WriteSave("instance", "day", day.ToString(CultureInfo.InvariantCulture), "season", ((Season)(day / 30 % 4)).ToString().ToLowerInvariant(), "time", "480");
            return Town(setup, fresh);
        }

        Avatar avatar;
        Inventory inventory;

        // A resident who likes the player, as a VillagerData asset and its save data.
        VillagerData Villager(string name, float friendship = 1f)
        {
            // The asset gets the loaded worldTime, so Villager must run inside Town's setup or
            // after Town.
            var v = Asset<VillagerData>("worldTime", worldTime);
            // The name is what Talk passes to the dialog point. Requests record it lowercased as
            // giver or recipient, so "Baker" becomes "baker".
            v.name = name;
            v.status.saveData.unlocked = true;
            v.status.saveData.home = name + "_house";
            v.status.saveData.movingStatus = VillagerSaveData.MovingStatus.Done;
            // A friendship of 0 or less adds no relationship at all. Villager("Stranger", 0f) has
            // none, and the request test expects such a villager never to ask.
            if (friendship > 0) v.status.saveData.relationships.Add(new Relationship("player") { strength = friendship });
            // Added to the manager's list, so the request and calendar code sees this villager.
            villagers.villagers.Add(v);
            return v;
        }

        // The start's residents moved in and liking the player, as the villager save holds them.
        static void Residents(params string[] names)
        {
            // Saved villager data keyed by name. It must be written before Town so the load reads
            // it.
            var saves = new SerializableDictionary<string, VillagerSaveData>();
            foreach (string name in names)
                saves.Add(name, new VillagerSaveData { unlocked = true, home = name + "_house", movingStatus = VillagerSaveData.MovingStatus.Done, relationships = { new Relationship("player") { strength = 1f } } });
            // Each resident here is unlocked, moved in and at friendship 1 with the player.
            CoreAMenu.WriteSaveData("villagers", saves);
        }

        // The town scene holding this job's world objects besides the start's.
        static void TownHolds(Example.GameAssets g, Action objects) => Host.RegisterScene(Example.Scenes.Town, () => { Example.Scenes.GameplayScene(g.townLocation); objects(); });

        // ---- C26 scripted conditions ----

        [Fact]
        public void C26_MiniScriptConditionsGateAGameEvent()
        {
            // Filled only when the town scene is built and spawns the event, so it stays null
            // until Town has loaded.
            GameEvent ev = null;
            // With this save every script line holds: bridges_built 3 >= 2, day 12 > 10, and
            // weather is never set.
            CoreAMenu.WriteSave("instance", "day", "12", "time", "480", "bridges_built", "3");
            Town(g => TownHolds(g, () => ev = Spawn<GameEvent>("Event", "instanceSettings", settings, "startDelay", 0f,
                "miniScript", "instancesetting.bridges_built >= 2\nworldtime.alldays > 10\ninstancesetting.weather == null",
                "settingsToSet", new List<SettingChange> { new SettingChange { settingName = "festival_started", value = "true" } })));
            // Setting changes are queued, so festival_started can only be read after the queue is
            // processed.
            settings.ProcessQueue();

            Assert.True(ev.initialized);
            Assert.Equal("true", settings.Get("festival_started"));
            AssertNoExceptions();
        }

        /// <summary>
        /// The columns are script, anyPass, nullIsInfinity, expected. The two spring rows show the
        /// difference: with anyPass one passing line (3 &gt; 1) is enough, without it the failing
        /// season line fails the script. The two missing rows show that an unset setting compared
        /// with &lt; 5 fails when nulls count as infinity and passes otherwise.
        /// </summary>
        [Theory]
        [InlineData("instancesetting.bridges_built >= 2.5", false, false, true)] // parsed the same whatever the culture
        [InlineData("instancesetting.season == summer", false, false, true)]
        [InlineData("instancesetting.season == spring\ninstancesetting.bridges_built > 1", true, false, true)]
        [InlineData("instancesetting.season == spring\ninstancesetting.bridges_built > 1", false, false, false)]
        [InlineData("instancesetting.missing < 5", false, true, false)]
        [InlineData("instancesetting.missing < 5", false, false, true)]
        [InlineData("two words", false, false, false)]
        [InlineData("instancesetting.bridges_built != 3", false, false, false)] // an operator it does not know fails the line
        public void C26_MiniScriptRules(string script, bool anyPass, bool nullIsInfinity, bool expected)
        {
            // A bare town gives the settings object that the script's "instancesetting." lines
            // read.
            Town();
            settings.DoSet("bridges_built", "3");
            settings.DoSet("season", "summer");
            CultureInfo previous = CultureInfo.CurrentCulture;
            // de-DE uses a comma as its decimal mark. The 2.5 row therefore only passes if the
            // number is parsed independently of the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The finally restores the culture even when the assertion throws, so later tests are
            // not affected.
            try { Assert.Equal(expected, MiniScript.Check(script, anyPass, nullIsInfinity)); }
            finally { CultureInfo.CurrentCulture = previous; }
        }

        // ---- C18 town rating ----

        [Fact]
        public void C18_TownRatingScoresFromStats()
        {
            // The stats are loaded before counting, so the increments apply to the loaded stat
            // list that TownRating scores from.
            Town();
            stats.Load();
            GameStats.IncrementStat("fish_caught", 4);
            GameStats.IncrementStat("requests_completed", 30);

            // 4 fish are expected to score 8, and 30 completed requests 50, which IsScoreMax
            // reports as the Requests maximum. AllAreas is 58 = 8 + 50, so every other area scores
            // 0, and BugCatching is expected as the lowest.
            Assert.Equal(8, TownRating.GetScore(TownRating.TownRatingArea.Fishing));
            Assert.Equal(50, TownRating.GetScore(TownRating.TownRatingArea.Requests));
            Assert.True(TownRating.IsScoreMax(TownRating.TownRatingArea.Requests));
            Assert.False(TownRating.IsScoreMax(TownRating.TownRatingArea.Fishing));
            Assert.Equal(58, TownRating.GetScore(TownRating.TownRatingArea.AllAreas));
            Assert.Equal(TownRating.TownRatingArea.BugCatching, TownRating.GetLowestScore());
            AssertNoExceptions();
        }

        [Fact]
        public void C18_ALockedVillagerIsUnlockedOnLoadByTheSavedStats()
        {
            // Written before the load, so the saved count of 4 fish already gives the Fishing
            // score of 8 that the angler needs.
            CoreAMenu.WriteSaveData("stats", new List<TrackedStatistic> { new GameStat { id = "fish_caught", value = 4 } });
            // A saved resident, so the town loads with villager save data.
            Residents("Aiko");
            VillagerData angler = null;
            Town(g =>
            {
                angler = Villager("Angler");
                // Added inside setup, so the requirement is in place when the load checks the
                // unlock conditions.
                angler.unlockConditions.townRatingRequirements.Add(new TownRatingUnlock { area = TownRating.TownRatingArea.Fishing, requiredScore = 8 });
            });
            AssertNoExceptions();
            Assert.True(angler.status.saveData.unlocked);
        }

        // ---- C17 stats and achievements ----

        static List<GameSumAchievement> Angler() => new List<GameSumAchievement> { new GameSumAchievement { id = "angler", unlockConditions = new List<StringInt> { new StringInt { key = "fish_caught", value = 3 } } } };

        // A stats manager reading the stats file with its own achievements.
        static StatsManager Stats(string stat = "fish_caught") => Asset<StatsManager>("_fileName", "stats", "gameStats", new List<GameStat> { new GameStat { id = stat } }, "gameSumAchievements", Angler());

        /// <summary>
        /// 2 + 1 = 3 fish reach the angler achievement's condition of 3.
        /// </summary>
        [Fact]
        public void C17_StatsCountUnlockAnAchievementAndAreSavedAndLoaded()
        {
            // The achievement list is set on the start's stats manager before the load reads it.
            Town(g => Example.Scenes.Set(g.statsManager, "gameSumAchievements", Angler()));

            GameStats.IncrementStat("fish_caught", 2);
            GameStats.IncrementStat("fish_caught");
            // The unlock is waited for, at most 300 of Host's steps, rather than expected straight
            // after the increments.
            Host.RunUntil(() => GameStats.Achieved("angler"), 300);
            saveManager.SaveAndCompress(stats);

            Assert.True(GameStats.Achieved("angler"));
            // The achievement is expected to be set through Steamworks' user stats too.
            Assert.True(Steamworks.SteamUserStats.GetAchievement("angler", out bool onSteam) && onSteam);
            Assert.True(File.Exists(Globals.savePath + "stats.ghko"));

            // A separate manager built from the same file name reads back what SaveAndCompress
            // wrote.
            StatsManager reloaded = Stats();
            reloaded.Load();
            // Get returns the base stat type, so the cast is needed to read the value.
            Assert.Equal(3, ((GameStat)reloaded.Get("fish_caught")).value);
            Assert.True(reloaded.Achieved("angler"));
            AssertNoExceptions();
        }

        [Fact]
        public void C17_ACorruptOrForeignStatsFileLeavesTheKnownStats()
        {
            // Two fish are saved under the stats file name that the foreign manager below also
            // reads.
            Town();
            stats.Load();
            GameStats.IncrementStat("fish_caught", 2);
            saveManager.SaveAndCompress(stats);
            // This manager knows only weeds_pulled. The saved fish_caught entry has no match and
            // is expected to be left out, while weeds_pulled keeps 0.
            var foreign = Stats("weeds_pulled");
            foreign.Load(); // the file's fish_caught is unknown here: skipped
            Assert.Equal(0, ((GameStat)foreign.Get("weeds_pulled")).value);
            Assert.Null(foreign.Get("fish_caught"));

            // Once the saved file is gone, Load is expected to fall back to the other file name,
            // which holds text that is no save at all.
            File.Delete(Globals.savePath + "stats.ghko");
            File.WriteAllText(Globals.savePath + "stats.hko", "not a save"); // read as an old binary save
            var fresh = Stats();
            fresh.Load();
            // The unreadable file still leaves the known stat at 0. This test does not call
            // AssertNoExceptions, so exceptions logged while reading it are allowed.
            Assert.Equal(0, ((GameStat)fresh.Get("fish_caught")).value);
        }

        // ---- C14 villager requests ----

        // Runs a dialog action or routine on the player as the dialog would, until it ends.
        void Run(IEnumerator routine)
        {
            // Set only after the wrapped routine has finished, so RunUntil steps frames until the
            // dialog action is done.
            bool done = false;
            // Unity runs an IEnumerator yielded from a coroutine as a nested coroutine and resumes
            // Wrap when it ends.
            IEnumerator Wrap() { yield return routine; done = true; }
            avatar.StartCoroutine(Wrap());
            Host.RunUntil(() => done);
        }

        // The dialog in progress with a villager, as DialogUI.StartDialog leaves it: the start's dialog panel, and a point of the start's dialog manager.
        (DialogPoint, DialogUI) Talk(VillagerData with, QuestList quests = null)
        {
            // A ScriptableObject converts to false when null, so the manager's quest list is
            // replaced only when a list is given.
            if (quests) a.dialogManager.questList = quests;
            // Each call instantiates a new dialog panel from the start's prefab, wired to the
            // current dialog manager, villagers and world time.
            var dialog = UnityEngine.Object.Instantiate(Example.Scenes.DialogPanelPrefab(a.dialogManager, villagers, worldTime)).GetComponent<DialogUI>();
            dialog.avatar = avatar;
            // The Villager component sits on an object that stays inactive, so its Awake never
            // runs. It serves only to carry the villager data for the dialog.
            dialog.villager = Add<Villager>(Inactive("Talking"), "villagerData", with);
            // Disabled so the panel's own Update does not drive the dialog while tests perform
            // actions directly.
            dialog.enabled = false;
            return (new DialogPoint("talk", with.name, a.dialogManager), dialog);
        }

        // Days pass until one of the residents has asked for a request of type T (the start's request odds and items).
        T Asked<T>(params VillagerData[] residents) where T : Request
        {
            // Tries at most 30 days. Each day is skipped first, then the residents are checked in
            // order and the first whose request is a T is taken. A request of another type does
            // not end the loop.
            T asked = null;
            for (int i = 0; i < 30 && asked == null; i++)
            {
                worldTime.SkipDays(1);
                // When several residents hold a T on the same day, the one listed first is
                // returned.
                asked = residents.Select(v => v.request).OfType<T>().FirstOrDefault();
            }
            // Fails the test when none of the 30 days produced a T, and otherwise returns it
            // typed.
            return Assert.IsAssignableFrom<T>(asked);
        }

        [Fact]
        public void C14_AVillagerRequestsAnItemItIsAcceptedAndThenExpires()
        {
            // Day 9 is spring day 10, a saved day where requests can be made.
            Town(9);
            VillagerData baker = Villager("Baker"), stranger = Villager("Stranger", 0f);
            // The baker may only ask for items, so the request is expected to be a RequestItem.
            baker.onlyRequestItems = true;
            settings.DoSet("requesting_unlocked");

            var request = Assert.IsType<RequestItem>(Asked<Request>(baker));
            // Read after the request was made. The expected expiry day and start day are measured
            // from it.
            int day = worldTime.GetPlaytimeGameDays();
            Assert.Null(stranger.request);
            // The start's request data names bench_01 as both the item and the reward. The giver
            // is the lowercased name.
            Assert.Equal(("bench_01", "bench_01", "baker"), (request.itemGuid, request.reward, request.giver));
            Assert.InRange(request.amount, 1, 14);
            Assert.InRange(request.cashReward, 10, 19);
            Assert.InRange(request.duration, 4, 8);
            // Asking sets the next request day to the day plus the duration; with day 10 and
            // duration 6 it is 16.
            Assert.Equal(day + request.duration, baker.status.saveData.lastDayRequested);

            var (point, dialog) = Talk(baker);
            var accept = new DialogActionRequestAccept();
            // Accepting goes through the same dialog action the player would trigger.
            Run(accept.Perform(point, dialog));
            Assert.Equal(DialogAction.Result.succeeded, accept.result);
            // Accepting marks the request in progress from the day it was asked.
            Assert.Equal((RequestStatus.InProgress, day), (request.status, request.startDay));

            // With duration 5, the request is still in progress after 5 days, has lapsed on the
            // 6th, and is replaced or gone 4 days later.
            worldTime.SkipDays(request.duration);
            Assert.Equal(RequestStatus.InProgress, request.status);
            worldTime.SkipDays(1);
            Assert.Equal(RequestStatus.TimeLapsed, request.status);
            worldTime.SkipDays(4);
            // NotSame allows both a dropped request (null) and a new request in its place.
            Assert.NotSame(request, baker.request); // dropped
            AssertNoExceptions();
        }

        [Fact]
        public void C14_AVillagerAsksForAFurnitureDesignOnceDesignRequestsAreUnlocked()
        {
            // A blueprint on a prefab, with the id the request is expected to name.
            var design = Add<Dallalor.Maker.MakerBlueprint>(Prefab("ChairDesign"), "id", "chair_design");
            // Every request odd is 0 except furniture at 1, so a furniture design request is the
            // only kind that can be made, and firstDesignRequests offers only this design.
            Town(9, g => Set(g.requestManager, "probabilityDelivery", 0f, "probabilityItem", 0f, "probabilityTown", 0f, "probabilityLostItem", 0f, "probabilityHouseExterior", 0f,
                "probabilityHouseInterior", 0f, "probabilityFurniture", 1f, "probFurnitureResource", 0f, "firstDesignRequests", new List<Dallalor.Maker.MakerBlueprint> { design }));
            VillagerData baker = Villager("Baker");
            settings.DoSet("requesting_unlocked");
            // Designs are expected to be asked for only with making at "2" and requests and design
            // requests unlocked.
            settings.DoSet("making_unlocked", "2");
            settings.DoSet("requesting_designs_unlocked");

            Assert.Equal(("chair_design", "baker"), (Asked<RequestCreation>(baker).blueprintID, baker.request.giver));
            AssertNoExceptions();
        }

        [Fact]
        public void C14_ADeliveryRequestGoesToAnotherResidentAndHandsThePlayerTheParcel()
        {
            // Day 0 is the first day of spring.
            Town(0);
            VillagerData[] residents = { Villager("Baker"), Villager("Fisher"), Villager("Miller") };
            settings.DoSet("requesting_unlocked");
            worldTime.SkipDays(1); // the first request waits for daysBetweenRequests after day -1
            // After that first day no resident has asked yet.
            Assert.All(residents, v => Assert.Null(v.request));

            var delivery = Asked<RequestDelivery>(residents);
            // The recipient is stored lowercased like the giver, so it is matched against the
            // lowercased names.
            VillagerData giver = residents.Single(v => v.request == delivery), recipient = residents.Single(v => v.name.ToLowerInvariant() == delivery.recipient);
            Assert.NotSame(giver, recipient);
            // A delivery hands over exactly one bench_01.
            Assert.Equal(("bench_01", 1), (delivery.itemGuid, delivery.amount));
            // The recipient has no delivery under way before the player accepts.
            Assert.Null(requests.GetDeliveryFor(recipient)); // not under way until accepted
            var (point, dialog) = Talk(giver);
            // Accepting the delivery is expected to put the parcel in the player's inventory and
            // register it for the recipient.
            Run(new DialogActionRequestAccept().Perform(point, dialog));
            Assert.Equal(1, inventory.GetCountByID("bench_01"));
            Assert.Same(delivery, requests.GetDeliveryFor(recipient));
            AssertNoExceptions();
        }

        [Fact]
        public void C14_ARequestIsCompletedThroughTheDialogWithCashRewardFriendshipAndStats()
        {
            // Day 19 is spring day 20.
            Town(19);
            VillagerData baker = Villager("Baker");
            baker.onlyRequestItems = true;
            baker.statToIncrementOnComplete = Key("requests_completed"); // the baker's own stat, here the start's count of requests
            settings.DoSet("requesting_unlocked");
            // Loaded so that GameStats counts requests_completed against the loaded stats.
            stats.Load();
            var request = Asked<RequestItem>(baker);
            var (point, dialog) = Talk(baker);
            Run(new DialogActionRequestAccept().Perform(point, dialog));
            // The player gets exactly the asked amount, so handing it over leaves only what the
            // reward adds.
            inventory.Add("bench_01", request.amount);

            // Read after the benches were added, so only the request's cash reward should change
            // it.
            int cashBefore = inventory.GetCash();
            var complete = new DialogActionCompleteRequest(request);
            // The action is run by hand instead of through Run. It opens the backpack and waits
            // for the player to pick an item, and Run would block until the action ended.
            bool done = false;
            IEnumerator Complete() { yield return complete.Perform(point, dialog); done = true; }
            avatar.StartCoroutine(Complete());
            // Waits, at most 10 steps, for the backpack the action opens.
            Host.RunUntil(() => UnityEngine.Object.FindObjectOfType<Dallalor.Backpack.UI_Backpack>(), 10);
            // One more frame so the backpack's item slots are filled before one is clicked.
            Host.Frame();
            // Clicks the first slot showing bench_01, as the player picks the asked item.
            Example.Program.Click(UnityEngine.Object.FindObjectsOfType<Dallalor.Backpack.UI_ItemInventory>().First(s => s.itemData != null && s.itemData.id == "bench_01").gameObject);
            // The action ends only after the chosen item is handed over, so this waits for the
            // flag set in Complete.
            Host.RunUntil(() => done, 300);

            Assert.Equal(DialogAction.Result.rewarded, complete.result);
            Assert.Equal(cashBefore + request.cashReward, inventory.GetCash());
            Assert.Equal(1, inventory.GetCountByID("bench_01")); // the benches asked for given, one as the reward
            // Friendship starts at 1 and is expected to reach 1.3, compared to 3 decimals.
            Assert.Equal(1.3f, baker.GetRelationshipLevel("player"), 3);
            Assert.Null(baker.request);
            // Completion sets the last request day to today, where asking had set it to the day
            // plus the duration.
            Assert.Equal(worldTime.GetPlaytimeGameDays(), baker.status.saveData.lastDayRequested);
            Assert.Equal(2, GameStats.GetStat("requests_completed").value); // once as a request, once as the baker's stat
            // One frame lets any destruction queued during the hand-over take effect before the
            // prefabs are checked.
            Host.Frame();
            Assert.True(cash && a.bench); // the prefabs given are kept
            AssertNoExceptions();
        }

        // ---- C19/C20 calendar events and the fishing tournament ----

        GameObject fish, bronze, silver, gold, prize;

        // The tournament's calendar event (day 3 of summer, 9:00-15:00) and its controller prefab.
        CalendarEvent Tournament()
        {
            // The fish prefab can spawn in summer, the tournament's season.
            fish = Prefab("Carp", "carp", typeof(Dallalor.Fishing.FishVariant));
            fish.GetComponent<Dallalor.Fishing.FishVariant>().spawnCriteria.seasons.Add(Season.Summer);
            bronze = Prefab("Bronze", "trophy_bronze"); silver = Prefab("Silver", "trophy_silver"); gold = Prefab("Gold", "trophy_gold");
            prize = Prefab("Rod", "golden_rod");
            // Day 3 of summer with hours 9 to 15. A saved day of 32 is this day, as Town(int)
            // counts days from zero.
            var ev = Asset<CalendarEvent>("eventID", "fishing_tournament", "day", 3, "season", Season.Summer, "startTime", 9, "endTime", 15, "fishingEvent", true);
            GameObject controller = Host.CreatePrefab("FishingTournament");
            // The controller gets the loaded world time, world info, villagers and mailbox, so
            // Tournament must be called inside Town's setup or after Town.
            Add<FishingTournamentController>(controller, "_worldTime", worldTime, "_worldInfo", worldInfo, "_villagerManager", villagers, "mailbox", mail,
                "eventDetails", ev, "timeBetweenPositionChanges", 60,
                "tournamentFish", new List<FishingTournamentController.FishPrizeAmounts> { new FishingTournamentController.FishPrizeAmounts { fish = fish.GetComponent<Dallalor.Fishing.FishVariant>(), bronzeAmount = 5, silverAmount = 10, goldAmount = 15 } },
                "trophies", new List<ObjectObjectList> { new ObjectObjectList(fish, new List<GameObject> { bronze, silver, gold }) },
                "topScorePrizes", new List<SeasonObject> { new SeasonObject { season = Season.Summer, item = prize } });
            // The calendar spawns this prefab when the event starts.
            ev.managerPrefab = controller;
            // Added after the events already listed, so an event inserted at index 0 is checked
            // first.
            calendar.events.Add(ev);
            return ev;
        }

        [Fact]
        public void C19_TheCalendarStartsTheDaysEventAndResetsItOnANewDay()
        {
            // Assigned inside the setup that each Town call below runs.
            CalendarEvent tournament = null;
            void Events(Example.GameAssets g)
            {
                tournament = Tournament();
                // The market is on day 3 in every season but needs market_unlocked to be "true".
                // Inserted first, it is checked before the tournament.
                calendar.events.Insert(0, Asset<CalendarEvent>("eventID", "market", "day", 3, "allSeasons", true, "managerPrefab", Prefab("Market"),
                    "requiredSettings", new List<SettingCheck> { new SettingCheck { setting = "market_unlocked", stringValue = "true" } }));
            }
            // Day 31 is summer day 2, which has no event.
            Town(31, Events); // summer day 2: nothing on
            Assert.Null(Globals.currentEvent);
            Town(2, Events, fresh: true); // spring day 3: not the tournament's season
            Assert.Null(Globals.currentEvent);

            Town(32, Events, fresh: true); // summer day 3: the market is locked, so the tournament starts
            Assert.Same(tournament, Globals.currentEvent);
            // Exactly one controller is spawned for the started event.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<FishingTournamentController>());
            Host.Frame();
            // Running Init again on the same day is expected not to spawn a second controller.
            calendar.Init();
            Assert.Single(UnityEngine.Object.FindObjectsOfType<FishingTournamentController>());

            // On the next day the current event is cleared, and after one frame the controller is
            // gone.
            worldTime.SkipDays(1);
            Host.Frame();
            Assert.Null(Globals.currentEvent);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<FishingTournamentController>());
            AssertNoExceptions();
        }

        [Fact]
        public void C20_TheFishingTournamentRunsAndAwardsATrophyAndThePrizeByLetter()
        {
            // Two saved residents, so the tournament has residents to score.
            Residents("Aiko", "Builder");
            // The villager list keeps only the first two of the start's villagers, the saved
            // residents.
            Town(32, g => { Tournament(); villagers.villagers = g.villagers.GetRange(0, 2); });
            VillagerData fisher = a.villagers[0], baker = a.villagers[1];
            Host.Frame();
            var controller = UnityEngine.Object.FindObjectOfType<FishingTournamentController>();
            Assert.Same(fish, controller.fishToCatch.fish.gameObject);
            // Scores are keyed by the residents in list order.
            Assert.Equal(new[] { fisher, baker }, controller.scores.Keys.ToArray());

            // The time is still 8:00, before the 9:00 start, so this catch does not count.
            controller.CaughtFish(fish.GetComponent<Dallalor.Fishing.FishVariant>()); // before 9:00: not counted
            worldTime.SetHour(9);
            // Waits until the controller has noticed the start hour.
            Host.RunUntil(() => controller.started, 1000, 0.1f);
            // 16 catches all count, which is at least the 15 needed for gold.
            for (int i = 0; i < 16; i++) controller.CaughtFish(fish.GetComponent<Dallalor.Fishing.FishVariant>());
            Assert.Equal(16, controller.fishCaught);
            worldTime.SetHour(15);
            Host.RunUntil(() => controller.awarded, 1000, 0.1f);
            // The condition is never true, so this runs a fixed 700 steps for the residents'
            // scores to climb.
            Host.RunUntil(() => false, 700, 0.1f); // residents' scores reach their targets
            Assert.All(controller.scores.Values, s => Assert.True(s.score >= s.targetScore));

            worldTime.SkipDays(1);
            Host.Frame();

            // A destroyed Unity object compares as false, so this checks that the next day
            // destroyed the controller.
            Assert.False(controller);
            Assert.Null(Globals.currentEvent);
            LetterBase trophy = Assert.Single(mail.inbox, l => l.id.StartsWith("fish_trophy_"));
            LetterBase prizeLetter = Assert.Single(mail.inbox, l => l.id.StartsWith("fish_prize_"));
            Assert.Equal(new[] { "trophy_gold" }, trophy.attachments);
            Assert.Equal(new[] { "golden_rod" }, prizeLetter.attachments);
            // Both letters are sent for delivery on day 33, the day after the tournament.
            Assert.Equal(33, trophy.deliverDay);
            AssertNoExceptions();
        }

        [Fact]
        public void C20_ATournamentWithoutResidentsIsWonByThePlayerAlone()
        {
            // No residents are saved, so the controller has no resident scores.
            Town(32, g => Tournament());
            worldTime.SetHour(9);
            Host.RunUntil(() => UnityEngine.Object.FindObjectOfType<FishingTournamentController>()?.started == true, 1000, 0.1f);
            var controller = UnityEngine.Object.FindObjectOfType<FishingTournamentController>();
            controller.CaughtFish(fish.GetComponent<Dallalor.Fishing.FishVariant>());
            // With no residents the top resident score is 0, so the player's single catch wins.
            Assert.Equal(0, controller.GetTopVillagerScore());
            worldTime.SetHour(15);
            Host.RunUntil(() => controller.awarded, 1000, 0.1f);
            // The save is expected to succeed while a tournament is running.
            Assert.True(Globals.saveManager.Save(true));
            Assert.Single(mail.inbox, l => l.id.StartsWith("fish_prize_"));
            AssertNoExceptions();
        }

        [Fact]
        public void C20_TheLeaderboardShowsTheTournamentWithALeadingPlayerOnTop()
        {
            // Two residents give the board two resident rows beside the player's.
            Residents("Aiko", "Builder");
            Town(32, g => { Tournament(); villagers.villagers = g.villagers.GetRange(0, 2); });
            worldTime.SetHour(9);
            Host.RunUntil(() => UnityEngine.Object.FindObjectOfType<FishingTournamentController>()?.started == true, 1000, 0.1f);
            var controller = UnityEngine.Object.FindObjectOfType<FishingTournamentController>();
            for (int i = 0; i < 3; i++) controller.CaughtFish(fish.GetComponent<Dallalor.Fishing.FishVariant>());
            // The leaderboard is built on an inactive object, so its fields and child parts exist
            // before it wakes.
            GameObject go = Inactive("Leaderboard");
            Add<InputReceiver>(go);
            var board = Add<FishingTournamentLeaderboard>(go, "_worldTime", worldTime);
            Example.Scenes.Fill(board); // its UI parts as child objects
            Example.Scenes.Fill(Add<AppearAnimation>(go.transform.Find("uiObject").gameObject));
            GameObject row = go.transform.Find("scoreUIPrefab").gameObject;
            Transform container = go.transform.Find("scoreContainer");
            // The row template is moved into the container, so the container's child 0 is the
            // template and the rows follow it.
            row.transform.SetParent(container);
            // Each row needs a name text and a score text, looked up by these names.
            foreach (string label in new[] { "ParticipantName", "ParticipantScore" }) Add<TMPro.TextMeshProUGUI>(new GameObject(label)).transform.SetParent(row.transform);
            go.SetActive(true);

            board.InteractStart();
            Host.Frame();

            string Text(Transform r, string label) => r.Find(label).GetComponent<TMPro.TextMeshProUGUI>().text;
            // With 3 catches against residents just starting, the player is expected in the first
            // row after the template, showing 3.
            Assert.Equal((Globals.username, "3"), (Text(container.GetChild(1), "ParticipantName"), Text(container.GetChild(1), "ParticipantScore")));
            // Four children: the template, the player and the two residents.
            Assert.Equal(4, container.childCount);
            // The hours show the event's 9 and 15, and the gold amount shows the fish's gold count
            // of 15.
            Assert.Equal(("9 - 15", "15"), (Text(go.transform, "hoursInfo"), Text(go.transform, "goldScoreAmount")));
            Assert.True(go.transform.Find("uiObject").gameObject.activeSelf);
            AssertNoExceptions();
        }

        [Fact]
        public void C20_ATournamentSavedAndContinuedKeepsItsCatchesAndTargets()
        {
            // Time 600 is 10:00, inside the 9 to 15 hours, so the tournament starts as soon as the
            // town is continued.
            CoreAMenu.WriteSave("instance", "day", "32", "season", "summer", "time", "600", "initial_setup_status", "complete", "visited_izakaya", "true");
            // A single saved resident gives the tournament one resident target to keep.
            CoreAMenu.WriteSaveData("villagers", new SerializableDictionary<string, VillagerSaveData> { { "Aiko", new VillagerSaveData { home = "aiko_house", movingStatus = VillagerSaveData.MovingStatus.Done } } });
            // Loads the town without the Town helper, so only the fields assigned here are
            // refreshed. It adds the tournament again, as the calendar data would hold it.
            FishingTournamentController Continue()
            {
                CoreAMenu.Town(g =>
                {
                    (worldTime, worldInfo, villagers, mail, calendar) = (g.worldTime, g.worldInfo, g.villagerManager, g.mailInbox, g.calendarEventManager);
                    Tournament();
                });
                Host.RunUntil(() => UnityEngine.Object.FindObjectOfType<FishingTournamentController>()?.started == true, 1000, 0.1f);
                return UnityEngine.Object.FindObjectOfType<FishingTournamentController>();
            }
            FishingTournamentController controller = Continue();
            for (int i = 0; i < 3; i++) controller.CaughtFish(fish.GetComponent<Dallalor.Fishing.FishVariant>());
            // The targets are taken before saving, so the continued tournament can be compared
            // with them.
            int[] targets = controller.scores.Values.Select(s => s.targetScore).ToArray();
            Assert.True(Globals.saveManager.Save(true));

            // The second load reads the save written above, not the first day's save.
            controller = Continue();
            Assert.Equal(3, controller.fishCaught);
            Assert.Equal(targets, controller.scores.Values.Select(s => s.targetScore).ToArray());
            AssertNoExceptions();
        }

        // ---- C21 mail ----

        // The mailbox by the player's house with its letter list and message view.
        Mailbox Mailbox()
        {
            // The letter and attachment prefabs get their UI parts before the mailbox refers to
            // them.
            GameObject letter = Host.CreatePrefab("Letter"), attachment = Host.CreatePrefab("Attachment");
            var preview = Add<UI_LetterPreview>(letter);
            Example.Scenes.Fill(preview);
            var attached = Add<UI_LetterAttachment>(attachment);
            Example.Scenes.Fill(attached);
            // The mailbox object stays inactive until all its parts and fields are in place.
            GameObject go = Inactive("Mailbox");
            var receiver = Add<InputReceiver>(go);
            Example.Scenes.Fill(Add<AppearAnimation>(go));
            var box = Add<Mailbox>(go, "_worldTime", worldTime, "inbox", mail, "letterPrefab", letter, "mvAttachmentPrefab", attachment);
            Example.Scenes.Fill(box);
            var interact = new UnityEngine.Events.UnityEvent();
            // A persistent listener, as a scene would store it, so the receiver's interact event
            // opens the mailbox.
            UnityEditor.Events.UnityEventTools.AddVoidPersistentListener(interact, box.StartInteration);
            Set(receiver, "interactStartEvent", interact);
            // Activated last, so the mailbox wakes with every field set.
            go.SetActive(true);
            return box;
        }

        [Fact]
        public void C21_LettersAreUnlockedSentReadTakenAndSaved()
        {
            // The seeds prefab goes in content, so the attachments named "seeds" resolve to an
            // item the inventory can take.
            GameObject seeds = Prefab("Seeds", "seeds");
            content.Add(seeds);
            // The <event_starttime> placeholder is expected to be filled with the event's start,
            // 9:00.
            Strings("Villager", "letter_tournament_today,Fishing today from <event_starttime>!");
            LetterObject Letter(string id, string needs) => Asset<LetterObject>("id", id, "translateContent", false,
                "letter", new LetterBase { sender = "Mayor", contents = id, attachments = new[] { "seeds" } },
                "unlockConditions", new List<SettingCheck> { new SettingCheck { setting = needs, stringValue = "true" } });
            Mailbox box = null;
            // Day 2 with the town named, so only the welcome letter's condition holds at load.
            CoreAMenu.WriteSave("instance", "day", "2", "time", "480", "town_named", "true");
            Town(g =>
            {
                CalendarEvent tournament = Tournament();
                // The tournament's same-day letter comes from this villager, with the text key
                // added by Strings.
                tournament.letterSender = Villager("Fisher");
                tournament.letterContentSameDay = "letter_tournament_today";
                // The welcome letter needs town_named. The garden letter needs garden_open, which
                // is never set, and "thanks" needs "never".
                Example.Scenes.Set(mail, "taldelinLetters", new List<LetterObject> { Letter("welcome", "town_named"), Letter("garden", "garden_open"), Letter("thanks", "never") });
                TownHolds(g, () => box = Mailbox());
            });
            Assert.Equal(new[] { "welcome" }, mail.GetLetters().Select(l => l.id)); // spring day 3: the summer tournament is not on
            // 2 + 29 = 31, and the night's sleep moves to day 32, summer day 3, the tournament's
            // day.
            worldTime.SkipDays(29);
            worldTime.NextDay(true); // a night's sleep into summer day 3

            // Checking for new mail is expected to add the tournament letter for the day.
            mail.CheckForNew();
            game.SendLetter("garden");
            // Sending garden twice is expected to leave a single garden letter.
            game.SendLetter("garden");

            // The tournament letter's id is the event id followed by the day, here 32.
            Assert.Equal(new[] { "welcome", "fishing_tournament_32", "garden" }, mail.GetLetters().Select(l => l.id));
            Assert.Equal("Fishing today from 9:00!", mail.Find("fishing_tournament_32").contents);
            Assert.True(mail.newMail);

            // Interacting with the mailbox opens it, showing one preview for each of the three
            // letters.
            avatar.InteractWith(box.gameObject);
            UI_LetterPreview Preview(string id) => UnityEngine.Object.FindObjectsOfType<UI_LetterPreview>().First(p => p.letter.id == id);
            Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<UI_LetterPreview>().Length);
            // Clicking a preview shows that letter's contents in the message view.
            Preview("welcome").Clicked();
            Assert.Equal("welcome", box.transform.Find("mvMessageContent").GetComponent<TMPro.TextMeshProUGUI>().text);
            // Clicking the attachment gives the seeds to the player and empties the letter's
            // attachments.
            UnityEngine.Object.FindObjectOfType<UI_LetterAttachment>().Clicked();
            Preview("fishing_tournament_32").Clicked();
            // Deletes the letter open at the time, the tournament letter.
            box.Delete();
            // Saved, then loaded, so the checks below read what was written.
            saveManager.SaveAndCompress(mail);

            mail.Load();
            Assert.Equal(new[] { "welcome", "garden" }, mail.GetLetters().Select(l => l.id));
            Assert.True(mail.Find("welcome").read);
            Assert.Empty(mail.Find("welcome").attachments);
            Assert.Equal(new[] { "seeds" }, mail.Find("garden").attachments);
            // Only the welcome letter's seeds were taken. The garden letter still holds its own.
            Assert.Equal(1, inventory.GetCountByID("seeds"));
            AssertNoExceptions();
        }

        // ---- C15 quests, C16 story events ----

        [Fact]
        public void C15_ADialogCompletesAQuestStageTakingItemsAndGivingUnlocks()
        {
            // Both prefabs go in content, so the inventory can count and hand them out by guid.
            GameObject plank = Prefab("Plank", "plank"), hammer = Prefab("Hammer", "hammer");
            content.AddRange(new[] { plank, hammer });
            // Day 7 is spring day 8.
            Town(7);
            var stage = new QuestStage();
            // The stage is passed through Set with no pairs before its lists are filled.
            Set(stage);
            // The stage takes 3 planks, gives a hammer, sets a setting, unlocks a guid, triggers a
            // story event and shows a tutorial.
            stage.requiredObjectGUIDs.Add(new StringInt { key = "plank", value = 3 });
            stage.givenObjects.Add(new ObjectAmount(hammer, 1));
            stage.settingsChanges.Add(new SettingChange { settingName = "bridge_started", value = "true" });
            stage.unlockedGuids.Add("bridge_design");
            stage.narrativeEventTrigger = "hammer_given";
            stage.triggeredTutorial = Step("requestlist", "actionName", "interact");
            // The stage needs a friendship level of 1. The carpenter starts at 0.5, which is why
            // the first attempt fails.
            stage.levelRequirement = 1;
            // A second, empty stage follows, so completing the first leaves the quest at stage 1
            // rather than past its end.
            var quest = Asset<Quest>("worldTime", worldTime, "stages", new List<QuestStage> { stage, new QuestStage { requiredObjectGUIDs = new List<StringInt>() } });
            quest.name = "BridgeQuest";
            var quests = Asset<QuestList>("_fileName", "quests", "instanceSettings", settings, "_villagerManager", villagers, "quests", new List<Quest> { quest });
            // Loaded before the dialog, as the game would load quests from its file.
            quests.Load();
            VillagerData carpenter = Villager("Carpenter", 0.5f);
            inventory.Add("plank", 3);
            var (point, dialog) = Talk(carpenter, quests);

            var tooEarly = new DialogActionQuest("BridgeQuest", "complete_stage");
            Run(tooEarly.Perform(point, dialog)); // the carpenter is not yet friend enough
            Assert.Equal((DialogAction.Result.failed, 0), (tooEarly.result, quest.stage));

            // After two increases the carpenter is expected to be friend enough for the stage.
            carpenter.IncreaseRelationship("player");
            carpenter.IncreaseRelationship("player");
            Assert.True(new DialogConditionQuestCheck(DialogConditionQuestCheck.Type.can_complete, "BridgeQuest").Check(point, dialog.villager, avatar)); // a dialog's "quest:BridgeQuest:can_complete"
            var action = new DialogActionQuest("BridgeQuest", "complete_stage");
            Run(action.Perform(point, dialog));
            // Both the settings and the unlocks queue their changes, so both queues are processed
            // before checking.
            settings.ProcessQueue();
            a.unlocks.ProcessQueue();

            Assert.Equal(DialogAction.Result.succeeded, action.result);
            Assert.Equal(1, quest.stage);
            Assert.Equal(0, inventory.GetCountByID("plank"));
            Assert.Equal(1, inventory.GetCountByID("hammer"));
            Assert.Equal("true", settings.Get("bridge_started"));
            Assert.Equal("true", a.unlocks.Get("bridge_design"));
            Assert.Equal("8", settings.Get("pickaxe_complete_day")); // the story event the stage triggers
            Assert.Equal("Requests", Shown("Header")); // the tutorial it shows

            // Saves stage 1, resets it by hand, then loads, so a stage of 1 can only have come
            // from the file.
            saveManager.SaveAndCompress(quests);
            quest.stage = 0;
            quests.Load();
            Assert.Equal(1, quest.stage);
            AssertNoExceptions();
        }

        [Fact]
        public void C15_AStageGatedByDayStillChecksCompletedQuests()
        {
            // Day 5, compared below with the stage's day setting.
            Town(5);
            // A one-stage quest whose completion the gated stage checks.
            var first = Asset<Quest>("stages", new List<QuestStage> { new QuestStage() });
            var stage = new QuestStage();
            Set(stage);
            stage.unlocksOnDaySetting = "bridge_day";
            stage.completedQuestCheck.Add(first);
            var quest = Asset<Quest>("stages", new List<QuestStage> { stage });
            var quests = Asset<QuestList>("instanceSettings", settings, "_villagerManager", villagers);
            // Day 3 has passed by day 5, so only the unfinished first quest keeps the stage from
            // completing.
            settings.DoSet("bridge_day", "3");

            Assert.False(quests.IsCompletable(quest, avatar.gameObject));
            // Advancing past its only stage completes the first quest.
            first.AdvanceStage();
            Assert.True(quests.IsCompletable(quest, avatar.gameObject));
            // Day 6 is after the current day 5, so the stage fails again even though the first
            // quest is done.
            settings.DoSet("bridge_day", "6");
            Assert.False(quests.IsCompletable(quest, avatar.gameObject)); // day 5: not yet the stage's day
        }

        [Fact]
        public void C16_AGameEventTriggersAStoryEventOnceItsRequirementsPass()
        {
            GameEvent ev = null;
            Town(g => TownHolds(g, () =>
            {
                // The event waits 1 second, may trigger more than once, and triggers piece_packs
                // only while making_unlocked is 2.
                ev = Spawn<GameEvent>("MakerHint", "instanceSettings", settings, "startDelay", 1f, "narrativeEvent", "piece_packs", "allowMultipleTriggers", true,
                    "settingsRequirements", new List<SettingCheck> { new SettingCheck { setting = "making_unlocked", value = 2 } });
                // A trigger collider at (20, 0, 20) that the avatar can walk into.
                ev.transform.position = new Vector3(20, 0, 20);
                ev.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            }));
            NarrativeManager narrative = NarrativeManager.instance;
            // Counts the game events other than ev, so Events() is 1 while only ev exists and
            // grows with each new event.
            int others = UnityEngine.Object.FindObjectsOfType<GameEvent>().Length - 1;
            int Events() => UnityEngine.Object.FindObjectsOfType<GameEvent>().Length - others;
            void WalkIn()
            {
                // Moved far away and stepped one frame first, so moving onto the event registers
                // as entering its trigger.
                avatar.transform.position = new Vector3(-20, 0, -20);
                Host.Frame();
                avatar.transform.position = ev.transform.position;
                // The condition is never true, so this runs 120 steps, enough for the 1 second
                // start delay.
                Host.RunUntil(() => false, 120);
            }

            Host.RunUntil(() => false, 120);
            // The walk-in checks below are the first to meet the requirement.
            Assert.Equal(1, Events()); // the level load's check: making not yet unlocked, nothing happens

            settings.DoSet("making_unlocked", "2");
            WalkIn();
            settings.ProcessQueue();
            // The story event is expected to add one game event and mark piece_packs as
            // introduced.
            Assert.Equal(2, Events());
            Assert.Equal("true", settings.Get("introduced_piece_packs"));

            WalkIn();
            // The event may trigger again, but the story event is expected to act only once.
            Assert.Equal(2, Events()); // the packs are introduced only once

            // An unknown id is expected to be logged rather than thrown.
            narrative.TriggerEvent("no_such_event", ev.gameObject);
            Assert.Contains("Could not trigger narrative event with id: no_such_event", log.ToString());
            AssertNoExceptions();
        }

        // ---- C22 tutorials ----

        // The start's tutorial prefab the GameManager spawned.
        static TutorialManager Tutorials() => TutorialManager.instance;

        // A tutorial step naming the start's texts of the given tutorial.
        static TutorialStep Step(string id, params object[] kv) =>
            Asset<TutorialStep>(new object[] { "tutorialID", id, "headerLocID", "tutorial_" + id + "_header", "messageLocID", "tutorial_" + id + "_message", "dontTakeInteractFocus", true }.Concat(kv).ToArray());

        // The town holding a game event that shows the tutorial as the level loads.
        void TutorialEvent(TutorialStep step) => Town(g => TownHolds(g, () => Spawn<GameEvent>("Tutorial", "instanceSettings", settings, "startDelay", 0f, "triggerTutorial", step)));

        // Holds a button of the player's down for a frame.
        void Press(string action)
        {
            // The button is held for one frame and released on the next, so it counts as a single
            // press.
            avatar.rewiredPlayer.SetButton(action, true);
            Host.Frame();
            avatar.rewiredPlayer.SetButton(action, false);
            Host.Frame();
        }

        // What the tutorial panel's text part shows.
        static string Shown(string part) => Tutorials().GetComponentInChildren<Canvas>(true).transform.Find(part).GetComponent<TMPro.TextMeshProUGUI>().text;

        [Fact]
        public void C22_TheBackpacksFirstOpeningShowsItsTutorialUntilConfirmed()
        {
            Town();
            // With fishing unlocked, the first backpack press is expected to show the collection
            // book tutorial.
            settings.DoSet("fishing_unlocked");
            TutorialManager tutorials = Tutorials();
            var canvas = tutorials.GetComponentInChildren<Canvas>(true);

            Press("backpack");
            Assert.True(canvas.enabled && tutorials.showingTutorial);
            Assert.Equal(("Collection book", "The fish and insects you catch are recorded in your collection book."), (Shown("Header"), Shown("Message")));
            // A confirm right after the tutorial appears is ignored. The test waits 20 steps
            // before confirming again.
            Press("confirm"); // too soon to skip
            Assert.True(canvas.enabled);
            Host.RunUntil(() => false, 20);
            Press("confirm");
            settings.ProcessQueue();
            Assert.False(canvas.enabled || tutorials.showingTutorial);
            // Confirming completes the tutorial and records it in its setting once the queue is
            // processed.
            Assert.Equal("true", settings.Get("tutorial_collectionbook_complete"));

            // Cancel closes the backpack, so the next press opens it anew.
            Press("cancel");
            Press("backpack"); // the collection book's is shown once only: the item menu's turn
            Assert.Equal("Item menu", Shown("Header"));
            AssertNoExceptions();
        }

        [Fact]
        public void C22_ATutorialShowsItsButtonAndGoesOnToItsNextStepUntilItsSetting()
        {
            // The second step waits for backpack_opened instead of a confirm and takes input
            // focus.
            TutorialStep second = Step("popupmenu", "hideOnSettingChange", "backpack_opened", "dontTakeInteractFocus", false);
            // The first step shows the backpack button, sits at the bottom of the screen and sets
            // backpack_tutorial_seen.
            TutorialEvent(Step("collectionbook", "nextStep", second, "bottomScreen", true, "actionName", "backpack", "dontTakeInteractFocus", false,
                "changeOnComplete", new SettingChange { settingName = "backpack_tutorial_seen" }));
            TutorialManager tutorials = Tutorials();
            var canvas = tutorials.GetComponentInChildren<Canvas>(true);
            settings.ProcessQueue();
            Assert.True(canvas.enabled && tutorials.showingTutorial);
            Assert.Equal("Collection book", Shown("Header"));
            Assert.True(canvas.transform.Find("ActionIcon").gameObject.activeSelf);
            // bottomScreen anchors the panel at the bottom centre, (0.5, 0).
            Assert.Equal(new Vector2(0.5f, 0f), canvas.transform.Find("Panel").GetComponent<RectTransform>().anchorMin);
            // The step's setting change is already applied when it is shown, before it is
            // confirmed.
            Assert.Equal("true", settings.Get("backpack_tutorial_seen"));

            Host.RunUntil(() => false, 20);
            Press("confirm");
            Assert.Equal("Item menu", Shown("Header"));
            // The next step names no action, so the button icon is hidden.
            Assert.False(canvas.transform.Find("ActionIcon").gameObject.activeSelf);
            Host.RunUntil(() => false, 20);
            Press("confirm"); // this step waits for its setting instead
            Assert.Equal("Item menu", Shown("Header"));

            // Setting backpack_opened, then a frame, hides the second step and completes the whole
            // tutorial.
            settings.DoSet("backpack_opened");
            Host.Frame();
            settings.ProcessQueue();
            Assert.False(canvas.enabled || tutorials.showingTutorial);
            Assert.Equal("true", settings.Get("tutorial_collectionbook_complete"));
            AssertNoExceptions();
        }

        /// <summary>
        /// An action in killOnActions completes the tutorial, so its setting becomes "true". One in
        /// closeActions only closes it, so the setting stays unset and Get gives "null".
        /// </summary>
        [Theory]
        [InlineData("killOnActions", "true")]
        [InlineData("closeActions", "null")]
        public void C22_AnActionEndsATutorial(string list, string completed)
        {
            TutorialEvent(Step("collectionbook", list, new List<string> { "fish_caught" }));
            TutorialManager tutorials = Tutorials();
            // An action not named by the step leaves the tutorial showing.
            tutorials.Message("bait_used");
            Assert.True(tutorials.showingTutorial);
            tutorials.Message("fish_caught");
            settings.ProcessQueue();
            Assert.False(tutorials.showingTutorial);
            Assert.Equal(completed, settings.Get("tutorial_collectionbook_complete"));
        }

        // ---- C24 audio ----

        [Fact]
        public void C24_AudioFollowsTheLevelsSoundsAndVolumes()
        {
            Town();
            // A location with one audio bank, an ambience event named after it, and a music index.
            GameLocationData Place(string name, int music)
            {
                var place = Asset<GameLocationData>("audioBanks", new List<string> { name }, "ambientTrack", "event:/Ambience/" + name, "musicIndex", music);
                place.name = name;
                return place;
            }
            GameLocationData town = Place("Town", 1), shop = Place("Shop", 2);
            // Written to the game settings, so LoadVolumes below has a master volume of 0.5 to
            // apply.
            a.gameSettings.DoSet("volume_master", "0.5");
            var audio = UnityEngine.Object.FindObjectOfType<AudioManager>();
            // Takes the last valid instance playing that event path, the one started most
            // recently.
            FMOD.Studio.PLAYBACK_STATE State(string path) { FMODUnity.RuntimeManager.Instances.Last(i => i.isValid() && EventPath(i) == path).getPlaybackState(out var st); return st; }
            float Param(string name) { FMODUnity.RuntimeManager.StudioSystem.getParameterByName(name, out float v); return v; }

            // Loading a level is expected to load its bank, play the music and its ambience, and
            // set MusicIndex to its index.
            audio.LevelLoaded(town);
            Assert.True(FMODUnity.RuntimeManager.HasBankLoaded("Town"));
            Assert.Equal(FMOD.Studio.PLAYBACK_STATE.PLAYING, State("event:/Music/Main"));
            Assert.Equal(FMOD.Studio.PLAYBACK_STATE.PLAYING, State("event:/Ambience/Town"));
            Assert.Equal(1f, Param("MusicIndex"));

            // Leaving for the shop unloads the town's bank and resets MusicIndex to 0 before the
            // shop is loaded.
            audio.LevelExit(shop);
            Assert.False(FMODUnity.RuntimeManager.HasBankLoaded("Town"));
            Assert.Equal(0f, Param("MusicIndex"));
            audio.LevelLoaded(shop);
            Assert.True(FMODUnity.RuntimeManager.HasBankLoaded("Shop"));
            Assert.False(FMODUnity.RuntimeManager.HasBankLoaded("Town"));
            Assert.Equal(2f, Param("MusicIndex"));

            // A sound played for an object is expected to be stopped and released when that
            // object's audio is stopped.
            FMOD.Studio.EventInstance bell = audio.PlaySound("event:/Shop/Bell", avatar.gameObject);
            bell.getPlaybackState(out var ringing);
            Assert.Equal(FMOD.Studio.PLAYBACK_STATE.PLAYING, ringing);
            audio.StopAudioFor(avatar.gameObject);
            Assert.False(bell.isValid());

            audio.LoadVolumes();
            // The master VCA is expected to get the 0.5 from the game settings.
            FMODUnity.RuntimeManager.GetVCA("vca:/Master").getVolume(out float master, out _);
            Assert.Equal(0.5f, master);
            AssertNoExceptions();
        }

        /// <summary>
        /// Reads an event instance's path through its description, to find instances by path.
        /// </summary>
        static string EventPath(FMOD.Studio.EventInstance i) { i.getDescription(out var d); d.getPath(out string p); return p; }

        // ---- C25 content lookup of player designs ----

        [Fact]
        public void C25_APlayerDesignIsFoundLoadedFromItsFileAndWiped()
        {
            // The plank is in content, so the design's ingredients resolve to this prefab.
            GameObject plank = Prefab("Plank", "plank");
            content.Add(plank);
            Town();
            var design = new WUserCreatedObject();
            design.data.customName = "Stool";
            design.data.recipe = new[] { new WObjectIngredientData { guid = "plank" }, new WObjectIngredientData { guid = "plank" } };
            // SaveToFile returns the path of the file it wrote.
            string file = design.SaveToFile();
            // A 4 × 2 PNG beside the design file, with the same name and another extension, as its
            // thumbnail.
            File.WriteAllBytes(System.IO.Path.ChangeExtension(file, ".wobt"), new Texture2D(4, 2).EncodeToPNG());
            ContentManager manager = ContentManager.manager;

            // Searching an unknown guid is expected to build a template from the player's file.
            GameObject template = manager.Search(design.guid);

            Assert.Equal(ContentManager.manager.playerContentPath + design.guid + ".wob", file);
            var item = template.GetComponent<ItemBase>();
            Assert.Equal((design.guid, "Stool", true, true), (item.guid, item.customName, item.playerCreation, item.templateObject));
            // Two plank ingredients are expected to become a single cost of 2 planks.
            Assert.Equal((plank, 2), (item.costs.Single().item, item.costs.Single().amount));
            Assert.Equal((4, 2), (item.thumbnail.width, item.thumbnail.height));
            Assert.Equal("Stool", manager.customContentLookup.Find(design.guid).data.customName);
            // A second search returns the same template instead of loading the file again.
            Assert.Same(template, manager.Search(design.guid));
            // Searching with an instance of a prefab returns the prefab itself.
            Assert.Same(plank, manager.Search(UnityEngine.Object.Instantiate(plank)));
            Assert.Null(manager.Search("no_such_design"));
            // The inventory accepts the design's guid as an item once the template exists.
            Assert.True(inventory.Add(design.guid));
            Assert.Equal(1, inventory.GetCountByID(design.guid));

            // Wipe clears the player designs. After a frame the template is destroyed and the
            // lookup entry is gone.
            manager.Wipe();
            Host.Frame();
            Assert.False(template);
            Assert.Null(manager.customContentLookup.Find(design.guid));
            Assert.NotNull(manager.Search(design.guid)); // loaded again from the file
            AssertNoExceptions();
        }

        [Fact]
        public void C25_ASecondContentManagerLeavesTheFirstInCharge()
        {
            Town();
            ContentManager first = ContentManager.manager;
            // A second manager woken in the same scene as the first.
            Spawn<ContentManager>("ContentManager", "taldelinContentlookup", Asset<ContentLookup>(), "customContentLookup", Asset<CustomContentLookup>(), "blueprints", List());
            Host.Frame();
            // After a frame the first remains the manager and the second is gone.
            Assert.Same(first, ContentManager.manager);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<ContentManager>());
        }

        // ---- C23 pause ----

        // The menus' cursor and event system.
        // The town's cursor.
        static GameCursor Cursor() => UnityEngine.Object.FindObjectOfType<GameCursor>();

        [Fact]
        public void C23_ThePauseMenuStopsTimeAndSoundUntilClosed()
        {
            Town();
            TutorialManager tutorials = Tutorials();
            GameCursor cursor = Cursor();
            // A tutorial that the pause menu's opening action closes.
            tutorials.ShowStep(Step("walk", "closeActions", new List<string> { "pause_menu_opened" }));
            // The master bus's pause flag shows whether game sound is paused.
            bool Paused() { FMODUnity.RuntimeManager.GetBus("bus:/").getPaused(out bool p); return p; }

            // Pause opens the menu and makes it the avatar's current interaction.
            Example.Program.Press("pause");
            var menu = UnityEngine.Object.FindObjectOfType<InGameMenu>();
            Assert.Same(menu.gameObject, avatar.currentInteractObject);
            // Time stops only after some frames, so the test waits up to 60 steps.
            Host.RunUntil(() => Time.timeScale == 0f, 60);

            Assert.Equal(0f, Time.timeScale);
            Assert.True(Paused());
            Assert.True(cursor.visible);
            Assert.False(tutorials.showingTutorial); // the open menu closes the tutorial step

            // Cancel closes the menu at once, restoring time, sound, the hidden cursor and the
            // avatar as its own interaction.
            Example.Program.Press("cancel");
            Assert.Equal(1f, Time.timeScale);
            Assert.False(Paused());
            Assert.False(cursor.visible);
            Assert.Same(avatar.gameObject, avatar.currentInteractObject);
            Assert.False(menu);
            Example.Program.Press("pause");
            // The test waits 40 steps so the reopened menu accepts input.
            Host.RunUntil(() => false, 40);
            Example.Program.Press("confirm"); // Resume, the button selected first
            Assert.False(UnityEngine.Object.FindObjectOfType<InGameMenu>());
            Assert.Equal(1f, Time.timeScale);
            AssertNoExceptions();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void C23_QuittingSavesTheTownThenLeavesForTheTitleOrTheDesktop(bool toDesktop)
        {
            // Settings as the game's settings file would hold them, including the English
            // language.
            Example.Scenes.WriteSettings("1280x720", "English", "01");
            Example.GameAssets a = Example.Program.Boot();
            // Two confirms at the title menu lead on to the appearance screen, which the test
            // waits for up to 600 steps.
            Example.Program.WaitForMenu();
            Example.Program.Press("confirm");
            Example.Program.Press("confirm");
            Host.RunUntil(() => UnityEngine.Object.FindObjectOfType<UI_Appearance>(), 600);
            // Closing the appearance screen is expected to take the player into the town.
            Example.Program.Click(UnityEngine.Object.FindObjectOfType<UI_Appearance>().transform.Find("CloseButton").gameObject);
            Assert.True(Example.Program.WaitForTown());
            // The player is kept, so the test can check it is destroyed on the way back to the
            // title.
            Avatar player = Avatar.player0;
            Example.Program.Press("pause");
            Host.RunUntil(() => Time.timeScale == 0f, 60);
            // Further steps after time stops, so the menu's buttons accept clicks.
            Host.RunUntil(() => false, 40);
            var menu = UnityEngine.Object.FindObjectOfType<InGameMenu>();

            if (toDesktop)
            {
                Example.Program.Click(menu.transform.Find("MainPanel/Quit").gameObject);
                // Quitting to the desktop is detected by the message it writes to the log.
                Assert.True(Host.RunUntil(() => log.ToString().Contains("Application.Quit"), 60));
            }
            else
            {
                Example.Program.Click(menu.transform.Find("MainPanel/QuitToTitle").gameObject);
                // Back at the title, the town's menu is gone and time runs again.
                Assert.True(Host.RunUntil(() => UnityEngine.Object.FindObjectOfType<MainMenu>() && !UnityEngine.Object.FindObjectOfType<InGameMenu>(), 600));
                Assert.Equal(1f, Time.timeScale);
                Assert.False(player);
            }
            // Either way out, the town's settings and villagers are expected to have been saved
            // first, along with the town file.
            Assert.True(a.instanceSettings.saveFileExists && a.villagerManager.saveFileExists);
            Assert.True(File.Exists(Globals.savePath + "town.ghkl"));
        }
    }
}
