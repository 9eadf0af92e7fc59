/*
 * Keeps one persistent manager that switches street lights on at night or in rain and can fade
 * them by camera distance. LevelLoaded runs after each scene load. Indoors it stops both
 * coroutines. Outdoors it collects the LightOnOff objects and switches them on at once if it is
 * already night or raining. It then starts CheckNight, and UpdateNearby when fadeOnDistance is
 * set, unless they are already running. isNight is shared between LevelLoaded and CheckNight so
 * lights are switched only when that state changes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dallalor.Core;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Dallalor.World
{
    public class LightingManager : MonoBehaviour
    {
        [SerializeField] private WorldTime worldTime;

        private List<LightOnOff> allLights;
        private Transform cameraTransform;
        private bool isNight;
        private Coroutine updateRoutine;
        private Coroutine nightRoutine;
        private Coroutine updateFresnelRoutine;

        /// <summary>
        /// x is the distance where fading starts and y the distance where the light is disabled; y
        /// should be greater than x for the fade to run between them.
        /// </summary>
        [SerializeField] private Vector2 lightFadeRange;
        [SerializeField] private bool fadeOnDistance;

        private void Awake()
        {
            // Destroy on a component removes only the duplicate LightingManager, not its
            // GameObject.
            var managers = FindObjectsOfType<LightingManager>();
            foreach (var manager in managers)
            {
                if (manager != this)
                {
                    Destroy(manager);
                }
            }

            // The manager and its coroutines outlive scene loads, which is why LevelLoaded checks
            // for running coroutines before starting new ones.
            DontDestroyOnLoad(gameObject);
        }

        public void LevelLoaded()
        {
            // Indoors the lights are left as they are and polling stops; it resumes on the next
            // outdoor load.
            if (FindObjectOfType<GameLocation>().locationData.indoors)
            {
                if (updateRoutine != null)
                {
                    StopCoroutine(updateRoutine);
                }

                if (nightRoutine != null)
                {
                    StopCoroutine(nightRoutine);
                }

                updateRoutine = null;
                nightRoutine = null;
            }
            else
            {
                cameraTransform = FindObjectOfType<GameCameraBase>().transform;
                allLights = FindObjectsOfType<LightOnOff>().ToList();

                var weather = FindObjectOfType<Weather>();
                if (worldTime.isNight || (weather && weather.currentWeather.raining))
                {
                    foreach (var light in allLights)
                    {
                        light.On();
                    }

                    isNight = true;
                }

                if (updateRoutine == null && fadeOnDistance)
                {
                    updateRoutine = StartCoroutine(UpdateNearby());
                }

                if (nightRoutine == null)
                {
                    nightRoutine = StartCoroutine(CheckNight());
                }
            }

            // Re-renders the first reflection probe found after every level load, indoors or out.
            var reflectionProbe = FindObjectOfType<ReflectionProbe>();
            if (reflectionProbe)
            {
                reflectionProbe.RenderProbe();
            }
        }


        private IEnumerator CheckNight()
        {
            // Polls every three seconds. The weather object is looked up again until one exists,
            // and nothing is switched until allLights has been set by LevelLoaded.
            var wait = new WaitForSeconds(3.0f);

            var firstCheck = true;

            var weather = FindObjectOfType<Weather>();

            while (true)
            {
                if (weather == null)
                {
                    weather = FindObjectOfType<Weather>();
                }

                if (weather == null)
                {
                    yield return wait;
                    continue;
                }


                if (allLights == null)
                {
                    yield return wait;
                    continue;
                }

                if (worldTime.isNight || weather.currentWeather.raining)
                {
                    if (!isNight)
                    {
                        foreach (var light in allLights)
                        {
                            light.On();
                            // Random.Range with ints excludes the maximum, so each light waits 0
                            // to 3 whole seconds before the next one, staggering the switch-on.
                            yield return new WaitForSeconds(Random.Range(0, 4));
                        }

                        isNight = true;
                    }
                }
                else if (!worldTime.isNight && !weather.currentWeather.raining && (isNight || firstCheck))
                {
                    foreach (var light in allLights)
                    {
                        if (light == null)
                        {
                            continue;
                        }

                        light.Off();
                        yield return new WaitForSeconds(Random.Range(0, 4));
                    }

                    isNight = false;
                }

                firstCheck = false;


                yield return wait;
            }
        }

        private IEnumerator UpdateNearby()
        {
            var wait = new WaitForSeconds(0.1f);
            while (true)
            {
                yield return wait;

                if (cameraTransform == null)
                {
                    var gameCamera = FindObjectOfType<GameCameraBase>();
                    if (gameCamera)
                    {
                        cameraTransform = gameCamera.transform;
                    }
                }

                if (cameraTransform == null)
                {
                    continue;
                }

                // The list is rebuilt on every tick, so lights spawned after the load are
                // included.
                allLights = FindObjectsOfType<LightOnOff>().ToList();
                float distance = 0.0f;
                foreach (var light in allLights)
                {
                    if (light.lightComponent)
                    {
                        distance = Vector3.Distance(light.transform.position, cameraTransform.position);
                        light.lightComponent.enabled = distance < lightFadeRange.y;
                        // Inside x the full lightIntensity is used; between x and y the intensity
                        // falls linearly. Example with range (10, 20): at 15 the factor is 1 - 0.5
                        // = 0.5, giving half intensity; at 20 or beyond the line above disables
                        // the light.
                        light.lightComponent.intensity = distance < lightFadeRange.x
                            ? light.lightIntensity
                            : Mathf.Lerp(0.0f, light.lightIntensity,
                                1.0f - Mathf.Clamp01(
                                    (distance - lightFadeRange.x) / (lightFadeRange.y - lightFadeRange.x)));
                    }
                }
            }
        }
    }
}
