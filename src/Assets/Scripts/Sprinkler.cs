/*
 * Runs a sprinkler that is switched on and off by Toggle. Switching on spawns spray effects at
 * every nozzle the first time and reactivates them afterwards. It also starts a coroutine that
 * waters the plant patch found under each water location. Switching off hides the effects and
 * stops that coroutine. The on state is written to the item's settings as "is_on", and
 * SettingsLoaded reads it back to switch the sprinkler on again, without delays.
 */
using System.Collections;
using System.Collections.Generic;
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Gardening
{
    public class Sprinkler : MonoBehaviour
    {
        /// <summary>
        /// Spawned effect objects. This stays null until the first switch-on creates them, and
        /// after that they are only activated or deactivated.
        /// </summary>
        private List<GameObject> sprayFX;

        [SerializeField] private GameObject sprayFXPrefab;
        [SerializeField] private List<Transform> sprayNozzles;

        [SerializeField] private GameObject sprayFXStrongPrefab;
        [SerializeField] private List<Transform> sprayStrongNozzles;
        [SerializeField] private GameObject sprayFXSuperStrongPrefab;
        [SerializeField] private List<Transform> spraySuperStrongNozzles;
        
        [SerializeField] private List<Transform> waterLocations;

        private Coroutine wateringRoutine;

        private bool isOn;

        public void Toggle(bool instantWet = false)
        {
            if (!isOn)
            {
                if (sprayFX == null)
                {
                    sprayFX = new List<GameObject>();
                    foreach (var nozzle in sprayNozzles)
                    {
                        sprayFX.Add(Instantiate(sprayFXPrefab, nozzle));
                    }
                    foreach (var nozzle in sprayStrongNozzles)
                    {
                        sprayFX.Add(Instantiate(sprayFXStrongPrefab, nozzle));
                    }
                    foreach (var nozzle in spraySuperStrongNozzles)
                    {
                        sprayFX.Add(Instantiate(sprayFXSuperStrongPrefab, nozzle));
                    }
                }
                else
                {
                    foreach (var nozzle in sprayFX)
                    {
                        nozzle.SetActive(true);
                    }
                }

                if (!instantWet)
                {
                    // A normal switch-on waits 2 seconds, then waits a random 0 to 0.3 seconds
                    // between locations. The path used after loading uses zero-length waits
                    // instead.
                    wateringRoutine = StartCoroutine(WetPatches(2f, 0.3f));
                }
                else
                {
                    wateringRoutine = StartCoroutine(WetPatches(0f,0f));
                }

                isOn = true;
            }
            else
            {
                if (sprayFX != null)
                {
                    foreach (var nozzle in sprayFX)
                    {
                        nozzle.SetActive(false);
                    }
                }
                
                // The coroutine sets this field to null when it finishes, so null here means there
                // is nothing left to stop.
                if (wateringRoutine != null)
                {
                    StopCoroutine(wateringRoutine);
                }

                isOn = false;
            }
            
            GetComponent<ItemSettings>().Set("is_on", isOn ? "true" : "false");
        }

        public void SettingsLoaded()
        {
            if (GetComponent<ItemSettings>().Get("is_on") == "true")
            {
                Toggle(true);
            }
        }

        private IEnumerator WetPatches(float startDelay = 2f, float delayBetween = 0.3f)
        {
            yield return new WaitForSeconds(startDelay);
            foreach (var location in waterLocations)
            {
                // Casts a sphere of radius 0.45 downward from 2 units above the location for 4
                // units, against the plant patch layer only. This finds a patch between about 2
                // units above and 2 units below the location.
                if (Physics.SphereCast(location.position + new Vector3(0, 2, 0), 0.45f, -Vector3.up, out var hit, 4,
                        Globals.GetLayerMaskInt("PlantPatch", true)))
                {
                    hit.collider.gameObject.GetComponent<PlantPatch>().Water();
                }

                yield return new WaitForSeconds(Random.Range(0f, delayBetween));
            }

            wateringRoutine = null;
        }

        public void TurnOff()
        {
            // Forcing the on state makes the Toggle call take the switch-off branch even when the
            // sprinkler is already off, so "is_on" is also rewritten as false.
            isOn = true;
            Toggle(false);
        }
    }
}
