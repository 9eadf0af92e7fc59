/*
 * Dialog condition that searches the scene for villagers whose name matches case-insensitively. It
 * passes if the first match is within 6 units of the avatar.
 */
using Dallalor.Character;
using UnityEngine;
using System.Linq;
using Dallalor.Player;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Requires the named villager to be close to the avatar
    /// </summary>
    public class DialogConditionRequiresVillager : DialogCondition
    {
        private string villagerName;
        public DialogConditionRequiresVillager(string villager)
        {
            this.villagerName = villager.ToLowerInvariant();
        }
    
        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
        {
            var villagerArray = Object.FindObjectsOfType<Villager>().Where(v => v.villagerData.name.ToLowerInvariant() == villagerName);
            if(!villagerArray.Any())
            {
                // With no matching villager the result is invert, so only the inverted form
                // passes.
                return invert;
            }
            // Only the first match in FindObjectsOfType order is measured. For example, a distance
            // of 5.9 passes and exactly 6 fails.
            return invert != (Vector3.Distance(villagerArray.ToList()[0].transform.position, avatar.transform.position) < 6);
         }  
    }
}
