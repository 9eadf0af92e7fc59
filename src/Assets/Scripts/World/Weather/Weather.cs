/*
 * Applies the current weather and the time-of-day lighting to the scene. Start waits until
 * worldInfo has a weather asset and applies it with SetWeather, which sets shader globals, cloud
 * shadows and the avatar's effect. It then indexes the weather's lighting entries by start hour,
 * sets the lighting directly, and starts a loop that runs once a second and blends toward the next
 * hour's entry by the minute. SetLighting writes the sun, ambient, skybox, fog, a tiny generated
 * reflection cubemap, shader globals and occlusion. It crossfades post processing by raising the
 * weight of a second global volume, which replaces the first when the blend reaches one.
 */
using Dallalor.Core;
using Dallalor.Player;
using Rewired;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.World
{
    public class Weather : MonoBehaviour
    {
        public WorldInfo worldInfo;
        public WeatherData currentWeather;
        private Avatar avatar;
        /// <summary>
        /// The startHour key in lightingLookup of the entry that was last applied in full.
        /// </summary>
        private int currentLighting;
        private WorldTime worldTime;
        private Light sunLight;
        /// <summary>
        /// Keyed by startHour. Dictionary.Add throws if two lighting entries of one weather share a
        /// startHour.
        /// </summary>
        private Dictionary<int, LightingSetting> lightingLookup;
        private ScreenSpaceCloudShadow shadows;

        [Header("Skybox")]
        [SerializeField] private Material skyboxMeshMaterial;
        [SerializeField] private Color groundColor;
        /// <summary>
        /// A 2x2 cubemap used as RenderSettings.customReflection. Every SetLighting call refills it
        /// with flat colours.
        /// </summary>
        private Cubemap reflectionsCubeMap;

        [Header("Post Processing")]
        private PostProcessVolume currentPPVolume;
        private PostProcessVolume nextPPVolume;
        /// <summary>
        /// Set once the swap happens at blend 1, so repeated blend-1 calls do not swap again.
        /// </summary>
        private bool switchedPP;
        private AmplifyOcclusionEffect _occlusion;
        /// <summary>
        /// When false, Start sets nothing up and UpdateLighting skips its work on each tick.
        /// </summary>
        public bool updateWorld = true;

        // Start is called before the first frame update
        private void Start()
        {
            // Returning here leaves sunLight, worldTime, lightingLookup and the cubemap
            // unassigned. The SetLighting overloads use them, so they need Start to have run with
            // updateWorld set to true.
            if (!updateWorld)
            {
                return;
            }

            // Create unique cubemap for reflections
            reflectionsCubeMap = new Cubemap(2, TextureFormat.ARGB32, false);
            RenderSettings.customReflection = reflectionsCubeMap;

            StartCoroutine(WaitForWeatherLoad());
        }

        private void RefreshLightingLookup()
        {
            // Rebuilt from scratch each time, so it always reflects the current currentWeather.
            lightingLookup = new Dictionary<int, LightingSetting>();
            foreach (LightingSetting l in currentWeather.lighting)
                lightingLookup.Add(l.startHour, l);
        }

        private IEnumerator WaitForWeatherLoad()
        {
            currentWeather = worldInfo.currentWeather;

            // Polls once per frame until worldInfo provides a weather asset.
            while (currentWeather == null)
            {
                currentWeather = worldInfo.currentWeather;
                yield return null;
            }

            SetWeather(currentWeather);

            // Needs a scene object tagged Sunlight that has a Light component.
            sunLight = GameObject.FindGameObjectWithTag("Sunlight").GetComponent<Light>();
            worldTime = FindObjectOfType<GameManager>().worldTime;
            shadows = FindObjectOfType<ScreenSpaceCloudShadow>();

            RefreshLightingLookup();
            // Needs at least one lighting entry; with an empty list FindCurrentLighting returns 0,
            // and no key 0 exists to index.
            currentLighting = FindCurrentLighting();
            _occlusion = FindObjectOfType<AmplifyOcclusionEffect>();

            // Directly set lighting initially
            SetLighting(lightingLookup[currentLighting], true);

            StartCoroutine(UpdateLighting());
        }

        public void SetWeather(WeatherData data, bool updateWorldInfo = false)
        {
            avatar = Avatar.player0;

            currentWeather = data;
            if (currentWeather == null) Debug.LogError("Weather is null!");

            Shader.SetGlobalFloat("_WindIntensity", currentWeather.wind);
            Shader.SetGlobalFloat("_Raining", currentWeather.raining ? 1 : 0);

            // Update cloud shadow
            if (!shadows) shadows = FindObjectOfType<ScreenSpaceCloudShadow>();
            if (shadows)
            {
                shadows.cloudTexture = currentWeather.cloudTexture;
                shadows.cloudTiling = new Vector2(currentWeather.cloudTiling, currentWeather.cloudTiling);
                // Both axes get the same negated speed, so clouds drift diagonally.
                shadows.cloudWindSpeed = new Vector2(-currentWeather.cloudSpeed, -currentWeather.cloudSpeed);
                shadows.shadowIntensity = currentWeather.cloudShadowIntensity;
                shadows.shadowColor = currentWeather.cloudShadowColor;
            }

            if (!avatar)
            {
                avatar = Avatar.player0;
                if (!avatar) WSDebug.Log("Setting weather with null avatar!", null);
            }
            else
            {
                // The old effect is destroyed before the new one is made, so at most one weather
                // effect rides on the avatar.
                if (avatar.attachedWeatherFX)
                    Destroy(avatar.attachedWeatherFX);

                if (currentWeather.fxPrefab)
                {
                    avatar.attachedWeatherFX = Instantiate(currentWeather.fxPrefab);
                    // Parenting with worldPositionStays set to false and then zeroing
                    // localPosition centres the effect on the avatar.
                    avatar.attachedWeatherFX.transform.SetParent(avatar.transform, false);
                    avatar.attachedWeatherFX.transform.localPosition = Vector3.zero;
                }
            }

            // These globals are written only in winter or autumn. Other seasons leave whatever
            // values were set before.
            if (worldInfo.season == Season.Winter) Shader.SetGlobalFloat("_GlobalSnowAmount", 1f);

            if (worldInfo.season == Season.Autumn) Shader.SetGlobalFloat("_GlobalAutumnBlend", worldInfo.seasonProgress);

            // Only when requested is the choice written back to worldInfo and saved.
            if (updateWorldInfo)
            {
                worldInfo.currentWeather = currentWeather;
                worldInfo.SaveWeather();
            }
        }

        /// <summary>
        /// Picks the latest startHour not after the current hour. For example, with entries 6, 12
        /// and 20, hour 14 gives 12 and hour 3 finds nothing, so it falls back to 20, the last one.
        /// An entry with startHour 0 never passes the first test, because it must exceed
        /// foundHour's starting value of 0.
        /// </summary>
        private int FindCurrentLighting()
        {
            int currHour = worldTime.GetHour();
            int foundHour = 0;
            int greatestHour = 0;

            foreach (LightingSetting data in currentWeather.lighting)
            {
                if (currHour >= data.startHour && data.startHour > foundHour)
                    foundHour = data.startHour;

                if (data.startHour > greatestHour)
                    greatestHour = data.startHour;
            }

            // If this returns unknown (i.e. no entries for this time of day)
            // return the last available one
            if (foundHour == 0) foundHour = greatestHour;

            return foundHour;
        }

        /// <summary>
        /// For example, at 17:30 with entries 12 and 18, nextHour 18 exists, so entry 12 blends
        /// toward 18 with blend 0.5. If the next hour has no entry, no blending happens that tick.
        /// </summary>
        private IEnumerator UpdateLighting()
        {
            WaitForSeconds wait = new WaitForSeconds(1);

            while (true)
            {
                if (updateWorld)
                {
                    // Update lighting blending
                    int nextHour = worldTime.GetHour() + 1;

                    if (lightingLookup.ContainsKey(nextHour))
                    {
                        LightingSetting current = lightingLookup[currentLighting];
                        LightingSetting next = lightingLookup[nextHour];

                        float blend = Mathf.Clamp01((float)worldTime.GetMinute() / 60);
                        SetLighting(current, next, blend);

                        // This runs after SetLighting, so during blends this sun-intensity value
                        // replaces the fresnel-based value that SetLighting wrote.
                        Shader.SetGlobalFloat("_SpriteMultiplier", Mathf.Lerp(current.sunIntensity, next.sunIntensity, blend));
                    }

                    // Update for new hour
                    if (lightingLookup.ContainsKey(worldTime.GetHour()) && currentLighting != worldTime.GetHour())
                    {
                        currentLighting = worldTime.GetHour();
                        SetLighting(lightingLookup[currentLighting]);
                    }
                }

                yield return wait;
            }
        }

        public void SetLighting(LightingSetting current, LightingSetting next, float blend = 1, bool updatePP = true)
        {
            // A blend of 0 gives current, and 1 gives next.
            sunLight.intensity = Mathf.Lerp(current.sunIntensity, next.sunIntensity, blend);
            Color col = Color.Lerp(current.sunColor, next.sunColor, blend);
            // Alpha is forced to 1, so lerped colour alpha never dims the light.
            col.a = 1;
            sunLight.color = col;

            RenderSettings.ambientSkyColor = Color.Lerp(current.ambientUpper, next.ambientUpper, blend);
            RenderSettings.ambientEquatorColor = Color.Lerp(current.ambientLower, next.ambientLower, blend);
            // The ground ambient colour stays the inspector value in all lighting settings.
            RenderSettings.ambientGroundColor = groundColor;

            if (skyboxMeshMaterial)
            {
                skyboxMeshMaterial.SetColor("_Upper", Color.Lerp(current.skyboxUpper, next.skyboxUpper, blend));
                skyboxMeshMaterial.SetColor("_Lower", Color.Lerp(current.skyboxLower, next.skyboxLower, blend));
            }
            else
            {
                Debug.LogError("Remember to hook up the skybox mesh!");
            }

            // Rebuilds the reflection cubemap from the ambient sky colour just set.
            ConstructReflectionMap(RenderSettings.ambientSkyColor);

            // A fogStart of zero or less is replaced by a 200 to 201 band. Both ends test
            // fogStart, so fogEnd is ignored in that case.
            float currFogStart = current.fogStart > 0 ? current.fogStart : 200;
            float currFogEnd = current.fogStart > 0 ? current.fogEnd : 201;
            float nextFogStart = next.fogStart > 0 ? next.fogStart : 200;
            float nextFogEnd = next.fogStart > 0 ? next.fogEnd : 201;
            RenderSettings.fogStartDistance = Mathf.Lerp(currFogStart, nextFogStart, blend);
            RenderSettings.fogEndDistance = Mathf.Lerp(currFogEnd, nextFogEnd, blend);
            RenderSettings.fogColor = Color.Lerp(current.fogColor, next.fogColor, blend);

            // Don't switch PP until next lerp, or we get weird transitions
            if (blend < 1)
                switchedPP = false;

            if (next.ppProfile != null && updatePP)
            {
                // The volume is created only when none is pending. A pending volume keeps the
                // profile it was created with. Priority 1 puts it above the current volume, which
                // has priority 0.
                if (nextPPVolume == null)
                {
                    nextPPVolume = new GameObject("Next PostProcessing").AddComponent<PostProcessVolume>();
                    nextPPVolume.priority = 1;
                    nextPPVolume.weight = 0;
                    nextPPVolume.profile = next.ppProfile;
                    nextPPVolume.isGlobal = true;
                    nextPPVolume.gameObject.layer = LayerMask.NameToLayer("PostProcess");
                }

                nextPPVolume.weight = blend;

                // Promotion: the old volume is destroyed and the faded-in volume becomes current
                // at priority 0, ready for the next fade.
                if (blend >= 1 && !switchedPP)
                {
                    nextPPVolume.weight = 1;
                    if (currentPPVolume) DestroyImmediate(currentPPVolume.gameObject);
                    currentPPVolume = nextPPVolume;
                    currentPPVolume.priority = 0;
                    currentPPVolume.gameObject.name = "Current PostProcessing";
                    nextPPVolume = null;
                    switchedPP = true;
                }
            }

            // Update shader settings
            if (!FindObjectOfType<Player.MineLighting>())
            {
                Shader.SetGlobalFloat("_GlobalFresnelMultiplier", Mathf.Lerp(current.fresnelMultiplier, next.fresnelMultiplier, blend));
                Shader.SetGlobalFloat("_SpriteMultiplier", Mathf.Lerp(current.fresnelMultiplier, next.fresnelMultiplier, blend));
            }

            if (!_occlusion) _occlusion = FindObjectOfType<AmplifyOcclusionEffect>();
            // Requires an AmplifyOcclusionEffect in the scene.
            _occlusion.Intensity = Mathf.Lerp(current.aoIntensity, next.aoIntensity, blend);
        }

        /// <summary>
        /// Clears switchedPP before and after the call, so this blend-1 call promotes any pending
        /// volume and the next fade can promote again.
        /// </summary>
        public void SetLighting(LightingSetting next, bool updatePP = true)
        {
            switchedPP = false;
            SetLighting(next, next, updatePP: updatePP);
            switchedPP = false;
        }

        /// <summary>
        /// Rebuilds the lookup first, so edits to currentWeather are picked up. A missing hour is
        /// logged and nothing changes.
        /// </summary>
        public void SetLighting(int hour)
        {
            RefreshLightingLookup();

            if (!lightingLookup.ContainsKey(hour))
            {
                Debug.LogError("Cannot find lighting for hour: " + hour);
                return;
            }

            currentLighting = hour;
            SetLighting(lightingLookup[hour]);
        }

        /// <summary>
        /// Every face gets a flat 2x2 fill. Only the negative Y face uses the ground colour. Apply
        /// then uploads the pixels.
        /// </summary>
        private void ConstructReflectionMap(Color skyColor)
        {
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    reflectionsCubeMap.SetPixel(CubemapFace.NegativeX, i, j, skyColor);

            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    reflectionsCubeMap.SetPixel(CubemapFace.NegativeY, i, j, groundColor);

            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    reflectionsCubeMap.SetPixel(CubemapFace.NegativeZ, i, j, skyColor);

            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    reflectionsCubeMap.SetPixel(CubemapFace.PositiveX, i, j, skyColor);

            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    reflectionsCubeMap.SetPixel(CubemapFace.PositiveY, i, j, skyColor);

            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    reflectionsCubeMap.SetPixel(CubemapFace.PositiveZ, i, j, skyColor);

            reflectionsCubeMap.Apply();
        }

        /// <summary>
        /// Toggles Bloom in whichever of the two volumes exist. A profile without Bloom is left
        /// unchanged.
        /// </summary>
        public void SetBloomEnabled(bool enabled)
        {
            if (currentPPVolume)
            {
                currentPPVolume.profile.TryGetSettings(out Bloom bloom);
                if (bloom)
                    bloom.enabled.value = enabled;
            }

            if (nextPPVolume)
            {
                nextPPVolume.profile.TryGetSettings(out Bloom bloom);
                if (bloom)
                    bloom.enabled.value = enabled;
            }
        }
    }

    /// <summary>
    /// One lighting keyframe that takes effect at startHour; Weather blends from one keyframe to
    /// the one whose startHour is the next clock hour.
    /// </summary>
    [System.Serializable]
    public class LightingSetting
    {
        /// <summary>
        /// Must be unique within one weather's lighting list, because it is the lookup key.
        /// </summary>
        public int startHour;

        [Header("Sun")]
        public float sunIntensity;
        public Color sunColor;

        [Header("Skybox")]
        public Color skyboxUpper;
        public Color skyboxLower;
        public Color ambientUpper;
        public Color ambientLower;

        [Header("Fog")]
        public float fogStart;
        public float fogEnd;
        public Color fogColor;

        [Header("Post Processing")]
        public PostProcessProfile ppProfile;
        public float fresnelMultiplier = 0.4f;

        [Header("SSAO")]
        public float aoIntensity = 0.7f;
    }
}
