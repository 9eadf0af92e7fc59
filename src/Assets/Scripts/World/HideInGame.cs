/*
 * At start, disables every MeshRenderer on active objects in this hierarchy, then removes this
 * component.
 */
using UnityEngine;

namespace Dallalor.World
{
    public class HideInGame : MonoBehaviour
    {
        void Start()
        {
            foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>())
            {
                mr.enabled = false;
            }
            Destroy(this);
        }
    }
}
