/*
 * Drives the game through a scripted run and prints what it sees at each checkpoint. Main first
 * points HOME at a fresh temporary folder, seeds the local LootLocker server with a version asset
 * and writes a settings file. It then boots to the menu (C1, C2) and starts a new game through the
 * graphics prompt, character customization and intro train into town, until the town save file
 * appears (C3). Finally a second engine run over the same folder continues that save (C4). Boot,
 * the Wait helpers and Press advance the engine only through Host, so every check falls between
 * frames it runs.
 */
using System;
using System.IO;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.UICore;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Dallalor.Example
{
	public static class Program
	{
		public static void Main()
		{
			// A new GUID in "N" form (32 hex digits, no hyphens) gives each run its own folder, so
			// saves from earlier runs never show up in this one.
			string home = Path.Combine(Path.GetTempPath(), "dallalor-example-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(home, "Documents"));
			// Paths this process resolves from HOME now land in the temporary folder, so the
			// second Boot finds the files the first one wrote.
			Environment.SetEnvironmentVariable("HOME", home);
			// the local server, as the live one, holds the released game's version info (OnlineController's asset)
			LootLocker.LootLockerServer.AddAsset("7442", "version info", new System.Collections.Generic.Dictionary<string, string> { { "latest_version", "1.0.0" } }, null);
			// The C1 line prints what boot applied, so it can be compared with the values written
			// here.
			Console.WriteLine("Settings file written: " + Scenes.WriteSettings("1280x720", "French", "01"));

			Console.WriteLine("== C1 boot");
			// The returned GameAssets is kept so later checkpoints can read the settings and
			// villagers of this engine run.
			GameAssets a = Boot();
			Console.WriteLine("C1: resolution " + Screen.width + "x" + Screen.height + " (fullscreen " + Screen.fullScreen + "), shadows " + QualitySettings.shadowResolution + ", texture limit "
				+ QualitySettings.masterTextureLimit + ", volumes master " + Volume("vca:/Master") + " music " + Volume("vca:/Music") + ", language " + Loc.currentLanguage + " (\"menu_continue_game\" = \"" + Loc.Translate("menu_continue_game") + "\"), save slot "
				+ Globals.saveGame + ", scene " + SceneManager.GetActiveScene().name);

			Console.WriteLine("== C2 title screen");
			TitleScreen();

			Console.WriteLine("== C3 new game");
			// On a new game the first confirm lands on the graphics prompt, as the next print
			// checks; the second confirm moves on toward customization.
			Press("confirm");
			Console.WriteLine("C3: graphics prompt dismissed, shown_graphics_prompt = " + a.gameSettings.Get("shown_graphics_prompt"));
			Press("confirm");
			Host.RunUntil(() => Object.FindObjectOfType<UI_Appearance>(), 600);
			Console.WriteLine("C3: character customization shown: " + (Object.FindObjectOfType<UI_Appearance>() != null));
			Click(Object.FindObjectOfType<UI_Appearance>().transform.Find("CloseButton").gameObject);
			Host.RunUntil(() => SceneManager.GetActiveScene().name == "IntroTrain", 1200);
			// starting_villager_0 and _1 hold indices into a.villagers; int.Parse throws if either
			// setting is missing or not a number.
			Console.WriteLine("C3: customization saved: " + a.customizationSave.saveFileExists + ", initial_setup_status " + a.instanceSettings.Get("initial_setup_status")
				+ ", starting villagers " + a.villagers[int.Parse(a.instanceSettings.Get("starting_villager_0"))].name + " and "
				+ a.villagers[int.Parse(a.instanceSettings.Get("starting_villager_1"))].name + ", scene " + SceneManager.GetActiveScene().name);
			IntoTown();
			// The town save is the town scene name lowercased with a .ghkl extension under
			// Globals.savePath; its appearance is how C3 knows the autosave ran.
			Host.RunUntil(() => File.Exists(Globals.savePath + Scenes.Town.ToLowerInvariant() + ".ghkl"), 400, 0.5f);
			Console.WriteLine("C3: autosave wrote " + string.Join(", ", Array.ConvertAll(Directory.GetFiles(Globals.savePath), Path.GetFileName)));

			Console.WriteLine("== C4 continue");
			// Boot starts a new engine run, but HOME still points at the same folder, so the files
			// C3 wrote are still there.
			a = Boot();
			TitleScreen();
			// This time the first confirm meets the controls prompt, since C3 already marked the
			// graphics prompt as shown.
			Press("confirm");
			Console.WriteLine("C4: controls prompt dismissed, shown_controls_prompt = " + a.gameSettings.Get("shown_controls_prompt"));
			Press("confirm");
			Host.RunUntil(() => SceneManager.GetActiveScene().name == "IntroTrain", 1200);
			Console.WriteLine("C4: scene " + SceneManager.GetActiveScene().name + ", town set up before: " + a.instanceSettings.Get("initial_setup_status"));
			IntoTown();
			// The last value is true when the town contents have no child named Bench: Find
			// returns null and the negated missing Transform becomes true.
			Console.WriteLine("C4: villagers loaded back: " + string.Join(", ", a.villagers.ConvertAll(v => v.name + (v.status.saveData.startingVillager ? " (starting)" : "")))
				+ "; saved time " + a.instanceSettings.Get("time") + " min, day " + a.instanceSettings.Get("day") + "; town contents rebuilt from the level file: "
				+ !Object.FindObjectOfType<GameLocation>().contentsTransform.Find("Bench"));
		}

		/// <summary>A fresh engine run from the Boot scene to the main menu.</summary>
		public static GameAssets Boot()
		{
			Host.Reset();
			GameAssets a = Scenes.Register();
			SceneManager.LoadScene("Boot");
			// The menu scene gets a much shorter limit here than the other waits.
			Host.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 10);
			return a;
		}

		/// <summary>Runs frames until the title screen accepts input.</summary>
		public static bool WaitForMenu() => Host.RunUntil(() => Globals.gameCursor && Globals.gameCursor.visible, 1200);

		/// <summary>Runs frames until the town's level is loaded and the loading screen is gone.</summary>
		public static bool WaitForTown()
		{
			Host.RunUntil(() => SceneManager.GetActiveScene().name == Scenes.Town, 1200);
			// The ?. with == true treats a missing GameManager as not loaded instead of throwing;
			// the loading screen must also be gone.
			return Host.RunUntil(() => Object.FindObjectOfType<GameManager>()?.levelLoaded == true && !Object.FindObjectOfType<UI_LoadingScreen>(), 1200);
		}

		static void TitleScreen()
		{
			// Waiting for the visible game cursor means the menu takes input before the start
			// button is looked up.
			WaitForMenu();
			var startButton = GameObject.Find("StartGameButton");
			Console.WriteLine("C2: menu buttons shown: " + (startButton && startButton.activeInHierarchy) + ", start button label \""
				+ startButton.GetComponentInChildren<TextMeshProUGUI>().text + "\", version " + Object.FindObjectOfType<MainMenu>().buildInfo.versionNumber);
		}

		static void IntoTown()
		{
			WaitForTown();
			var location = Object.FindObjectOfType<GameLocation>();
			// Lists each PlaceableItem under the location's contents with its name, guid and
			// position.
			Console.WriteLine("town: scene " + SceneManager.GetActiveScene().name + ", save loaded, location loaded: " + location.loaded + ", level loaded: "
				+ Object.FindObjectOfType<GameManager>().levelLoaded + ", loading screen removed: " + !Object.FindObjectOfType<UI_LoadingScreen>()
				+ ", contents: " + string.Join(", ", Array.ConvertAll(location.contentsTransform.GetComponentsInChildren<PlaceableItem>(), i => "'" + i.name + "' " + i.guid + " at " + i.transform.position))
				+ ", time " + Scenes.Assets.worldTime.timeOfDay);
		}

		static float Volume(string path)
		{
			// FMOD returns both the VCA's own set volume and its final volume; only the set one is
			// returned.
			RuntimeManager.GetVCA(path).getVolume(out float volume, out float final);
			return volume;
		}

		/// <summary>Holds a Rewired action's button down for one frame, then releases it.</summary>
		public static void Press(string action)
		{
			Rewired.Player player = Rewired.ReInput.players.GetPlayer(Globals.rewiredPlayerID);
			// The button stays down for a whole frame so the game sees the press; the second frame
			// lets it see the release before the next action.
			player.SetButton(action, true);
			Host.Frame();
			player.SetButton(action, false);
			Host.Frame();
		}

		/// <summary>Clicks a button of a screen (its EventTrigger's pointer click), as the mouse does.</summary>
		public static void Click(GameObject button, UnityEngine.EventSystems.PointerEventData.InputButton mouseButton = UnityEngine.EventSystems.PointerEventData.InputButton.Left) => button.GetComponent<UnityEngine.EventSystems.EventTrigger>().OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = mouseButton });
	}
}
