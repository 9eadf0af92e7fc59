/*
 * Tuning values for one fish's catch minigame, created as an asset and referenced from
 * FishVariant.gameStats. FishBob reads sweetSpotSize for the perfect-pull window.
 */
using UnityEngine;

namespace Dallalor.Fishing
{
    [CreateAssetMenu(fileName = "FishGameStats", menuName = "Wonderville/Fishing/Fish Game Stats", order = 1)]
    public class FishGameStats : ScriptableObject
    {
        [Tooltip("Chance that the treasure popup will occur")]
        [Range(0f, 1f)]
        public float chanceOfTreasure;
        [Tooltip("Range in seconds into the game the treasure would appear")]
        public Vector2 treasureAppearTimeRange;
        [Tooltip("Time the treasure prompt is on screen")]
        public float treasureVisibleTime = 1f;
        [Tooltip("Extra Rate at which rod is strained when reeling against the fish")]
        [Range(1f, 10f)]
        public float fishStressMultiplier;
        [Tooltip("Min/Max time between direction changes on fish")]
        public Vector2 resistIntervalRange;
        [Tooltip("Min/Max time the fish will be in resist mode")]
        public Vector2 resistDurationRange;
        public float progressIncreaseSpeed;
        public float progressDecreaseSpeed;
        public float stressIncreaseSpeed;
        public float stressCoolSpeed;

        [Header("New")]
        public float bpm = 130;
        public Vector2 beatHoldRange;
        public Vector2 beatIntervalRange;

        [Header("Treasure Catch Ring")]
        public float sweetSpotSize = 0.3f;

        public int introBeats = 0;
    }
}
