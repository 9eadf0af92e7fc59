/*
 * Marks spawned generation content. Its Unpack moves the found items to the parent and registers
 * each one with the level manager's contents, while Replace does nothing.
 */
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.World.LevelGeneration {
    public class WPrefab : MonoBehaviour {
        public float radius = 1.0f;
        public Color stampColor;

        //Removes any editor aspects of pre-generated content
        public void Unpack() {
            foreach (var item in Globals.FindItemsInTransform(transform)) {
                item.transform.SetParent(transform.parent);
                Globals.levelManager.AddToLevelContents(item.gameObject);
            }
            
        }
    
        public void Replace() {
            
        }

    }
}
