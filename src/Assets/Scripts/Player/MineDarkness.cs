using Dallalor.Core;
using Dallalor.Player;
using UnityEngine;

namespace Dallalor.Script.Player
{
    public class MineDarkness : MonoBehaviour
    {
        [SerializeField]
        private float edgeSlowdown = 0.25f;

        private bool dark;
        private GameLocation location;

        public void LevelLoad()
        {
            location = FindObjectOfType<GameLocation>();
            dark = location.locationData.mineLevel && !location.locationData.ignoreDarkness;
        }

        /// <summary>
        /// Speed factor (0..1) for a step from current to target: in a dark mine the player may only walk where the lights reach, slowing when heading out of them
        /// </summary>
        public float IsSafe(Vector3 target, Vector3 current)
        {
            if (!dark) return 1f;

            float light = LightAt(target);
            if (light <= 0f)
            {
                GetComponent<Dallalor.Player.Avatar>().hud.ShowThought(UI_HUDMessages.ThoughtType.Darkness, gameObject);
                return 0f;
            }
            return light >= LightAt(current) ? 1f : Mathf.Clamp01(light / edgeSlowdown);
        }

        private float LightAt(Vector3 position)
        {
            float best = 0f;
            foreach (Light l in FindObjectsOfType<Light>())
            {
                if (!l.enabled || l.type == LightType.Directional || l == location.characterLight || l.transform.IsChildOf(transform)) continue;
                best = Mathf.Max(best, 1f - Vector3.Distance(position, l.transform.position) / l.range);
            }
            return best;
        }
    }
}
