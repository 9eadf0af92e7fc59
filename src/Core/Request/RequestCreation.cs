/*
 * Defines a creation request, which is met when the avatar's inventory holds a matching made item.
 * Two copy constructors turn a generic Request or another creation request into this type.
 * CanComplete then picks one inventory lookup based on which fields are set.
 */
using UnityEngine;
using Dallalor.Player;
using Dallalor.Character;
using Dallalor.Core.DataObjects;

namespace Dallalor.Core
{
    [System.Serializable]
    public class RequestCreation : Request
    {
        public Item.Type type;
        public Item.MakerCategory makerCategory;
        public string variant;
        public string madeObjectId;
        public Item.ResourceType requiredResourceType;
        public bool firstRequestDesign;
        public bool outdoorObject;
        public string blueprintID;

        /// <summary>
        /// Carries over only the base Request fields. Type, maker category, variant and blueprint
        /// keep their defaults until the caller assigns them.
        /// </summary>
        public RequestCreation(Request copyFrom)
        {
            reward = copyFrom.reward;
            giver = copyFrom.giver;
            specialReward = copyFrom.specialReward;
            cashReward = copyFrom.cashReward;
            duration = copyFrom.duration;
            startDay = copyFrom.startDay;
            statIncrement = copyFrom.statIncrement;
            instanceSetting = copyFrom.instanceSetting;
        }

        public RequestCreation(RequestCreation copyFrom)
        {
            type = copyFrom.type;
            makerCategory = copyFrom.makerCategory;
            variant = copyFrom.variant;
            reward = copyFrom.reward;
            giver = copyFrom.giver;
            specialReward = copyFrom.specialReward;
            cashReward = copyFrom.cashReward;
            duration = copyFrom.duration;
            madeObjectId = copyFrom.madeObjectId;
            startDay = copyFrom.startDay;
            requiredResourceType = copyFrom.requiredResourceType;
            outdoorObject = copyFrom.outdoorObject;
            blueprintID = copyFrom.blueprintID;
        }

        public RequestCreation() : base()
        {

        }

        /// <summary>
        /// Is this creation request completed?
        /// </summary>
        /// <param name="avatar"></param>
        /// <returns></returns>
        public override bool CanComplete(Avatar avatar)
        {
            // Checks run in priority order. A maker category other than None decides the result on
            // its own, even when a blueprint ID is also set. The blueprint is checked next, and
            // type plus variant only when neither of those applies.
            if (makerCategory != Item.MakerCategory.None)
            {
                //Check non-variants first
                return avatar.inventory.GetCountByMakerCategory(makerCategory) > 0;
            }

            if(!string.IsNullOrEmpty(blueprintID))
            {
                return avatar.inventory.GetCountByItemBlueprint(blueprintID) > 0;
            }

            //Check for amount of specific variant
            int count = avatar.inventory.GetCountByTypeVariant(type, variant);
            // A single matching item is enough, since the count is never compared against a
            // required amount.
            if (count == 0)
                return false;

            return true;
        }
    }
}
