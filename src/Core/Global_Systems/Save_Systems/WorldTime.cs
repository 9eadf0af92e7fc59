/*
 * Keeps the game clock and calendar: time holds minutes since midnight and allDays counts whole
 * game days. UpdateTime advances the clock each frame. Crossing midnight goes through IncreaseDay,
 * which ends a running fishing tournament and tells villagers and calendar events about the new
 * day. Load restores time, day and playtime from the instance settings or falls back to Reset.
 * SaveToSettings writes them back through the settings queue, so they are stored only after that
 * queue is processed.
 */
using System;
using System.Globalization;
using Dallalor.Script.Seasonal;
using UnityEngine;

namespace Dallalor.Core
{
    [CreateAssetMenu(fileName = "WorldTime", menuName = "Wonderville/World/World Time Object", order = 1)]
    public class WorldTime : SaveObject
    {
        [SerializeField] private BuildInfo _buildInfo;
        [SerializeField] private WorldInfo _worldInfo;
        [SerializeField] private Dallalor.Core.DataObjects.SettingsList instanceSettings;
        [SerializeField] private VillagerManager villagerManager;
        [SerializeField] private CalendarEventManager _calendarEventManager;

        [SerializeField] private Dallalor.Quests.Quest introQuest;
        [SerializeField] private int resumeTimeFromQuestStage;

        private float timeMultiplier = 1;

        [SerializeField] private float oneDayInMinutes = 120;
        [SerializeField] private float startTime = 8.5f;

        private float time;

        [SerializeField] private int allDays;

        private int fullGameStartDay;

        private string[] daysOfTheWeek = new string[]
            {"time_day_0", "time_day_1", "time_day_2", "time_day_3", "time_day_4", "time_day_5", "time_day_6"};

        private float _playtime;
        public int playtime;

        public int playtimeDays
        {
            get { return allDays - fullGameStartDay; }
        }

        public int yearLength = 120;

        [SerializeField] private int realWorldDayOverride;

        /// <summary>
        /// Counts the days elapsed since a fixed reference date, rounded down, unless a positive
        /// override is set.
        /// </summary>
        public int realWorldDay
        {
            get
            {
                if (realWorldDayOverride > 0)
                {
                    WSDebug.LogWarning("Using real world day override");
                    return realWorldDayOverride;
                }

                DateTime date2 = DateTime.Parse("01-01-1985");
                DateTime now = DateTime.Now;
                TimeSpan timespan = now.Subtract(date2);
                int elapsedDays = Convert.ToInt32(Math.Floor(timespan.TotalDays));
                return elapsedDays;
            }
        }

        public bool isNight
        {
            get
            {
                // Night here runs until 06:59, an hour longer than the Night band of timeOfDay.
                if (GetHour() >= 20 || GetHour() < 7)
                {
                    return true;
                }

                return false;
            }
        }

        public TimeOfDay timeOfDay
        {
            get
            {
                // The checks run in order. Night covers 20:00 to 05:59, hours 6 to 10 are Morning,
                // 11 to 13 Lunch, 14 to 16 Afternoon and 17 to 19 Evening.
                if (GetHour() >= 20 || GetHour() < 6) return TimeOfDay.Night;
                if (GetHour() >= 17 && GetHour() < 20) return TimeOfDay.Evening;
                if (GetHour() >= 6 && GetHour() < 11) return TimeOfDay.Morning;
                if (GetHour() >= 11 && GetHour() < 14) return TimeOfDay.Lunch;
                if (GetHour() >= 14)
                {
                    var hours = GetHour();
                    return TimeOfDay.Afternoon;
                }


                return TimeOfDay.Afternoon;
            }
        }

        /// <summary>
        /// Example: allDays 250 with a yearLength of 120 is year 2, day 10.
        /// </summary>
        public int DayOfTheYear
        {
            get { return allDays - GetYear() * yearLength; }
        }


        public override void Load()
        {
            if (loaded)
            {
                return;
            }

            // startTime is in hours, so the default 8.5 becomes 510 minutes, or 08:30, unless a
            // saved time replaces it.
            time = 60 * startTime;

            timeMultiplier = 1;

            playtime = 0;
            _playtime = 0;

            if (instanceSettings.Get("playtime") != "null")
            {
                playtime =
                    int.Parse(instanceSettings.Get("playtime"), CultureInfo.InvariantCulture);
                _playtime = playtime;
            }

            if (instanceSettings.Get("time") != "null")
            {
                time =
                    float.Parse(instanceSettings.Get("time"), CultureInfo.InvariantCulture);
            }
            else
            {
                WSDebug.Log("Time was null");
            }

            if (instanceSettings.Get("day") != "null")
            {
                allDays =
                    int.Parse(instanceSettings.Get("day"), CultureInfo.InvariantCulture);

                // Until the intro quest reaches resumeTimeFromQuestStage, the clock runs at a
                // hundredth of its normal speed.
                timeMultiplier = introQuest.stage >= resumeTimeFromQuestStage ? 1 : 0.01f;

                //update world info season
                _worldInfo.SetSeason();
            }
            else if (introQuest.stage > 2)
            {
                Debug.LogError("Something fishy going on with world time. Intro quest is advanced but no save data for time.\nAll Days:" + allDays +
                               "(" + instanceSettings.Get("day") + ")");
                Reset();
            }
            else
            {
                Reset();
            }
        }

        public void SetTime(float hour)
        {
            time = 60 * hour;

            villagerManager.ResetLastSeen();
        }

        /// <summary>
        /// Rolls over to the next day at most once per call.
        /// </summary>
        public void AdvanceTime(int hours)
        {
            time += 60 * hours;

            if (time >= 60 * 24)
            {
                IncreaseDay();
                time -= 60 * 24;
            }
        }

        public void SaveToSettings()
        {
            // These values go through Set and are only queued; the settings list has to process
            // its queue before they are stored.
            instanceSettings.Set("time", Mathf.Round(time).ToString(CultureInfo.InvariantCulture));
            instanceSettings.Set("day", allDays.ToString(CultureInfo.InvariantCulture));
            instanceSettings.Set("playtime", playtime.ToString(CultureInfo.InvariantCulture));
        }


        public void Reset()
        {
            timeMultiplier = 0.01f;

            time = 60 * 8.5f;
            allDays = fullGameStartDay;
            
            instanceSettings.Set("season", "spring");
            // Random.Range with integers excludes the upper bound, so the offset is 7 to 13.
            instanceSettings.Set("season_random_offset", UnityEngine.Random.Range(7, 14).ToString(CultureInfo.InvariantCulture));

            _worldInfo.season = Season.Spring;
        }

        public void UpdateTime(float deltaTime)
        {
            if (Globals.making || Globals.painting) return;

            // 24 / oneDayInMinutes is the number of game minutes per unit of deltaTime. Example:
            // with the default 120 and deltaTime in seconds, a second adds 0.2 game minutes, so a
            // 1440-minute game day lasts 7200 seconds.
            time += deltaTime * timeMultiplier *
                    (24.0f / oneDayInMinutes);

            if (GetHour() >= 24)
            {
                // Crossing midnight sets the clock to exactly 00:00, dropping any minutes past it.
                time = 0;
                IncreaseDay();
            }

            _playtime += deltaTime;
            // Playtime keeps counting at any multiplier but not while making or painting, and it
            // is rounded up to whole units.
            playtime = Mathf.CeilToInt(_playtime);
        }

        private void IncreaseDay()
        {
            FishingTournamentController controller = FindObjectOfType<FishingTournamentController>();
            if (controller)
            {
                controller.EndEvent();
            }
            
            allDays = allDays + 1;
            villagerManager.NewDay();

            _calendarEventManager.Reset();
        }

        public void NextDay(bool updateSeason)
        {
            IncreaseDay();

            if (updateSeason)
            {
                _worldInfo.SetSeason();
            }

            _worldInfo.NewDay();

            time = 60 * 8;
        }

        public int GetPlaytimeGameDays()
        {
            return allDays;
        }

        public int GetMinute()
        {
            // Adding 60 doesn't change the result for a non-negative time. Example: 517.4 minutes
            // gives minute 37.
            return ((int) (time + 60)) % 60;
        }

        public int GetHour()
        {
            return ((int) time) / 60;
        }

        public int GetYear()
        {
            return Mathf.FloorToInt(allDays / yearLength);
        }

        public void SetHour(int hour)
        {
            time = 60 * hour;
        }

        public void SkipMinutes(float minutes)
        {
            time += minutes;
        }

        //-1 because it increases a day
        public void SkipDays(int days)
        {
            // Adds all but one day directly and lets IncreaseDay add the last, so the new-day
            // hooks run only once. Example: SkipDays(3) from day 10 ends on day 13.
            allDays += days - 1;
            IncreaseDay();
        }

        public string GetTime()
        {
            //time round down to nearest 10

            int min = Mathf.FloorToInt(GetMinute() / 10) * 10;

            // Minutes are floored to tens, so a time of 517.4 shows as 08:30.
            return GetHour().ToString("00",CultureInfo.InvariantCulture)
                   + ":" + min.ToString("00", CultureInfo.InvariantCulture);
        }

        public string GetDayOfWeek()
        {
            // Day 0 maps to the first weekday key, and the index repeats every seven days.
            int dayOfWeek = allDays % 7;
            return Loc.Translate(daysOfTheWeek[dayOfWeek]);
        }

        public string GetDate()
        {
            // The day of the season is shown counting from 1.
            return (_worldInfo.dayOfSeason + 1) + " " + Loc.Translate(_worldInfo.GetSeasonFromDay(allDays).ToString().ToLowerInvariant());
        }

        public void SetTimeScale(float speed)
        {
            timeMultiplier = speed;
        }
    }
}
