/*
 * Counts how many of one specific item the player has placed and reacts when the count reaches a
 * target. Placed and Removed adjust the count by guid. SaveAndCheck then writes the count to the
 * item's LevelItemSettings and, on reaching expectedCount, applies a setting change and advances a
 * quest stage. SettingsLoaded must run first, because it assigns the settings component and
 * restores the stored count.
 */
using System.Globalization;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Quests;
using UnityEngine;

namespace Dallalor.World
{
    [RequireComponent(typeof(LevelItemSettings))]
    public class PlacementCounter : MonoBehaviour
    {
        [SerializeField] private SettingsList instanceSettings;
        private LevelItemSettings settings;

        [Header("Specific Object")]
        [SerializeField] private GameObject expectedObject;

        [Header("Actions")]
        [SerializeField] private int expectedCount = 0;
        /// <summary>
        /// With lessThan set, the one-shot condition becomes a count below expectedCount instead of
        /// one equal to it.
        /// </summary>
        [SerializeField] private bool lessThan = false;
        /// <summary>
        /// A one-shot counter fires at most once; afterwards a "completed" flag in the item
        /// settings blocks it.
        /// </summary>
        [SerializeField] private bool oneShot = false;
        [SerializeField] private SettingChange settingChange;

        [Header("Quest Action")]
        [SerializeField] private Quest quest;
        [SerializeField] private int questSetStage;

        private int placedCount;

        public void Placed(GameObject placed)
        {
            // Only items whose ItemBase guid matches expectedObject's change the count. With no
            // expectedObject the count never changes, but the check below still runs.
            if (expectedObject && expectedObject.GetComponent<ItemBase>().guid == placed.GetComponent<ItemBase>().guid)
            {
                placedCount = placedCount + 1;
            }

            SaveAndCheck();
        }

        public void Removed(GameObject removed)
        {
            if (expectedObject && expectedObject.GetComponent<ItemBase>().guid == removed.GetComponent<ItemBase>().guid)
            {
                // Clamped so that a removal can't take the count below zero.
                placedCount = Mathf.Max(0, placedCount - 1);
            }

            SaveAndCheck(false);
        }

        private void SaveAndCheck(bool increment = true)
        {
            settings.SetComponentSetting(this, "placedCount",
                placedCount.ToString(CultureInfo.InvariantCulture));

            if (oneShot)
            {
                if (settings.GetComponentSetting(this, "completed") == "true")
                {
                    return;
                }

                // && binds tighter than ||, so this reads (not lessThan and equal) or (lessThan
                // and below). Example: with expectedCount 3 and lessThan off, it fires only at
                // exactly 3.
                if (!lessThan && placedCount == expectedCount || lessThan && placedCount < expectedCount)
                {
                    if (settingChange.value != "")
                    {
                        instanceSettings.Set(settingChange);
                    }

                    if (quest != null)
                    {
                        // Max keeps a quest that has already moved past questSetStage from being
                        // set back.
                        quest.stage = Mathf.Max(questSetStage, quest.stage);
                    }

                    settings.SetComponentSetting(this, "completed", "true");
                }

                return;
            }

            // Repeating counters fire when an increment lands exactly on expectedCount, and undo
            // the setting change when a removal drops the count below it; the quest stage is never
            // lowered.
            if (increment)
            {
                if (placedCount == expectedCount)
                {
                    if (settingChange.value != "")
                    {
                        instanceSettings.Set(settingChange);
                    }

                    if (quest != null)
                    {
                        quest.stage = Mathf.Max(questSetStage, quest.stage);
                    }
                }
            }
            else if (placedCount < expectedCount)
            {
                if (settingChange.value != "")
                {
                    instanceSettings.UnSet(settingChange);
                }
            }
        }

        public void SettingsLoaded()
        {
            if (settings == null)
            {
                settings = GetComponent<LevelItemSettings>();
            }

            var loadedCount = settings.GetComponentSetting("PlacementCounter", "placedCount");

            if (loadedCount != null)
            {
                // Stored by SaveAndCheck as invariant-culture text.
                placedCount = int.Parse(loadedCount);
            }
        }
    }
}
