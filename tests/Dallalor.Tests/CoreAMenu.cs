using System.IO;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Example;
using Dallalor.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dallalor.Tests
{
    /// <summary>Runs the example's scenes to the title screen or the town on saves made beforehand; shared set-up helpers of the CoreA tests.</summary>
    static class CoreAMenu
    {
        /// <summary>The save root under the test's home, slot 01, and the game's global modes as at launch (other tests may leave them set).</summary>
        public static void SaveRoot()
        {
            // The save root lies under HOME/Documents, which must exist before slot folders are
            // made.
            Directory.CreateDirectory(System.Environment.GetEnvironmentVariable("HOME") + "/Documents");
            Globals.saveGame = "01";
            Globals.making = Globals.painting = Globals.editingStorage = Globals.gamePadMode = false;
        }

        /// <summary>Boot to the title screen with a settings file (the game's plain settings file) naming the save slot, and the given slot folders.</summary>
        public static GameAssets Boot(string saveSlot, params string[] slotFolders)
        {
            SaveRoot();
            foreach (string slot in slotFolders)
            {
                Directory.CreateDirectory(Globals.saveRoot + slot);
                // Each slot folder holds a custom.hko whose content is the slot's own name.
                File.WriteAllText(Globals.saveRoot + slot + "/custom.hko", slot);
            }
            GameAssets a = Scenes.Register();
            // The settings are saved before Boot loads, so boot reads this slot and resolution.
            a.gameSettings.DoSet("save_slot", saveSlot);
            a.gameSettings.DoSet("resolution", "1280x720");
            a.gameSettings.Save();
            SceneManager.LoadScene("Boot");
            WaitForMenu();
            return a;
        }

        /// <summary>A fresh engine run (or this one, keeping the objects made before) from boot straight into the town (as IntroTrain loads it), on the saves of slot 01.</summary>
        public static GameAssets Town(System.Action<GameAssets> setup = null, bool fresh = true)
        {
            if (fresh) Host.Reset();
            SaveRoot();
            GameAssets a = Scenes.Register();
            // Setup runs after the assets are registered but before any scene loads, so scenes and
            // prefabs it registers exist in time.
            setup?.Invoke(a);
            SceneManager.LoadScene("Boot");
            Host.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 10);
            // The town is loaded directly from the title screen, without the menu's own flow.
            SceneManager.LoadScene(Scenes.Town);
            Host.RunUntil(() => SceneManager.GetActiveScene().name == Scenes.Town, 10);
            WaitForLevel();
            return a;
        }

        public static void WaitForLevel()
        {
            // The level counts as loaded only when GameManager says so and no loading screen is
            // left. GameManager may not exist yet, hence the null check.
            Host.RunUntil(() => Object.FindObjectOfType<GameManager>()?.levelLoaded == true && !Object.FindObjectOfType<Dallalor.UICore.UI_LoadingScreen>(), 1200);
            // The condition is checked again so a wait that ran out fails with a message.
            Assert(Object.FindObjectOfType<GameManager>()?.levelLoaded == true, "level did not load");
        }

        public static MainMenu WaitForMenu()
        {
            Host.Frame();
            Host.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu" && Globals.gameCursor && Globals.gameCursor.visible, 1200);
            Assert(Globals.gameCursor && Globals.gameCursor.visible, "title screen did not come up");
            return Object.FindObjectOfType<MainMenu>();
        }

        /// <summary>A save file of slot 01 (or the settings file when slotIndependent) as a fresh load of it reads.</summary>
        public static SettingsList Read(string fileName, bool settingsFile = false)
        {
            // The settings file is uncompressed and shared by all slots; save files are compressed
            // per slot.
            SettingsList copy = Scenes.Asset<SettingsList>("Copy", "_fileName", fileName, "dontCompress", settingsFile, "saveSlotIndependent", settingsFile);
            copy.Load();
            return copy;
        }

        /// <summary>Writes a compressed settings save file (e.g. "instance") of slot 01, as an earlier session's save would leave it.</summary>
        public static void WriteSave(string fileName, params string[] keysAndValues)
        {
            SaveRoot();
            Directory.CreateDirectory(Globals.saveRoot + "01");
            var settings = new SerializableDictionary<string, string>();
            // Arguments are key/value pairs. An odd count throws on the last key.
            for (int i = 0; i < keysAndValues.Length; i += 2) settings.Add(keysAndValues[i], keysAndValues[i + 1]);
            WriteSaveData(fileName, settings);
        }

        /// <summary>A compressed save file of slot 01 holding the given data (quest stages, villagers' save data) as the game writes it.</summary>
        public static void WriteSaveData<T>(string fileName, T data)
        {
            SaveRoot();
            Directory.CreateDirectory(Globals.saveRoot + "01");
            // File.Create overwrites an existing save. The data is gzip-compressed XML in a .ghko
            // file.
            using (var file = File.Create(Globals.saveRoot + "01/" + fileName + ".ghko"))
            using (var zip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Compress))
                new System.Xml.Serialization.XmlSerializer(typeof(T)).Serialize(zip, data);
        }

        public static T Fields<T>(T target, params object[] fieldsAndValues)
        {
            // Arguments alternate field name and value. A name that is not a string throws on the
            // cast.
            for (int i = 0; i < fieldsAndValues.Length; i += 2) Scenes.Set(target, (string)fieldsAndValues[i], fieldsAndValues[i + 1]);
            return target;
        }

        public static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            // With worldPositionStays false the child sits at the parent's origin.
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        static void Assert(bool condition, string message)
        {
            // Throwing XunitException makes the failure report as an assertion with this message.
            if (!condition) throw new Xunit.Sdk.XunitException(message);
        }
    }
}
