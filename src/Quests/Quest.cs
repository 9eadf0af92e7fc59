/*
 * Stores a quest's progress as one stage index into its list of stages, where an index equal to
 * the stage count means the quest is completed. AdvanceStage clamps the index at that count, and
 * at that point GetCurrentStage returns null. CompleteCurrentStage indexes stages directly, so it
 * must only run while the quest is not yet completed.
 */
using Dallalor.Player;
using Dallalor.Core;
using UnityEngine;
using System.Collections.Generic;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Quests
{
    [CreateAssetMenu(fileName = "Quest", menuName = "Wonderville/Quest", order = 1)]
    public class Quest : ScriptableObject
    {
        public string locQuestName;
        public WorldTime worldTime;
        public int stage;
        public List<QuestStage> stages;
        public Sprite questIcon;


        public QuestStage GetCurrentStage()
        {

            if(stage >= stages.Count)
            {
                Debug.LogWarning("No quest stage at index: " + stage + " for quest: " + name);
                return null;
            }

            return stages[stage];
        }

        public void AdvanceStage()
        {
            ++stage;
            if(stage >= stages.Count)
            {
                stage = stages.Count;
            }
        }


        public bool IsCompleted()
        {
            return stage == stages.Count;
        }

        public void CompleteCurrentStage(Avatar avatar)
        {
            avatar.PerformQuestStageUnlocks(stages[stage]);
            AdvanceStage();
        }
    }
}
