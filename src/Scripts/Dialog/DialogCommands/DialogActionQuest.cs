/*
 * Changes a quest from a dialog, using the quest looked up by id in the manager's quest list.
 * "complete_stage" tries to finish the current stage through the avatar. "set_stage" writes the
 * stage number given to the constructor.
 */
using System.Collections;
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.Quests;
using UnityEngine;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Used to change a quest stage from a dialog.
    /// </summary>
    public class DialogActionQuest : DialogAction
    {
        private string request;
        private string id;
        private string stage;
        
        /// <summary>
        /// This constructor leaves stage null, so it suits only requests that do not read a stage,
        /// such as "complete_stage".
        /// </summary>
        public DialogActionQuest(string id, string request)
        {
            this.id = id;
            this.request = request;
        }
        
        public DialogActionQuest(string id, string request, string stage)
        {
            this.id = id;
            this.request = request;
            this.stage = stage;
        }

        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            Quest quest = point.manager.questList.Find(id);
            if (quest == null)
            {
                WSDebug.LogWarning("Failed looking up quest: " + id + " for action");
                result = Result.failed;
                yield break;
            }

            // The stage is saved before completion so the action can tell afterwards whether
            // CompleteQuest actually moved it forward.
            int currentStage = quest.stage;
			
            switch (request)
            {
                case "complete_stage":
                    if (point.manager.questList.CanCompleteStage(quest, quest.stage, dialog.avatar.gameObject, dialog.villager))
                    {
                        yield return dialog.StartCoroutine(dialog.avatar.CompleteQuest(quest));
                    }
                    else
                    {
                        result = Result.failed;
                        yield break;
                    }
					
                    // CompleteQuest may run and still leave the stage unchanged. That counts as
                    // failed, so success means the stage really advanced.
                    if (currentStage == quest.stage)
                    {
                        result = Result.failed;
                        yield break;
                    }
                    result = Result.succeeded;
                    break;
                // The stage string is parsed as an integer each time the action runs. Request
                // strings other than these two leave the result untouched.
                case "set_stage":
                    quest.stage = int.Parse(stage);
                    result = Result.succeeded;
                    break;
            }
        }
    }
}
