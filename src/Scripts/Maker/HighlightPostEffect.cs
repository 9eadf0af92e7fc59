/*
 * Creates a copy of this object's camera that only sees the Highlighted layer and is disabled, so
 * it never renders on its own. Each LateUpdate copies this object's position and rotation onto it
 * so its view matches.
 */
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Maker
{
    public class HighlightPostEffect : MonoBehaviour
    {
        [HideInInspector] public Camera highlightEffectCamera;

        private void Awake()
        {
            highlightEffectCamera = new GameObject("Highlight Effect Camera").AddComponent<Camera>();
            highlightEffectCamera.CopyFrom(GetComponent<Camera>());
            highlightEffectCamera.cullingMask = Globals.GetLayerMaskInt("Highlighted", true);
            highlightEffectCamera.enabled = false;
        }

        private void LateUpdate()
        {
            highlightEffectCamera.transform.SetPositionAndRotation(transform.position, transform.rotation);
        }
    }
}
