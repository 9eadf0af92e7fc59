/*
 * Marks a level-generation attach point whose flags steer house and resource placement. Unpack
 * moves the found items up to its parent.
 */
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.World.LevelGeneration {
    public class MapGeneratorLocator : MonoBehaviour {
        public bool smallItems;
        public bool upperArea;
        public bool canHaveHome = true;

        public void Unpack() {
            foreach (var item in Globals.FindItemsInTransform(transform)) {
                item.transform.SetParent(transform.parent);
            }
        }
    }
}
