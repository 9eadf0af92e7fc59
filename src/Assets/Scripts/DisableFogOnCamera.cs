/*
 * Switches scene fog off just before this camera renders, then restores the fog value read at
 * Start once it finishes.
 */
using UnityEngine;

namespace Dallalor.Fishing
{
    public class DisableFogOnCamera : MonoBehaviour
    {
        bool doWeHaveFogInScene;

        private void Start()
        {
            doWeHaveFogInScene = RenderSettings.fog;
        }

        private void OnPreRender()
        {
            RenderSettings.fog = false;
        }

        private void OnPostRender()
        {
            RenderSettings.fog = doWeHaveFogInScene ? true : false;
        }
    }
}
