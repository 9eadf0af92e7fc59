/*
 * At start, if world time reports night, sets this object's light to the night intensity and
 * changes the scene-wide ambient color; by day nothing changes.
 */
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.World
{
    public class IndoorLighting : MonoBehaviour
    {
        [SerializeField] private float nightIntensity;
        [SerializeField] private Color nightAmbient;
        [SerializeField] private WorldTime worldTime;
        
        void Start()
        {
            if (worldTime.isNight)
            {
                GetComponent<Light>().intensity = nightIntensity;

                RenderSettings.ambientLight = nightAmbient;
            }
        }
    }
}
