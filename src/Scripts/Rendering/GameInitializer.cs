/*
 * Startup routine that reloads the saved game settings and applies the display, quality, audio and
 * language choices stored in them. It then picks a save slot that exists on disk and loads the
 * main menu. Settings come back as strings, and the text "null" means nothing is stored, so that
 * step is skipped.
 */
using System;
using System.IO;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dallalor.Script.Rendering
{
    public class GameInitializer : MonoBehaviour
    {
        [SerializeField] private SettingsList gameSettings;
        [SerializeField] private AudioManager _audioManager;
        
        private void Start()
        {
            Debug.Log("Game Version: " + Application.version);
            
            // Quality level 0 is applied first because switching levels resets the shadow,
            // texture, filtering and vsync values that the saved choices then override.
            QualitySettings.SetQualityLevel(0);
            // Cleared before loading so anything waiting on loaded, such as CameraSettingsSetter,
            // holds until it is set again.
            gameSettings.loaded = false;
            gameSettings.Load();
            
            if (gameSettings.Get("resolution") != "null")
            {
                // Stored as width x height text; for example, "1920x1080" splits into 1920 and
                // 1080. Fullscreen is on only for the exact text "true", and a stored refresh rate
                // is passed as well.
                var res = gameSettings.Get("resolution").Split('x');
                var hz = gameSettings.Get("refresh_rate");
                if (hz == "null")
                {
                    Screen.SetResolution(int.Parse(res[0]), int.Parse(res[1]), gameSettings.Get("fullscreen") == "true");
                }
                else
                {
                    Screen.SetResolution(int.Parse(res[0]), int.Parse(res[1]), gameSettings.Get("fullscreen") == "true", int.Parse(hz));
                }
            }
            
            string shadowQuality = gameSettings.Get("shadow_quality");
            if (shadowQuality != "null")
            {
                // Stored as the integer value of Unity's ShadowResolution enum.
                QualitySettings.shadowResolution = (ShadowResolution) int.Parse(shadowQuality);
            }
            
            string textureQuality = gameSettings.Get("texture_quality");
            if (textureQuality != "null")
            {
                // 0 keeps full-resolution textures, and each step up halves them.
                QualitySettings.masterTextureLimit = int.Parse(textureQuality);
            }
            
            string softShadows = gameSettings.Get("soft_shadows");
            if (softShadows != "null")
            {
                QualitySettings.shadows = softShadows == "true" ? ShadowQuality.All : ShadowQuality.HardOnly;
            }
            
            string aniso = gameSettings.Get("anisotropic_textures");
            if (aniso != "null")
            {
                QualitySettings.anisotropicFiltering = aniso == "true" ? AnisotropicFiltering.ForceEnable : AnisotropicFiltering.Disable;
            }
            
            if (gameSettings.Get("vsync_on") != "null")
            {
                QualitySettings.vSyncCount = gameSettings.Get("vsync_on") == "true" ? 1 : 0;
            }

            _audioManager.LoadVolumes();

            Loc.LoadLanguages();
            if (gameSettings.Get("language") != "null")
            {
                // A stored language name is parsed case-insensitively; with none stored, the
                // no-argument overload is used.
                Loc.SwitchLanguage((SupportedLanguages)Enum.Parse(typeof(SupportedLanguages), gameSettings.Get("language"), true));
            }
            else
            {
                Loc.SwitchLanguage();
            }

            string saveSlot = gameSettings.Get("save_slot");
            if (saveSlot != "null")
            {
                Globals.saveGame = saveSlot;
                // If the file doesn't exist, switch to the first one that does
                if(!Directory.Exists(Globals.savePath))
                {
                    // Falls back to the first subfolder of the save root in sorted order and saves
                    // that choice, so the next launch starts there; with no subfolders the stored
                    // slot name stays.
                    var dirs = Directory.GetDirectories(Globals.saveRoot);
                    Array.Sort(dirs);
                    if (dirs.Length != 0)
                    {
                        Globals.saveGame = Path.GetFileName(dirs[0]);
                        gameSettings.Set("save_slot", Globals.saveGame);
                        gameSettings.ProcessQueue();
                        gameSettings.Save();
                    }
                }
            }

            // Loaded last, so every setting above is applied before the menu appears.
            SceneManager.LoadScene("MainMenu");
        }
    }
}
