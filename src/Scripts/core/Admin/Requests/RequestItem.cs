/*
 * Represents a request for a quantity of one item identified by a guid. Completion succeeds when
 * the avatar's inventory holds at least amount of that item, or failing that, at least amount of
 * any one of the variations listed on the master item's ItemBase.
 */
using System;
using UnityEngine;

namespace Dallalor.Core
{
    [Serializable]
    public class RequestItem : Request
    {
        public string itemGuid;
        /// <summary>
        /// Defaults to 1, which also covers requests converted from a plain Request.
        /// </summary>
        public int amount = 1;

        #region Constructors
        public RequestItem() : base() { }

        /// <summary>
        /// Copies only the base request fields; itemGuid stays null and amount stays 1 until the
        /// caller sets them.
        /// </summary>
        public RequestItem(Request copyFrom)
        {
            this.reward = copyFrom.reward;
            this.giver = copyFrom.giver;
            this.specialReward = copyFrom.specialReward;
            this.cashReward = copyFrom.cashReward;

            this.duration = copyFrom.duration;
            this.startDay = copyFrom.startDay;
            this.statIncrement = copyFrom.statIncrement;
            this.instanceSetting = copyFrom.instanceSetting;
        }

        public RequestItem(RequestItem copyFrom)
        {
            this.itemGuid = copyFrom.itemGuid;
            this.amount = copyFrom.amount;
            this.reward = copyFrom.reward;
            this.giver = copyFrom.giver;
            this.specialReward = copyFrom.specialReward;
            this.cashReward = copyFrom.cashReward;

            this.duration = copyFrom.duration;
            this.startDay = copyFrom.startDay;
            this.statIncrement = copyFrom.statIncrement;
            this.instanceSetting = copyFrom.instanceSetting;
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Check if request is complete
        /// </summary>
        /// <param name="avatar"></param>
        /// <returns></returns>
        public override bool CanComplete(Player.Avatar avatar)
        {
            bool canComplete = false;

            // Example: with amount 3 and 3 held under the guid, this passes at once without
            // touching the content manager.
            if (avatar.inventory.GetCountByID(this.itemGuid) >= this.amount)
            {
                canComplete = true;
            }
            else
            {
                GameObject itemMaster = GameObject.FindObjectOfType<ContentManager>().Search(this.itemGuid);
                // A guid unknown to the content manager yields no master object, and the check
                // fails.
                if (itemMaster)
                {
                    DataObjects.ItemBase itemBase = itemMaster.GetComponent<DataObjects.ItemBase>();

                    if (itemBase.variations != null)
                    {
                        for (int i = 0; i < itemBase.variations.Count; i++)
                        {
                            GameObject variant = itemBase.variations[i];
                            // Variations are tested one at a time and the first that reaches
                            // amount ends the loop; counts of different variations are never
                            // summed.
                            if (avatar.inventory.GetCount(variant) >= this.amount)
                            {
                                canComplete = true;
                                break;
                            }
                        }
                    }
                }
            }

            return canComplete;
        }
        #endregion
    }
}
