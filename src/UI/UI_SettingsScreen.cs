/*
 * Drives the settings screen. Start sets the loading flag and runs Show as a coroutine. Show puts
 * up the loading screen, creates and docks the Rewired control mapper, fills the language list,
 * and sets the gameplay, graphics and audio widgets from gameSettings, the engine and the FMOD
 * VCAs. Widget callbacks ignore changes while loading is true. After that, each callback applies
 * its change to Screen, QualitySettings, a camera or cursor component, or a VCA, and stores a
 * string value with gameSettings.Set, mostly followed by ProcessQueue. Resolution and preset
 * changes wait on a ten-second confirm panel, and the resolution reverts unless the player
 * confirms. Done flushes the queue, saves, closes and destroys the screen.
 */
using Dallalor.Backpack;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Script;
using Dallalor.Script.Rendering;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FMODUnity;
using Rewired.UI.ControlMapper;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Dallalor.UI
{
    public class UI_SettingsScreen : MonoBehaviour
    {
        /// <summary>
        /// String key/value store read by the Init methods and written by every change callback. A
        /// Get result equal to the literal "null" is treated as no saved value, and the widget
        /// keeps its default or the engine's current value.
        /// </summary>
        [SerializeField] private SettingsList gameSettings;
        [SerializeField] private GameObject rewiredControlMapperPrefab;
        private GameObject rewiredControlMapper;
        /// <summary>
        /// Handed to the instantiated ControlMapper as dontAllowRemoveActions in Show.
        /// </summary>
        [SerializeField] private List<string> rewiredDontUnbindActions;
        [SerializeField] private GameObject loadingScreen;
        [SerializeField] private Transform rewiredMapperContainer;
        [SerializeField] private GameObject rewiredPanel;
        [SerializeField] private GameObject gameplayPanel;
        [SerializeField] private GameObject graphicsPanel;
        [SerializeField] private GameObject audioPanel;

        [Header("Gameplay Settings")]
        [SerializeField] private GameObject languageChangeOption;
        [SerializeField] private TMP_Dropdown languageChoiceDropDown;
        /// <summary>
        /// Refreshed first in SetLanguage. Destroyed entries are skipped there, and the later
        /// scene-wide refresh excludes every entry in this list.
        /// </summary>
        [HideInInspector] public List<UICore.AutoLoc> sceneAutoLocs;
        /// <summary>
        /// Dropdown index N is cast to SupportedLanguages in SetLanguage and set from
        /// Loc.currentLanguage in InitGameplayPanel, so this list must follow the enum order.
        /// Entries whose text is "-" are ignored when chosen.
        /// </summary>
        [SerializeField] private List<string> languageNames;
        [SerializeField] private Slider cursorSpeedSlider;
        [SerializeField] private Slider cursorSizeSlider;

        [Header("Graphics Settings")]
        [SerializeField] private TMP_Dropdown resolutionChoiceDropdown;
        [SerializeField] private Toggle fullscreenToggle;
        [SerializeField] private TMP_Dropdown shadowQualityDropdown;
        /// <summary>
        /// Holds the dropdown texts as authored, captured in Awake. They are the localization keys
        /// that SetLanguage translates again; the same holds for the two lists below.
        /// </summary>
        private List<string> shadowQualityOptionsLoc;
        [SerializeField] private TMP_Dropdown textureQualityDropdown;
        private List<string> textureQualityOptionsLoc;
        [SerializeField] private TMP_Dropdown antiAliasingDropdown;
        private List<string> antialiasingOptionsLoc;
        [SerializeField] private Toggle aoToggle;
        [SerializeField] private Toggle bloomToggle;
        [SerializeField] private Toggle vsyncToggle;
        [SerializeField] private Toggle softShadowsToggle;
        [SerializeField] private Toggle anisotropicToggle;
        [SerializeField] private GameObject graphicsConfirmPanel;
        [SerializeField] private TextMeshProUGUI graphicsConfirmText;
        /// <summary>
        /// Polled each frame by ShowGraphicsConfirmPanel: -1 means no answer yet, 0 means cancelled
        /// and 1 means confirmed.
        /// </summary>
        private int graphicsQuestionResult = -1;
        /// <summary>
        /// Kept parallel to resolutionChoiceDropdown.options, so a dropdown index and an index into
        /// this list name the same "WxH" string.
        /// </summary>
        private List<string> availableResolutions;

        [Header("Audio Settings")]
        [SerializeField] private Slider masterVolumeSlider;
        [SerializeField] private Slider soundVolumeSlider;
        [SerializeField] private Slider musicVolumeSlider;
        private FMOD.Studio.VCA masterVCA;
        private FMOD.Studio.VCA soundVCA;
        private FMOD.Studio.VCA musicVCA;

        /// <summary>
        /// Caches the original option texts before SetLanguage overwrites them with translations;
        /// without this copy the keys would be lost after the first language switch.
        /// </summary>
        private void Awake()
        {
            shadowQualityOptionsLoc = new List<string>();
            foreach (TMP_Dropdown.OptionData optData in shadowQualityDropdown.options)
            {
                shadowQualityOptionsLoc.Add(optData.text);
            }
            textureQualityOptionsLoc = new List<string>();
            foreach (TMP_Dropdown.OptionData optData in textureQualityDropdown.options)
            {
                textureQualityOptionsLoc.Add(optData.text);
            }
            antialiasingOptionsLoc = new List<string>();
            foreach (TMP_Dropdown.OptionData optData in antiAliasingDropdown.options)
            {
                antialiasingOptionsLoc.Add(optData.text);
            }
        }

        /// <summary>
        /// True from Start until the end of Show. Setting widget values during init fires their
        /// change events, and this flag makes those callbacks return without applying or saving
        /// anything.
        /// </summary>
        private bool loading;

        public void Start()
        {
            loading = true; //Loading has to be true while player stops making selecitons since init is async to allow for loading screen
            graphicsConfirmPanel.SetActive(false);
            StartCoroutine(Show());
        }

        private IEnumerator Show()
        {
            loadingScreen.SetActive(true);
            // Waiting for the end of the frame lets the loading screen render once before the
            // mapper is created.
            yield return new WaitForEndOfFrame();
            rewiredControlMapper = Instantiate(rewiredControlMapperPrefab); //We instantiate at Show after load screen gets put up because of rewired control mapper default focus being set pretty early
                                                                            //So if we enable loading screen later then it will be shown during rewired control mapper opening, causing really obvious bugs
            ControlMapper controlMapper = rewiredControlMapper.GetComponent<ControlMapper>();
            controlMapper.rewiredInputManager = FindObjectOfType<Rewired.InputManager>();
            controlMapper.dontAllowRemoveActions = rewiredDontUnbindActions;
            rewiredControlMapper.transform.SetParent(rewiredMapperContainer);
            // Zero offsets stretch the mapper to fill rewiredMapperContainer's rect.
            rewiredControlMapper.GetComponent<RectTransform>().offsetMin = Vector2.zero;
            rewiredControlMapper.GetComponent<RectTransform>().offsetMax = Vector2.zero;
            rewiredControlMapper.transform.localScale = Vector3.one;

            List<TMP_Dropdown.OptionData> optionData = new List<TMP_Dropdown.OptionData>();

            foreach(string s in languageNames)
            {
                optionData.Add(new TMP_Dropdown.OptionData(s));
            }
            languageChoiceDropDown.options = new List<TMP_Dropdown.OptionData>(optionData);

            if (FindObjectOfType<MainMenu>())
            {
                languageChangeOption.SetActive(true);
                //We show language choice only on main menu to prevent the player getting lost down the road
            }
            else
            {
                languageChangeOption.SetActive(false);
            }
            audioPanel.SetActive(false);
            rewiredPanel.SetActive(false);
            gameplayPanel.SetActive(true);
            // These set widget values and so fire their callbacks; loading is still true here, so
            // those callbacks do nothing.
            InitGameplayPanel();
            InitGraphicsPanel();
            InitSoundPanel();
            // The graphics panel is disabled only after InitGraphicsPanel has written its widgets,
            // leaving the gameplay tab as the one shown.
            graphicsPanel.SetActive(false);

            loadingScreen.SetActive(false);

            // ResetCanvasOder in Close undoes this raised cursor order.
            Globals.gameCursor.SetCanvasOrder(30001);

            // From here on, widget changes are treated as player choices.
            loading = false;
        }

        private void InitGameplayPanel()
        {
            languageChoiceDropDown.value = (int)Loc.currentLanguage;
            string s = gameSettings.Get("cursor_size");
            // Without a saved value, the slider keeps the value it was authored with.
            if (s != "null")
            {
                // Parsing uses the invariant culture, matching the writes in CursorSizeChanged and
                // CursorSpeedChanged, so "0.75" round-trips even under a locale with comma
                // decimals.
                cursorSizeSlider.value = float.Parse(s, CultureInfo.InvariantCulture);
            }
            s = gameSettings.Get("cursor_speed");
            if (s != "null")
            {
                cursorSpeedSlider.value = float.Parse(s, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Widgets without a saved value fall back to the engine's current shadow resolution and
        /// texture limit, or to index 0 for anti-aliasing. The AO and bloom keys are stored
        /// inverted ("ao_off", "bloom_off"), so a missing key leaves those toggles on. VSync, soft
        /// shadows and anisotropy need an explicit "true", so they default to off.
        /// </summary>
        private void InitGraphicsPanel()
        {
            //Resolution
            availableResolutions = new List<string>();
            List<TMP_Dropdown.OptionData> optionData = new List<TMP_Dropdown.OptionData>();
            // Screen.resolutions can list one size several times, for example at different refresh
            // rates. The Contains check keeps one "1920x1080" entry, so the options and
            // availableResolutions stay index-aligned.
            foreach (Resolution res in Screen.resolutions)
            {
                string resString = res.width.ToString() + "x" + res.height.ToString();
                if (!availableResolutions.Contains(resString))
                {
                    optionData.Add(new TMP_Dropdown.OptionData(resString));
                    availableResolutions.Add(resString);
                }
            }
            resolutionChoiceDropdown.options = new List<TMP_Dropdown.OptionData>(optionData);
            fullscreenToggle.isOn = Screen.fullScreen;
            // IndexOf returns -1 when the current size is not among the listed ones.
            resolutionChoiceDropdown.value = availableResolutions.IndexOf(Screen.currentResolution.width.ToString() + "x" + Screen.currentResolution.height.ToString());

            //Shadow
            string s = gameSettings.Get("shadow_quality");
            // The dropdown index is the ShadowResolution enum value (Low 0 up to VeryHigh 3);
            // ShadowResolutionChanged casts it back.
            shadowQualityDropdown.value = s == "null" ? (int)QualitySettings.shadowResolution : int.Parse(s);

            //Texture
            s = gameSettings.Get("texture_quality");
            // The index equals masterTextureLimit: 0 is full resolution, 1 half, 2 quarter.
            textureQualityDropdown.value = s == "null" ? QualitySettings.masterTextureLimit : int.Parse(s);

            //AO
            aoToggle.isOn = gameSettings.Get("ao_off") != "true";

            //Bloom
            bloomToggle.isOn = gameSettings.Get("bloom_off") != "true";

            //VSync
            vsyncToggle.isOn = gameSettings.Get("vsync_on") == "true";

            //Soft Shadows
            softShadowsToggle.isOn = gameSettings.Get("soft_shadows") == "true";

            //Anisotropy
            anisotropicToggle.isOn = gameSettings.Get("anisotropic_textures") == "true";

            //Anti-aliasing
            s = gameSettings.Get("anti_aliasing");
            antiAliasingDropdown.value = s == "null" ? 0 : int.Parse(s);
        }

        /// <summary>
        /// Volumes come from the live VCAs, not from gameSettings.
        /// </summary>
        private void InitSoundPanel()
        {
            masterVCA = RuntimeManager.GetVCA("vca:/Master");
            soundVCA = RuntimeManager.GetVCA("vca:/SFX");
            musicVCA = RuntimeManager.GetVCA("vca:/Music");
            // The first out value is the volume set on the VCA; the second, discarded value is the
            // final volume.
            masterVCA.getVolume(out float vol, out _);
            masterVolumeSlider.value = vol;
            soundVCA.getVolume(out vol, out _);
            soundVolumeSlider.value = vol;
            musicVCA.getVolume(out vol, out _);
            musicVolumeSlider.value = vol;
        }

        public void ResolutionChange()
        {
            if (loading)
            {
                return;
            }

            // While the confirm panel is up, another change does not start a second countdown.
            if (!graphicsConfirmPanel.activeInHierarchy)
            {
                StartCoroutine(ShowGraphicsConfirmPanel("resolution"));
            }
        }

        /// <summary>
        /// Shares the confirm flow, but ShowGraphicsConfirmPanel applies and reverts nothing for
        /// this mode; only a confirm reaches ProcessQueue.
        /// </summary>
        public void QualityPresetChanged()
        {
            if (loading)
            {
                return;
            }

            if (!graphicsConfirmPanel.activeInHierarchy)
            {
                StartCoroutine(ShowGraphicsConfirmPanel("preset"));
            }
        }

        private IEnumerator ShowGraphicsConfirmPanel(string mode)
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            // The panel is activated before the first yield, so the activeInHierarchy checks in
            // ResolutionChange and QualityPresetChanged already see it as open.
            graphicsConfirmPanel.SetActive(true);
            yield return wait;
            int oldValue = 0;
            if (mode == "resolution")
            {
                // oldValue is read before SetResolution, so it still names the size to restore on
                // cancel or timeout.
                oldValue = availableResolutions.IndexOf(Screen.currentResolution.width.ToString() + "x" + Screen.currentResolution.height.ToString());
                // A dropdown text "1280x720" splits into "1280" and "720".
                string[] resString = resolutionChoiceDropdown.options[resolutionChoiceDropdown.value].text.Split('x');
                Screen.SetResolution(int.Parse(resString[0]), int.Parse(resString[1]), fullscreenToggle.isOn);
            }

            graphicsQuestionResult = -1;
            float countDown = 0;
            // Exits on an answer or after ten seconds of summed Time.deltaTime. Example: at
            // countDown 0.3 the text shows ceil(9.7) = 10; at 9.2 it shows 1.
            while (graphicsQuestionResult == -1 && countDown < 10)
            {
                float timeToShow = Mathf.Clamp(Mathf.Ceil(10 - countDown), 0, 10);
                graphicsConfirmText.text = Loc.Translate("settings_confirm_graphics").Replace("<seconds>", timeToShow.ToString());
                countDown += Time.deltaTime;
                yield return wait;
            }
            // The final text shows 0 whether the loop ended by answer or by timeout.
            graphicsConfirmText.text = Loc.Translate("settings_confirm_graphics").Replace("<seconds>", "0");

            // Cancel and an unanswered countdown are handled the same way.
            if (graphicsQuestionResult == 0 || graphicsQuestionResult == -1) //No or timeout
            {
                if (mode == "resolution")
                {
                    string[] resString = availableResolutions[oldValue].Split('x');
                    Screen.SetResolution(int.Parse(resString[0]), int.Parse(resString[1]), fullscreenToggle.isOn);
                    // Setting the value puts the dropdown back on the old entry. ResolutionChange
                    // sees the panel still active and starts no new confirm.
                    resolutionChoiceDropdown.value = oldValue;
                }
            }
                
            if (graphicsQuestionResult == 1)
            {
                //Save settigns
                if(mode == "resolution")
                {
                    // The saved size comes from Screen.width and Screen.height as they stand, not
                    // from the dropdown text.
                    gameSettings.Set("resolution", string.Format("{0}x{1}", Screen.width, Screen.height));
                }
                gameSettings.ProcessQueue(); //Have to do this since the instant change of quality settings lets settingsList handle it and we call the saving from inside settingsList here
            }
            graphicsConfirmPanel.SetActive(false);
        }

        /// <summary>
        /// Called by the confirm panel's buttons; the running ShowGraphicsConfirmPanel sees the
        /// value on its next frame.
        /// </summary>
        public void CancelGraphicsChange()
        {
            graphicsQuestionResult = 0;
        }

        public void ConfirmGraphicsChange()
        {
            graphicsQuestionResult = 1;
        }

        public void BloomChanged()
        {
            if (loading)
            {
                return;
            }

            // The toggle means "bloom on", but the key stores the inverse. ProcessQueue runs
            // before SetQualitySettings(true) is called on the scene's CameraSettingsSetter;
            // AOChanged and AntiAliasingChanged use the same order.
            gameSettings.Set("bloom_off", bloomToggle.isOn ? "false" : "true");
            gameSettings.ProcessQueue();
            FindObjectOfType<CameraSettingsSetter>().SetQualitySettings(true);
        }

        public void AOChanged()
        {
            if (loading)
            {
                return;
            }

            gameSettings.Set("ao_off", aoToggle.isOn ? "false" : "true");
            gameSettings.ProcessQueue();
            FindObjectOfType<CameraSettingsSetter>().SetQualitySettings(true);
        }

        public void FullScreenToggled()
        {
            if (loading)
            {
                return;
            }

            Screen.fullScreen = fullscreenToggle.isOn;
            // Unlike the other toggles, this one only queues its value; Done's ProcessQueue and
            // Save pick it up.
            gameSettings.Set("fullscreen", fullscreenToggle.isOn.ToString().ToLower());
        }

        public void SoftShadowsToggled()
        {
            if (loading)
            {
                return;
            }
            QualitySettings.shadows = softShadowsToggle.isOn ? ShadowQuality.All : ShadowQuality.HardOnly;
            // bool.ToString gives "True" or "False"; lowercasing makes it match the == "true"
            // checks in InitGraphicsPanel.
            gameSettings.Set("soft_shadows", softShadowsToggle.isOn.ToString().ToLower());
            gameSettings.ProcessQueue();
        }

        public void AnisotropicToggled()
        {
            if (loading)
            {
                return;
            }

            // ForceEnable and Disable are the two states the toggle maps to.
            QualitySettings.anisotropicFiltering = anisotropicToggle.isOn ? AnisotropicFiltering.ForceEnable : AnisotropicFiltering.Disable;
            gameSettings.Set("anisotropic_textures", anisotropicToggle.isOn.ToString().ToLower());
            gameSettings.ProcessQueue();
        }

        public void VSyncToggled()
        {
            if (loading)
            {
                return;
            }

            // A vSyncCount of 1 syncs to every vertical blank; 0 turns vsync off.
            QualitySettings.vSyncCount = vsyncToggle.isOn ? 1 : 0;
            gameSettings.Set("vsync_on", vsyncToggle.isOn.ToString().ToLower());
            gameSettings.ProcessQueue();
        }

        public void ShadowResolutionChanged()
        {
            if (loading)
            {
                return;
            }
            // The index is cast straight to ShadowResolution, so the dropdown options must stay in
            // enum order.
            QualitySettings.shadowResolution = (ShadowResolution)shadowQualityDropdown.value;
            gameSettings.Set("shadow_quality", shadowQualityDropdown.value.ToString(CultureInfo.InvariantCulture));
            gameSettings.ProcessQueue();
        }

        public void AntiAliasingChanged()
        {
            if (loading)
            {
                return;
            }
            // Anti-aliasing is not set on QualitySettings here; only the stored value and the
            // CameraSettingsSetter call follow.
            gameSettings.Set("anti_aliasing", antiAliasingDropdown.value.ToString(CultureInfo.InvariantCulture));
            gameSettings.ProcessQueue();
            FindObjectOfType<CameraSettingsSetter>().SetQualitySettings(true);
        }

        public void TextureResolutionChanged()
        {
            if (loading)
            {
                return;
            }

            // The same index-to-limit mapping as in InitGraphicsPanel applies here.
            QualitySettings.masterTextureLimit = textureQualityDropdown.value;
            gameSettings.Set("texture_quality", textureQualityDropdown.value.ToString(CultureInfo.InvariantCulture));
            gameSettings.ProcessQueue();
        }

        public void CursorSizeChanged()
        {
            gameSettings.Set("cursor_size", cursorSizeSlider.value.ToString(CultureInfo.InvariantCulture));
            gameSettings.ProcessQueue();
            // SetSize is called after ProcessQueue.
            FindObjectOfType<Player.GameCursor>().SetSize();
        }

        public void CursorSpeedChanged()
        {
            if (loading)
            {
                return;
            }

            gameSettings.Set("cursor_speed", cursorSpeedSlider.value.ToString(CultureInfo.InvariantCulture));
            gameSettings.ProcessQueue();
            FindObjectOfType<Player.GameCursor>().SetSpeed();
        }

        /// <summary>
        /// mode comes from the audio sliders' events as "master", "sound" or "music". Any other
        /// string changes no volume, but ProcessQueue still runs.
        /// </summary>
        public void VolumeChanged (string mode)
        {
            switch (mode)
            {
                case "master":
                    masterVCA.setVolume(masterVolumeSlider.value);
                    gameSettings.Set("volume_master", masterVolumeSlider.value.ToString(CultureInfo.InvariantCulture));
                    break;
                case "sound":
                    soundVCA.setVolume(soundVolumeSlider.value);
                    gameSettings.Set("volume_sound", soundVolumeSlider.value.ToString(CultureInfo.InvariantCulture));
                    break;
                case "music":
                    musicVCA.setVolume(musicVolumeSlider.value);
                    gameSettings.Set("volume_music", musicVolumeSlider.value.ToString(CultureInfo.InvariantCulture));
                    break;
            }
            gameSettings.ProcessQueue();
        }

        public void Close()
        {
            // The MainMenu is told only when one exists in the scene.
            MainMenu menu = FindObjectOfType<MainMenu>();
            if (menu)
            {
                menu.SettingsClosed();
            }
            Globals.gameCursor.ResetCanvasOder();

            // An InputReceiver with an avatar is the in-game case. That path ends the player's
            // interaction, hides the cursor, resumes paused FMOD events, sets timeScale to 1 and
            // sets prePausedTimeScale to -1.
            if (GetComponent<InputReceiver>().avatar)
            {
                Player.Avatar.player0.StopAllInteraction();
                //Player input has correct state after stop interaction so no need to call input receiver's equivalent when not in interaction
                Globals.gameCursor.visible = false;
                RuntimeManager.PauseAllEvents(false);
                Time.timeScale = 1;
                Globals.levelManager.prePausedTimeScale = -1;
            }
        }

        /// <summary>
        /// Order matters: the mapper closes first, then ProcessQueue flushes what is queued, then
        /// Save, then Close restores cursor and game state before the object is destroyed.
        /// </summary>
        public void Done()
        {
            if (rewiredControlMapper)
            {
                rewiredControlMapper.GetComponent<ControlMapper>().Close(true);
            }
            gameSettings.ProcessQueue(); //In case qued up setting changes weren't saved after e.g. closing rewied mapper
            gameSettings.Save();
            Close();
            Destroy(gameObject);
        }

        public void SetLanguage()
        {
            if (loading)
            {
                return;
            }

            // Choosing a "-" placeholder leaves the language and all texts unchanged.
            if (languageChoiceDropDown.options[languageChoiceDropDown.value].text == "-")
            {
                return;
            }

            // The dropdown index is cast directly to SupportedLanguages.
            Loc.SwitchLanguage((SupportedLanguages)languageChoiceDropDown.value);

            //Language switch needs to refresh autolocs cached on prefabs instantiated on this scene (during setup) and also prefabs
            //instantiated by this script on awake, and all autolocs in this scene (not included in the first group)
            //Other prefabs get cached and refreshed when instantiated when the new language has been set
            foreach(UICore.AutoLoc autoLoc in sceneAutoLocs)
            {
                // The Unity null check skips entries whose objects have been destroyed.
                if (autoLoc)
                {
                    autoLoc.Refresh();
                }
            }
            // The Where filter stops entries from sceneAutoLocs being refreshed twice.
            foreach(UICore.AutoLoc autoLoc in FindObjectsOfType<UICore.AutoLoc>().Where(a => !sceneAutoLocs.Contains(a)))
            {
                autoLoc.Refresh();
            }

            // The control mapper's own AutoLoc is refreshed separately.
            rewiredControlMapper.GetComponent<UICore.AutoLoc>().Refresh();

            // The language is only queued here; Done's ProcessQueue and Save persist it.
            gameSettings.Set("language", languageChoiceDropDown.value.ToString(CultureInfo.InvariantCulture));

            MainMenu menu = FindObjectOfType<MainMenu>();
            if (menu)
            {
                menu.SetLanguageLogo((SupportedLanguages)languageChoiceDropDown.value);
                //No need to refresh texts in main menu scene since there will be none during the language chage
            }

            // Option texts are rebuilt from the keys cached in Awake, with the "loc:" prefix
            // removed. An option "loc:shadow_low" becomes Loc.Translate("shadow_low").
            for(int i = 0; i < shadowQualityOptionsLoc.Count; i++)
            {
                shadowQualityDropdown.options[i].text = Loc.Translate(shadowQualityOptionsLoc[i].Replace("loc:", ""));
            }
            for (int i = 0; i < textureQualityOptionsLoc.Count; i++)
            {
                textureQualityDropdown.options[i].text = Loc.Translate(textureQualityOptionsLoc[i].Replace("loc:", ""));
            }
            for (int i = 0; i < antialiasingOptionsLoc.Count; i++)
            {
                antiAliasingDropdown.options[i].text = Loc.Translate(antialiasingOptionsLoc[i].Replace("loc:", ""));
            }
        }

        /// <summary>
        /// Shows exactly one panel for a known tab name. An unknown name leaves every panel as it
        /// was.
        /// </summary>
        public void ShowTab(string tab)
        {
            switch (tab)
            {
                case "controls":
                    rewiredPanel.SetActive(true);
                    gameplayPanel.SetActive(false);
                    graphicsPanel.SetActive(false);
                    audioPanel.SetActive(false);
                    break;
                case "gameplay":
                    gameplayPanel.SetActive(true);
                    rewiredPanel.SetActive(false);
                    graphicsPanel.SetActive(false);
                    audioPanel.SetActive(false);
                    break;
                case "graphics":
                    graphicsPanel.SetActive(true);
                    rewiredPanel.SetActive(false);
                    gameplayPanel.SetActive(false);
                    audioPanel.SetActive(false);
                    break;
                case "audio":
                    audioPanel.SetActive(true);
                    graphicsPanel.SetActive(false);
                    rewiredPanel.SetActive(false);
                    gameplayPanel.SetActive(false);
                    break;
            }
        }
    }
}
