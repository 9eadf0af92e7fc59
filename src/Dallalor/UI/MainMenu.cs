/*
 * Drives the title screen from a hidden start to the hand-off into gameplay. Awake hides the
 * cursor, menu buttons and popups, covers the view with a black material instance kept in Globals,
 * and starts loading the settings save objects. WaitForSettingsLoad polls until every listed
 * settings object reports loaded, then shows the buttons, fades the black out, enables interaction
 * and raises one-time hints and prompts. StartGame branches: without a customization save it
 * blends the camera to the appearance UI, whose confirm path sets brandNewGame and calls StartGame
 * again; with one it runs AnimateToGame, which pans the camera, fades to black and loads the scene
 * picked by the "player_home" setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Character;
using Dallalor.Player;
using Dallalor.World;
using Dallalor.UICore;
using FMODUnity;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.UI
{
    public class MainMenu:MonoBehaviour
    {
        [SerializeField]
        private ActionIconLookup _actionIconLookup;

        [SerializeField]
        private WorldInfo _worldInfo;

        /// <summary>
        /// LoadSettings resets and loads each entry, and WaitForSettingsLoad keeps the menu behind
        /// the black fade until every entry's loaded flag is true.
        /// </summary>
        [SerializeField]
        private List<SaveObject>settingsToLoad;

        [SerializeField]
        private GameObject systemErrorPrefab;

        /// <summary>
        /// instanceSettings supplies shown_saving_hint, narrative_version, player_home,
        /// initial_setup_status and tent_location; gameSettings supplies the shown_graphics_prompt
        /// and shown_controls_prompt flags.
        /// </summary>
        [SerializeField]
        private SettingsList instanceSettings,gameSettings;

        [SerializeField]
        private PlayerCustomizationSave customizationSettings;

        /// <summary>
        /// Passed to the audio manager's LevelExit and then LevelLoaded in Start.
        /// </summary>
        public GameLocationData mainMenuLocationData;

        /// <summary>
        /// AnimateToGame passes exactly one of these to LevelExit, picked by the player_home
        /// setting.
        /// </summary>
        [SerializeField]
        private GameLocationData cutsceneLevelData,izakayaRoomLevelData,customInteriorLevelData;

        [Header("UI")][SerializeField]
        private GameObject loadingScreenPrefab;

        [SerializeField]
        private Material loadingBlackMaterial;

        [SerializeField]
        private Image blackFadeImage;

        [SerializeField]
        private GameObject initialLoadingScreenPrefab;

        [SerializeField]
        private Canvas loadingScreenCanvas;

        [SerializeField]
        private GameObject appearanceUIPrefab;

        [SerializeField]
        private Transform appearanceLocation;

        [SerializeField]
        private Image logo;

        [SerializeField]
        private AnimationCurve logoFadeCurve;

        [SerializeField]
        private GameObject savingHint;

        [SerializeField]
        private GameObject saveSlotUIPrefab,saveSlotButton;

        [SerializeField]
        private CanvasGroup buttonsGroup;

        [Header("Avatar")][SerializeField]
        private Avatar avatar;

        [SerializeField]
        private Animator avatarAnimator;

        [Header("Camera")][SerializeField]
        private Transform cameraTransform;

        [SerializeField]
        private Transform cameraBlendTransform;

        [SerializeField]
        private Transform cameraPanTarget;

        [SerializeField]
        private float cameraPanDuration;

        [SerializeField]
        private AnimationCurve panSpeed;

        [SerializeField]
        private Image startGameBlackFade;

        [SerializeField]
        private AnimationCurve startGameFadeAlpha;

        [SerializeField]
        [EventRef]
        private string panStartAudioEvent;

        /// <summary>
        /// Captured in Awake before any blend; ToCustomize lerps away from this pose and
        /// BlendCameraBack returns to it.
        /// </summary>
        private Vector3 camStartPos;

        private Quaternion camStartRot;

        private Canvas myCanvas;

        [Header("Version Info")]
        public BuildInfo buildInfo;

        [SerializeField]
        private TextMeshProUGUI versionInfo;

        [SerializeField]
        private TextMeshProUGUI versionType;

        [Header("First time")][SerializeField]
        private InitialTownSetup initialTownSetup;

        [Header("Buttons")][SerializeField]
        private GameObject startGameButton;

        [SerializeField]
        private List<GameObject>menuButtons;

        [SerializeField]
        private GameObject settingsScreenPrefab;

        [SerializeField]
        private TextMeshProUGUI startGameButtonText;

        [Header("Settings")][SerializeField]
        private List<AutoLoc>sceneAutoLocs;

        [Header("Logo Textures")][SerializeField]
        private Sprite logoNormal;

        [SerializeField]
        private Sprite logoChinese;

        [SerializeField]
        private Image logoImage;

        [SerializeField]
        private GameObject graphicsSettingsPopup,controlResetPopup;

        [SerializeField]
        private UI_NarrativeSkip narrativeSkipUI;

        private EventSystem _eventSystem;

        /// <summary>
        /// False until the opening fade finishes and while camera blends run; ConfirmPressed
        /// ignores non-popup input while it is false.
        /// </summary>
        private bool acceptInteraction;

        /// <summary>
        /// Set by CustomizeConfirm so AnimateToGame skips the narrative-version check for a player
        /// who has just created a character.
        /// </summary>
        [HideInInspector]
        public bool brandNewGame;

        /// <summary>
        /// Initialise the menu while visibly keeping it hidden from the player. We have to manually
        /// set visibility as we want the loading screen image to not be visible while scene and player
        /// setup completes.
        /// </summary>
        private void Awake()
        {
            Cursor.visible=false;
            Cursor.lockState=CursorLockMode.Locked;
            graphicsSettingsPopup.SetActive(value:false);
            controlResetPopup.SetActive(value:false);
            savingHint.SetActive(value:false);
            // The material is instantiated so _Alpha changes affect only this copy, and the copy
            // is stored in Globals as the shared loading-screen black.
            Globals.matLoadingScreenBlack=Instantiate(loadingBlackMaterial);
            blackFadeImage.material=Globals.matLoadingScreenBlack;
            // Starts fully opaque so the scene stays hidden until WaitForSettingsLoad fades it
            // out.
            Globals.matLoadingScreenBlack.SetFloat("_Alpha",1.0f);
            foreach(GameObject menuButton in menuButtons)
            {
                menuButton.SetActive(value:false);
            }
            // LoadSettings starts the loads; the coroutine then polls each object's loaded flag
            // instead of assuming the loads finish synchronously.
            LoadSettings();
            StartCoroutine(WaitForSettingsLoad());
            camStartPos=cameraTransform.position;
            camStartRot=cameraTransform.rotation;
            myCanvas=GetComponentInChildren<Canvas>();
            _worldInfo.SetSeasonVisuals(Season.Summer,1.0f);
            // Steam builds are forced to 1920x1080 fullscreen on every menu load.
            if(Globals.BuildType==BuildInfo.BuildType.STEAM)
            {
                Screen.SetResolution(width:1920,height:1080,fullscreen:true);
            }
        }

        /// <summary>
        /// Early setup. Shader globals, version info, action icons and main menu audio
        /// </summary>
        private void Start()
        {
            Shader.SetGlobalFloat("_Raining",0f);
            Shader.SetGlobalFloat("_WindIntensity",0.2f);
            versionInfo.text="("+buildInfo.versionNumber+")";
            versionType.text=Globals.BuildType.ToString();
            _actionIconLookup.initialised=false;
            _actionIconLookup.Init();
            Globals.audioManager.LevelExit(mainMenuLocationData);
            Globals.audioManager.LevelLoaded(mainMenuLocationData);
            // Kept hidden until AnimateToGame turns it on for the pan's fade to black.
            startGameBlackFade.gameObject.SetActive(value:false);
        }

        private void Update()
        {
            // In gamepad mode a lost selection is restored to the start button, so navigation
            // always has a target; with a mouse, an empty selection is left alone.
            if(_eventSystem&&Globals.gamePadMode&&_eventSystem.currentSelectedGameObject==null)
            {
                _eventSystem.SetSelectedGameObject(startGameButton);
            }
        }

        /// <summary>
        /// Player Settings loading
        /// </summary>
        public void LoadSettings()
        {
            if(Application.platform==RuntimePlatform.WindowsEditor||Application.platform==RuntimePlatform.WindowsPlayer)
            {
                // On Windows, a "bswitch" file in the save path triggers a restore from backup
                // through SaveManager; a failed restore shows a system error, but settings loading
                // still continues below.
                if(File.Exists(Globals.savePath+"bswitch"))
                {
                    if(!FindObjectOfType<SaveManager>().RestoreFromBackup())
                    {
                        GameObject gameObject=Instantiate(systemErrorPrefab);
                        Debug.LogError("Failed restoring from backup in Main Menu");
                        gameObject.GetComponent<UI_SystemError>().SetError("Failed Restoring from Backup after previous Save issue");
                    }
                }
            }
            foreach(SaveObject settings in settingsToLoad)
            {
                try
                {
                    // Clearing loaded first makes the polling in WaitForSettingsLoad wait for this
                    // load rather than seeing a flag left over from an earlier one.
                    settings.loaded=false;
                    settings.Load();
                }
                catch(Exception ex)
                {
                    GameObject errorObject=Instantiate(systemErrorPrefab);
                    Debug.LogError("Exception loading save file: "+settings._fileName+"\n"+ex);
                    errorObject.GetComponent<UI_SystemError>().SetError("Corrupt save file");
                    // The first exception shows a "Corrupt save file" error and stops, so later
                    // entries in the list are not loaded by this call.
                    return;
                }
            }
        }

        /// <summary>
        /// Since settings load in async, wait for a settings load before disabling the black fade. At this point also
        /// set the app language variable according to what's set in settings. We also animate the title logo & text in
        /// </summary>
        /// <returns></returns>
        private IEnumerator WaitForSettingsLoad()
        {
            WaitForEndOfFrame wait=new WaitForEndOfFrame();
            _eventSystem=FindObjectOfType<EventSystem>();
            Globals.matLoadingScreenBlack.SetFloat("_Alpha",1.0f);
            // loading starts true, so at least one frame is always yielded even when all settings
            // are already loaded; afterwards the list is re-scanned every frame.
            for(bool loading=true;loading;loading=settingsToLoad.Where((SaveObject s)=>!s.loaded).ToList().Count!=0)
            {
                yield return wait;
            }
            SetLanguageLogo(Loc.currentLanguage);
            // Any value other than "true" shows the saving hint, which stays up for 6 seconds
            // before the flag is recorded so it is not shown again.
            if(instanceSettings.Get("shown_saving_hint")!="true")
            {
                savingHint.SetActive(value:true);
                yield return new WaitForSeconds(6f);
                savingHint.SetActive(value:false);
                instanceSettings.Set("shown_saving_hint","true");
            }
            yield return new WaitForSeconds(1f);
            foreach(GameObject menuButton in menuButtons)
            {
                menuButton.SetActive(value:true);
            }
            FindObjectOfType<PlayerCustomization>().Init();
            // The save slot button is hidden when the save root is missing or has no
            // subdirectories, since there are no slots to choose.
            if(!Directory.Exists(Globals.saveRoot)||(Directory.Exists(Globals.saveRoot)&&Directory.GetDirectories(Globals.saveRoot).Length==0))
            {
                saveSlotButton.SetActive(value:false);
            }
            // An existing customization save relabels the start button as continue, matching
            // StartGame's branch for saves.
            if(customizationSettings.saveFileExists)
            {
                startGameButtonText.text=Loc.Translate("menu_continue_game");
            }
            yield return new WaitForEndOfFrame();
            // Linear fade over 0.5 seconds: alpha is 1 - t/0.5, so at t = 0.25 it is 0.5; the loop
            // exits before reaching 0, which is why alpha is set to 0 explicitly afterwards.
            float t=0f;
            while(t<0.5f)
            {
                Globals.matLoadingScreenBlack.SetFloat("_Alpha",1f-t/0.5f);
                t+=Time.deltaTime;
                yield return new WaitForEndOfFrame();
            }
            FindObjectOfType<EventSystem>().SetSelectedGameObject(startGameButton);
            Globals.gameCursor.SetSize();
            Globals.gameCursor.SetSpeed();
            Globals.matLoadingScreenBlack.SetFloat("_Alpha",0f);
            loadingScreenCanvas.enabled=false;
            // The avatar interacts with the menu itself, so player input goes to this menu until
            // another UI takes over.
            avatar.InteractWith(base.gameObject);
            Globals.gameCursor.visible=true;
            acceptInteraction=true;
            // The graphics prompt appears only while the setting still reads "null"; navigation
            // events are turned off so the popup is answered through ConfirmPressed.
            if(gameSettings.Get("shown_graphics_prompt")=="null")
            {
                graphicsSettingsPopup.SetActive(value:true);
                _eventSystem.sendNavigationEvents=false;
            }
            // The controls prompt is only for players with an existing save; both popups can be
            // open at once, and ConfirmPressed resolves the controls popup first.
            if(customizationSettings.saveFileExists&&gameSettings.Get("shown_controls_prompt")=="null")
            {
                controlResetPopup.SetActive(value:true);
                _eventSystem.sendNavigationEvents=false;
            }
        }

        public void HideGraphicsPopup()
        {
            // The flag is set, queued changes are processed and the list is saved so the prompt
            // does not reappear on the next launch; navigation is then handed back to the menu.
            gameSettings.Set("shown_graphics_prompt","true");
            gameSettings.ProcessQueue();
            gameSettings.Save();
            graphicsSettingsPopup.SetActive(value:false);
            _eventSystem.sendNavigationEvents=true;
        }

        public void SetLanguageLogo(SupportedLanguages language)
        {
            // Simplified Chinese gets its own logo sprite; every other language uses the normal
            // one.
            if(language==SupportedLanguages.SimplifiedChinese)
            {
                logoImage.sprite=logoChinese;
            }
            else
            {
                logoImage.sprite=logoNormal;
            }
        }

        public void StartGame()
        {
            // With no customization save, the player first creates an appearance; CustomizeConfirm
            // later calls StartGame again through DelayStart.
            if(!customizationSettings.saveFileExists)
            {
                StartCoroutine(ToCustomize());
            }
            else
            {
                StartCoroutine(AnimateToGame());
            }
        }

        /// <summary>
        /// Begin the customize appearance flow, animating the camera to the customize camera shot
        /// while also animating the player towards standing in the customization location.
        /// </summary>
        /// <returns></returns>
        private IEnumerator ToCustomize()
        {
            // Interaction and the menu canvas are turned off for the blend so no button can be
            // pressed mid-move.
            acceptInteraction=false;
            Globals.gameCursor.visible=false;
            avatarAnimator.SetBool("BeginCustomize",value:true);
            myCanvas.gameObject.SetActive(value:false);
            float time=0f;
            // Linear blend over 1.5 seconds from the pose captured in Awake: at time 0.75 the
            // camera is halfway to the blend target.
            while(time<1.5f)
            {
                cameraTransform.position=Vector3.Lerp(camStartPos,cameraBlendTransform.position,time/1.5f);
                cameraTransform.rotation=Quaternion.Lerp(camStartRot,cameraBlendTransform.rotation,time/1.5f);
                time+=Time.deltaTime;
                yield return new WaitForEndOfFrame();
            }
            avatarAnimator.SetBool("BeginCustomize",value:false);
            // Snaps to the exact target, because the last frame of the loop stops short of a
            // fraction of 1.
            cameraTransform.position=cameraBlendTransform.position;
            cameraTransform.rotation=cameraBlendTransform.rotation;
            // The avatar's rotation is captured before the appearance UI is spawned and given to
            // the avatar, then written back, so the avatar keeps its current facing.
            Quaternion rotation=avatar.transform.rotation;
            GameObject gameObject=Instantiate(appearanceUIPrefab);
            gameObject.GetComponent<UI_Appearance>().blendRotationOnFinish=true;
            gameObject.transform.position=appearanceLocation.position;
            gameObject.transform.rotation=appearanceLocation.rotation;
            UI_Appearance component=gameObject.GetComponent<UI_Appearance>();
            // This coroutine has already placed the camera and avatar, so the appearance UI is
            // told not to move the avatar, switch camera or add its light.
            component.moveAvatar=false;
            component.noLight=true;
            component.switchCamera=false;
            avatar.InteractWith(gameObject);
            avatar.transform.rotation=rotation;
            Globals.gameCursor.visible=true;
            acceptInteraction=true;
        }

        /// <summary>
        /// A cinematic camera pan into the game, with a loading screen shown at the end.
        /// Also sets up the town on first play
        /// </summary>
        /// <returns></returns>
        public IEnumerator AnimateToGame()
        {
            // Unless narrative_version is "2" or "2u", or this is a brand-new game, the narrative
            // skip UI is shown instead, and the pan does not start.
            if(instanceSettings.Get("narrative_version")!="2"&&instanceSettings.Get("narrative_version")!="2u"&&!brandNewGame)
            {
                narrativeSkipUI.gameObject.SetActive(value:true);
                avatar.InteractWith(narrativeSkipUI.gameObject);
                yield break;
            }
            acceptInteraction=false;
            Globals.gameCursor.visible=false;
            buttonsGroup.alpha=0f;
            buttonsGroup.interactable=false;
            avatar.StopAllInteraction();
            startGameBlackFade.gameObject.SetActive(value:true);
            avatarAnimator.SetTrigger("StartGame");
            // The pan starts from wherever the camera currently is, which after CustomizeConfirm
            // is the customization shot rather than the Awake pose.
            Vector3 camStartPosition=cameraTransform.position;
            Quaternion camStartRotation=cameraTransform.rotation;
            float t=0f;
            Color fadeColor=Color.black;
            fadeColor.a=0f;
            Color logoColor=Color.white;
            Globals.audioManager.PlaySound(panStartAudioEvent,cameraTransform.position);
            // player_home chooses both the audio level to exit and the scene to load: "null" exits
            // the cutscene data and loads IntroTrain, "izakaya" uses the izakaya room, "tent"
            // exits the custom interior data but loads the scene named by tent_location, and any
            // other value loads the home through the level manager.
            string playerHome=instanceSettings.Get("player_home");
            if(playerHome=="null")
            {
                Globals.audioManager.LevelExit(cutsceneLevelData);
            }
            else if(playerHome=="izakaya")
            {
                Globals.audioManager.LevelExit(izakayaRoomLevelData);
            }
            else
            {
                Globals.audioManager.LevelExit(customInteriorLevelData);
            }
            WaitForEndOfFrame wait=new WaitForEndOfFrame();
            // Each frame t/cameraPanDuration gives a 0 to 1 fraction that drives the pan, the
            // black fade and the logo fade curves; with a 4 second duration, t = 2 evaluates each
            // curve at 0.5.
            while(t<cameraPanDuration)
            {
                cameraTransform.position=Vector3.Lerp(camStartPosition,cameraPanTarget.position,panSpeed.Evaluate(t/cameraPanDuration));
                cameraTransform.rotation=Quaternion.Lerp(camStartRotation,cameraPanTarget.rotation,panSpeed.Evaluate(t/cameraPanDuration));
                fadeColor.a=startGameFadeAlpha.Evaluate(t/cameraPanDuration);
                startGameBlackFade.color=fadeColor;
                logoColor.a=logoFadeCurve.Evaluate(t/cameraPanDuration);
                logo.color=logoColor;
                t+=Time.deltaTime;
                yield return wait;
            }
            // Forces full black and the exact target pose, because the loop ends before the curves
            // are evaluated at 1.
            fadeColor.a=1f;
            startGameBlackFade.color=fadeColor;
            cameraTransform.position=cameraPanTarget.position;
            cameraTransform.rotation=cameraPanTarget.rotation;
            // The loading screen is spawned before any scene load begins, so it covers the
            // transition.
            Instantiate(loadingScreenPrefab);
            string setupStatus=instanceSettings.Get("initial_setup_status");
            // First-time town setup runs when initial_setup_status is empty or "null", and it runs
            // before the next scene starts loading.
            if(string.IsNullOrEmpty(setupStatus)||setupStatus=="null")
            {
                initialTownSetup.SetupTown();
            }
            if(playerHome!="null")
            {
                if(playerHome=="izakaya")
                {
                    SceneManager.LoadSceneAsync("IzakayaRoom");
                }
                else if(playerHome=="tent")
                {
                    SceneManager.LoadSceneAsync(instanceSettings.Get("tent_location"));
                }
                else
                {
                    Globals.levelManager.LoadPlayerHome();
                }
            }
            else
            {
                SceneManager.LoadSceneAsync("IntroTrain");
            }
        }

        /// <summary>
        /// Allow players to leave the game
        /// </summary>
        public void ExitGame()
        {
            Application.Quit();
        }

        /// <summary>
        /// Send players to support url
        /// </summary>
        public void OpenSupport()
        {
            Application.OpenURL("http://support.studio.example/help");
        }

        /// <summary>
        /// The player has pressed confirm on their customization choice, we setup their appearance,
        /// set the save variables and start the animation into the game. #no_turning_back
        /// </summary>
        public void CustomizeConfirm()
        {
            // FirstTimeConfirm must run before the appearance UI is destroyed on the next line.
            FindObjectOfType<UI_Appearance>().FirstTimeConfirm();
            Destroy(FindObjectOfType<UI_Appearance>().gameObject);
            cameraTransform.gameObject.SetActive(value:true);
            // StartGame rechecks saveFileExists after the delay to choose its path, and
            // brandNewGame lets AnimateToGame skip the narrative-version check.
            brandNewGame=true;
            StartCoroutine(DelayStart());
        }

        /// <summary>
        /// Short delay before the player animates into the game proper
        /// </summary>
        /// <returns></returns>
        private IEnumerator DelayStart()
        {
            yield return new WaitForSeconds(0.2f);
            StartGame();
        }

        /// <summary>
        /// The player has decided to cancel out of customization, restoring camera position
        /// and restoring all player controls
        /// </summary>
        public void CustomizeCancel()
        {
            Globals.gameCursor.visible=false;
            // Restores the avatar's look target, and the cancel animation bool stays set until
            // BlendCameraBack finishes.
            avatar.GetComponent<LookAround>().LookTarget();
            Destroy(FindObjectOfType<UI_Appearance>().gameObject);
            avatarAnimator.SetBool("CancelCustomize",value:true);
            cameraTransform.gameObject.SetActive(value:true);
            StartCoroutine(BlendCameraBack());
        }

        private IEnumerator BlendCameraBack()
        {
            acceptInteraction=false;
            float t=0f;
            float duration=1.5f;
            while(t<duration)
            {
                // Lerps from the current pose each frame with a growing fraction, so the motion
                // eases out: at t = 0.75 the camera covers half the remaining distance in that
                // frame.
                cameraTransform.position=Vector3.Lerp(cameraTransform.position,camStartPos,t/duration);
                cameraTransform.rotation=Quaternion.Lerp(cameraTransform.rotation,camStartRot,t/duration);
                t+=Time.deltaTime;
                yield return new WaitForEndOfFrame();
            }
            // Snaps to the stored start pose, then restores the canvas that ToCustomize hid.
            cameraTransform.position=camStartPos;
            cameraTransform.rotation=camStartRot;
            myCanvas.gameObject.SetActive(value:true);
            Globals.gameCursor.visible=true;
            avatarAnimator.SetBool("CancelCustomize",value:false);
            acceptInteraction=true;
        }

        public void ConfirmPressed()
        {
            // Open popups take priority over the menu: the controls popup first, then the graphics
            // popup, and only then a click on the selected button.
            if(controlResetPopup.activeInHierarchy)
            {
                ResetControls();
            }
            else if(graphicsSettingsPopup.activeInHierarchy)
            {
                HideGraphicsPopup();
            }
            else
            {
                if(!acceptInteraction)
                {
                    return;
                }
                // Forwards confirm as a click on the currently selected object's EventTrigger,
                // with null event data.
                FindObjectOfType<EventSystem>().currentSelectedGameObject.GetComponent<EventTrigger>().OnPointerClick(null);
            }
        }

        /// <summary>
        /// Hide the menu buttons and show the settings screen
        /// </summary>
        public void ShowSettings()
        {
            foreach(GameObject menuButton in menuButtons)
            {
                menuButton.SetActive(value:false);
            }
            GameObject gameObject=Instantiate(settingsScreenPrefab);
            gameObject.GetComponent<UI_SettingsScreen>().sceneAutoLocs=sceneAutoLocs;
            // The settings screen becomes the avatar's interaction target; SettingsClosed shows
            // the buttons again and hands interaction back to this menu.
            avatar.SetInteractObject(gameObject);
        }

        public void SettingsClosed()
        {
            foreach(GameObject menuButton in menuButtons)
            {
                menuButton.SetActive(value:true);
            }
            avatar.InteractWith(base.gameObject);
        }

        /// <summary>
        /// Spawn the save slot selection ui
        /// </summary>
        public void ShowSlotUI()
        {
            GameObject gameObject=Instantiate(saveSlotUIPrefab);
            UI_SaveSlots component=gameObject.GetComponent<UI_SaveSlots>();
            // The slot UI receives the menu object and the start button so it can return control
            // to them.
            component.mainMenu=base.gameObject;
            component.mainMenuStartButton=startGameButton;
            SetButtonsActive(active:false);
            avatar.InteractWith(gameObject);
        }

        /// <summary>
        /// Only toggles interactability; the buttons stay visible at their current alpha.
        /// </summary>
        public void SetButtonsActive(bool active)
        {
            buttonsGroup.interactable=active;
        }

        /// <summary>
        /// Load in default controls
        /// </summary>
        public void ResetControls()
        {
            // Default maps are loaded for joystick, keyboard and mouse, then written to Rewired's
            // user data store so the reset persists.
            FindObjectOfType<InputHandler>().rewiredPlayer.controllers.maps.LoadDefaultMaps(ControllerType.Joystick);
            FindObjectOfType<InputHandler>().rewiredPlayer.controllers.maps.LoadDefaultMaps(ControllerType.Keyboard);
            FindObjectOfType<InputHandler>().rewiredPlayer.controllers.maps.LoadDefaultMaps(ControllerType.Mouse);
            Rewired.ReInput.userDataStore.Save();
            controlResetPopup.SetActive(value:false);
            // The prompt flag is saved in the same way as HideGraphicsPopup, and navigation is
            // turned back on.
            gameSettings.Set("shown_controls_prompt","true");
            gameSettings.ProcessQueue();
            gameSettings.Save();
            _eventSystem.sendNavigationEvents=true;
        }
    }
}
