/*
 * Serves as an asset holding an ordered list of special rewards and picks the first reward a
 * villager can offer an avatar.
 */
using System.Collections.Generic;
using Dallalor.Character;
using Dallalor.Player;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Core {
    [CreateAssetMenu(fileName = "SpecialRewardList_", menuName = "Wonderville/Villagers/Special Reward List", order = 0)]
    public class RequestSpecialRewardList: ScriptableObject {
        public List<RequestSpecialReward> rewards;

        /// <summary>
        /// Returns the first index whose friendship requirement is met and that is not an unlock
        /// the avatar already has; returns -1 when no reward qualifies, including when the list is
        /// empty.
        /// </summary>
        public int GetAvailableIndex(Avatar avatar, VillagerData villager) {

            for(var i = 0; i < rewards.Count; i++) {
                if(villager.GetRelationshipLevel("player") < rewards[i].friendshipRequirement)
                    continue;

                if (rewards[i].isUnlock && avatar.HasUnlocked(rewards[i].item))
                    continue;

                return i;
            }

            return -1;
        }
    }
}
