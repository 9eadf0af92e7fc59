/*
 * Data for one catchable fish: when it spawns, its minigame tuning, its size range and its catch
 * odds. GetCatchProbability returns the weight of the first entry whose bait equals the given
 * bait, or baseProbability if none matches.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace Dallalor.Fishing
{
    public class FishVariant : MonoBehaviour
    {
        public Dallalor.Fishing.FishSpawnCriteria spawnCriteria;

        public Dallalor.Fishing.FishGameStats gameStats;

        public bool boobyPrize;

        public Vector2 minMaxSizeCM = new Vector2(10, 50);

        public float visualMeshDefaultScale = 1f;

        [Header("Catch Probabilities")]
        [Range(0f, 1f)]
        public float baseProbability = 0.5f;
        [Tooltip("A list of probability overrides depending on which bait is attached to the rod. If the bait is not listed, the base probability is used")]
        public List<BaitWeight> baitProbabilities;
        [System.Serializable]
        public class BaitWeight
        {
            public Dallalor.Fishing.FishingBait bait;
            [Range(0f, 1f)]
            public float weight;
        }
        /// <summary>
        /// Later entries for the same bait are ignored; a null bait matches only entries without a
        /// bait.
        /// </summary>
        public float GetCatchProbability(Dallalor.Fishing.FishingBait bait = null)
        {
            var baitList = baitProbabilities.Where(b => b.bait == bait);
            if (baitList.Count() == 0)
            {
                return baseProbability;
            }

            return baitList.ToList()[0].weight;
        }
    }
}
