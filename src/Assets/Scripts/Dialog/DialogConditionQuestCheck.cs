/*
 * Checks a quest, found by id in the dialog manager's quest list, with the test chosen by the Type
 * given to the constructor. A missing quest logs an error and fails the condition, and the
 * inherited invert flag negates each test's result.
 */
using System;
using Dallalor.Player;
using Dallalor.World;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Quests;

namespace Dallalor.Dialog
{
	public class DialogConditionQuestCheck : DialogCondition
	{
		/// <summary>
		/// The default of -1 makes can_complete use the quest's own current stage.
		/// </summary>
		private int stage = -1;
		public enum Type
		{
			can_complete, current_stage, is_complete, started
		}

		private Type type;
		private string id;

		public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
		{
			var quest = point.manager.questList.Find(id);

			if (!quest)
			{
                Debug.LogError("Couldn't find quest with id: " + id + ", when checking dialogue");
				return false;
            }
			
            // Example: with stage -1 and the quest at stage 3, stage 3 is checked; with stage 2,
            // stage 2 is checked.
            var effectiveStage = stage == -1 ? quest.stage : stage;

			switch (type)
			{
				case Type.can_complete:
                    bool res = point.manager.questList.CanCompleteStage(id, effectiveStage, avatar.gameObject, villager);
                    return invert ? !res : res;
				case Type.current_stage:
					if (!quest)
					{
						Core.WSDebug.LogWarning("Quest not found for dialog: " + id + " in dialog point: " + point.id + " did you forget to add it to the QuestList asset");
						return false;
					}
					return invert ? quest.stage != stage : quest.stage == stage;
				case Type.is_complete:
                    return invert ? !point.manager.questList.Find(id).IsCompleted() : point.manager.questList.Find(id).IsCompleted();
				case Type.started:
					// A quest counts as started once its stage is above 0.
					return invert ? quest.stage == 0 : quest.stage > 0;
                default:
					return false;
			}			
		}

        public DialogConditionQuestCheck(Type type, string id, int stage = -1)
		{
			this.type = type;
			this.id = id;
            this.stage = stage;
		}
    }
}
