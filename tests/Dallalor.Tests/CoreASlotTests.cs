using System.IO;
using System.Linq;
using Dallalor.Core;
using Dallalor.Example;
using Dallalor.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Dallalor.Tests.CoreAMenu;

namespace Dallalor.Tests
{
    public class CoreASlotTests : GameTest
    {
        static UI_SaveSlots OpenSlots(MainMenu menu)
        {
            menu.ShowSlotUI();
            Host.Frame();
            return Object.FindObjectOfType<UI_SaveSlots>();
        }

        static UI_SaveSlot[] Slots() => Object.FindObjectsOfType<UI_SaveSlot>().OrderBy(s => s.slotName).ToArray();

        [Fact]
        public void SlotIsMadeSwitchedToAndDeleted()
        {
            GameAssets a = CoreAMenu.Boot("01", "01");
            Assert.Equal("01", Globals.saveGame);

            UI_SaveSlots ui = OpenSlots(Object.FindObjectOfType<MainMenu>());
            Assert.Equal(new[] { "01" }, Slots().Select(s => s.slotName));
            Assert.True(Slots()[0].currentSlotMarker.activeSelf);

            ui.NewSlot();
            Assert.True(Directory.Exists(Globals.saveRoot + "02"));
            Assert.Equal("02", Globals.saveGame);
            Assert.Equal("02", Read("settings", true).Get("save_slot"));

            ui = OpenSlots(CoreAMenu.WaitForMenu());
            Assert.Equal(new[] { "01", "02" }, Slots().Select(s => s.slotName));
            Assert.Equal(new[] { false, true }, Slots().Select(s => s.currentSlotMarker.activeSelf));

            Slots()[0].Clicked();
            Assert.Equal("01", Globals.saveGame);
            Assert.Equal("01", Read("settings", true).Get("save_slot"));

            ui = OpenSlots(CoreAMenu.WaitForMenu());
            Slots()[1].Delete();
            Assert.True(GameObject.Find("SaveSlotUI(Clone)/DeletePrompt").activeSelf);
            ui.ConfirmDelete();
            Host.Frame();
            Assert.False(Directory.Exists(Globals.saveRoot + "02"));
            Assert.Equal(new[] { "01" }, Slots().Select(s => s.slotName));
            Assert.Equal("01", Read("settings", true).Get("save_slot"));
            Assert.Equal("1280x720", Read("settings", true).Get("resolution"));

            SceneManager.LoadScene("Boot");
            CoreAMenu.WaitForMenu();
            Assert.Equal("01", Globals.saveGame);
        }

        [Fact]
        public void DeletingThePlayedSlotFallsBackToTheFirstByNameAndBootFindsIt()
        {
            GameAssets a = CoreAMenu.Boot("05", "04", "05", "06", "08");
            UI_SaveSlots ui = OpenSlots(Object.FindObjectOfType<MainMenu>());
            ui.Delete("04");
            ui.ConfirmDelete();
            Assert.False(Directory.Exists(Globals.saveRoot + "04"));
            Assert.Equal("05", Globals.saveGame);
            Assert.Equal("05", Read("settings", true).Get("save_slot"));

            ui.Delete("05");
            ui.ConfirmDelete();

            Assert.False(Directory.Exists(Globals.saveRoot + "05"));
            Assert.Equal("06", Globals.saveGame);
            Assert.Equal("06", Read("settings", true).Get("save_slot"));
            CoreAMenu.WaitForMenu();

            Directory.Delete(Globals.saveRoot + "06", true);
            Directory.CreateDirectory(Globals.saveRoot + "07");
            SceneManager.LoadScene("Boot");
            CoreAMenu.WaitForMenu();
            Assert.Equal("07", Globals.saveGame);
            Assert.Equal("07", Read("settings", true).Get("save_slot"));
        }
    }
}
