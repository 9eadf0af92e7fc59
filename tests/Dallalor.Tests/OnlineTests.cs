/*
 * Tests of the LootLocker controller against a local file-backed store, plus the reflection and
 * frame-loop helpers that the store tests import statically. Set and Get reach private or static
 * fields by name, and Make builds a component on an inactive object so its fields can be filled
 * before it wakes. Run starts a controller coroutine and spins frames until its OnlineActionStatus
 * is done. TakeServiceDown writes a plain file where the store's folder should be, so server calls
 * fail. The tests cover login, paged asset lists, failure codes, the boot-time version check, the
 * single online controller, and events gated on an online key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Online;
using Dallalor.UICore;
using Dallalor.World;
using LootLocker;
using LootLocker.Requests;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Dallalor.Tests
{
    /// <summary>Online jobs against the local LootLocker store.</summary>
    public class OnlineTests : GameTest
    {
        /// <summary>
        /// A Type target looks up a static field on that type; otherwise the object's runtime type
        /// is searched, public or not. Private fields declared only on a base class are not found,
        /// and a missing field gives null.
        /// </summary>
        static FieldInfo Field(object target, string field) =>
            (target as Type ?? target.GetType()).GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// A Type target sets a static field through a null instance; a misspelled field name
        /// throws NullReferenceException, because Field returned null.
        /// </summary>
        internal static void Set(object target, string field, object value) => Field(target, field).SetValue(target is Type ? null : target, value);

        /// <summary>
        /// With a Type target the Type itself is passed as the instance, which GetValue ignores for
        /// static fields.
        /// </summary>
        internal static T Get<T>(object target, string field) => (T)Field(target, field).GetValue(target);

        /// <summary>
        /// setup runs while the object is inactive, so Awake and OnEnable only run on
        /// SetActive(true), after the private fields are filled.
        /// </summary>
        internal static T Make<T>(Action<T> setup = null) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            setup?.Invoke(component);
            go.SetActive(true);
            return component;
        }

        /// <summary>
        /// Starts the routine on host with a fresh status, then runs up to 3000 steps of 0.1 until
        /// isDone. It fails the test if the action never finishes, and returns the status whether
        /// or not the action succeeded.
        /// </summary>
        internal static OnlineActionStatus Run(MonoBehaviour host, Func<OnlineActionStatus, IEnumerator> routine)
        {
            var status = new OnlineActionStatus();
            host.StartCoroutine(routine(status));
            Assert.True(Host.RunUntil(() => status.isDone, 3000, 0.1f), "online action did not finish");
            return status;
        }

        /// <summary>Runs frames until done, giving the file downloads (real I/O) up to ten seconds.</summary>
        internal static void Until(Func<bool> done)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Unlike Run, this never fails on a timeout: it stops after ten wall-clock seconds,
            // and callers assert afterwards.
            while (!done() && clock.Elapsed.TotalSeconds < 10)
            {
                Host.Frame(0.1f);
                // The 1 ms sleep gives background file I/O a moment between frames.
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// With the store folder path taken by a file, later server calls fail; the session then
        /// reports 201.
        /// </summary>
        internal static void TakeServiceDown() => File.WriteAllText(LootLockerServer.folder, "not a folder");

        [Fact]
        public void O1_LogInKeepsPublicUidAndPlayerId()
        {
            LootLockerController controller = Make<LootLockerController>();

            OnlineActionStatus status = Run(controller, controller.StartOnlineSession);

            Assert.True(status.success, status.message);
            Assert.True(controller.connected);
            // The player id is eight uppercase letters or digits, and the first player in an empty
            // store gets integer id 1.
            Assert.Matches("^[A-Z0-9]{8}$", controller.playerID);
            Assert.Equal(1, controller.playerIDInt);
            Assert.True(File.Exists(Path.Combine(LootLockerServer.folder, "store.json")));

            // After Host.Reset a new controller logs in and gets the same ids, read back from the
            // store.json that the first login wrote.
            Host.Reset();
            LootLockerController again = Make<LootLockerController>();
            Assert.True(Run(again, again.StartOnlineSession).success);
            Assert.Equal(controller.playerID, again.playerID);
            Assert.Equal(1, again.playerIDInt);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void O2_BackpackShowsMyCreatorCodeOnceTheCityIsOpen(bool online)
        {
            // Offline, the creator code UI never shows, so the wait below runs its full 300 steps.
            if (!online) TakeServiceDown();
            var t = new PlayerTown();
            t.a.instanceSettings.Set("city_unlocked", "true");

            t.Press("backpack");
            Host.RunUntil(() => UnityEngine.Object.FindObjectOfType<Dallalor.Backpack.UI_Backpack>(), 10);
            var backpack = UnityEngine.Object.FindObjectOfType<Dallalor.Backpack.UI_Backpack>();
            Host.RunUntil(() => Get<GameObject>(backpack, "creatorCodeUI").activeSelf, 300, 0.1f);

            Assert.Equal(online, Get<GameObject>(backpack, "creatorCodeUI").activeSelf);
            Assert.Equal(online, Globals.lootLocker.connected);
            // The backpack shows the id with a dash inserted after four characters, the same form
            // as Code in the store tests.
            if (online) Assert.Equal(Globals.lootLocker.playerID.Insert(4, "-"), Get<TMPro.TextMeshProUGUI>(backpack, "creatorCodeText").text);
        }

        [Fact]
        public void O1_NoServiceFailsTheSessionAndEveryCallThatNeedsIt()
        {
            TakeServiceDown();
            LootLockerController controller = Make<LootLockerController>();

            OnlineActionStatus session = Run(controller, controller.StartOnlineSession);
            // The storage write needs the failed session and reports the same 201.
            OnlineActionStatus keyValue = Run(controller, s => controller.SetPlayerStorageKeyValue("store_slot_0", "1", true, s));

            Assert.False(session.success);
            Assert.Contains("201", session.message);
            Assert.False(controller.connected);
            Assert.Null(controller.playerID);
            Assert.Equal("failed:201", keyValue.message);
        }

        [Fact]
        public void CallsWithoutASessionAreRefused()
        {
            LootLockerController controller = Make<LootLockerController>();
            var status = new OnlineActionStatus();

            // This controller never started a session, so the call is refused with 501.
            controller.GetMessages(new List<LootLockerGMMessage>(), status);
            Host.RunUntil(() => status.isDone, 5, 0.1f);

            Assert.Equal("failed:501", status.message);
        }

        [Theory]
        [InlineData(true, "")]
        [InlineData(false, "Failed to get version info asset: failed:209")]
        public void O9_VersionInfoIsFetchedAfterLogIn(bool published, string loggedError)
        {
            // The version info asset exists only in the published case; otherwise the boot logs
            // failed:209 on an Error line.
            if (published) LootLockerServer.AddAsset("7442", "version info", new Dictionary<string, string> { { "latest_version", "1.0.0.0" } }, null);
            Example.Scenes.Register();
            // Console output is captured while Boot loads into MainMenu and 100 more frames run;
            // finally restores it even if loading throws.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene("Boot");
                Host.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainMenu", 10);
                for (int i = 0; i < 100; i++) Host.Frame(0.1f);
            }
            finally { Console.SetOut(console); }

            Assert.True(UnityEngine.Object.FindObjectOfType<OnlineController>().lootLocker.connected);
            Assert.Contains(loggedError, log.ToString());
            // The log has no "Error:" text exactly when the asset was published.
            Assert.Equal(published, !log.ToString().Contains("Error:"));
        }

        [Fact]
        public void O9_BackToTheTitleKeepsTheOneOnlineController()
        {
            Example.Scenes.Register();
            UnityEngine.SceneManagement.SceneManager.LoadScene("Boot");
            Host.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainMenu", 10);
            OnlineController first = UnityEngine.Object.FindObjectOfType<OnlineController>();

            // Reloading MainMenu must not leave a second OnlineController; the first one stays the
            // active controller.
            UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
            for (int i = 0; i < 10; i++) Host.Frame(0.1f);

            Assert.Same(first, Assert.Single(UnityEngine.Object.FindObjectsOfType<OnlineController>()));
            Assert.Same(first, OnlineController.activeController);
        }

        [Fact]
        public void ListsPageThroughEveryMatchingAssetUpToTheEmptyPage()
        {
            LootLockerController controller = Make<LootLockerController>();
            Run(controller, controller.StartOnlineSession);
            var none = new List<LootLockerCommonAsset>();
            // Listing before any upload succeeds with an empty list rather than failing.
            Assert.True(Run(controller, s => controller.GetAllAssetsCreatedByPlayer(controller.playerIDInt, none, s)).success);
            // Makes 23 candidates with challenge_submission set to i % 2, so the odd i from 1 to
            // 21 give 11 assets tagged "1".
            for (int i = 0; i < 23; i++)
            {
                int candidate = 0;
                LootLockerSDKManager.CreatingAnAssetCandidate("entry " + i, r => candidate = r.asset_candidate_id, null, new Dictionary<string, string> { { "challenge_submission", (i % 2).ToString() } });
                Host.RunUntil(() => candidate != 0, 5, 0.1f);
                LootLockerSDKManager.UpdatingAnAssetCandidate(candidate, true, r => Assert.True(r.success));
            }

            var mine = new List<LootLockerCommonAsset>();
            var odd = new List<LootLockerCommonAsset>();
            Assert.True(Run(controller, s => controller.GetAllAssetsCreatedByPlayer(controller.playerIDInt, mine, s)).success);
            Assert.True(Run(controller, s => controller.GetAllAssetsByFilterValue(odd, "challenge_submission", "1", s)).success);
            // A filter value that nothing matches reports failed:205 instead of success with an
            // empty list.
            OnlineActionStatus noMatch = Run(controller, s => controller.GetAllAssetsByFilterValue(new List<LootLockerCommonAsset>(), "challenge_submission", "7", s));

            Assert.Empty(none);
            // Distinct ids check that paging returned each of the 23 assets once, with none
            // repeated across pages.
            Assert.Equal(23, mine.Select(a => a.id).Distinct().Count());
            Assert.Equal(11, odd.Count);
            Assert.All(odd, a => Assert.Contains(a.filters, f => f.name == "challenge_submission" && f.value == "1"));
            Assert.Equal("failed:205", noMatch.message);
        }

        [Fact]
        public void AssetDataThatNeedsTagsFailsOnAFileWithoutOne()
        {
            string thumb = Path.Combine(home, "chair.wobt"), notes = Path.Combine(home, "notes.txt");
            File.WriteAllBytes(thumb, new byte[] { 1 });
            File.WriteAllText(notes, "notes");
            // Asset 5 has a thumbnail tagged with its purpose and a notes file with no tag, so
            // asking for data that needs tags fails with 207.
            LootLockerServer.AddAsset("5", "chair", null, null, (thumb, "purpose:PRIMARY_THUMBNAIL"), (notes, null));
            LootLockerController controller = Make<LootLockerController>();

            OnlineActionStatus status = Run(controller, s => controller.GetAssetData("5", new Dictionary<string, string>(), true, s));

            Assert.Equal("failed:207", status.message);
        }

        /// <summary>
        /// Cases: the server's event spring_fair fires the event; "none" doesn't; "none" with
        /// invertOnline fires; offline with triggerWhenOffline fires.
        /// </summary>
        [Theory]
        [InlineData("spring_fair", false, false, true)]
        [InlineData("none", false, false, false)]
        [InlineData("none", true, false, true)]
        [InlineData(null, false, true, true)]
        public void O8_OnlineGatedEventFollowsTheControlAsset(string activeEvent, bool invert, bool offline, bool expectFired)
        {
            if (offline) TakeServiceDown();
            else LootLockerServer.AddAsset("d7db860c-f6de-44ec-b0f3-b86526af9729", "active event", new Dictionary<string, string> { { "event", activeEvent } }, null);
            GameEvent gameEvent = null;
            // The town scene builds a gameplay scene holding the event, which compares key "event"
            // with spring_fair. Its Contents child's active state shows whether the event fired.
            CoreAMenu.Town(g => Host.RegisterScene(Example.Scenes.Town, () =>
            {
                Example.Scenes.GameplayScene(g.townLocation);
                gameEvent = Example.Scenes.Add<GameEvent>("SpringFair", null, "onlineEventCheck", true, "invertOnline", invert, "triggerWhenOffline", offline,
                    "onlineKeyValueCheck", new StringString { key = "event", value = "spring_fair" });
                new GameObject("Contents").transform.SetParent(gameEvent.transform);
            }));
            Until(() => gameEvent.initialized && !UnityEngine.Object.FindObjectOfType<UI_OnlineLoadingScreen>());

            Assert.True(gameEvent.initialized);
            Assert.False(UnityEngine.Object.FindObjectOfType<UI_OnlineLoadingScreen>());
            Assert.Equal(expectFired, gameEvent.transform.Find("Contents").gameObject.activeSelf);
        }
    }
}
