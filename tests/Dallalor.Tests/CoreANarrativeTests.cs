/*
 * Checks the title screen's narrative-skip panel for a save older than narrative version 2.
 * OldSaveAtTheTitleScreen writes that save along with town, customization and custom-design files,
 * then boots to the title screen. It also sets the panel's upgrade lists and clicks Start, which
 * must open the panel. The tests then either upgrade, which keeps the save and applies the listed
 * settings, quests, tutorials and unlocks, or start again, which erases the slot except for the
 * character's customization file. A further test checks that opening IntroTrain directly, with no
 * loading screen, still reaches the town.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Example;
using Dallalor.Quests;
using Dallalor.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Dallalor.Tests.CoreAMenu;

namespace Dallalor.Tests
{
    public class CoreANarrativeTests : GameTest
    {
        /// <summary>
        /// Set by OldSaveAtTheTitleScreen and shared with the test that calls it; only a is set in
        /// the train test.
        /// </summary>
        GameAssets a;
        MainMenu menu;
        UI_NarrativeSkip skip;
        Quest quest;

        /// <summary>A save made before narrative version 2, the title screen, and what its narrative-skip panel brings the save up to.</summary>
        void OldSaveAtTheTitleScreen()
        {
            // narrative_version 1 is what makes Start open the skip panel. old_key shows whether
            // the old instance data survives.
            CoreAMenu.WriteSave("instance", "narrative_version", "1", "initial_setup_status", "complete", "old_key", "kept");
            // An empty town file and a custom design: kept by Upgrade and erased by StartAgain.
            File.WriteAllText(Globals.saveRoot + "01/town.ghkl", "");
            // The customization file is the one file StartAgain is expected to leave in the slot.
            using (var zip = new System.IO.Compression.GZipStream(File.Create(Globals.saveRoot + "01/customization.ghko"), System.IO.Compression.CompressionMode.Compress))
                new System.Xml.Serialization.XmlSerializer(typeof(Dallalor.Player.PlayerCustomizationData)).Serialize(zip, new Dallalor.Player.PlayerCustomizationData());
            Directory.CreateDirectory(Globals.saveRoot + "01/CustomDesigns");
            File.WriteAllText(Globals.saveRoot + "01/CustomDesigns/chair.wob", "");
            a = CoreAMenu.Boot("01", "01");
            menu = Object.FindObjectOfType<MainMenu>();

            // Three stages, so a completed quest reads back with stage 3.
            quest = Scenes.Asset<Quest>("CoreAQuest", "stages", new List<QuestStage> { new QuestStage(), new QuestStage(), new QuestStage() });
            // The quest has to be in the quest list for its saved stage to be loaded later.
            Scenes.Set(a.questList, "quests", new List<Quest> { a.introQuest, quest });
            skip = menu.transform.Find("Canvas/NarrativeSkip").GetComponent<UI_NarrativeSkip>();
            // Each list matches a later assertion: narrative_version "2u", intro_skipped, tutorial
            // "move" as tutorial_move_complete, the bench as bench_01 in progress and unlocks, and
            // maker_chair in unlocks.
            Fields(skip, "upSettings", new List<SettingChange> { new SettingChange { settingName = "narrative_version", value = "2u" }, new SettingChange { settingName = "intro_skipped", value = "true" } },
                "upCompleteQuests", new List<Quest> { quest },
                "upTutorials", new List<TutorialStep> { Scenes.Asset<TutorialStep>("MoveTutorial", "tutorialID", "move") },
                "upUnlocks", new List<GameObject> { a.bench },
                "upCreationUnlocks", new List<StringValue> { Scenes.Asset<StringValue>("ChairUnlock", "value", "maker_chair") });

            Program.Click(GameObject.Find("StartGameButton"));
            Host.Frame();
            Assert.True(skip.gameObject.activeSelf);
            Assert.True(skip.transform.Find("UI").gameObject.activeSelf);
        }

        [Fact]
        public void UpgradeKeepsTheSaveAndMarksTheNewNarrative()
        {
            OldSaveAtTheTitleScreen();

            // Upgrade asks for confirmation; confirming it leads on to IntroTrain.
            Program.Click(skip.transform.Find("UI/Upgrade").gameObject);
            Program.Press("confirm");
            Host.RunUntil(() => SceneManager.GetActiveScene().name == "IntroTrain", 600);

            Assert.Equal("IntroTrain", SceneManager.GetActiveScene().name);
            SettingsList instance = Read("instance");
            Assert.Equal("2u", instance.Get("narrative_version"));
            Assert.Equal("true", instance.Get("intro_skipped"));
            Assert.Equal("true", instance.Get("tutorial_move_complete"));
            Assert.Equal("kept", instance.Get("old_key"));
            Assert.Equal("true", Read("progress").Get("bench_01"));
            Assert.Equal("true", Read("unlocks").Get("bench_01"));
            Assert.Equal("true", Read("unlocks").Get("maker_chair"));
            // The stage is reset and loaded is cleared, so Load has to re-read the stage from the
            // save rather than keep the one in memory.
            quest.stage = 0;
            a.questList.loaded = false;
            a.questList.Load();
            Assert.Equal(3, quest.stage);
            Assert.True(File.Exists(Globals.saveRoot + "01/town.ghkl"));
        }

        [Fact]
        public void TheTrainOpenedWithoutALoadingScreenStillBringsThePlayerToTown()
        {
            a = CoreAMenu.Boot("01", "01");
            // Loading the train scene directly, without a loading screen, which the next assertion
            // checks.
            SceneManager.LoadScene("IntroTrain");
            Host.Frame();
            Assert.Null(Object.FindObjectOfType<Dallalor.UICore.UI_LoadingScreen>());

            Host.RunUntil(() => SceneManager.GetActiveScene().name == Scenes.Town, 1200);

            Assert.Equal(Scenes.Town, SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void StartAgainErasesTheSlotButTheCharacter()
        {
            OldSaveAtTheTitleScreen();

            Program.Click(skip.transform.Find("UI/StartAgain").gameObject);
            // Cancel closes the erase warning without erasing; the button is then pressed again
            // and confirmed.
            Program.Press("cancel");
            Assert.False(skip.transform.Find("WarningErase").gameObject.activeSelf);
            Program.Click(skip.transform.Find("UI/StartAgain").gameObject);
            Program.Press("confirm");
            Assert.True(menu.brandNewGame);
            Host.RunUntil(() => SceneManager.GetActiveScene().name == "IntroTrain", 600);

            Assert.Equal("IntroTrain", SceneManager.GetActiveScene().name);
            string[] files = Directory.GetFiles(Globals.saveRoot + "01").Select(Path.GetFileName).ToArray();
            Assert.Contains("customization.ghko", files);
            Assert.DoesNotContain("town.ghkl", files);
            Assert.False(Directory.Exists(Globals.saveRoot + "01/CustomDesigns"));
            // After the erase, a missing key reads back as the text "null".
            Assert.Equal("null", a.instanceSettings.Get("old_key"));
            // Starting again writes plain "2", not the upgrade's "2u".
            Assert.Equal("2", Read("instance").Get("narrative_version"));
        }
    }
}
