/*
 * Tests for the player store, the creator-code elevator, keeping designs by mail and the weekly
 * contest hall, run against the local LootLocker store inside the hosted frame loop. Each helper
 * builds a UI component on an inactive object, fills its private fields by reflection through the
 * statically imported Set and Get, and then lets frames run. Designs and patterns are first saved
 * to the player content folder and then loaded back through the custom content lookup, so uploads
 * read real files. Another player is simulated by taking the server session under a second id,
 * publishing an asset into that player's store slot 0, and then handing the session back. Tests
 * wait for the loading screen to vanish or an error to appear, then check slot labels, storage
 * keys and kept files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dallalor.Backpack;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Online;
using Dallalor.Player;
using Dallalor.UICore;
using LootLocker;
using LootLocker.Requests;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;
using static Dallalor.Tests.OnlineTests;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Tests
{
    /// <summary>Uploading to a store, browsing a store and keeping a design, challenges and the contest hall.</summary>
    public class OnlineStoreTests : GameTest
    {
        /// <summary>
        /// Shared controller from Globals; supplies the player's id and runs the storage and asset
        /// queries the assertions read.
        /// </summary>
        readonly LootLockerController lootLocker;
        readonly Avatar player;
        /// <summary>
        /// xUnit builds a fresh instance for each test, so each test gets its own town, whose
        /// avatar and inventory take the items to upload.
        /// </summary>
        readonly PlayerTown town;

        public OnlineStoreTests()
        {
            town = new PlayerTown();
            Loc.LoadLanguages();
            // English is chosen so that shown texts such as "Empty slot" and the error messages
            // compare against the English strings asserted below.
            Loc.SwitchLanguage(SupportedLanguages.English);
            player = town.avatar;
            lootLocker = Globals.lootLocker;
        }

        /// <summary>
        /// Puts the message text on the same object as UI_OnlineError, which is where ShownError
        /// reads it. The appear animation gets a scale target and a linear 0→1 curve so the popup
        /// can animate without a scene.
        /// </summary>
        static GameObject ErrorPrefab()
        {
            GameObject prefab = Host.CreatePrefab("Error");
            var error = prefab.AddComponent<UI_OnlineError>();
            Set(error, "messageText", prefab.AddComponent<TextMeshProUGUI>());
            var appear = prefab.AddComponent<AppearAnimation>();
            Set(appear, "scaleObject", new GameObject("Scale").AddComponent<RectTransform>());
            Set(appear, "scaleCurve", AnimationCurve.Linear(0, 0, 1, 1));
            return prefab;
        }

        /// <summary>
        /// Text of the first error popup found, or null when none exists. Tests treat null as "no
        /// error shown", and they poll until it is non-null to learn that an online action failed.
        /// </summary>
        static string ShownError() => UnityEngine.Object.FindObjectOfType<UI_OnlineError>()?.GetComponent<TextMeshProUGUI>().text;

        /// <summary>A design of the player's made from a chair blueprint, as the designer saves it.</summary>
        GameObject Design(string name, float timeSpent, bool downloaded = false, string originalCreator = "")
        {
            // Registers a furniture item carrying a chair MakerBlueprint only when bp_chair is not
            // yet in the content lookup, so repeated Design calls don't add it twice.
            if (!ContentManager.manager.taldelinContentlookup.Find("bp_chair"))
                town.Item<PlaceableItem>("bp_chair", "type", Item.Type.Furniture, "variant", "object").AddComponent<Dallalor.Maker.MakerBlueprint>().id = "bp_chair";
            // The fields set here are the ones the refusal cases vary: name, time spent,
            // downloaded flag and original creator.
            var design = new WUserCreatedObject();
            design.data.blueprint = "bp_chair";
            design.data.customName = name;
            design.data.timeSpent = timeSpent;
            design.data.downloadedItem = downloaded;
            design.data.originalCreator = originalCreator;
            // Passing uploads use V0_5_05; the "Old design" case instead uses a pattern with
            // Version.NotSet.
            design.data.version = WUserCreation.Version.V0_5_05;
            design.data.recipe = new WObjectIngredientData[0];
            // A single triangle with matching normals and uvs, plus one wood submesh, so the saved
            // object has real geometry to load.
            design.data.mesh = new WOBJMesh
            {
                vertices = new[] { new float3(0, 0, 0), new float3(1, 0, 0), new float3(0, 1, 0) },
                normals = new[] { new float3(0, 0, 1), new float3(0, 0, 1), new float3(0, 0, 1) },
                uvs = new[] { new float2(0, 0), new float2(1, 0), new float2(0, 1) },
                colors = new float3[0],
                subMeshes = new[] { new WOBJSubmesh { materialName = "wood", triangles = new[] { 0, 1, 2 } } }
            };
            string path = design.SaveToFile();
            // The thumbnail goes beside the saved file with the .wobt extension, the same pair the
            // keep test expects for kept designs.
            File.WriteAllBytes(Path.ChangeExtension(path, ".wobt"), new Texture2D(4, 4).EncodeToPNG());
            // Reloads the saved design by guid and returns Item2, the GameObject that the
            // inventory and the upload work with.
            return ContentManager.manager.customContentLookup.LoadCustomObject(design.guid, false).Item2;
        }

        /// <summary>
        /// Formats an id as a creator code: the first four characters, a dash, then the next four,
        /// so ABCD1234 becomes ABCD-1234.
        /// </summary>
        static string Code(string uid) => uid.Substring(0, 4) + "-" + uid.Substring(4, 4);

        static bool Ready(UI_ChallengeUploader uploader) =>
            Get<bool>(uploader, "ready");

        /// <summary>
        /// Reads a text field of one slot in the shop's private itemLocations list; an index beyond
        /// the slot count throws.
        /// </summary>
        static string SlotText(OnlineShopController shop, int slot, string field)
        {
            return Get<TextMeshProUGUI>(Get<List<OnlineShopItemLocation>>(shop, "itemLocations")[slot], field).text;
        }

        /// <summary>
        /// Saves a 4×4 floor pattern filled with 16 red pixels (one per pixel) and 120 seconds of
        /// time spent, then loads it back the same way Design does.
        /// </summary>
        static GameObject Pattern(string name, WUserCreation.Version version)
        {
            var pattern = new WUserPattern(4, 4);
            pattern.SetPixels(Enumerable.Repeat(Color.red, 16).ToArray());
            pattern.customName = name;
            pattern.timeSpent = 120;
            pattern.area = (int)PatternType.Floor;
            pattern.data.version = version;
            pattern.Save();
            return ContentManager.manager.customContentLookup.LoadCustomPattern(pattern.guid, false).Item2;
        }

        /// <summary>
        /// Builds a shop in the named mode with the given number of slots. It also makes a store
        /// info panel with one thumbnail per slot, and catalog actions wired to the example mail
        /// inbox. Every slot gets its own UI objects but all share one floor preview. One frame
        /// runs before returning so the shop can begin loading.
        /// </summary>
        OnlineShopController Shop(string mode, int slots)
        {
            MailInbox mailInbox = Example.Scenes.Assets.mailInbox;
            var locations = new List<OnlineShopItemLocation>();
            GameObject floor = Host.CreatePrefab("Floor");
            floor.AddComponent<MeshRenderer>();
            for (int i = 0; i < slots; i++)
                locations.Add(Make<OnlineShopItemLocation>(l =>
                {
                    Set(l, "ui", new GameObject("ItemUI"));
                    Set(l, "spawnLocation", new GameObject("Spawn").transform);
                    Set(l, "creationNameText", new GameObject("Name").AddComponent<TextMeshProUGUI>());
                    Set(l, "creatorNameText", new GameObject("Creator").AddComponent<TextMeshProUGUI>());
                    Set(l, "itemThumb", new GameObject("Thumb").AddComponent<RawImage>());
                    Set(l, "floorPreview", floor);
                    // Each slot gets empty button lists for the online, local and download button
                    // groups.
                    foreach (string list in new[] { "onlineStoreItemButtons", "localStoreItemButtons", "downloadItemButtons" })
                        Set(l, list, new List<GameObject>());
                }));
            Make<UI_PlayerStoreInfo>(s =>
            {
                Set(s, "ui", new GameObject("InfoUI"));
                // One info thumbnail per slot; O2 reads the creator code from this panel through
                // FindObjectOfType.
                Set(s, "itemThumbs", Enumerable.Range(0, slots).Select(i => new GameObject("InfoThumb").AddComponent<RawImage>()).ToList());
                Set(s, "creatorCode", new GameObject("Code").AddComponent<TextMeshProUGUI>());
            });
            // The catalog and the shop share one error prefab, so ShownError finds a popup from
            // either.
            GameObject errorPrefab = ErrorPrefab();
            OnlineShopController made = Make<OnlineShopController>(shop =>
            {
                CatalogActions catalog = shop.gameObject.AddComponent<CatalogActions>();
                Set(catalog, "errorPrefab", errorPrefab);
                Set(catalog, "progressText", new GameObject("Progress").AddComponent<TextMeshProUGUI>());
                Set(catalog, "progressUI", new GameObject("ProgressUI"));
                Set(catalog, "progressBar", new GameObject("Bar").AddComponent<Image>());
                // Kept designs are mailed into this inbox, and the keep and letter tests read it
                // back.
                Set(catalog, "_mailInbox", mailInbox);
                Set(shop, "errorPrefab", errorPrefab);
                Set(shop, "loadingScreenPrefab", Example.Scenes.OnlineLoadingScreenPrefab());
                Set(shop, "itemLocations", locations);
                // The enum type comes from the mode field's current value, so "Player" or
                // "Challenge" parses into whatever enum the shop declares.
                Set(shop, "mode", Enum.Parse(Get<object>(shop, "mode").GetType(), mode));
            });
            Host.Frame();
            return made;
        }

        static string OtherPlayerUploads(string name) => OtherPlayerUploads(name, out _);

        /// <summary>
        /// Acts as a second player. It saves a design, moves it out of this player's content folder
        /// under an "other" prefix, and publishes it as an asset with a thumbnail and a file. It
        /// then points that player's store_slot_0 at the new asset. Returns the other player's
        /// public uid and gives the asset id through assetId.
        /// </summary>
        static string OtherPlayerUploads(string name, out int assetId)
        {
            var design = new WUserCreatedObject();
            design.data.customName = name;
            design.data.recipe = new WObjectIngredientData[0];
            design.data.mesh = new WOBJMesh { vertices = new float3[0], normals = new float3[0], uvs = new float2[0], colors = new float3[0], subMeshes = new WOBJSubmesh[0] };
            string path = design.SaveToFile();
            string other = Path.Combine(Path.GetDirectoryName(path), "..", "other" + Path.GetFileName(path));
            File.Move(path, other);
            // Appending "t" to the moved .wob path gives the .wobt thumbnail name beside it.
            File.WriteAllBytes(other + "t", new Texture2D(4, 4).EncodeToPNG());

            // The callbacks fill these; a null uid, candidate 0 and a null asset mean no answer
            // has arrived yet.
            string uid = null;
            int candidate = 0;
            int? asset = null;
            LootLockerSDKManager.VerifyID("0badc0de", r => { });
            // Starts a session under a different player; its public uid is the creator code that
            // tests later type or compare.
            LootLockerSDKManager.StartSession("76561197960265730", r => uid = r.public_uid);
            LootLockerSDKManager.CreatingAnAssetCandidate(name, r => candidate = r.asset_candidate_id, null, new Dictionary<string, string> { { "type", "furniture" } });
            // Files can only be attached once the candidate id has come back.
            Host.RunUntil(() => candidate != 0, 5, 0.1f);
            LootLockerSDKManager.AddingFilesToAssetCandidates(candidate, other + "t", "thumb", LootLockerEnums.FilePurpose.PRIMARY_THUMBNAIL, r => { });
            LootLockerSDKManager.AddingFilesToAssetCandidates(candidate, other, "object", LootLockerEnums.FilePurpose.FILE, r => { });
            // Marking the candidate complete publishes it, and the callback reads the resulting
            // asset id.
            LootLockerSDKManager.UpdatingAnAssetCandidate(candidate, true, r => asset = r.asset_candidate.asset_id);
            Host.RunUntil(() => asset != null, 5, 0.1f);
            var request = new LootLockerGetPersistentStorageRequest();
            // The slot key is written public so that other players' stores can read it.
            request.AddToPayload(new LootLockerPayload { key = "store_slot_0", value = asset.ToString(), is_public = true });
            LootLockerSDKManager.UpdateOrCreateKeyValue(request, r => Assert.True(r.success));
            // The server keeps one session: this machine's player takes it back.
            LootLockerSDKManager.StartSession(Steamworks.SteamUser.GetSteamID().ToString(), r => { });
            // A 0.3 second frame lets the storage write and the session switch go through before
            // the ids are returned.
            Host.Frame(0.3f);
            assetId = asset.Value;
            return uid;
        }

        /// <summary>
        /// Builds an elevator whose search field already holds the typed code, which
        /// AttemptViewPlayer reads. The store level is a blank location that TownWithStores
        /// replaces.
        /// </summary>
        static OnlineElevator Elevator(string typedCode)
        {
            return Make<OnlineElevator>(e =>
            {
                foreach (string part in new[] { "ui", "searchUI", "searchingUI", "lobbyButton" }) Set(e, part, new GameObject(part));
                Set(e, "currentFloorText", new GameObject("Floor").AddComponent<TextMeshProUGUI>());
                var input = new GameObject("Search").AddComponent<TMPro.TMP_InputField>();
                input.text = typedCode;
                Set(e, "_searchInputField", input);
                Set(e, "errorPrefab", ErrorPrefab());
                Set(e, "playerStoreLevel", ScriptableObject.CreateInstance<GameLocationData>());
            });
        }

        [Fact]
        public void O2_MyEmptyStoreShowsMyCreatorCode()
        {
            // "local" opens this player's own store; the visit test instead gets an id from the
            // elevator.
            Globals.levelManager.playerStoreID = "local";
            OnlineShopController shop = Shop("Player", 8);

            Until(() => !UnityEngine.Object.FindObjectOfType<UI_OnlineLoadingScreen>());

            // With nothing uploaded, the creator code is this player's id formatted by Code, and
            // all eight slots read "Empty slot".
            Assert.Equal(Code(lootLocker.playerID), Get<TextMeshProUGUI>(UnityEngine.Object.FindObjectOfType<UI_PlayerStoreInfo>(), "creatorCode").text);
            Assert.All(Enumerable.Range(0, 8), i => Assert.Equal("Empty slot", SlotText(shop, i, "creationNameText")));
            Assert.Null(ShownError());
        }

        [Fact]
        public void O2_ASlotWhoseAssetIsGoneLeavesTheNextSlotInPlace()
        {
            // The other player's upload also yields an asset id; the two lines below write this
            // player's own storage.
            OtherPlayerUploads("Sofa", out int sofa);
            // Slot 0 points at an asset id that no upload created and slot 1 at the real sofa. The
            // shop must leave slot 0 empty and keep the sofa in slot 1, not shift it up.
            Assert.True(Run(lootLocker, s => lootLocker.SetPlayerStorageKeyValue("store_slot_0", "999999", true, s)).success);
            Assert.True(Run(lootLocker, s => lootLocker.SetPlayerStorageKeyValue("store_slot_1", sofa.ToString(), true, s)).success);
            Globals.levelManager.playerStoreID = "local";
            OnlineShopController shop = Shop("Player", 8);

            Until(() => !UnityEngine.Object.FindObjectOfType<UI_OnlineLoadingScreen>());

            Assert.Equal("Empty slot", SlotText(shop, 0, "creationNameText"));
            Assert.Equal("Sofa", SlotText(shop, 1, "creationNameText"));
            Assert.Equal("Empty slot", SlotText(shop, 2, "creationNameText"));
        }

        [Fact]
        public void O4_VisitAStoreByCreatorCodeAndKeepADesign()
        {
            string uid = OtherPlayerUploads("Sofa");
            // The code is typed lowercase with a dash after four characters; the elevator must
            // turn this back into the bare id, as the assertion below expects.
            string typed = (uid.Substring(0, 4) + "-" + uid.Substring(4)).ToLowerInvariant();
            OnlineElevator elevator = Elevator(typed);
            Host.Frame();

            elevator.AttemptViewPlayer();
            // playerStoreID stays "" until the elevator has resolved the code.
            Host.RunUntil(() => Globals.levelManager.playerStoreID != "", 100, 0.1f);
            Assert.Equal(typed.Replace("-", ""), Globals.levelManager.playerStoreID);
            UnityEngine.Object.Destroy(elevator.gameObject);
            OnlineShopController shop = Shop("Player", 8);
            Until(() => !UnityEngine.Object.FindObjectOfType<UI_OnlineLoadingScreen>());

            Assert.Equal("Sofa", SlotText(shop, 0, "creationNameText"));
            Assert.Equal(Code(uid), SlotText(shop, 0, "creatorNameText"));
            Assert.Equal("Empty slot", SlotText(shop, 1, "creationNameText"));

            var locations = Get<List<OnlineShopItemLocation>>(shop, "itemLocations");
            // DownloadClicked is called directly here, so the slot is first marked ready for
            // interaction.
            Set(locations[0], "readyForInteraction", true);
            locations[0].DownloadClicked();
            CatalogActions catalog = shop.catalogActions;
            Host.RunUntil(() => !catalog.keepIsBusy, 200, 0.1f);

            // Keeping makes exactly one copy under a new id ending in "_o", with both its .wob
            // file and its .wobt thumbnail. The copy is flagged as downloaded and credited to the
            // other player's code.
            string kept = Assert.Single(catalog.keptItems);
            Assert.EndsWith("_o", kept);
            Assert.True(File.Exists(ContentManager.manager.playerContentPath + kept + ".wob"));
            Assert.True(File.Exists(ContentManager.manager.playerContentPath + kept + ".wobt"));
            WUserCreatedObject keptDesign = ContentManager.manager.customContentLookup.Find(kept);
            Assert.True(keptDesign.data.downloadedItem);
            Assert.Equal(Code(uid), keptDesign.data.creator);

            // Saving kept items mails them as one letter whose attachments are exactly the kept
            // ids.
            catalog.SaveKeptItems();
            var inbox = Get<MailInbox>(catalog, "_mailInbox");
            Assert.Equal(new[] { kept }, Assert.Single(inbox.GetLetters()).attachments);
        }

        [Fact]
        public void O4_UnknownCreatorCodeIsRefused()
        {
            OtherPlayerUploads("Sofa");
            // "ZZZZ-ZZZZ" matches no uid on the server, so the lookup fails.
            OnlineElevator elevator = Elevator("ZZZZ-ZZZZ");
            Host.Frame();

            elevator.AttemptViewPlayer();
            Host.RunUntil(() => ShownError() != null, 100, 0.1f);

            Assert.Equal("No such creator", ShownError());
            // A refused code leaves playerStoreID empty, so no store opens.
            Assert.Equal("", Globals.levelManager.playerStoreID);
        }

        /// <summary>The town with a door to the store lobby; the lobby and the player store level have the store's elevator, the store level its shop,
        /// whose failed load falls back to the lobby.</summary>
        GameLocationData TownWithStores()
        {
            GameLocationData lobby = Example.Scenes.Asset<GameLocationData>("StoreLobby", "wondervilleLocation", true, "audioBanks", new List<string> { "Master" });
            GameLocationData store = Example.Scenes.Asset<GameLocationData>("PlayerStore", "wondervilleLocation", true, "audioBanks", new List<string> { "Master" });
            // Each floor is a gameplay scene with an elevator that knows both levels, so it can
            // travel either way.
            void Floor(GameLocationData here)
            {
                Example.Scenes.GameplayScene(here);
                OnlineElevator elevator = Elevator("");
                Set(elevator, "playerStoreLevel", store);
                Set(elevator, "lobbyLevel", lobby);
            }
            Host.RegisterScene(lobby.name, () => Floor(lobby));
            // Only the store floor gets a shop, and its fail fallback is the lobby, which the
            // fallback test depends on.
            Host.RegisterScene(store.name, () => { Floor(store); Set(Shop("Player", 8), "failFallbackLevel", lobby); });
            // The door in the current scene leads into the lobby.
            new GameObject("StoreDoor").AddComponent<World.Door>().location = lobby;
            return lobby;
        }

        /// <summary>
        /// Runs up to 120 frames until the named scene is active, then waits for the level to
        /// finish loading.
        /// </summary>
        static void Arrive(string level)
        {
            Host.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == level, 120);
            CoreAMenu.WaitForLevel();
        }

        [Fact]
        public void O4_AStoreThatFailsToLoadFallsBackToTheLobbyWithThePlayerFree()
        {
            GameLocationData lobby = TownWithStores();
            // Goes from the door to the lobby, and then to this player's own store through the
            // lobby elevator.
            UnityEngine.Object.FindObjectOfType<World.Door>().Enter();
            Arrive(lobby.name);
            UnityEngine.Object.FindObjectOfType<OnlineElevator>().GoToLocalStore();
            Arrive("PlayerStore");

            // A recent code that matches no store makes the store load fail, so the shop falls
            // back to the lobby.
            UnityEngine.Object.FindObjectOfType<OnlineElevator>().RecentCodeClicked("ZZZZZZZZ");
            Arrive(lobby.name);
            Vector3 from = Avatar.player0.transform.position;
            // Holding the move axis for 30 frames (RunUntil with a false condition just runs them)
            // shows whether the avatar is free. The test counts it free when it moves and its
            // interact object is its own GameObject.
            Avatar.player0.rewiredPlayer.SetAxis("move horizontal", 1f);
            Host.RunUntil(() => false, 30);

            Assert.Equal(lobby.name, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Null(ShownError());
            Assert.Same(Avatar.player0.gameObject, Avatar.player0.currentInteractObject);
            Assert.NotEqual(from, Avatar.player0.transform.position);
        }

        /// <summary>
        /// Two other players upload Boat and Raft, and their staff_pick_3 filters mark Boat as week
        /// 3's winner and Raft as a pick. The contest config says week_index 3, gives themes for
        /// weeks 3 and 4 and a 6/14 deadline, and carries a banner image. Returns a loaded
        /// three-slot Challenge shop; creator is Boat's uploader.
        /// </summary>
        OnlineShopController ContestHall(out string creator)
        {
            creator = OtherPlayerUploads("Boat", out int winner);
            OtherPlayerUploads("Raft", out int pick);
            LootLockerServer.SetAssetFilter(winner, "staff_pick_3", "winner");
            LootLockerServer.SetAssetFilter(pick, "staff_pick_3", "true");
            string banner = Path.Combine(home, "banner.png");
            File.WriteAllBytes(banner, new Texture2D(2, 2).EncodeToPNG());
            LootLockerServer.AddAsset("7358", "contest config", new Dictionary<string, string>
            {
                { "week_index", "3" }, { "week_3_theme", "theme_boats" }, { "week_4_theme", "theme_gardens" },
                { "deadline", "set" }, { "deadline_month", "6" }, { "deadline_day", "14" }
            }, null, (banner, null));
            OnlineShopController hall = Shop("Challenge", 3);
            Until(() => !UnityEngine.Object.FindObjectOfType<UI_OnlineLoadingScreen>());
            return hall;
        }

        [Fact]
        public void O7_ContestHallShowsThemesAndTheWinnerFirst()
        {
            OnlineShopController hall = ContestHall(out string creator);

            // Worked through: week_index 3 makes week 4 current with theme_gardens, and week 3's
            // theme_boats becomes the last theme.
            Assert.Equal("theme_gardens", lootLocker.currentChallengeTheme);
            Assert.Equal("theme_boats", lootLocker.lastChallengeTheme);
            Assert.Equal(4, lootLocker.currentChallengeIndex);
            Assert.Equal((6, 14), (lootLocker.currentChallengeDeadlineMonth, lootLocker.currentChallengeDeadlineDay));
            // The winner fills slot 0 ahead of the plain pick in slot 1.
            Assert.Equal(new[] { "Boat", "Raft" }, new[] { SlotText(hall, 0, "creationNameText"), SlotText(hall, 1, "creationNameText") });
            Assert.Equal(Code(creator), SlotText(hall, 0, "creatorNameText"));
            Assert.False(UnityEngine.Object.FindObjectOfType<UI_OnlineLoadingScreen>());
            Assert.Null(ShownError());
        }

        [Fact]
        public void O6_UploadAChallengeEntryAndListMyEntries()
        {
            ContestHall(out _);
            // 200 seconds of time spent clears the check that refuses the 30-second lamp.
            GameObject entry = Design("Canoe", 200);
            GameObject uploadPrefab = Host.CreatePrefab("Upload");
            new GameObject("SubmissionImage").AddComponent<RawImage>().transform.SetParent(uploadPrefab.transform);
            new GameObject("SubmissionName").AddComponent<TextMeshProUGUI>().transform.SetParent(uploadPrefab.transform);
            // A factory, so that a second uploader can be built after the first. Both share the
            // upload prefab, whose SubmissionName child labels each listed entry.
            Func<UI_ChallengeUploader> uploader = () => Make<UI_ChallengeUploader>(u =>
            {
                foreach (string part in new[] { "ui", "loadingUI", "progressUI" }) Set(u, part, new GameObject(part));
                foreach (string text in new[] { "currentTheme", "currentDeadlineMonth", "currentDeadlineDay" }) Set(u, text, new GameObject(text).AddComponent<TextMeshProUGUI>());
                Set(u, "uploadsContainer", new GameObject("Uploads").transform);
                Set(u, "uploadPrefab", uploadPrefab);
                Set(u, "progressBar", new GameObject("Bar").AddComponent<Image>());
                Set(u, "errorObjectPrefab", ErrorPrefab());
            });
            UI_ChallengeUploader first = uploader();
            Host.RunUntil(() => Ready(first), 200, 0.1f);

            town.inventory.Add(entry, 1, false);
            // ChooseItem opens the backpack and Pick clicks the entry, which starts the upload.
            // The error wait then gives it up to 100 frames and ends early only if an error shows.
            first.ChooseItem();
            Pick(entry);
            Host.RunUntil(() => ShownError() != null, 100, 0.1f);
            UnityEngine.Object.Destroy(first.gameObject);
            // A fresh uploader loads the player's entries again, so the list shows the new
            // submission.
            UI_ChallengeUploader second = uploader();
            Until(() => Ready(second));

            Assert.Null(ShownError());
            var mine = new List<LootLockerCommonAsset>();
            Assert.True(Run(lootLocker, s => lootLocker.GetAllAssetsCreatedByPlayer(lootLocker.playerIDInt, mine, s)).success);
            LootLockerCommonAsset submitted = Assert.Single(mine);
            // The submission is tagged with the current week, 4, not the week_index 3 in the
            // config.
            Assert.Contains(submitted.filters, f => f.name == "challenge_submission" && f.value == "4");
            var uploads = Get<Transform>(second, "uploadsContainer");
            Transform listed = Assert.Single(uploads.GetComponentsInChildren<Transform>(), t => t.name == "SubmissionName");
            Assert.Equal("Canoe", listed.GetComponent<TextMeshProUGUI>().text);
        }

        [Fact]
        public void O5_KeptDesignArrivesByLetter()
        {
            // The saved design's guid serves as the kept id; the shop has zero slots and only
            // provides catalog actions and the inbox.
            string kept = Design("Sofa", 0).GetComponent<ItemBase>().guid;
            OnlineShopController shop = Shop("Player", 0);
            // keptItems is set directly instead of through a download, then mailed by
            // SaveKeptItems.
            shop.catalogActions.keptItems = new List<string> { kept };
            shop.catalogActions.SaveKeptItems();
            Inventory inventory = town.inventory;
            GameObject letterPrefab = Host.CreatePrefab("Letter");
            UI_LetterPreview preview = letterPrefab.AddComponent<UI_LetterPreview>();
            foreach (string text in new[] { "senderName", "contentPreview" }) Set(preview, text, letterPrefab.AddComponent<TextMeshProUGUI>());
            Set(preview, "readIcon", letterPrefab.AddComponent<Image>());
            GameObject attachmentPrefab = Host.CreatePrefab("Attachment");
            UI_LetterAttachment attachment = attachmentPrefab.AddComponent<UI_LetterAttachment>();
            Set(attachment, "itemThumb", attachmentPrefab.AddComponent<RawImage>());
            Set(attachment, "progressImage", new GameObject("Progress").AddComponent<Image>());
            Set(attachment, "downloadedIcon", new GameObject("Downloaded"));
            Set(attachment, "errorIcon", new GameObject("ErrorIcon"));
            Mailbox mailbox = Make<Mailbox>(m =>
            {
                m.gameObject.AddComponent<InputReceiver>().avatar = player;
                var appear = m.gameObject.AddComponent<AppearAnimation>();
                Set(appear, "scaleObject", new GameObject("Scale").AddComponent<RectTransform>());
                Set(appear, "scaleCurve", AnimationCurve.Linear(0, 0, 1, 1));
                // The mailbox reads the same inbox that the catalog just wrote the letter into.
                Set(m, "inbox", Get<MailInbox>(shop.catalogActions, "_mailInbox"));
                Set(m, "newMailNotifications", new List<GameObject>());
                foreach (string part in new[] { "ui", "messageView" }) Set(m, part, new GameObject(part));
                foreach (string area in new[] { "lettersArea", "mvAttachmentsArea" }) Set(m, area, new GameObject(area).transform);
                foreach (string text in new[] { "mvSenderName", "mvMessageContent", "mailboxHeader" }) Set(m, text, new GameObject(text).AddComponent<TextMeshProUGUI>());
                Set(m, "scrollbar", new GameObject("Scroll").AddComponent<Slider>());
                Set(m, "letterPrefab", letterPrefab);
                Set(m, "mvAttachmentPrefab", attachmentPrefab);
            });
            Host.Frame();

            // Opening shows the single letter. Clicking it marks it read, clicking its attachment
            // moves the design into the inventory, and Delete removes the letter.
            mailbox.StartInteration();
            UI_LetterPreview letter = Assert.Single(UnityEngine.Object.FindObjectsOfType<UI_LetterPreview>());
            letter.Clicked();
            Host.Frame();
            Assert.True(letter.letter.read);
            UnityEngine.Object.FindObjectOfType<UI_LetterAttachment>().Clicked();
            mailbox.Delete();
            Host.Frame();

            Assert.Equal(1, inventory.GetCountByID(kept));
            Assert.Empty(letter.letter.attachments);
            Assert.True(letter.letter.deleted);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<UI_LetterPreview>());
        }

        /// <summary>Clicks the item's slot in the backpack the upload opened.</summary>
        static void Pick(GameObject item)
        {
            string guid = item.GetComponent<ItemBase>().guid;
            // Finds the backpack slot whose item data id equals the item's guid; returns null
            // until the backpack has drawn it.
            Func<UI_ItemInventory> slot = () => UnityEngine.Object.FindObjectsOfType<UI_ItemInventory>().FirstOrDefault(s => s.itemData != null && s.itemData.id == guid);
            // Waits up to 30 frames for the slot to appear, then one more frame before clicking
            // it.
            Host.RunUntil(() => slot(), 30);
            Host.Frame();
            Example.Program.Click(slot().gameObject);
        }

        /// <summary>
        /// Adds the item to the inventory, starts the shop's upload into the slot, picks the item
        /// in the backpack that opens, then waits for an error or 300 frames. Returns the value
        /// stored under store_slot_N in this player's storage (store_slot_2 for slot 2), or null
        /// when that key was never written.
        /// </summary>
        string UploadToSlot(OnlineShopController shop, int slot, GameObject item)
        {
            OnlineActionStatus status = new OnlineActionStatus();
            town.inventory.Add(item, 1, false);
            shop.StartCoroutine(shop.Upload(slot, status));
            Pick(item);
            // On success no popup appears, and the wait simply runs its full length, which gives
            // the upload time to finish.
            Host.RunUntil(() => ShownError() != null, 300, 0.1f);
            var storage = new Dictionary<string, string>();
            Run(lootLocker, s => lootLocker.GetPlayerStorage(lootLocker.playerID, storage, s));
            return storage.TryGetValue("store_slot_" + slot, out string id) ? id : null;
        }

        /// <summary>
        /// Runs once for a chair design saved as .wob and once for a floor pattern saved as .wpt.
        /// </summary>
        [Theory]
        [InlineData(false, ".wob")]
        [InlineData(true, ".wpt")]
        public void O3_UploadADesignIntoAStoreSlot(bool pattern, string fileType)
        {
            GameObject chair = pattern ? Pattern("Chair", WUserCreation.Version.V0_5_05) : Design("Chair", 120);
            Globals.levelManager.playerStoreID = "local";
            OnlineShopController shop = Shop("Player", 8);
            Until(() => !UnityEngine.Object.FindObjectOfType<UI_OnlineLoadingScreen>());

            string assetId = UploadToSlot(shop, 2, chair);

            Assert.Null(ShownError());
            var assets = new List<LootLockerCommonAsset>();
            Assert.True(Run(lootLocker, s => lootLocker.GetAsset(assetId, assets, s)).success);
            LootLockerCommonAsset asset = assets[0];
            Assert.Equal("Chair", asset.name);
            Assert.Equal(lootLocker.playerID, asset.asset_candidate.created_by_player_uid);
            // The asset carries the item's guid and the steam platform. It also carries a
            // variation of "object" for designs or a blueprint of "floor" for patterns, plus two
            // files in order: the thumbnail, then the design file.
            Assert.Contains(asset.filters, f => f.name == "guid" && f.value == chair.GetComponent<ItemBase>().guid);
            Assert.Contains(asset.filters, f => f.name == "platform" && f.value == "steam");
            Assert.Equal(new[] { "purpose:PRIMARY_THUMBNAIL", "purpose:FILE" }, asset.files.Select(f => f.tags.Single()));
            Assert.Equal(pattern ? "floor" : "object", asset.filters.Single(f => f.name == (pattern ? "blueprint" : "variation")).value);
            // The local store serves files by file URL, so the second file's local path reads back
            // the uploaded bytes for comparison with the saved file.
            Assert.Equal(File.ReadAllBytes(ContentManager.manager.playerContentPath + chair.GetComponent<ItemBase>().guid + fileType),
                File.ReadAllBytes(new Uri(asset.files[1].url).LocalPath));
            Assert.Equal("Chair", SlotText(shop, 2, "creationNameText"));
        }

        /// <summary>
        /// Four refusals: a downloaded design by someone else, only 30 seconds of work, an empty
        /// name that must show 202, and a pattern with no version. Each case must show its message
        /// and write no store slot.
        /// </summary>
        [Theory]
        [InlineData(true, "someone", 120f, "Not your design")]
        [InlineData(false, null, 30f, "Needs more work")]
        [InlineData(false, null, 120f, "202")]
        [InlineData(false, null, 120f, "Old design")]
        public void O3_UploadRefusesOrFails(bool downloaded, string originalCreator, float timeSpent, string shownError)
        {
            // Only the "Old design" case uses a pattern; the "202" case blanks the design's name.
            GameObject item = shownError == "Old design" ? Pattern("Rug", WUserCreation.Version.NotSet)
                : Design(shownError == "202" ? "" : "Lamp", timeSpent, downloaded, originalCreator ?? "");
            Globals.levelManager.playerStoreID = "local";
            OnlineShopController shop = Shop("Player", 8);
            Until(() => !UnityEngine.Object.FindObjectOfType<UI_OnlineLoadingScreen>());

            string assetId = UploadToSlot(shop, 0, item);

            Assert.Null(assetId);
            Assert.Contains(shownError, ShownError());
        }
    }
}
