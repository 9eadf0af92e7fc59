/*
 * Extends the single-item request with a recipient, and adds copy constructors that accept either
 * a plain request or another delivery. Its completion check repeats the item request's: the avatar
 * passes if it holds enough of the requested item, or else enough of any single variation of it,
 * found through the content manager.
 */
using System;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using UnityEngine;

namespace Dallalor.Core
{
    [Serializable]
    public class RequestDelivery : RequestItem
    {
        public string recipient;

        #region Constructors
        public RequestDelivery():base() { }

        /// <summary>
        /// Converting from a plain request leaves recipient and itemGuid null, and amount at 1 from
        /// RequestItem's field initialiser, which still runs through the implicit base constructor.
        /// </summary>
        public RequestDelivery(Request copyFrom)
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

        public RequestDelivery(RequestDelivery copyFrom)
        {
            this.recipient = copyFrom.recipient;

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

            // The exact item is checked first; variations are only searched when that count falls
            // short.
            if (avatar.inventory.GetCountByID(this.itemGuid) >= this.amount)
            {
                canComplete = true;
            }
            else
            {
                // The content manager is found by a scene search each time the direct check fails,
                // then the item's master object is looked up by guid.
                GameObject itemMaster = GameObject.FindObjectOfType<ContentManager>().Search(this.itemGuid);
                if (itemMaster)
                {
                    ItemBase itemBase = itemMaster.GetComponent<ItemBase>();

                    if (itemBase.variations != null)
                    {
                        for (int i = 0; i < itemBase.variations.Count; i++)
                        {
                            GameObject variant = itemBase.variations[i];
                            // Each variation must reach the amount on its own; counts are not
                            // added across variations, so holding 2 of one variant and 1 of
                            // another fails an amount of 3.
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
