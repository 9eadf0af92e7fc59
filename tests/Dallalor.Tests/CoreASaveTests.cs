/*
 * Runs the game through a test host to check saving and loading end to end. It covers the files an
 * autosave writes, the clean-up done on quit, and how gzip-compressed save and level files that
 * fail to parse are reported. Each test builds state through CoreAMenu helpers and advances frames
 * with Host. It then inspects files under Globals.savePath or the active scene. Loading the town a
 * second time with CoreAMenu.Town checks that the values written to disk come back.
 */
using System.IO;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Example;
using Dallalor.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Dallalor.Tests
{
    public class CoreASaveTests : GameTest
    {
        /// <summary>
        /// Single throws unless exactly one PlaceableItem sits under the town's contents transform,
        /// so the town scene must hold one placed item.
        /// </summary>
        static PlaceableItem Bench() => Object.FindObjectOfType<GameLocation>().contentsTransform.GetComponentsInChildren<PlaceableItem>().Single();

        [Fact]
        public void AutosaveWritesEverySaveAndLoadReadsItBack()
        {
            // Written before the town loads, so the instance save already holds the setting when
            // the town reads it.
            CoreAMenu.WriteSave("instance", "visited_izakaya", "true");
            GameAssets a = CoreAMenu.Town();
            a.instanceSettings.Set("corea_flag", "kept");
            a.worldTime.SetHour(15);
            Bench().transform.position = new Vector3(5, 0, 6);
            // The level file must not exist yet, so the file found after the wait can only come
            // from the autosave.
            Assert.False(File.Exists(Globals.savePath + "town.ghkl"));

            Host.RunUntil(() => File.Exists(Globals.savePath + "town.ghkl"), 200, 0.5f);

            // Keeps only bare file names so they can be matched against the names below.
            string[] files = Directory.GetFiles(Globals.savePath).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Contains("instance.ghko", files);
            Assert.Contains("town.ghkl", files);
            Assert.Contains("ugcdat.ghko", files);
            Assert.Contains("villagers.ghko", files);
            Assert.DoesNotContain("instance.hko", files);
            Assert.True(Directory.Exists(Globals.savePath + "Backup"));

            // A second Town call builds new assets from the files just written, so the asserts
            // below read persisted values rather than the objects changed above.
            GameAssets b = CoreAMenu.Town();
            Assert.Equal("kept", b.instanceSettings.Get("corea_flag"));
            Assert.Equal(15, b.worldTime.GetHour());
            Assert.Equal(new Vector3(5, 0, 6), Bench().transform.position);
        }

        [Fact]
        public void QuitSavesCleansUpAndQuits()
        {
            CoreAMenu.Town();
            var game = Object.FindObjectOfType<GameManager>();
            // Stray design files and a Temp download are planted in the player content folder;
            // quitting must remove them.
            string designs = ContentManager.manager.playerContentPath;
            Directory.CreateDirectory(designs + "Temp");
            File.WriteAllText(designs + "stray.wob", "");
            File.WriteAllText(designs + "stray.wobt", "");
            File.WriteAllText(designs + "Temp/download.wob", "");
            // Console output is captured because the check below looks for the text
            // "Application.Quit" in it.
            var log = new StringWriter();
            TextWriter console = System.Console.Out;
            System.Console.SetOut(log);
            try
            {
                game.Quit();
                // Two frames give the quit path time to save and clean up before the files are
                // checked.
                Host.Frame();
                Host.Frame();
            }
            finally
            {
                // Restored in finally so the console stays intact for later tests even if Quit
                // throws.
                System.Console.SetOut(console);
            }

            Assert.True(log.ToString().Contains("Application.Quit"), log.ToString());
            Assert.True(File.Exists(Globals.savePath + "town.ghkl"));
            Assert.True(File.Exists(Globals.savePath + "player.ghko"));
            Assert.False(File.Exists(designs + "stray.wob"));
            Assert.False(File.Exists(designs + "stray.wobt"));
            Assert.Empty(Directory.GetFiles(designs + "Temp"));
            // The pattern matches extensions beginning with .hk, such as .hko or .hkl. The .ghko
            // and .ghkl files asserted above do not match it.
            Assert.Empty(Directory.GetFiles(Globals.savePath, "*.hk*"));
            // Loads the town again so the saved player settings are read; playtime must not come
            // back as the text "null".
            Assert.NotEqual("null", CoreAMenu.Town().playerSettings.Get("playtime"));
        }

        /// <summary>Writes a save file cut off in the middle, then boots.</summary>
        static void BootOnCorruptFile(string file)
        {
            Directory.CreateDirectory(System.Environment.GetEnvironmentVariable("HOME") + "/Documents");
            Directory.CreateDirectory(Globals.saveRoot + "01");
            using (var stream = File.Create(Globals.saveRoot + "01/" + file))
            using (var zip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Compress))
            using (var writer = new StreamWriter(zip))
                writer.Write("<?xml version=\"1.0\"?><Dictionary><item><key><string>day</str");
            // Selects slot 01 so boot reads the folder the corrupt file was written into.
            Globals.saveGame = "01";
            Scenes.Register();
            SceneManager.LoadScene("Boot");
            // Boot goes to the main menu first, then the town is loaded directly, which is where
            // the corrupt file is read.
            Host.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 10);
            SceneManager.LoadScene(Scenes.Town);
        }

        /// <summary>
        /// Returns null when no UI_SystemError exists, because of the ?. operator; Assert.Contains
        /// then fails.
        /// </summary>
        static string ErrorShown() => Object.FindObjectOfType<UI_SystemError>()?.GetComponentInChildren<TMPro.TextMeshProUGUI>().text;

        [Fact]
        public void CorruptSaveFileLeadsToTheLoadErrorScene()
        {
            // A corrupt instance save stops loading and sends the game to the LoadError scene. A
            // corrupt level file, tested next, is reported while the level still loads.
            BootOnCorruptFile("instance.ghko");
            Host.RunUntil(() => SceneManager.GetActiveScene().name == "LoadError", 20);

            Assert.Equal("LoadError", SceneManager.GetActiveScene().name);
            Assert.Contains("Corrupt save file", ErrorShown());
        }

        [Fact]
        public void CorruptLevelFileIsReportedAndTheLevelStillLoads()
        {
            BootOnCorruptFile("town.ghkl");
            CoreAMenu.WaitForLevel();

            Assert.Contains("Corrupt save file: town", ErrorShown());
            // loadingFailed is set even though the level finished loading.
            Assert.True(Object.FindObjectOfType<GameManager>().loadingFailed);
        }

        [Fact]
        public void ALocationWithACorruptLevelFileCanBeLeftAgain()
        {
            GameAssets a = CoreAMenu.Town();
            Directory.CreateDirectory(Globals.savePath);
            // Uses the save manager's compressed-path conversion, so the corrupt file lands where
            // the game looks for izakayaroom.hkl.
            using (var stream = File.Create(Globals.saveManager.ConvertPathToCompressed(Globals.savePath + "izakayaroom.hkl")))
            using (var zip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Compress))
            using (var writer = new StreamWriter(zip))
                writer.Write("<?xml version=\"1.0\"?><GameLocationContents><conte");
            Globals.levelManager.GoToLocation(a.izakayaLocation);
            Host.RunUntil(() => SceneManager.GetActiveScene().name == "IzakayaRoom", 600);
            CoreAMenu.WaitForLevel();
            Assert.Contains("Corrupt save file: izakayaroom", ErrorShown());

            // Leaving the location must still work after its level file failed to load.
            Globals.levelManager.GoToLocation(a.townLocation);
            Host.RunUntil(() => SceneManager.GetActiveScene().name == Scenes.Town, 600);
            Assert.Equal(Scenes.Town, SceneManager.GetActiveScene().name);
        }
    }
}
