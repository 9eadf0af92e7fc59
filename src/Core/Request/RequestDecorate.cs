/*
 * Defines a decoration request that is met once the passed villager's house has been decorated on
 * or after the day the request started. The exterior flag chooses whether the interior or the
 * exterior decoration day is compared.
 */
using UnityEngine;
using Dallalor.Player;
using Dallalor.Character;

namespace Dallalor.Core
{
    [System.Serializable]
    public class RequestDecorate : Request
    {
        public bool exterior;

        public RequestDecorate(Request copyFrom)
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

        public RequestDecorate(RequestDecorate copyFrom)
        {
            reward = copyFrom.reward;
            giver = copyFrom.giver;
            specialReward = copyFrom.specialReward;
            cashReward = copyFrom.cashReward;
            duration = copyFrom.duration;
            exterior = copyFrom.exterior;
            startDay = copyFrom.startDay;
        }

        public RequestDecorate() : base()
        {

        }

        /// <summary>
        /// Is this decorate request completed?
        /// </summary>
        public override bool CanComplete(VillagerData villager)
        {
            // Uses >= so that decorating on the start day itself counts. With startDay 5, a last
            // decoration day of 5 completes the request, while a day of 4 does not.
            if (!exterior)
            {
                return villager.status.saveData.lastHouseDecoration >= startDay;
            }
            else
            {
                return villager.status.saveData.lastHouseDecorationExterior >= startDay;
            }
        }
    }
}
