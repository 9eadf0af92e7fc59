/*
 * Loads the town at 12:30 in spring with certain rain, and checks the resulting lighting, fog,
 * occlusion, cloud shadows, post-processing profile, weather effects on the player and street
 * lamps. It then switches to sunny weather and checks that the change is saved and the rain effect
 * is removed. Lighting keys derive every value from one number, so blended results can be checked
 * by hand.
 */
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Example;
using Dallalor.World;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Tests
{
    public class CoreAWeatherTests : GameTest
    {
        /// <summary>
        /// Every value is derived from hour and sun. For example, the key for hour 12 with sun 1
        /// gives fogStart 120 and aoIntensity 0.5.
        /// </summary>
        static LightingSetting Lighting(int hour, float sun, PostProcessProfile profile = null) => new LightingSetting
        {
            startHour = hour, sunIntensity = sun, sunColor = new Color(sun, sun, 0), ambientUpper = new Color(0, sun, 0), ambientLower = new Color(0, 0, sun),
            skyboxUpper = new Color(sun, 0, 0), fogStart = 10 * hour, fogEnd = 20 * hour, aoIntensity = sun / 2, ppProfile = profile
        };

        /// <summary>The town's weather objects besides the scene's Weather and sun: cloud shadows and a street lamp.</summary>
        static void WeatherObjects()
        {
            new GameObject("CloudShadow").AddComponent<ScreenSpaceCloudShadow>();
            var lampLight = new GameObject("LampLight").AddComponent<Light>();
            Scenes.Add<LightOnOff>("Lamp", null, "lightComponent", lampLight);
            // The light is parented under the Lamp that Scenes.Add created, so it is found through
            // LightOnOff.
            lampLight.transform.SetParent(GameObject.Find("Lamp").transform, false);
        }

        [Fact]
        public void RainyNoonSetsSunSkyFogCloudsAndLamps()
        {
            PostProcessProfile profile = null;
            WeatherData rain = null, sunny = null;
            CoreAMenu.WriteSave("instance", "day", "3", "time", (12 * 60 + 30).ToString(), "season", "spring", "visited_izakaya", "true");
            GameAssets a = CoreAMenu.Town(g =>
            {
                profile = ScriptableObject.CreateInstance<PostProcessProfile>();
                rain = Scenes.Asset<WeatherData>("Rain", "probability", 1f, "wind", 0.8f, "raining", true, "cloudTexture", new Texture2D(1, 1),
                    "cloudTiling", 6, "cloudSpeed", 0.3f, "cloudShadowIntensity", 0.6f, "fxPrefab", Host.CreatePrefab("RainFX"));
                // At 12:30 the keys for 12 (sun 1) and 13 (sun 0.6) blend halfway. That gives sun
                // 0.8, fogStart (120+130)/2 = 125 and occlusion (0.5+0.3)/2 = 0.4.
                rain.lighting = new List<LightingSetting> { Lighting(6, 0.2f), Lighting(12, 1f, profile), Lighting(13, 0.6f) };
                sunny = Scenes.Asset<WeatherData>("Sunny", "probability", 0f);
                sunny.lighting = new List<LightingSetting> { Lighting(6, 0.4f) };
                var weather = new List<WorldInfo.SeasonWeather>();
                // Every season gets the same list, so rain, with probability 1, is picked whatever
                // the season.
                foreach (Season season in System.Enum.GetValues(typeof(Season)))
                    weather.Add(new WorldInfo.SeasonWeather { season = season, weather = new List<WeatherData> { rain, sunny } });
                Scenes.Set(g.worldInfo, "weather", weather);
                Host.RegisterScene(Scenes.Town, () => { Scenes.GameplayScene(g.townLocation); WeatherObjects(); });
            });
            // The condition is never true, so the host runs to its limit and the weather has
            // settled before the checks.
            Host.RunUntil(() => false, 120, 0.05f);
            Material skybox = GameObject.Find("Skybox").GetComponent<MeshRenderer>().sharedMaterial;

            Assert.Same(rain, a.worldInfo.currentWeather);
            Assert.Equal(12, a.worldTime.GetHour());
            var sun = GameObject.FindGameObjectWithTag("Sunlight").GetComponent<Light>();
            Assert.Equal(0.8f, sun.intensity, 2);
            Assert.Equal(new Color(0.8f, 0.8f, 0, 1), sun.color);
            Assert.Equal(new Color(0, 0.8f, 0, 1), RenderSettings.ambientSkyColor);
            Assert.Equal(Color.gray, RenderSettings.ambientGroundColor);
            Assert.Equal(new Color(0.8f, 0, 0, 1), skybox.GetColor("_Upper"));
            Assert.Equal(125f, RenderSettings.fogStartDistance, 2);
            Assert.Equal(0.4f, Object.FindObjectOfType<AmplifyOcclusionEffect>().Intensity, 2);
            var clouds = Object.FindObjectOfType<ScreenSpaceCloudShadow>();
            Assert.Equal(new Vector2(6, 6), clouds.cloudTiling);
            // Cloud wind speed is expected as the negated cloudSpeed on both axes.
            Assert.Equal(new Vector2(-0.3f, -0.3f), clouds.cloudWindSpeed);
            Assert.Equal(0.6f, clouds.shadowIntensity);
            // The profile from the 12 o'clock key is the one expected on the volume.
            Assert.Same(profile, GameObject.Find("Current PostProcessing").GetComponent<PostProcessVolume>().profile);
            Assert.Equal("RainFX(Clone)", Avatar.player0.attachedWeatherFX.name);
            Assert.Same(Avatar.player0.transform, Avatar.player0.attachedWeatherFX.transform.parent);
            Assert.True(GameObject.Find("Lamp").GetComponent<LightOnOff>().lightComponent.gameObject.activeSelf);

            // Sunny is index 1 in the season's list, so weather_index is saved as "1".
            Object.FindObjectOfType<Weather>().SetWeather(sunny, true);
            a.instanceSettings.ProcessQueue();
            Host.Frame();
            Assert.Same(sunny, a.worldInfo.currentWeather);
            Assert.Equal("1", a.instanceSettings.Get("weather_index"));
            // Unity's bool conversion is false once the rain effect is destroyed.
            Assert.False(Avatar.player0.attachedWeatherFX);
        }
    }
}
