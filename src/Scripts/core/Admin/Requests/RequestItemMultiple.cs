/*
 * Represents a request for several items, each a key and count pair looked up in the global
 * content manager, with inventory counts that include variations. With exactly one entry, that
 * entry is checked. With more, the first entry is skipped and every other entry must be met.
 */
using System;
using System.Collections.Generic;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Core
{
    [Serializable]
    public class RequestItemMultiple : Request
    {
        /// <summary>
        /// Carried over by the same-type copy constructor but not read anywhere in this class.
        /// </summary>
        public bool unlockFirstItemOnComplete = false;
        public List<StringInt> items = new List<StringInt>();

        #region Constructors
        public RequestItemMultiple()
        {
        }

        public RequestItemMultiple(Request copyFrom)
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

        public RequestItemMultiple(RequestItemMultiple copyFrom)
        {
            // Assigns the same list object, so adding or removing entries on either request
            // changes both.
            this.items = copyFrom.items;
            this.reward = copyFrom.reward;
            this.giver = copyFrom.giver;
            this.specialReward = copyFrom.specialReward;
            this.cashReward = copyFrom.cashReward;

            this.duration = copyFrom.duration;
            this.startDay = copyFrom.startDay;
            this.statIncrement = copyFrom.statIncrement;
            this.instanceSetting = copyFrom.instanceSetting;
            this.unlockFirstItemOnComplete = copyFrom.unlockFirstItemOnComplete;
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
            //the actual item is the first request
            if(this.items.Count == 1)
            {
                // A single entry is the only case in which the first item is checked against the
                // inventory.
                GameObject item = Globals.contentManager.Search(this.items[0].key);
                return avatar.inventory.GetCountWithVariations(item) >= this.items[0].value;
            }

            //the item is in the hot seat being presented by the villager
            for (int i = 0; i < this.items.Count; i++)
            {
                // Example: entries [A:1, B:2, C:3] need 2 of B and 3 of C, and A is not counted.
                // An empty list skips the loop and returns true.
                if (i == 0) continue;

                GameObject item = Globals.contentManager.Search(this.items[i].key);
                if (avatar.inventory.GetCountWithVariations(item) < this.items[i].value)
                {
                    return false;
                }
            }

            return true;
        }
        #endregion
    }
}
