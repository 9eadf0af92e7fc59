/*
 * Holds a list of craftable prefabs and filters it by unlock availability or by what an avatar has
 * unlocked.
 */
using System.Collections.Generic;
using System.Linq;
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Crafting
{
    [CreateAssetMenu(fileName = "Craftables", menuName = "Lansanor/Data/Craftables", order = 1)]
    public class Craftables : ScriptableObject
    {
        public List<GameObject> craftables;
        
        public List<GameObject> GetAvailable()
        {
            // Only warns about entries without CraftableInfo. The filter below then drops them, so
            // they never count as available.
            foreach (GameObject go in craftables.Where(c => !c.GetComponent<CraftableInfo>()))
            {
                WSDebug.LogWarning("Craftable "+go.name+" is missing a CraftableInfo component", go);
            }

            return craftables
                .Where(c => c.GetComponent<CraftableInfo>() && c.GetComponent<CraftableInfo>().AvailableForUnlock()).ToList();
        }

        /// <summary>
        /// Editor helper that adds a CraftableInfo to each entry that lacks one and leaves existing
        /// ones untouched.
        /// </summary>
        [ContextMenu("Add Craftable Info")]
        public void AddCraftableInfo()
        {
            foreach (GameObject go in craftables)
            {
                if (!go.GetComponent<CraftableInfo>()) 
                    go.AddComponent<CraftableInfo>();
            }
        }

        public List<GameObject> GetUnlocked(Player.Avatar avatar)
        {
            return craftables.Where(c => avatar.HasUnlocked(c)).ToList();
        }
    }
}
