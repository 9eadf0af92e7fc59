/*
 * Statistic and achievement records, plus a static facade over the StatsManager held by the
 * GameManager. TrackedStatistic carries an id and an optional separate Steam id. GameStat adds a
 * counter, GameAchievement adds unlocked and rewarded flags, and GameSumAchievement adds a list of
 * conditions. The copy constructors copy only the identity fields, while LoadFrom copies only
 * progress fields. GameStats finds the StatsManager, caches it and forwards calls to it, returning
 * null or false when it is missing.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

namespace Dallalor.Core
{
    /// <summary>
    /// XmlInclude lets XmlSerializer read and write the three subclasses wherever a
    /// TrackedStatistic is declared.
    /// </summary>
    [System.Serializable]
    [XmlInclude(typeof(GameStat))]
    [XmlInclude(typeof(GameAchievement))]
    [XmlInclude(typeof(GameSumAchievement))]
    public class TrackedStatistic
    {
        public string id;

        [Header("Steam")]
        public bool uniqueSteamID;
        public string steamID;

        public TrackedStatistic(TrackedStatistic copyFrom)
        {
            this.id = copyFrom.id;
            this.steamID = copyFrom.steamID;
            this.uniqueSteamID = copyFrom.uniqueSteamID;
        }

        public TrackedStatistic()
        {

        }

        /// <summary>
        /// The base version copies nothing; subclasses override it to pull their own progress
        /// values.
        /// </summary>
        public virtual void LoadFrom(TrackedStatistic copyFrom)
        {

        }

        /// <summary>
        /// Returns steamID only when uniqueSteamID is set; otherwise the plain id is used as the
        /// Steam identifier.
        /// </summary>
        public string GetSteamID()
        {
            if (uniqueSteamID)
                return steamID;
            else
                return id;
        }
    }

    [System.Serializable]
    public class GameStat : TrackedStatistic
    {
        [HideInInspector]
        public int value = 0;
        
        public GameStat(GameStat copyFrom) : base(copyFrom)
        {
            
        }

        public GameStat()
        {

        }

        public override void LoadFrom(TrackedStatistic copyFrom)
        {
            // copyFrom must be a GameStat: the as cast gives null otherwise, and reading value
            // then throws NullReferenceException.
            var stat = copyFrom as GameStat;
            this.value = stat.value;
        }
    }

    [System.Serializable]
    public class GameAchievement : TrackedStatistic
    {
        [HideInInspector]
        public bool unlocked;
        [HideInInspector]
        public bool rewarded;
        /// <summary>
        /// Excluded from XML, so a deserialized achievement has rewards null.
        /// </summary>
        [XmlIgnore]
        public List<ObjectAmount> rewards;

        public GameAchievement(GameAchievement copyFrom) : base(copyFrom)
        {
            
        }

        public GameAchievement()
        {

        }

        public override void LoadFrom(TrackedStatistic copyFrom)
        {
            var achievement = copyFrom as GameAchievement;
            this.unlocked = achievement.unlocked;
            this.rewarded = achievement.rewarded;
        }
    }

    [System.Serializable]
    public class GameSumAchievement : GameAchievement
    {
        public List<StringInt> unlockConditions;

        public GameSumAchievement(GameSumAchievement copyFrom) : base(copyFrom)
        {
            
        }

        public GameSumAchievement()
        {

        }

        /// <summary>
        /// Only the inherited unlocked and rewarded flags are copied; unlockConditions is not
        /// loaded.
        /// </summary>
        public override void LoadFrom(TrackedStatistic copyFrom)
        {
            base.LoadFrom(copyFrom);
        }
    }

    public static class GameStats
    {
        private static StatsManager statsManager;

        /// <summary>
        /// Caches the StatsManager from the scene's GameManager on first success, and later calls
        /// skip the lookup. If the GameManager's statsManager is unset, an error is logged, false
        /// is returned and the lookup repeats on the next call.
        /// </summary>
        private static bool GetStatsManager()
        {
            if (statsManager)
                return true;

            statsManager = GameObject.FindObjectOfType<GameManager>().statsManager;

            if (!statsManager)
            {
                Debug.LogError("Stats manager is missing!");
                return false;
            }

            return true;
        }


        public static void IncrementStat(string id, int byAmount = 1)
        {
            if (!GetStatsManager())
                return;

            statsManager.IncrementStat(id, byAmount);
        }

        /// <summary>
        /// Returns null when the id is unknown, which is logged as an error, or when the entry is
        /// not a GameStat (for example an achievement), which is logged as info.
        /// </summary>
        public static GameStat GetStat(string id)
        {
            if (!GetStatsManager())
                return null;

            var stats = statsManager.GetStats();

            if (!stats.ContainsKey(id))
            {
                Debug.LogError("Could not find stat with id: " + id);
                return null;
            }

            var stat = stats[id] as GameStat;

            if(stat == null)
            {
                WSDebug.Log("Tracked statistic: " + id + " is not of GameStat type");
                return null;
            }

            return stat;
        }
        
        public static void UnlockAchievement(string id)
        {
            if (!GetStatsManager())
                return;
        }

        public static bool Achieved(string id)
        {
            if (!GetStatsManager())
                return false;

            return statsManager.Achieved(id);
        }
        
        public static bool Reward(string id)
        {
            if (!GetStatsManager())
                return false;

            return statsManager.Reward(id);
        }

        public static bool Rewarded(string id)
        {
            if (!GetStatsManager())
                return false;

            return statsManager.Rewarded(id);
        }
    }

}
