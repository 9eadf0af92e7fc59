/*
 * Checks that every option on the settings screen is written to the settings save under its own
 * key. It also checks that a fresh boot reads these values back into screen, quality, audio, input
 * and camera effects. The menu is driven with Program.Click, and the file is read with
 * CoreAMenu.Read. The live state is scrambled before the reboot, so only the file can restore it.
 * A second test checks that resetting controls re-enables the default map and records that the
 * prompt was shown.
 */
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Example;
using Dallalor.Script.Rendering;
using Dallalor.UI;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static Dallalor.Tests.CoreAMenu;

namespace Dallalor.Tests
{
    public class CoreASettingsTests : GameTest, System.IDisposable
    {
        /// <summary>
        /// Switches back to English before base clean-up, so the German chosen in the first test
        /// does not carry into later tests through Loc.
        /// </summary>
        void System.IDisposable.Dispose()
        {
            Loc.SwitchLanguage(SupportedLanguages.English);
            Dispose();
        }

        static float Volume(string vca)
        {
            // Only the first out value is returned; the second is discarded.
            RuntimeManager.GetVCA(vca).getVolume(out float volume, out _);
            return volume;
        }

        [Fact]
        public void EachSettingIsWrittenAndReadBackByItsReader()
        {
            GameAssets a = CoreAMenu.Boot("01", "01");
            MainMenu menu = Object.FindObjectOfType<MainMenu>();

            Program.Click(GameObject.Find("SettingsButton"));
            var ui = Object.FindObjectOfType<UI_SettingsScreen>();
            // Local helpers that find a control by its path under the settings screen.
            T Get<T>(string path) where T : Component => ui.transform.Find(path).GetComponent<T>();
            void Click(string path) => Program.Click(ui.transform.Find(path).gameObject);
            // The controls are touched only after the Loading panel has hidden.
            Host.RunUntil(() => !ui.transform.Find("Loading").gameObject.activeSelf, 10);
            Click("Tab_graphics");
            Assert.True(ui.transform.Find("Graphics").gameObject.activeSelf);

            TMP_Dropdown resolution = Get<TMP_Dropdown>("Graphics/Resolution");
            Assert.Equal("1280x720", resolution.options[resolution.value].text);
            // Selects 1600x900 and confirms it. It then picks 1280x720 and cancels. Cancelling
            // must leave both the screen and the dropdown at 1600x900.
            resolution.value = resolution.options.FindIndex(o => o.text == "1600x900");
            // A frame passes after each value change so the confirm panel is open before its
            // button is clicked.
            Host.Frame(); Click("ConfirmGraphics/Confirm");
            Host.RunUntil(() => !ui.transform.Find("ConfirmGraphics").gameObject.activeSelf, 10);
            resolution.value = resolution.options.FindIndex(o => o.text == "1280x720");
            Host.Frame(); Click("ConfirmGraphics/Cancel");
            Host.RunUntil(() => !ui.transform.Find("ConfirmGraphics").gameObject.activeSelf, 10);
            Assert.Equal(new[] { 1600, 900 }, new[] { Screen.width, Screen.height });
            Assert.Equal("1600x900", resolution.options[resolution.value].text);
            Get<Toggle>("Graphics/Fullscreen").isOn = true;
            Get<TMP_Dropdown>("Graphics/Shadows").value = 1;
            Get<TMP_Dropdown>("Graphics/Textures").value = 2;
            Get<TMP_Dropdown>("Graphics/AntiAliasing").value = 2;
            Get<Toggle>("Graphics/AO").isOn = false;
            Get<Toggle>("Graphics/Bloom").isOn = false;
            Get<Toggle>("Graphics/VSync").isOn = true;
            Get<Toggle>("Graphics/SoftShadows").isOn = true;
            Get<Toggle>("Graphics/Anisotropic").isOn = true;
            Get<Slider>("CursorSize").value = 1.5f;
            Get<Slider>("CursorSpeed").value = 0.5f;
            Get<Slider>("Master").value = 0.25f;
            Get<Slider>("Sound").value = 0.5f;
            Get<Slider>("Music").value = 0.75f;
            // The dropdown index is the enum value, and the language switches immediately, without
            // waiting for Done.
            Get<TMP_Dropdown>("LanguageDropdown").value = (int)SupportedLanguages.German;
            Assert.Equal(SupportedLanguages.German, Loc.currentLanguage);
            Click("Done");
            Host.Frame();
            // Unity's bool conversion is false for a destroyed object, so this asserts that Done
            // closed the screen.
            Assert.False(ui);
            Assert.True(GameObject.Find("StartGameButton").activeSelf);

            SettingsList file = Read("settings", true);
            var expected = new Dictionary<string, string>
            {
                { "resolution", "1600x900" }, { "fullscreen", "true" }, { "shadow_quality", "1" }, { "texture_quality", "2" },
                { "anti_aliasing", "2" }, { "ao_off", "true" }, { "bloom_off", "true" }, { "vsync_on", "true" },
                { "soft_shadows", "true" }, { "anisotropic_textures", "true" }, { "cursor_size", "1.5" }, { "cursor_speed", "0.5" },
                { "volume_master", "0.25" }, { "volume_sound", "0.5" }, { "volume_music", "0.75" }, { "language", "3" }
            };
            // Compares "key=value" strings so a failure message names the setting that differs.
            foreach (var pair in expected) Assert.Equal(pair.Key + "=" + pair.Value, pair.Key + "=" + file.Get(pair.Key));

            // Overwrites resolution, vsync, shadow resolution, master volume and language. The
            // reboot must then restore them from the file.
            Screen.SetResolution(800, 600, false);
            QualitySettings.vSyncCount = 0;
            QualitySettings.shadowResolution = ShadowResolution.VeryHigh;
            RuntimeManager.GetVCA("vca:/Master").setVolume(1f);
            Loc.SwitchLanguage(SupportedLanguages.English);
            SceneManager.LoadScene("Boot");
            menu = CoreAMenu.WaitForMenu();
            var setter = Object.FindObjectOfType<CameraSettingsSetter>();
            // One frame lets CameraSettingsSetter apply the loaded settings to the camera.
            Host.Frame();

            Assert.Equal(new[] { 1600, 900 }, new[] { Screen.width, Screen.height });
            Assert.True(Screen.fullScreen);
            // shadow_quality 1 is expected as Medium, texture_quality 2 as masterTextureLimit 2,
            // soft_shadows as ShadowQuality.All, vsync_on as a count of 1, and
            // anisotropic_textures as ForceEnable.
            Assert.Equal(ShadowResolution.Medium, QualitySettings.shadowResolution);
            Assert.Equal(2, QualitySettings.masterTextureLimit);
            Assert.Equal(1, QualitySettings.vSyncCount);
            Assert.Equal(ShadowQuality.All, QualitySettings.shadows);
            Assert.Equal(AnisotropicFiltering.ForceEnable, QualitySettings.anisotropicFiltering);
            Assert.Equal(SupportedLanguages.German, Loc.currentLanguage);
            Assert.Equal(new[] { 0.25f, 0.5f, 0.75f }, new[] { Volume("vca:/Master"), Volume("vca:/SFX"), Volume("vca:/Music") });
            var mouse = Object.FindObjectOfType<Rewired.Components.PlayerMouse>();
            // cursor_speed 0.5 halves the default Rewired pointer speed, compared to three decimal
            // places.
            Assert.Equal(Globals.defaultRewiredCursorSpeed * 0.5f, mouse.pointerSpeed, 3);
            Assert.False(setter.GetComponent<AmplifyOcclusionEffect>().enabled);
            // anti_aliasing 2 is expected as SMAA; ao_off disables the occlusion effect, and
            // bloom_off disables the first profile setting.
            Assert.Equal(PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing, setter.GetComponent<PostProcessLayer>().antialiasingMode);
            Assert.False(Object.FindObjectOfType<PostProcessVolume>().profile.settings[0].enabled.value);
        }

        [Fact]
        public void ResetControlsRestoresDefaultMapsAndRemembersThePrompt()
        {
            GameAssets a = CoreAMenu.Boot("01", "01");
            MainMenu menu = Object.FindObjectOfType<MainMenu>();
            var player = Object.FindObjectOfType<Dallalor.Player.InputHandler>().rewiredPlayer;
            // All maps are disabled first so the reset has a visible effect on "Default".
            player.controllers.maps.SetAllMapsEnabled(false);
            GameObject popup = menu.transform.Find("Canvas/ControlsPopup").gameObject;
            // The popup is opened so the test can see ResetControls close it.
            popup.SetActive(true);

            menu.ResetControls();

            Assert.False(popup.activeSelf);
            Assert.True(player.controllers.maps.IsEnabled("Default"));
            Assert.Equal("true", Read("settings", true).Get("shown_controls_prompt"));
        }
    }
}
