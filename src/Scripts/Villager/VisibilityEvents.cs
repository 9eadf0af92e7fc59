/*
 * Forwards Unity's renderer visibility callbacks to inspector-assigned events, so it needs a
 * Renderer on the same GameObject. Any camera counts, including the editor's scene view.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Dallalor.Character
{
    public class VisibilityEvents : MonoBehaviour
    {
        [SerializeField] private UnityEvent onVisible;
        [SerializeField] private UnityEvent onInVisible;

        private void OnBecameVisible()
        {
            onVisible.Invoke();
        }
        
        private void OnBecameInvisible()
        {
            onInVisible.Invoke();
        }
    }
}
