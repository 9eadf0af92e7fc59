/*
 * Covers the save-slot screen: creating a slot, switching to one, deleting one, and what happens
 * when creation fails. Each slot is a numbered folder under Globals.saveRoot. The played slot is
 * kept in Globals.saveGame and in the save_slot entry of the settings file. The second test checks
 * the fallback after the played slot is deleted, and which slot boot chooses when the saved slot
 * is gone.
 */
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
            Program.Click(GameObject.Find("SaveSlotButton"));
            // One frame lets the slots panel appear before it is looked up.
            Host.Frame();
            return Object.FindObjectOfType<UI_SaveSlots>();
        }

        static void Click(Component parent, string button) => Program.Click(parent.transform.Find(button).gameObject);

        /// <summary>
        /// Sorted by name, so index 0 is always the lowest-numbered slot.
        /// </summary>
        static UI_SaveSlot[] Slots() => Object.FindObjectsOfType<UI_SaveSlot>().OrderBy(s => s.slotName).ToArray();

        [Fact]
        public void SlotIsMadeSwitchedToAndDeleted()
        {
            GameAssets a = CoreAMenu.Boot("01", "01");
            Assert.Equal("01", Globals.saveGame);

            UI_SaveSlots ui = OpenSlots(Object.FindObjectOfType<MainMenu>());
            Assert.Equal(new[] { "01" }, Slots().Select(s => s.slotName));
            Assert.True(Slots()[0].currentSlotMarker.activeSelf);

            // New creates the next folder, 02, and switches to it at once.
            Click(ui, "NewButton");
            Assert.True(Directory.Exists(Globals.saveRoot + "02"));
            Assert.Equal("02", Globals.saveGame);
            Assert.Equal("02", Read("settings", true).Get("save_slot"));

            // Switching slots returns to the main menu, so the panel is reopened after each
            // switch.
            ui = OpenSlots(CoreAMenu.WaitForMenu());
            Assert.Equal(new[] { "01", "02" }, Slots().Select(s => s.slotName));
            Assert.Equal(new[] { false, true }, Slots().Select(s => s.currentSlotMarker.activeSelf));

            Program.Click(Slots()[0].gameObject);
            Assert.Equal("01", Globals.saveGame);
            Assert.Equal("01", Read("settings", true).Get("save_slot"));

            ui = OpenSlots(CoreAMenu.WaitForMenu());
            Click(Slots()[1], "Delete");
            GameObject prompt = GameObject.Find("SaveSlotUI(Clone)/DeletePrompt");
            Assert.True(prompt.activeSelf);
            // Cancel hides the prompt and leaves the folder in place.
            Program.Press("cancel");
            Assert.False(prompt.activeSelf);
            Assert.True(Directory.Exists(Globals.saveRoot + "02"));
            Click(Slots()[1], "Delete");
            Program.Press("confirm");
            Assert.False(Directory.Exists(Globals.saveRoot + "02"));
            Assert.Equal(new[] { "01" }, Slots().Select(s => s.slotName));
            Assert.Equal("01", Read("settings", true).Get("save_slot"));
            // Deleting a slot must keep the other settings, such as resolution, unchanged.
            Assert.Equal("1280x720", Read("settings", true).Get("resolution"));
            Program.Press("cancel");
            Assert.False(ui);
            Assert.True(GameObject.Find("Buttons").GetComponent<CanvasGroup>().interactable);

            SceneManager.LoadScene("Boot");
            CoreAMenu.WaitForMenu();
            Assert.Equal("01", Globals.saveGame);

            // A plain file named 02 takes the path the next new slot would use, so New fails and
            // shows the Error panel.
            File.WriteAllText(Globals.saveRoot + "02", "");
            ui = OpenSlots(Object.FindObjectOfType<MainMenu>());
            Click(ui, "NewButton");
            Assert.True(ui.transform.Find("Error").gameObject.activeSelf);
            Program.Press("confirm");
            CoreAMenu.WaitForMenu();
            Assert.False(ui);
        }

        [Fact]
        public void DeletingThePlayedSlotFallsBackToTheFirstByNameAndBootFindsIt()
        {
            GameAssets a = CoreAMenu.Boot("05", "04", "05", "06", "08");
            UI_SaveSlots ui = OpenSlots(Object.FindObjectOfType<MainMenu>());
            // Slots()[0] is 04, which is not the played slot; deleting it leaves 05 as the current
            // slot.
            Click(Slots()[0], "Delete");
            Click(ui, "DeletePrompt/Yes");
            Host.Frame();
            Assert.False(Directory.Exists(Globals.saveRoot + "04"));
            Assert.Equal("05", Globals.saveGame);
            Assert.Equal("05", Read("settings", true).Get("save_slot"));

            // Now 05, the played slot, is first. Deleting it falls back to 06, the lowest
            // remaining name.
            Click(Slots()[0], "Delete");
            Click(ui, "DeletePrompt/Yes");

            Assert.False(Directory.Exists(Globals.saveRoot + "05"));
            Assert.Equal("06", Globals.saveGame);
            Assert.Equal("06", Read("settings", true).Get("save_slot"));
            CoreAMenu.WaitForMenu();

            // The saved slot 06 is removed outside the game. Boot then picks 07, the lowest of the
            // remaining 07 and 08, and writes it back to settings.
            Directory.Delete(Globals.saveRoot + "06", true);
            Directory.CreateDirectory(Globals.saveRoot + "07");
            SceneManager.LoadScene("Boot");
            CoreAMenu.WaitForMenu();
            Assert.Equal("07", Globals.saveGame);
            Assert.Equal("07", Read("settings", true).Get("save_slot"));
        }
    }
}
