/*
 * Turns off the child mesh collider while the object is being placed. Once it is placed, turns the
 * collider back on and asks the first NavBaker found in the scene, if there is one, to bake.
 */
using Dallalor.World;
using UnityEngine;

namespace Dallalor.Core {
    public class CustomNavigationObject : MonoBehaviour {
        [HideInInspector]
        public MeshCollider childMeshCollider;

        public void PlacementStart() {
            if (childMeshCollider) {
                childMeshCollider.enabled = false;
            }
        }

        public void Placed() {
            if (childMeshCollider) {
                childMeshCollider.enabled = true;
            }

            var navBaker = FindObjectOfType<NavBaker>();
            if (navBaker) {
                navBaker.Bake();
            }
        }
    }
}
