/*
 * Defines a weed-pulling request whose progress is read from the global weeds_pulled stat.
 * Progress is measured against a baseline stored in the request rather than taken as a running
 * total.
 */
using UnityEngine;
using Dallalor.Player;
using Dallalor.Core.DataObjects;
using Dallalor.Core;

namespace Dallalor.Core
{

    [System.Serializable]
    public class RequestWeedPull : Request
    {
        /// <summary>
        /// Value of the weeds_pulled stat that the completion check subtracts as the starting
        /// point.
        /// </summary>
        public int startingWeedPullAmount;
        public int weedsRequired;

        public RequestWeedPull(Request copyFrom)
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

        public RequestWeedPull(RequestWeedPull copyFrom)
        {
            reward = copyFrom.reward;
            giver = copyFrom.giver;
            specialReward = copyFrom.specialReward;
            cashReward = copyFrom.cashReward;
            duration = copyFrom.duration;
            startingWeedPullAmount = copyFrom.startingWeedPullAmount;
            weedsRequired = copyFrom.weedsRequired;
            startDay = copyFrom.startDay;
        }

        public RequestWeedPull() : base()
        {

        }

        /// <summary>
        /// Is this weed pull request completed?
        /// </summary>
        public override bool CanComplete(Avatar avatar)
        {
            var gs = GameStats.GetStat("weeds_pulled");

            // A missing stat is logged as a warning and treated as not completed instead of
            // throwing.
            if(gs == null)
            {
                WSDebug.LogWarning("Tried to check completion on weed request but stat was null");
                return false;
            }

            // Example: with a baseline of 40 and 10 required, a stat value of 50 gives 10 and
            // completes, while 49 gives 9 and does not.
            return gs.value - startingWeedPullAmount >= weedsRequired;
        }
    }
}
