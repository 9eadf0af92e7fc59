/*
 * Describes one quest stage as inspector data: text for the task list, the requirements that
 * QuestList.IsCompletable checks before the stage can be completed, and what completing it grants
 * or changes. Every requirement list must be fully met. villagersMet defaults to -1, which skips
 * its check, and levelRequirement and moveInQuest only matter when a giving villager is passed.
 */
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Character;
using Dallalor.Core.DataObjects;
using Dallalor.UI;

namespace Dallalor.Quests
{
    [System.Serializable]
    public class QuestStage 
    {
        [Tooltip("Displayed on task list")] public string locDescription;
        [Tooltip("Displayed on task list when the quest is completable")] public string locDescriptionCompletable;
        [Tooltip("Overrides quest loc name on task list")] public string locQuestNameOverride;
        public bool dontShowInTaskList;

        [Header("Stage Completion Requirements")]
        [Tooltip("Check the requirements, but don't remove items on completion")] public bool dontTakeObjects;
        [Tooltip("Actual objects that are required")] public List<ObjectAmount> requiredObjects;
        /// <summary>
        /// Keys may start with "setting:". IsCompletable then reads the real id from the instance
        /// setting named after the prefix, and requiredDesigns keys are handled the same way.
        /// </summary>
        [Tooltip("Check for objects using Guid")] public List<StringInt> requiredObjectGUIDs;
        public List<StringValueInt> requiredDesigns;
        [Tooltip("Ingredients for these need to be in backpack")]
        public List<GameObject> requiredObjectIngredients;
        [Tooltip("Ingredients for these need to be in backpack")] public List<StringValue> requiredDesignIngredients;
        [Tooltip("Types of objects required (if it doesn't matter WHAT they are)")] public List<TypeVariantInt> requiredObjectTypes;
        [Tooltip("Don't give the user a choice over what items to choose")]
        public bool noChoice;
        public List<SettingCheck> settingsRequirements;
        public List<GameObject> wearingItems;
        public List<StatCheck> statsToCheck;
        /// <summary>
        /// Name of an instance setting that holds an integer day. The stage is not completable
        /// before that playtime day, and an unparseable value blocks it.
        /// </summary>
        public string unlocksOnDaySetting;
        public int villagersMet = -1;

        [Header("Quests")]
        public List<Quest> completedQuestCheck;

        [Header("Completed Actions")]
        public List<ObjectAmount> givenObjects;
        public List<SeasonObjectAmount> seasonalGivenObjects;
        public List<SettingChange> settingsChanges;
        public List<GameObject> unlockedObjects;
        public List<string> unlockedGuids;
        public List<StringValue> unlockedGuidValues;
        [Tooltip("Un-sets the Unlock on an object")] public List<GameObject> lockedObjects;
        [Tooltip("IDs of any given custom creations")] public List<StringInt> givenCustomCreations;
        public List<StringValueInt> givenCustomDesigns;
        public TutorialStep triggeredTutorial;
        public VillagerData unlockVillager;
        public bool showUnlockPopup = true;

        [Header("Introduction & Main Story")]
        [Tooltip("A parent quest that we move through to track overall game progress. Used on " +
            "Intro quests")]
        public Quest mainQuestTracker;
        [Tooltip("This is only used to control the time from the first quest line")]
        public bool setTimeToNormal;
        public bool showRequestCompletePopup;

        [Header("Move-In")]
        public int levelRequirement;
        public bool moveInQuest;

        [Header("Narrative")]
        public string narrativeEventTrigger;
    }
}
