using System.Collections;
using Dallalor.Core;
using Dallalor.Cutscenes;
using Dallalor.Player;
using Dallalor.UICore;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

namespace Dallalor.UI
{
	// Sits on the In game menu prefab, one of the earliest UI menus which holds everything else
	public class InGameMenu : MonoBehaviour
	{
		[SerializeField] private AnimationCurve appearCurve;
		[SerializeField] private RectTransform mainPanel;
		private Vector2 panelStartSize;
		private bool quitClicked;

		// first button to display highlighted
		[SerializeField] private GameObject firstSelectedButton;
		[SerializeField] private GameObject loadingScreenPrefab;
		private UI_LoadingScreen loadingScreen;
		[SerializeField] private GameLocationData mainMenuLevel;
		private bool quitting;

		[SerializeField] private GameObject settingsPrefab;
		private GameObject settingsObject;

		private float shownTime;

		private void Awake()
		{
			panelStartSize = mainPanel.sizeDelta;
			// Starts the panel at the curve's first value so it never shows for a frame at full
			// size.
			mainPanel.sizeDelta = (panelStartSize * appearCurve.Evaluate(0));
		}

		private void Start()
		{
			Globals.gameCursor.visible = true;
			FindObjectOfType<EventSystem>().sendNavigationEvents = true;
			FindObjectOfType<EventSystem>().SetSelectedGameObject(firstSelectedButton);

			StartCoroutine(AppearZoom());

			shownTime = Time.unscaledTime;

			TutorialManager.instance.Message("pause_menu_opened");
		}

		private IEnumerator AppearZoom()
		{
			float t = 0;
			float duration = 0.2f;

			while (t < duration)
			{
				// This uses scaled deltaTime. It still runs because timeScale is set to 0 only
				// after the zoom ends.
				mainPanel.sizeDelta = (panelStartSize * appearCurve.Evaluate(t / duration));
				t += Time.deltaTime;
				yield return new WaitForEndOfFrame();
			}

			// We want to do this now rather than straight away since the bgm may have switched.
			FMODUnity.RuntimeManager.PauseAllEvents(true);
			Time.timeScale = 0;
		}

		// Close the menu and return to gameplay
		public void Close()
		{
			// perhaps a bit overkill but it was awkward to find the time to find windows which did not have a low state
			// therefor all windows block closing the menu
			if (settingsObject)
				return;

			FMODUnity.RuntimeManager.PauseAllEvents(false);
			Time.timeScale = 1;
			Globals.levelManager.prePausedTimeScale = -1;
			Globals.gameCursor.visible = false;
			GetComponent<InputReceiver>().avatar.StopInteraction(gameObject, true);
			// After QuitGame the menu object is left alive while GameManager quits.
			if (!quitClicked)
			{
				Destroy(gameObject);
			}
		}

		// quit to OS
		public void QuitGame()
		{
			// quit here stops buttons working on a double press and stops saving failing
			if (Time.unscaledTime - shownTime < 0.5f)
				return;
			if (quitClicked)
				return;
			quitClicked = true;
			mainPanel.gameObject.SetActive(false);
			FindObjectOfType<GameManager>().Quit();
		}

		// send an OnPointerClick even to the selected button if it exists
		public void ConfirmPressed()
		{
			// Unscaled time is used because timeScale is 0 while the menu is open. Input in the
			// first 0.5 s after opening is ignored.
			if (Time.unscaledTime - shownTime < 0.5f)
				return;
			if (settingsObject)
				return;
			// The selected object must exist and carry an EventTrigger, or this throws.
			FindObjectOfType<EventSystem>().currentSelectedGameObject.GetComponent<EventTrigger>().OnPointerClick(null);
		}

		// Save, and return to the main menu
		public void QuitToMainMenu()
		{
			// This stops buttons working on a double press and stops saving failing
			if (Time.unscaledTime - shownTime < 0.5f)
				return;
			if (quitting)
				return;

			// Not the safest place to do this but if the player quits the tutorial, we don't need to store it
			if (TutorialManager.instance.showingTutorial)
				TutorialManager.instance.EndTutorial(false);

			FMODUnity.RuntimeManager.PauseAllEvents(false);
			// timeScale is global and persists across scene loads. It is restored here so the main
			// menu does not start paused.
			Time.timeScale = 1;
			Globals.levelManager.prePausedTimeScale = -1;
			// Set before the coroutine starts, so repeated presses return early.
			quitting = true;
			StartCoroutine(DoQuitToMainMenu());
		}

		// Just wraps the loading and save calls. We should really use the loading events.
		// There's no reason we can't continue the transition to the main level into loading the main menu
		private IEnumerator DoQuitToMainMenu()
		{
			// Makes the game menu and all the custom content stick around while we transition
			DontDestroyOnLoad(gameObject);

			var challengeIndicator = FindObjectOfType<UI_ChallengeSeconds>();
			if (challengeIndicator)
				Destroy(challengeIndicator.gameObject);

			// Loads the screen, displaying a loading trail
			loadingScreen = Instantiate(loadingScreenPrefab).GetComponent<UI_LoadingScreen>();

			// Waits for the save
			yield return StartCoroutine(FindObjectOfType<GameManager>().PreQuitSave(false));

			// Clean save data
			Globals.saveManager.CleanUnusedCustomContent();
			Globals.saveManager.ResetSaveDataLoadState();
			Globals.saveManager.ResetLevelSaveData();

			Globals.contentManager.Wipe();

			// Remove the camera
			// Hack fix however, which stops the camera looking weird when leaving the game menu.
			var camera = FindObjectOfType<GameCameraFollow>();
			if (camera)
			{
				camera.SetActive(false);
			}

			// Destroy player
			var avatar = GetComponent<InputReceiver>().avatar;
			// Interaction is released before the avatar is destroyed.
			avatar.StopAllInteraction();
			Destroy(avatar.gameObject);

			yield return new WaitForEndOfFrame();
			yield return SceneManager.LoadSceneAsync(mainMenuLevel.name);

			// Fades the loading screen from the previous level into the loading screen for the main menu
			loadingScreen.Transition(true, true);

			Destroy(gameObject);
		}

		public void ShowSettings()
		{
			if (Time.unscaledTime - shownTime < 0.5f)
				return;
			// Moves the player's interaction to the settings window, then removes this menu.
			Player.Avatar.player0.StopAllInteraction();
			settingsObject = Instantiate(settingsPrefab);
			Player.Avatar.player0.SetInteractObject(settingsObject);
			Player.Avatar.player0.StartInteraction();
			Destroy(gameObject);
		}
	}
}
