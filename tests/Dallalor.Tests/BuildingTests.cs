/*
 * Drives houses, furniture placement, room patterns, house signs, ruins, town buildings and the
 * tent through a BuildingTown. Each test acts through the avatar, named input presses and UI
 * methods, advances the game with Host.Frame or Host.RunUntil, then checks scene objects, settings
 * strings, inventory counts and building records. The constructor makes a Documents folder under
 * home and sends Console output into a StringWriter. Town clears that text once the town is built,
 * so AssertNoExceptions and the failure messages that print the log see only what the test's own
 * steps wrote. The explicit Dispose puts the earlier console writer back before calling the public
 * Dispose.
 */
using System;
using System.IO;
using System.Linq;
using Dallalor.Building;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.World;
using UnityEngine;
using Xunit;

namespace Dallalor.Tests
{
    /// <summary>B1-B7: houses, placing items, walls and floors, house signs, ruins, town buildings, the tent.</summary>
    public class BuildingTests : GameTest, IDisposable
    {
        /// <summary>
        /// Console.Out as it was when this test instance was built; Dispose puts it back so output
        /// after this test no longer lands in this test's log.
        /// </summary>
        readonly TextWriter console = Console.Out;
        /// <summary>
        /// Receives every Console write while the test runs; AssertNoExceptions reads it, and
        /// several asserts pass it as their failure message.
        /// </summary>
        readonly StringWriter log = new StringWriter();

        public BuildingTests()
        {
            // CreateDirectory does nothing when the folder already exists, so every test instance
            // can call it.
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            // From here on, Console writes go to log until Dispose runs.
            Console.SetOut(log);
        }

        void IDisposable.Dispose()
        {
            // Restored before the public Dispose, so anything written during that teardown reaches
            // the previous writer and not this log.
            Console.SetOut(console);
            Dispose();
        }

        // A job that logged an exception after the town was up did not run clean.
        BuildingTown Town(string conversation = null)
        {
            var w = new BuildingTown(conversation);
            // Drops what the town setup wrote, so output from building the town does not fail
            // AssertNoExceptions. conversation goes to BuildingTown as it is, and B6 passes a
            // one-point builder script through it.
            log.GetStringBuilder().Clear();
            return w;
        }

        /// <summary>
        /// A plain substring search for "Exception" over the whole log, so names such as
        /// NullReferenceException match too. The log is the failure message, so the logged text
        /// shows when it fails.
        /// </summary>
        void AssertNoExceptions() => Assert.False(log.ToString().Contains("Exception"), log.ToString());

        /// <summary>
        /// Looked up on every read and null when no PlacerObject exists. The tests read null as no
        /// placement in progress, and non-null after a press of "place" as a refused spot.
        /// </summary>
        static PlacerObject Placer => UnityEngine.Object.FindObjectOfType<PlacerObject>();

        // ---- B1 buy and place a house with the builder ----

        // The builder's placement dialogs (Conversations/English/construction.txt): each action that leaves the level sits on a
        // point without text reached by auto_to, so the conversation has ended before the level goes.
        [Fact]
        public void B1_AHouseBoughtAtTheBuildersBoardIsPlacedWhereThePlayerShowsTheBuilder()
        {
            var w = Town();
            BuildingPlacementHelper helper = w.PlacementHelper();
            w.builder.onlySpecialDialog = true;
            UI_BuildingSelection board = w.BuildingSelection();
            // 150 cash and 6 wood against a house base that costs 100 cash and 5 wood (the Buying
            // theory shows 99 cash or 4 wood are refused), so 50 cash and 1 wood are left after
            // paying.
            w.SetCash(150);
            w.inventory.Add(w.wood, 6, false);

            w.avatar.InteractWith(board.gameObject);
            Host.Frame();
            board.Confirm();
            Assert.Contains("Let's go and find a good spot for it.", w.WaitForText());
            w.Continue();
            // Continuing past the board's line leaves the level. The wait, with a limit of 600,
            // lasts until the new location has loaded, the avatar is active again and an object
            // named Builder exists; the log is printed if it times out.
            Assert.True(Host.RunUntil(() => w.location && w.location.loaded && w.avatar.gameObject.activeSelf && GameObject.Find("Builder"), 600), log.ToString());
            // A Unity object converts to false once destroyed, so this checks that the helper
            // outlived the level change and is showing.
            Assert.True(helper && helper.showing);
            Dallalor.Character.Villager builder = GameObject.Find("Builder").GetComponent<Dallalor.Character.Villager>();
            Host.Frame();

            w.Talk(builder);
            w.Answer("Let's build it here.");
            w.Continue();
            // Answering "Let's build it here." starts the placement; the house object is looked up
            // only once a PlacerObject exists.
            Assert.True(Host.RunUntil(() => Placer != null, 300), log.ToString());
            GameObject house = UnityEngine.Object.FindObjectOfType<House>().gameObject;
            Host.Frame(1.5f);
            GameObject bench = UnityEngine.Object.FindObjectsOfType<PlaceableItem>().Single(p => p.guid == "bench_01").gameObject;
            // The bench's own position is tried first; Placer is still there after the press, so
            // that spot was refused and the placement goes on.
            Assert.True(w.MoveCursorTo(house, bench.transform.position));
            w.Press("place");
            Assert.NotNull(Placer);
            // Only x and z are compared afterwards, so the house's height at (-4, 3) is left to
            // the game.
            Assert.True(w.MoveCursorTo(house, new Vector3(-4, 0, 3)));
            w.Press("place");
            Assert.Contains("We'll have it built in a few days.", w.WaitForText());

            House built = house.GetComponent<House>();
            // The house is inactive right after placing, yet it is still among the level contents,
            // with its id and placing day in ItemSettings.
            Assert.False(house.activeSelf);
            Assert.Equal(new Vector2(-4, 3), new Vector2(house.transform.position.x, house.transform.position.z));
            Assert.Contains(house, Globals.levelManager.GetLevelContents());
            // One building exists, and its record under the house's buildingID names the town
            // location.
            Assert.Equal((1, w.t.a.townLocation.name), (w.buildings.buildingCount, w.buildings.lookup[built.buildingID].connectedLocation));
            Assert.Equal((built.buildingID, w.time.GetPlaytimeGameDays().ToString()), (house.GetComponent<ItemSettings>().Get("House:id"), house.GetComponent<ItemSettings>().Get("House:placed")));
            // 150 - 100 = 50 cash and 6 - 5 = 1 wood.
            Assert.Equal((50, 1), (w.inventory.GetCash(), w.inventory.GetCountByID("wood")));
            // One more frame passes before the settings are read. For a today of 5, builders_free
            // is "8", day_after_first_house_placed is "6" and first_placed_house_id is the house's
            // id.
            Host.Frame();
            int today = w.time.GetPlaytimeGameDays();
            Assert.Equal(((today + 3).ToString(), (today + 1).ToString(), built.buildingID),
                (w.settings.Get("builders_free"), w.settings.Get("day_after_first_house_placed"), w.settings.Get("first_placed_house_id")));

            GameLocation placedIn = w.location;
            w.Continue();
            // placedIn is kept so the wait ends only once a different location has loaded.
            Assert.True(Host.RunUntil(() => w.location != placedIn && w.location.loaded && w.avatar.gameObject.activeSelf, 600));
            // Neither the placement helper nor the builder's follower outlives the level.
            Assert.False(helper);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<Dallalor.Character.Follower>());
            Assert.Null(GameObject.Find("BuilderFollow(Clone)")); // the follower's object goes with it
            Host.Frame();
            // The house is looked up afresh because the old object went with the old level. The
            // new one must carry the same id, status "building", the same x and z, and an active
            // Scaffold child.
            House reloaded = UnityEngine.Object.FindObjectOfType<House>();
            Assert.True(reloaded, log.ToString());
            Assert.Equal((built.buildingID, "building"), (reloaded.buildingID, reloaded.status));
            Assert.Equal(new Vector2(-4, 3), new Vector2(reloaded.transform.position.x, reloaded.transform.position.z));
            Assert.True(reloaded.transform.Find("Scaffold").gameObject.activeSelf);
            // Checked by its own text, apart from AssertNoExceptions, since this message need not
            // contain the word Exception.
            Assert.DoesNotContain("missing mesh filter", log.ToString());
            AssertNoExceptions();
        }

        // ---- B2 place, move and put away an item ----

        [Fact]
        public void B2_AnItemIsMovedToAFreeSpotRefusedOnABlockedOneAndPutAway()
        {
            var w = Town();
            // After one frame the chair at (0, 0, 1) is the highlighted object without the avatar
            // moving, so "move furniture" applies to it.
            GameObject chair = w.PlaceAt(w.Furniture("Chair", "chair"), new Vector3(0, 0, 1));
            // A 2 × 2 × 2 box on the BuildingCollision layer with a BuildingBlocker, centred at
            // (-3, 0, 1); it is the refused spot later.
            var blocker = new GameObject("NoBuilding") { layer = LayerMask.NameToLayer("BuildingCollision") };
            blocker.AddComponent<BoxCollider>().size = new Vector3(2, 2, 2);
            blocker.AddComponent<BuildingBlocker>();
            blocker.transform.position = new Vector3(-3, 0, 1);
            Host.Frame();

            Assert.Same(chair, w.avatar.highlightedObject);
            w.Press("move furniture");
            Host.Frame(1.5f);
            Assert.True(w.MoveCursorTo(chair, new Vector3(0, 0, 4)), log.ToString());
            w.Press("place");
            Host.Frame();
            // Accepted: the placer is gone, the chair sits exactly at (0, 0, 4) and hangs under
            // the location's contentsTransform.
            Assert.Null(Placer);
            Assert.Equal(new Vector3(0, 0, 4), chair.transform.position);
            Assert.Same(w.location.contentsTransform, chair.transform.parent);

            // One unit short of the chair's new spot on z, so the chair is highlighted again.
            w.avatar.transform.position = new Vector3(0, 0, 3);
            Host.Frame();
            w.Press("move furniture");
            Host.Frame(1.5f);
            Assert.True(w.MoveCursorTo(chair, new Vector3(-3, 0, 1)));
            w.Press("place");
            // Over the blocker the press leaves the placer up, so the spot was refused.
            Assert.NotNull(Placer);
            // "backpack" during a placement puts the item away: the chair object is destroyed and
            // one chair is back in the inventory.
            w.Press("backpack");
            Host.Frame();
            Assert.True(Placer == null, log.ToString());
            Assert.False(chair);
            Assert.Equal(1, w.inventory.GetCountByID("chair"));
            AssertNoExceptions();
        }

        [Fact]
        public void AnItemReplacedByAnotherHandsOnEveryChild()
        {
            var w = Town();
            GameObject table = w.PlaceAt(w.Furniture("Table", "table"), new Vector3(0, 0, 1));
            // Made but not placed; ReplaceWith below names it by "desk".
            w.Furniture("Desk", "desk");
            new GameObject("Vase").transform.SetParent(table.transform);
            new GameObject("Lamp").transform.SetParent(table.transform);

            GameObject desk = table.GetComponent<PlaceableItem>().ReplaceWith("desk");
            Host.Frame();
            // Enumerating the desk's transform gives its children in order, so Vase before Lamp
            // shows they came across in the order they were added to the table.
            Assert.Equal(new[] { "Vase", "Lamp" }, desk.transform.Cast<Transform>().Select(child => child.name));
            AssertNoExceptions();
        }

        // ---- B3 walls and floors ----

        [Fact]
        public void B3_WallAndFloorPatternsStayOnTheRoomAfterASaveAndALoad()
        {
            var w = Town();
            // Two wall patterns and one floor pattern; one of each goes into the backpack.
            Pattern stripes = w.Pattern("Stripes", "wall_stripes", PatternType.Wall), dots = w.Pattern("Dots", "wall_dots", PatternType.Wall),
                boards = w.Pattern("Boards", "floor_boards", PatternType.Floor);
            GameLocation room = w.Room("house_1");
            foreach (Pattern p in new[] { stripes, dots, boards }) w.inventory.Add(p.gameObject, 1, false);

            // Used in the order stripes, boards, dots, so dots takes the wall from stripes and
            // boards covers the floor.
            foreach (Pattern p in new[] { stripes, boards, dots }) w.UseFromBackpack(p.gameObject);

            // Checks both the room's WallsFloors record and the interior's first wall and floor
            // renderers, which must hold the pattern materials by reference.
            void AssertRoom(GameLocation r)
            {
                WallsFloors walls = r.GetComponent<WallsFloors>();
                CustomizedBuildingInterior inside = UnityEngine.Object.FindObjectOfType<CustomizedBuildingInterior>();
                Assert.Equal(("wall_dots", "floor_boards"), (walls.GetPattern(PatternType.Wall).guid, walls.GetPattern(PatternType.Floor).guid));
                Assert.Same(dots.patternMaterial, inside.wallObjects[0].GetComponent<MeshRenderer>().sharedMaterial);
                Assert.Same(boards.patternMaterial, inside.floorObjects[0].GetComponent<MeshRenderer>().sharedMaterial);
            }
            AssertRoom(room);
            // Stripes, taken off the wall when dots went up, is back in the backpack once. Dots
            // and boards are used up, and no wall_plain item appears.
            Assert.Equal((1, 0, 0, 0), (w.inventory.GetCountByID("wall_stripes"), w.inventory.GetCountByID("wall_dots"), w.inventory.GetCountByID("floor_boards"),
                w.inventory.GetCountByID("wall_plain")));

            // The same checks run on what a second Room("house_1") call returns, which the test's
            // name calls the load after a save.
            AssertRoom(w.Room("house_1"));
            AssertNoExceptions();
        }

        // ---- B4 the house sign ----

        static UI_BuildingProperties OpenSign(BuildingTown w, House house)
        {
            // Two frames of 0.3 and 0.4 run after the interaction before the properties UI is
            // looked up; the result is null if it did not open.
            w.avatar.InteractWith(house.signPost);
            Host.Frame(0.3f);
            Host.Frame(0.4f);
            return UnityEngine.Object.FindObjectOfType<UI_BuildingProperties>();
        }

        /// <summary>
        /// Picks the button under the UI's Residents child whose text equals name; First throws if
        /// no button has that text.
        /// </summary>
        static GameObject ResidentButton(UI_BuildingProperties ui, string name) =>
            ui.transform.Find("Residents").Cast<Transform>().Select(t => t.gameObject).First(b => b.GetComponentInChildren<TMPro.TextMeshProUGUI>().text == name);

        [Fact]
        public void B4_TheHouseSignMovesInRepaintsEvictsMovesTheHouseAndDemolishes()
        {
            var w = Town();
            // Unlocks demolishing and renovation and marks the builder's hut done before the sign
            // is opened.
            foreach (string s in new[] { "house_demolishing_unlocked", "building_renovation_unlocked", "builders_hut_complete" }) w.settings.DoSet(s);
            Pattern red = w.Pattern("RedWalls", "walls_red", PatternType.Exterior_Wall);
            // "wall" is the variant that ChangePattern("wall") asks for further down.
            red.variant = "wall";
            w.inventory.Add(red.gameObject, 1, false);
            House house = w.TownHouse(new Vector3(6, 0, 6));
            string id = house.buildingID;
            Dallalor.Character.VillagerData ada = w.Villager("Aiko");
            // Aiko is waiting to move in, with home set to the string of yesterday's day number.
            ada.status.saveData.movingStatus = Dallalor.Character.VillagerSaveData.MovingStatus.Pending;
            ada.status.saveData.home = (w.time.GetPlaytimeGameDays() - 1).ToString();

            UI_BuildingProperties ui = OpenSign(w, house);
            // The player moves in first. player_home takes the house id, player_home_interior is
            // "house_interior", catalog_unlocked is "true", and the sign UI closes.
            ui.MoveIn();
            ui.SelectResident(ResidentButton(ui, Globals.username));
            Host.Frame();
            Assert.Equal((id, "house_interior", "true"), (w.settings.Get("player_home"), w.settings.Get("player_home_interior"), w.settings.Get("catalog_unlocked")));
            Assert.Null(UnityEngine.Object.FindObjectOfType<UI_BuildingProperties>());

            ui = OpenSign(w, house);
            // Repainting with red changes the house's wallPattern, its first wall renderer's
            // material and the House:wall setting.
            ui.ChangePattern("wall");
            Host.Frame(0.3f);
            w.Choose(red.gameObject);
            Host.Frame();
            Assert.Same(red, house.wallPattern);
            Assert.Same(red.patternMaterial, house.wallRenderers[0].sharedMaterial);
            Assert.Equal("walls_red", house.GetComponent<ItemSettings>().Get("House:wall"));
            // Evicting with confirmation sets player_home back to "izakaya" and catalog_unlocked
            // to "homeless".
            ui.EvictMoveInPressed();
            ui.ConfirmPressed();
            Host.Frame();
            Assert.Equal(("izakaya", "homeless"), (w.settings.Get("player_home"), w.settings.Get("catalog_unlocked")));

            ui = OpenSign(w, house);
            ui.MoveIn();
            // Aiko moves in now: her home becomes the house id and her moving status goes to
            // Assigned.
            ui.SelectResident(ResidentButton(ui, Loc.Translate("Aiko")));
            Assert.Equal((id, Dallalor.Character.VillagerSaveData.MovingStatus.Assigned), (ada.status.saveData.home, ada.status.saveData.movingStatus));

            ui = OpenSign(w, house);
            // Moving the house keeps its id, clears beingRepositioned, puts it at x 3, z 8 and
            // leaves the building count at 1.
            ui.MoveHouse();
            Host.Frame(1.5f);
            Assert.True(w.MoveCursorTo(house.gameObject, new Vector3(3, 0, 8)));
            w.Press("place");
            Host.Frame();
            Assert.Equal((id, false), (house.buildingID, house.beingRepositioned));
            Assert.Equal(new Vector2(3, 8), new Vector2(house.transform.position.x, house.transform.position.z));
            Assert.Equal(1, w.buildings.buildingCount);

            ui = OpenSign(w, house);
            int cash = w.inventory.GetCash();
            ui.DemolishHouse();
            ui.ConfirmPressed();
            // Demolishing pays out over time, so the wait (limit 100, step 0.1) lasts until cash
            // changes.
            Host.RunUntil(() => w.inventory.GetCash() != cash, 100, 0.1f);
            // After that the house is gone, Aiko is back to Pending, and three wood items lie in
            // the scene.
            Assert.False(house);
            Assert.Equal(Dallalor.Character.VillagerSaveData.MovingStatus.Pending, ada.status.saveData.movingStatus);
            Assert.Equal(cash + 61, w.inventory.GetCash()); // 60 % of the price 100, rounded up: 100 * 0.6f is a hair over 60
            Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<ItemBase>().Count(i => i.guid == "wood"));
            AssertNoExceptions();
        }

        [Fact]
        public void B4_AHouseRepaintedOnceIsNotCountedAsRepaintedAgainWhenTheTownLoads()
        {
            var w = Town();
            w.settings.DoSet("building_renovation_unlocked");
            Pattern red = w.Pattern("RedWalls", "walls_red", PatternType.Exterior_Wall);
            red.variant = "wall";
            w.inventory.Add(red.gameObject, 1, false);
            House house = w.TownHouse(new Vector3(6, 0, 6));
            OpenSign(w, house).ChangePattern("wall");
            Host.Frame(0.3f);
            w.Choose(red.gameObject);
            Host.Frame();
            // One repaint counts once in house_exterior_changes.
            Assert.Equal(1, GameStats.GetStat("house_exterior_changes").value);

            // Going to the town location again reloads the town; the wait lasts until the old
            // house is destroyed and the new location is loaded.
            Globals.levelManager.GoToLocation(w.t.a.townLocation);
            Assert.True(Host.RunUntil(() => !house && w.location.loaded && w.avatar.gameObject.activeSelf, 600));
            House reloaded = UnityEngine.Object.FindObjectOfType<House>();
            Assert.Same(red.patternMaterial, reloaded.wallRenderers[0].sharedMaterial);
            // The reloaded house shows the red material, yet the stat stays at 1.
            Assert.Equal(1, GameStats.GetStat("house_exterior_changes").value);
            AssertNoExceptions();
        }

        // ---- B5 renovating a ruin ----

        [Fact]
        public void B5_ARuinWithADonationBoxIsRenovatedOnceTheWoodIsGiven()
        {
            var w = Town();
            // ruined: true gives a house whose status is "ruined" and whose House:ruined setting
            // is "true".
            House ruin = w.TownHouse(new Vector3(6, 0, 6), ruined: true);
            Assert.Equal(("ruined", "true"), (ruin.status, ruin.GetComponent<ItemSettings>().Get("House:ruined")));
            w.inventory.Add(w.donationBoxItem, 1, false);
            w.inventory.Add(w.wood, 6, false);

            // Interacting with the ruin's RuinInteractor places the donation box: the item leaves
            // the inventory, and House:donating and placed_donation_box_1 become "true".
            w.avatar.InteractWith(ruin.transform.Find("RuinInteractor").gameObject);
            Host.Frame();
            DonationBox box = UnityEngine.Object.FindObjectOfType<DonationBox>();
            Assert.NotNull(box);
            Assert.Equal(0, w.inventory.GetCountByID("donation_box"));
            Assert.Equal(("true", "true"), (ruin.GetComponent<ItemSettings>().Get("House:donating"), w.settings.Get("placed_donation_box_1")));

            w.avatar.InteractWith(box.gameObject);
            // The first donation takes all 6 wood, and the ruin stays ruined.
            Assert.Equal((0, "ruined"), (w.inventory.GetCountByID("wood"), ruin.status));
            Host.Frame();
            w.inventory.Add(w.wood, 4, false);
            // Four more wood, 10 in all, completes the ruin: the box goes, house_1_renovated is
            // set and the ruin becomes the player's home.
            w.avatar.InteractWith(box.gameObject);
            Host.Frame();
            Assert.Equal("complete", ruin.status);
            Assert.False(box);
            Assert.Equal(("true", ruin.buildingID, "house_interior"), (w.settings.Get("house_1_renovated"), w.settings.Get("player_home"), w.settings.Get("player_home_interior")));
            AssertNoExceptions();
        }

        // ---- B6 a town building ----

        [Fact]
        public void B6_TheBuildersHutUnlockedInTheDialogIsBuiltOverFourDays()
        {
            // The script's one point unlocks builders_hut; force_id keeps its id as written, so
            // StartForcedDialog can open it by that name.
            var w = Town("pack:builder\nbuilder_dialog_build_hut\n{\nforce_id:true\naction:unlock_building:builders_hut\nWe start on the hut today.\n}\n");
            // Before the unlock the hut shows PreBuild and not Completed.
            Assert.Equal(("True", "False"), Looks(w.TownBuilding("builders_hut", new Vector3(-10, 0, -10), 4)));

            Dallalor.Character.Villager builder = w.Spawn(w.Villager("Builder"), new Vector3(1, 0, 1));
            builder.StartForcedDialog(w.avatar, "builder_dialog_build_hut");
            Assert.Contains("We start on the hut today.", w.WaitForText());
            w.Continue();
            // The unlock records today's day number as the build start.
            Assert.Equal(w.time.GetPlaytimeGameDays().ToString(), w.settings.Get("builders_hut_build_start"));

            // The chair is placed on the hut's spot. TownBuilding is called anew at each check
            // with the same id, position and 4.
            GameObject chair = w.PlaceAt(w.Furniture("Chair", "chair"), new Vector3(-10, 0, -10));
            TownBuilding hut = w.TownBuilding("builders_hut", new Vector3(-10, 0, -10), 4);
            Assert.Equal(("False", "False"), Looks(hut));
            // After the unlock neither PreBuild nor Completed shows, but the Construction child
            // does.
            Assert.True(hut.transform.Find("Construction").gameObject.activeSelf);
            // Two days on, the hut is still unfinished.
            w.time.SkipDays(2);
            Assert.Equal(("False", "False"), Looks(w.TownBuilding("builders_hut", new Vector3(-10, 0, -10), 4)));
            // Reloading the town pushes the chair more than 0.5 away from the hut's spot.
            Assert.True(w.ReloadTown("builders_hut", new Vector3(-10, 0, -10), 4), log.ToString());
            chair = UnityEngine.Object.FindObjectsOfType<PlaceableItem>().Single(p => p.guid == "chair").gameObject;
            Assert.True(Vector3.Distance(chair.transform.position, new Vector3(-10, 0, -10)) > 0.5f);

            // Four more days, six since the start, finish the hut; builders_hut_complete is set
            // one frame later.
            w.time.SkipDays(4);
            Assert.Equal(("False", "True"), Looks(w.TownBuilding("builders_hut", new Vector3(-10, 0, -10), 4)));
            Host.Frame();
            Assert.Equal("true", w.settings.Get("builders_hut_complete"));
            AssertNoExceptions();
        }

        /// <summary>
        /// bool.ToString gives "True" or "False", so the asserts compare those capitalised strings.
        /// </summary>
        static (string, string) Looks(TownBuilding b) =>
            (b.transform.Find("PreBuild").gameObject.activeSelf.ToString(), b.transform.Find("Completed").gameObject.activeSelf.ToString());

        // ---- B7 the tent ----

        [Fact]
        public void B7_ATentPlacedFromTheBackpackIsHomeUntilItIsPickedUp()
        {
            var w = Town();
            GameObject tentPrefab = w.Furniture("Tent", "tent");
            Tent tent = BuildingTown.On<Tent>(tentPrefab, "instanceSettings", w.settings);
            PlaceableItem placeable = tentPrefab.GetComponent<PlaceableItem>();
            UnityEditor.Events.UnityEventTools.AddPersistentListener(placeable.placementStartActions, tent.PickedUp);
            UnityEditor.Events.UnityEventTools.AddPersistentListener(placeable.placedActions, tent.Placed);
            w.inventory.Add(tentPrefab, 1, false);

            // Using the tent from the backpack starts a placement and takes the tent out of the
            // inventory at once.
            w.UseFromBackpack(tentPrefab);
            Host.Frame(1.5f);
            Assert.NotNull(Placer);
            Assert.Equal(0, w.inventory.GetCountByID("tent"));
            w.Press("place");
            Host.Frame();
            // Placing the tent makes player_home "tent" and tent_location the name of the town
            // location.
            Assert.Equal(("tent", w.t.a.townLocation.name), (w.settings.Get("player_home"), w.settings.Get("tent_location")));

            GameObject placed = UnityEngine.Object.FindObjectOfType<Tent>().gameObject;
            // One unit short of the tent on z, so it is highlighted.
            w.avatar.transform.position = placed.transform.position - new Vector3(0, 0, 1);
            Host.Frame();
            w.Press("move furniture");
            Host.Frame(1.5f);
            // Putting the tent away during a move sets player_home to the string "null", not a
            // null value, and returns the tent to the inventory.
            w.Press("backpack");
            Assert.Equal("null", w.settings.Get("player_home"));
            Assert.Equal(1, w.inventory.GetCountByID("tent"));
            AssertNoExceptions();
        }

        // ---- the rules placement rests on ----

        [Theory]
        [InlineData("table", 1f, 1f, "lamp", true, true)] // a lamp stands on a table (by variant) and is carried by it
        [InlineData("", 2f, 2f, "lamp", true, true)] // a big crate takes things on top by its size
        [InlineData("table", 1f, 1f, "", false, false)] // a chair may not stand in a table
        [InlineData("rug", 1f, 0.1f, "", true, false)] // a chair stands on a rug
        public void Placement_PieceRulesDecideWhatMayStandOnWhat(string underVariant, float underSize, float underHeight, string pieceVariant, bool accepted, bool parented)
        {
            // under stands at (-3, 0, 3) with the row's variant, size and height; the piece stands
            // at (0, 0, 1) with size 0.6.
            var w = Town();
            GameObject under = w.PlaceAt(w.Furniture("Under", "under", underVariant, underSize, underHeight), new Vector3(-3, 0, 3));
            GameObject piece = w.PlaceAt(w.Furniture("Piece", "piece", pieceVariant, 0.6f), new Vector3(0, 0, 1));
            Host.Frame();

            w.Press("move furniture");
            Host.Frame(1.5f);
            Assert.True(w.MoveCursorTo(piece, under.transform.position));
            w.Press("place");

            // Accepted means the placer closed on the press; parented means the piece now hangs
            // under the item it was dropped on.
            Assert.Equal(accepted, Placer == null);
            Assert.Equal(parented, piece.transform.parent == under.transform);
            AssertNoExceptions();
        }

        [Fact]
        public void Placement_AHouseIsRefusedWhereItsMailboxIsOffTheGroundOrOnABuildingBlockerThatAChairMayStandOn()
        {
            var w = Town();
            // A 3 × 2 × 3 blocker at (22, 0, 6) that stops only buildings.
            var blocker = new GameObject("HousesOnly") { layer = LayerMask.NameToLayer("BuildingCollision") };
            blocker.AddComponent<BoxCollider>().size = new Vector3(3, 2, 3);
            blocker.AddComponent<BuildingBlocker>().onlyBuildings = true;
            blocker.transform.position = new Vector3(22, 0, 6);
            BuildingPlacementHelper helper = w.PlacementHelper();
            // StampBuilding below starts a placement of housePrefab, with the avatar at (22, 0, 0)
            // near both spots tried.
            helper.toPlace = w.housePrefab;
            w.avatar.transform.position = new Vector3(22, 0, 0);
            Host.Frame(1f);

            helper.StampBuilding();
            Host.Frame(1.5f);
            GameObject house = UnityEngine.Object.FindObjectOfType<House>().gameObject;
            // Refused at x 28.4 and again over the blocker: the placer stays after each press.
            Assert.True(w.MoveCursorTo(house, new Vector3(28.4f, 0, 0)));
            w.Press("place");
            Assert.NotNull(Placer);
            Assert.True(w.MoveCursorTo(house, new Vector3(22, 0, 6)));
            w.Press("place");
            Assert.NotNull(Placer);
            // Cancelling destroys the house and leaves no building counted.
            w.Press("cancel");
            Host.Frame();
            Assert.Null(Placer);
            Assert.False(house);
            Assert.Equal(0, w.buildings.buildingCount);

            // A chair may stand on the same blocker, since onlyBuildings lets furniture through.
            GameObject chair = w.PlaceAt(w.Furniture("Chair", "chair"), new Vector3(22, 0, 1));
            Host.Frame();
            w.Press("move furniture");
            Host.Frame(1.5f);
            Assert.True(w.MoveCursorTo(chair, new Vector3(22, 0, 6)));
            w.Press("place");
            Assert.Null(Placer);
            AssertNoExceptions();
        }

        [Theory]
        [InlineData(99, 5, true)] // too little cash: the builder says so
        [InlineData(100, 4, false)] // too little wood
        public void Buying_AHouseBaseNeedsItsPriceAndItsResources(int cash, int wood, bool toldNoCash)
        {
            var w = Town();
            BuildingPlacementHelper helper = w.PlacementHelper();
            UI_BuildingSelection board = w.BuildingSelection();
            w.SetCash(cash);
            w.inventory.Add(w.wood, wood, false);

            w.avatar.InteractWith(board.gameObject);
            Host.Frame();
            // The board's Cost text shows the price of 100.
            Assert.Equal("<sprite=0> 100", board.transform.Find("Cost").GetComponent<TMPro.TextMeshProUGUI>().text);
            board.Confirm();
            Host.Frame();

            // In neither row is anything handed to the helper to place; cash and wood are
            // untouched, and the avatar is still interacting with the board.
            Assert.Null(helper.toPlace);
            // Only the cash shortage shows a Message. With enough cash and too little wood there
            // is none, so the expected text is null.
            Assert.Equal(toldNoCash ? "You don't have enough money for that" : null, UnityEngine.Object.FindObjectOfType<Dallalor.UI.Message>()?.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            Assert.Equal((cash, wood), (w.inventory.GetCash(), w.inventory.GetCountByID("wood")));
            Assert.Same(board.gameObject, w.avatar.currentInteractObject);
            AssertNoExceptions();
        }
    }
}
