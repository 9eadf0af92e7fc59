/*
 * Serializable pairing of a quest with a required stage number.
 */
using UnityEngine;
using Dallalor.Quests;

namespace Dallalor.Character
{
    [System.Serializable]
    public struct QuestCheck
    {

        public Quest quest;
        public int stageRequirement;
    }
}
