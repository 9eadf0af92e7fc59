/*
 * Applies the player's bloom, ambient occlusion and anti-aliasing choices once per component,
 * after the settings list has loaded and the first player avatar exists. OnEnable starts that
 * wait, and SetQualitySettings can be called again with force to reapply the settings after a
 * change.
 */
using System.Collections;
using Dallalor.Core;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.World;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Script.Rendering
{
    public class CameraSettingsSetter : MonoBehaviour
    {
        [SerializeField] private SettingsList gameSettings;

        private bool hasSet;
        
        private void OnEnable()
        {
            StartCoroutine(WaitForSettingsLoad());
        }

        private IEnumerator WaitForSettingsLoad()
        {
            // Wait for the settings to load and for the player to be first person
            while (!gameSettings.loaded)
            {
                yield return null;
            }

            while (!Avatar.player0)
            {
                yield return null;
            }
            
            // Set quality
            SetQualitySettings();
        }

        public void SetQualitySettings(bool force = false)
        {
            if (hasSet && !force)
            {
                return;
            }
            
            // Bloom goes through Weather when the scene has one. Otherwise each post-process
            // volume's bloom is set directly, skipping volumes whose direct parent is the player's
            // transform.
            Weather weather = FindObjectOfType<Weather>();
            if (weather)
            {
                // Settings are stored as strings, and only the exact text "true" switches an
                // effect off.
                weather.SetBloomEnabled(gameSettings.Get("bloom_off") != "true");
            }
            else
            {
                var volumes = FindObjectsOfType<PostProcessVolume>();
                foreach (PostProcessVolume volume in volumes)
                {
                    if(volume.transform.parent && volume.transform.parent == Avatar.player0.transform)
                        continue;

                    // Volumes whose profile has no Bloom override are left alone.
                    volume.profile.TryGetSettings(out Bloom bloom);
                    if (bloom)
                    {
                        bloom.enabled.value = gameSettings.Get("bloom_off") != "true";
                    }
                }
            }

            AmplifyOcclusionEffect ao = GetComponent<AmplifyOcclusionEffect>();
            if (ao)
            {
                ao.enabled = gameSettings.Get("ao_off") != "true";
            }

            // The stored string is cast to the PostProcessLayer antialiasing enum by its integer
            // value; the text "null" leaves the layer's current mode unchanged.
            string antiAliasing = gameSettings.Get("anti_aliasing");
            if (antiAliasing != "null")
            {
                GetComponent<PostProcessLayer>().antialiasingMode =
                    (PostProcessLayer.Antialiasing)int.Parse(antiAliasing);
            }

            // flag it so we don't constantly do this and save the settings accidentally
            hasSet = true;
        }
    }
}
