/*
 * Finds a villager in the scene by name and freezes it for the conversation. It does this by
 * marking it conversation-locked, playing its idle animation, stopping its NavMeshAgent, and
 * adding it to the dialog's list of locked characters.
 */
using System.Collections;
using System.Linq;
using Dallalor.Character;
using UnityEngine;
using UnityEngine.AI;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Used to lock another villager into a given state during a conversation. 
    /// </summary>
    public class DialogActionLockVillager : DialogAction
    {
        private string characterName;

        public DialogActionLockVillager(string characterName)
        {
            this.characterName = characterName;
        }
        
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // The lowercased villager name must equal characterName exactly. characterName itself
            // is not lowercased, so it only matches when it is already in lowercase.
            var characters =
                Object.FindObjectsOfType<Villager>().Where(v => v.villagerData.name.ToLowerInvariant() == characterName);
            if (!characters.Any())
            {
                Debug.LogError("Trying to lock character: " + characterName + ", but no matching VillagerData found in scene");
                result = Result.failed;
                yield break;
            }
            
            // When several villagers share the name, only the first one returned is locked.
            var c = characters.ToList()[0];
            c.conversationLocked = true;
            c.animator.Play("idle");
            // Requires a NavMeshAgent on the villager's GameObject. The dialog's lockedCharacters
            // list keeps track of which villagers were frozen.
            c.gameObject.GetComponent<NavMeshAgent>().isStopped = true;
            dialog.lockedCharacters.Add(c);
            
            result = Result.succeeded;
            yield break;
        }
    }
}
