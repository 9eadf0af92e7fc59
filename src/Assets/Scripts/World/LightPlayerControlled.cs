/*
 * Switches a placed light on or off and stores the state in the item's settings so it survives
 * reloads. Fixed lights drive the assigned sprite, light and emissive material slot.
 * Player-designed lights instead find every child Light and every transform returned by the
 * "GlowSprite" search, caching both lists on first use. Toggle flips the flag and Switch applies
 * it, while SettingsLoaded reads the stored flag back and reapplies it.
 */
using System.Collections.Generic;
using System.Linq;
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.World
{
    public class LightPlayerControlled : MonoBehaviour
    {
        [SerializeField] private GameObject glowSprite;
        [SerializeField] private Light light;
        [SerializeField] private MeshRenderer glowMeshRenderer;

        [SerializeField] [ColorUsage(false, true)]
        private Color glowMeshEmissive;

        [SerializeField] private int materialIndex;
        [SerializeField] private bool playerDesignedLight;

        private List<Light> foundLights;
        private List<Transform> foundSprites;

        private ItemSettings _settings;
        private bool lightOn;

        private void Awake()
        {
            _settings = GetComponent<ItemSettings>();

            // Player-designed lights start with the flag true but are not switched here; their
            // visible state is applied once Toggle or SettingsLoaded runs. Fixed lights start
            // false and are switched off immediately.
            lightOn = playerDesignedLight;
            if (!playerDesignedLight)
            {
                Switch();
            }
        }

        public void Toggle()
        {
            lightOn = !lightOn;
            Switch();
        }

        private void Switch()
        {
            if (!playerDesignedLight)
            {
                if (glowSprite)
                {
                    glowSprite.SetActive(lightOn);
                }

                if (light)
                {
                    light.enabled = lightOn;
                }


                if (glowMeshRenderer)
                {
                    // The materials property hands back this renderer's own material instances, so
                    // the emissive change stays on this object; black turns the glow off.
                    glowMeshRenderer.materials[materialIndex]
                        .SetColor("_Emissive", lightOn ? glowMeshEmissive : Color.black);
                }
            }
            else
            {
                // The ??= keeps the result of the first search, so children added afterwards are
                // not picked up.
                foundLights ??= GetComponentsInChildren<Light>().ToList();
                foreach (var l in foundLights)
                {
                    l.enabled = lightOn;
                }

                foundSprites ??= Globals.SearchTransform("GlowSprite", gameObject);
                if (foundSprites != null)
                {
                    foreach (var s in foundSprites)
                    {
                        if (s)
                        {
                            s.gameObject.SetActive(lightOn);
                        }
                    }
                }
            }


            if (!_settings)
            {
                _settings = GetComponent<ItemSettings>();
            }

            // bool.ToString yields "True" or "False"; lowercasing makes it match the "true"
            // comparison in SettingsLoaded.
            _settings.Set("light_on", lightOn.ToString().ToLowerInvariant());
        }

        public void SettingsLoaded()
        {
            _settings = GetComponent<ItemSettings>();
            lightOn = _settings.Get("light_on") == "true";
            Switch();
        }
    }
}
