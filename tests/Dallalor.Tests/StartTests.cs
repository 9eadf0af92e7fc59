/*
 * Boots the game from a settings file written by Scenes.WriteSettings and drives it like a player.
 * Program.Press and Program.Click stand in for input, and Host.RunUntil polls until a condition
 * holds or a bound runs out. The tests cover applying settings, falling back to another save slot,
 * choosing between the New Game and Continue labels, and the new-game and continue paths to each
 * kind of player home. Several tests call Program.Boot a second time on data saved by the first
 * boot, so what they check is what persists across a restart.
 */
using System.IO;
using System.Linq;
using Dallalor.Character;
using Dallalor.Core.DataObjects;
using Dallalor.Core;
using Dallalor.Example;
using Dallalor.Player;
using Dallalor.UI;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Dallalor.Tests
{
    public class StartTests : GameTest
    {
        static string StartButtonLabel() => GameObject.Find("StartGameButton").GetComponentInChildren<TextMeshProUGUI>().text;

        /// <summary>
        /// Writes default settings, boots, and confirms twice at the menu. It then waits for the
        /// appearance screen and closes it through its CloseButton. It asserts that the town loads
        /// and returns the assets of that boot.
        /// </summary>
        static GameAssets NewGame()
        {
            Scenes.WriteSettings("1280x720", "English", "01");
            GameAssets a = Program.Boot();
            Program.WaitForMenu();
            Program.Press("confirm");
            Program.Press("confirm");
            Host.RunUntil(() => Object.FindObjectOfType<UI_Appearance>(), 600);
            Program.Click(Object.FindObjectOfType<UI_Appearance>().transform.Find("CloseButton").gameObject);
            Assert.True(Program.WaitForTown());
            return a;
        }

        [Fact]
        public void C1_BootAppliesTheSettingsFileAndLoadsTheMainMenu()
        {
            // The arguments map onto what boot applies: "1024x768" becomes Screen.width 1024 and
            // Screen.height 768, "French" becomes SupportedLanguages.French, and "02" becomes
            // Globals.saveGame.
            Scenes.WriteSettings("1024x768", "French", "02");

            Program.Boot();

            // The master VCA volume is read back after boot. With this settings file, the test
            // expects 0.8.
            RuntimeManager.GetVCA("vca:/Master").getVolume(out float volume, out float final);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.Equal(1024, Screen.width);
            Assert.Equal(768, Screen.height);
            Assert.Equal(ShadowResolution.Medium, QualitySettings.shadowResolution);
            Assert.Equal(0.8f, volume);
            Assert.Equal(SupportedLanguages.French, Loc.currentLanguage);
            Assert.Equal("Continuer", Loc.Translate("menu_continue_game"));
            Assert.Equal("02", Globals.saveGame);
        }

        [Fact]
        public void BootFallsBackToTheFirstSaveSlotWhenTheChosenOneIsGone()
        {
            Scenes.WriteSettings("1280x720", "English", "05");
            // Slot 05 is chosen in the settings, but its directory is deleted, and slot 03 is
            // created. Boot must switch to 03 and also write 03 back into the save_slot setting.
            Directory.Delete(Globals.saveRoot + "05");
            Directory.CreateDirectory(Globals.saveRoot + "03");

            GameAssets a = Program.Boot();

            Assert.Equal("03", Globals.saveGame);
            Assert.Equal("03", a.gameSettings.Get("save_slot"));
        }

        [Fact]
        public void C2_TitleScreenShowsTheButtonsAndContinueWhenACustomizationSaveExists()
        {
            Scenes.WriteSettings("1280x720", "English", "01");
            GameAssets a = Program.Boot();
            Assert.True(Program.WaitForMenu());
            Assert.True(GameObject.Find("StartGameButton").activeInHierarchy);
            Assert.Equal("New Game", StartButtonLabel());

            // With a customization save on disk, the next boot labels the start button Continue
            // instead of New Game.
            Globals.saveManager.SaveAndCompress(a.customizationSave);
            Program.Boot();
            Assert.True(Program.WaitForMenu());

            Assert.Equal("Continue", StartButtonLabel());
        }

        [Fact]
        public void TheDismissedGraphicsPromptStaysDismissedAfterQuittingFromTheMenu()
        {
            Scenes.WriteSettings("1280x720", "English", "01");
            Program.Boot();
            Assert.True(Program.WaitForMenu());
            Assert.NotNull(GameObject.Find("GraphicsPopup"));
            // Confirm dismisses the graphics prompt on the first boot. The second boot must not
            // show it again.
            Program.Press("confirm");

            Program.Boot();
            Assert.True(Program.WaitForMenu());

            Assert.Null(GameObject.Find("GraphicsPopup"));
        }

        [Fact]
        public void C3_NewGameCustomizesSetsUpTheTownAndLoadsIt()
        {
            GameAssets a = NewGame();

            Assert.True(a.customizationSave.saveFileExists);
            Assert.Equal("started", a.instanceSettings.Get("initial_setup_status"));
            Assert.NotEqual(a.instanceSettings.Get("starting_villager_0"), a.instanceSettings.Get("starting_villager_1"));
            // Exactly two villagers are flagged as starting villagers, and the two setting keys
            // name different ones.
            Assert.Equal(2, a.villagers.FindAll(v => v.status.saveData.startingVillager).Count);
            Assert.Equal(Scenes.Town, SceneManager.GetActiveScene().name);
            Assert.True(Object.FindObjectOfType<GameLocation>().loaded);
            Assert.NotNull(Avatar.player0);
        }

        [Fact]
        public void C4_ContinueLoadsTheSavesBackIntoTheSameTown()
        {
            GameAssets first = NewGame();
            string starting = first.instanceSettings.Get("starting_villager_0");
            // Waits for the town save file before rebooting, so Continue has a saved town to load.
            Assert.True(Host.RunUntil(() => File.Exists(Globals.savePath + "town.ghkl"), 400, 0.5f));

            GameAssets a = Program.Boot();
            Assert.True(Program.WaitForMenu());
            Assert.Equal("Continue", StartButtonLabel());
            // On the Continue path the same two confirm presses lead straight to the town, without
            // the appearance screen.
            Program.Press("confirm");
            Program.Press("confirm");
            Assert.True(Program.WaitForTown());

            Assert.Equal(starting, a.instanceSettings.Get("starting_villager_0"));
            Assert.NotEqual("null", a.instanceSettings.Get("time"));
            // The starting_villager_0 setting holds a villager index as text, and it is parsed to
            // index the villagers list.
            Assert.True(a.villagers[int.Parse(starting)].status.saveData.startingVillager);
            // The dismissal of the graphics prompt has been persisted as the text "true".
            Assert.Equal("true", a.gameSettings.Get("shown_graphics_prompt"));
            Assert.True(Object.FindObjectOfType<GameLocation>().loaded);
        }

        [Fact]
        public void C4_ContinueWithTheTentAsHomeLoadsTheTownTheTentStandsIn()
        {
            GameAssets first = NewGame();
            first.instanceSettings.Set("player_home", "tent");
            first.instanceSettings.Set("tent_location", Scenes.Town);
            // Save(true) persists the tent home and its location before the reboot reads them.
            Globals.saveManager.Save(true);

            GameAssets a = Program.Boot();
            Assert.True(Program.WaitForMenu());
            Program.Press("confirm");
            Program.Press("confirm");
            Assert.True(Program.WaitForTown());
            Assert.Equal("tent", a.instanceSettings.Get("player_home"));
        }

        /// <summary>The test's house interior: an item of the content lookup with its room.</summary>
        static void Interior(GameAssets a)
        {
            GameObject interior = Host.CreatePrefab("house_interior");
            // The prefab is registered under the guid house_interior, which is the key it is added
            // under in the content lookup.
            Scenes.Set(interior.AddComponent<ItemBase>(), "thumbnail", new Texture2D(1, 1)).SetGuid("house_interior");
            Scenes.Set(interior.AddComponent<CustomizedBuildingInterior>());
            a.contentLookup.Add("house_interior", interior);
        }

        /// <summary>Continues a new game saved with that home; the house has its building data as a placed house records it.</summary>
        static GameAssets ContinueAt(string home)
        {
            GameAssets first = NewGame();
            // Records house_1 as a placed building whose interior is house_interior, standing in
            // the town.
            first.buildingsList.BuildingAdded("house_1", "house_interior", Scenes.Town);
            first.instanceSettings.Set("player_home", home);
            Globals.saveManager.Save(true);

            GameAssets a = Program.Boot();
            // The interior is registered on the assets of the second boot, before the menu, so the
            // continue path can build the house room.
            Interior(a);
            Assert.True(Program.WaitForMenu());
            Program.Press("confirm");
            Program.Press("confirm");
            // The null-conditional check covers frames where no GameLocation exists yet.
            // WaitForLevel then lets the level finish.
            Host.RunUntil(() => Object.FindObjectOfType<GameLocation>()?.loaded == true, 1200);
            CoreAMenu.WaitForLevel();
            return a;
        }

        [Fact]
        public void C4_ContinueWithAHouseAsHomeLoadsItsRoomWithTheSleepingBag()
        {
            ContinueAt("house_1");

            GameLocation room = Object.FindObjectOfType<GameLocation>();
            // Compares the scene name and the location name in one tuple assert. A house home
            // loads the CustomIndoors scene named after the house.
            Assert.Equal(("CustomIndoors", "house_1"), (SceneManager.GetActiveScene().name, room.locationData.name));
            Assert.True(Avatar.player0.gameObject.activeSelf);
            Assert.Equal("sleeping_bag", room.contentsTransform.GetComponentInChildren<PlaceableItem>().guid);
        }

        [Fact]
        public void C9_InteractOnTheHomesSleepingBagPassesTheNight()
        {
            GameAssets a = ContinueAt("house_1");
            int day = a.worldTime.GetPlaytimeGameDays();
            Transform bag = Object.FindObjectOfType<Bed>().transform;
            // Standing one unit back along -z and facing +z puts the bag directly ahead of the
            // player when interact is pressed.
            Avatar.player0.transform.SetPositionAndRotation(bag.position - Vector3.forward, Quaternion.identity);
            Host.Frame();

            GameLocation room = Object.FindObjectOfType<GameLocation>();
            Program.Press("interact");
            // Sleeping reloads the location, so the wait needs a different GameLocation instance
            // that has finished loading.
            Host.RunUntil(() => Object.FindObjectOfType<GameLocation>() is GameLocation l && l != room && l.loaded, 1200);
            CoreAMenu.WaitForLevel();

            // One night moves the playtime day count forward by one and sets the hour to 8.
            Assert.Equal((day + 1, 8), (a.worldTime.GetPlaytimeGameDays(), a.worldTime.GetHour()));
            Assert.Equal("house_1", Object.FindObjectOfType<GameLocation>().locationData.name);
            Assert.Equal("Sunny" + a.worldInfo.season, a.worldInfo.currentWeather.name);
        }

        [Fact]
        public void C4_ContinueWithTheIzakayaAsHomeSeatsTheMasterOnceWhomTheTownNeverDraws()
        {
            GameAssets a = ContinueAt("izakaya");

            Assert.Equal("IzakayaRoom", SceneManager.GetActiveScene().name);
            Assert.True(Avatar.player0.gameObject.activeSelf);
            // Exactly one Master is spawned in the izakaya room. He is not a starting villager,
            // and neither house-resident setting names him.
            Assert.Single(Object.FindObjectsOfType<Villager>(), v => v.name == "Master");
            Assert.False(a.villagers.Find(v => v.name == "Master").status.saveData.startingVillager);
            Assert.DoesNotContain("master", new[] { "first_house_resident", "second_house_resident" }.Select(k => a.instanceSettings.Get(k)));
        }
    }
}
