/*
 * Plays one footstep: a particle that destroys itself after two seconds when the step is visible,
 * and a sound through the global audio manager.
 */
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.Character
{
    [CreateAssetMenu(fileName = "Footstep_", menuName = "Lansanor/FootstepObject", order = 2)]
    public class FootstepObject : ScriptableObject
    {
        [SerializeField]
        private GameObject particle;

        [SerializeField]
        private int materialParameterIndex = -1;

        public void Trigger(Vector3 position, bool visible, Footsteps.FootStepType type)
        {
            if (visible)
            {
                if (particle)
                {
                    Destroy(Instantiate(particle, position, Quaternion.identity), 2f);
                }
            }

            // The default index of -1 turns sound off for this asset.
            if (materialParameterIndex >= 0 && Globals.audioManager)
            {
                Globals.audioManager.PlayFootstep(materialParameterIndex, position, type);
            }
        }
    }
}
