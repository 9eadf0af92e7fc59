/*
 * Switches a light fixture between on and off. It toggles the Light object, writes shader colours
 * on a per-component material copy and activates or deactivates extra objects. Awake first turns
 * everything off, then clones lightMaterial into the materialIndex slot of each listed renderer,
 * so other users of the shared material are untouched. On does nothing while someoneHome is false,
 * but Off always applies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.World
{
    public class LightOnOff : MonoBehaviour
    {
        [SerializeField] Material lightMaterial;
        Material _lightMaterialInstance;
        [SerializeField] List<Renderer> lightMeshes = new();
        [SerializeField][ColorUsage(false, true)] Color materialOnColor;
        [SerializeField] Color materialOffColor;
        [SerializeField] int materialIndex;
        public Light lightComponent;
        /// <summary>
        /// Copied from the light's intensity in Awake, but only when lightMaterial is assigned,
        /// because Awake returns early otherwise.
        /// </summary>
        [HideInInspector] public float lightIntensity = 0;
        [HideInInspector] public bool someoneHome = true;
        [SerializeField] List<GameObject> onObjects = new();

        private void Awake()
        {
            // Runs before the material copy exists, so this first call affects only the light and
            // onObjects.
            Off();
            if (!lightMaterial) return;
            _lightMaterialInstance = Instantiate(lightMaterial);

            foreach (Renderer r in lightMeshes)
            {
                // The materials getter returns an array, so the edited array must be assigned back
                // to take effect.
                Material[] mats = r.materials;
                mats[materialIndex] = _lightMaterialInstance;
                r.materials = mats;
            }

            if (lightComponent)
                lightIntensity = lightComponent.intensity;
        }

        public void On()
        {
            // While nobody is home, the fixture stays off no matter how often On is called.
            if (!someoneHome) return;
            if (lightComponent)
                lightComponent.gameObject.SetActive(true);
            if (_lightMaterialInstance)
            {
                // Writes the on colour under two property names, so either shader variant picks it
                // up.
                _lightMaterialInstance.SetColor("_EmissionColor", materialOnColor);
                _lightMaterialInstance.SetColor("_Emissive", materialOnColor);
            }

            if (onObjects.Count > 0)
                foreach (GameObject g in onObjects)
                    if (g) g.SetActive(true);
        }
        public void Off()
        {
            if (lightComponent)
                lightComponent.gameObject.SetActive(false);
            if (_lightMaterialInstance)
            {
                // Off sets the base colour and zeroes the emission boost, rather than the emission
                // colours that On writes.
                _lightMaterialInstance.SetColor("_Color", materialOffColor);
                _lightMaterialInstance.SetFloat("_EmissiveBoost", 0);
            }

            if (onObjects.Count > 0)
                foreach (GameObject g in onObjects)
                    if (g) g.SetActive(false);
        }
    }
}
