/*
 * Tests the game clock and calendar: running past midnight, season changes with weather rolls, the
 * year wrapping, and time held back by the intro quest. MakeWorld writes an instance save and a
 * quest stage and builds the town with rain-certain weather per season. It then keeps handles to
 * the settings, clock, world info, intro quest and first villager for each test. From the asserts,
 * seasons last 30 days and a year 120. Day 29 is the last of spring, and day 120 opens year 1.
 */
using System.Collections.Generic;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Quests;
using Dallalor.Script.Seasonal;
using Dallalor.World;
using UnityEngine;
using Xunit;
using Dallalor.Example;
using static Dallalor.Tests.CoreAMenu;

namespace Dallalor.Tests
{
    public class CoreATimeTests : GameTest
    {
        SettingsList instance;
        WorldTime worldTime;
        WorldInfo worldInfo;
        Quest introQuest;
        VillagerData villager;
        /// <summary>
        /// Filled by MakeWorld. For each season, index 0 is a sun asset with probability 0 and
        /// index 1 a rain asset with probability 1.
        /// </summary>
        readonly Dictionary<Season, WeatherData[]> weather = new Dictionary<Season, WeatherData[]>();

        /// <summary>The start's town continued on a saved day/time and intro quest stage, its world info holding this job's weather (rain sure in each season, sun in the first snow).</summary>
        void MakeWorld(string day, string time, string season, int introStage = 5)
        {
            WriteSave("instance", "day", day, "time", time, "season", season, "initial_setup_status", "complete", "visited_izakaya", "true");
            WriteSaveData("quests", new SerializableDictionary<string, int> { { "IntroQuest", introStage } });
            GameAssets a = Town(g =>
            {
                var seasons = new List<WorldInfo.SeasonWeather>();
                foreach (Season s in new[] { Season.Spring, Season.Summer, Season.Autumn, Season.Winter })
                {
                    weather[s] = new[] { Scenes.Asset<WeatherData>(s + "Sun", "probability", 0f), Scenes.Asset<WeatherData>(s + "Rain", "probability", 1f) };
                    seasons.Add(new WorldInfo.SeasonWeather { season = s, weather = new List<WeatherData>(weather[s]) });
                }
                Fields(g.worldInfo, "weather", seasons, "firstDaySnow", weather[Season.Winter][0]);
                // The intro quest must reach stage 3 before time runs normally. The default stage
                // 5 passes this, and stage 1 in the last test does not.
                Fields(g.worldTime, "resumeTimeFromQuestStage", 3);
            });
            (instance, worldTime, worldInfo, introQuest, villager) = (a.instanceSettings, a.worldTime, a.worldInfo, a.introQuest, a.villagers[0]);
            // Applies queued setting changes so the Get calls below see them.
            instance.ProcessQueue();
        }

        [Fact]
        public void ClockRunsOverMidnightIntoTheNextDay()
        {
            // Time is stored as minutes of the day: 23*60+50 = 1430, shown as 23:50.
            MakeWorld("29", (23 * 60 + 50).ToString(), "spring");
            // The request ran from day 22 for 5 days, so it is overdue and must be marked
            // TimeLapsed when the day turns.
            villager.request = new Request { startDay = 22, duration = 5 };
            Assert.Equal(Season.Spring, worldInfo.season);
            Assert.Equal("23:50", worldTime.GetTime());

            // Steps in 1/60 s for at most 3600 frames, stopping at the day change.
            for (int frame = 0; frame < 60 * 60 && worldTime.GetPlaytimeGameDays() == 29; frame++)
                worldTime.UpdateTime(1f / 60f);

            Assert.Equal(30, worldTime.GetPlaytimeGameDays());
            Assert.Equal("00:00", worldTime.GetTime());
            Assert.Equal(RequestStatus.TimeLapsed, villager.request.status);
            // Ten game minutes take about 50 s of updates, so playtime ends near 50.
            Assert.InRange(worldTime.playtime, 49, 51);

            worldTime.SaveToSettings();
            instance.ProcessQueue();
            Assert.Equal("30", instance.Get("day"));
            // Midnight is saved as minute 0 of day 30.
            Assert.Equal("0", instance.Get("time"));
        }

        [Fact]
        public void NextDayAtTheSeasonBoundaryChangesSeasonAndRollsWeather()
        {
            MakeWorld("29", "600", "spring");
            // Day 29 to 30 crosses into summer. The new day starts at 08:00, weather is rolled,
            // and rain (index 1) is certain.
            worldTime.NextDay(true);
            instance.ProcessQueue();

            Assert.Equal(Season.Summer, worldInfo.season);
            Assert.Equal("summer", instance.Get("season"));
            Assert.Equal("30", instance.Get("season_start_day"));
            Assert.Same(weather[Season.Summer][1], worldInfo.currentWeather);
            Assert.Equal("1", instance.Get("weather_index"));
            Assert.Equal("30", instance.Get("last_weather_update"));
            Assert.Equal("08:00", worldTime.GetTime());
            Assert.Equal(0, worldInfo.dayOfSeason);
            Assert.Equal(("1 Summer", "Wednesday"), (worldTime.GetDate(), worldTime.GetDayOfWeek()));
        }

        [Fact]
        public void FirstDayOfWinterSnowsAndTheYearWrapsToSpring()
        {
            // Day 89 ends autumn, so the next day is winter's first, which uses firstDaySnow, the
            // sun asset at index 0.
            MakeWorld("89", "600", "autumn");
            worldTime.NextDay(true);
            instance.ProcessQueue();
            Assert.Equal(Season.Winter, worldInfo.season);
            Assert.Same(weather[Season.Winter][0], worldInfo.currentWeather);

            // 90 + 30 = 120, the last day of year 0; the next day starts year 1 in spring as day 1
            // of the year.
            worldTime.SkipDays(30);
            Assert.Equal(120, worldTime.GetPlaytimeGameDays());
            worldTime.NextDay(true);
            instance.ProcessQueue();
            Assert.Equal(1, worldTime.GetYear());
            Assert.Equal(Season.Spring, worldInfo.season);
            Assert.Equal(1, worldTime.DayOfTheYear);
            Assert.Same(weather[Season.Spring][1], worldInfo.currentWeather);
        }

        [Fact]
        public void DatesInAnotherYearGetTheirOwnSeason()
        {
            MakeWorld("100", "600", "winter");
            // 125 - 120 = 5 days into year 1, which is Spring day 6 when counted from 1.
            Assert.Equal(System.Tuple.Create(Season.Spring, 6), worldInfo.ConvertDaysToDate(125));
            // 190 - 120 = 70, which falls in autumn's days 60 to 89.
            Assert.Equal(Season.Autumn, worldInfo.GetSeasonFromDay(70 + 120));

            worldTime.SkipDays(30);
            // Moving the clock into the next year does not change the season given for day 40,
            // which is summer.
            Assert.Equal(Season.Summer, worldInfo.GetSeasonFromDay(40));
        }

        [Fact]
        public void TimeCrawlsUntilTheIntroQuestReachesItsStage()
        {
            MakeWorld("3", "600", "spring", introStage: 1);
            // The quest is at stage 1, below 3, so 100 s of updates leaves the clock at 10:00.
            worldTime.UpdateTime(100f);
            Assert.Equal("10:00", worldTime.GetTime());

            worldTime.SetTimeScale(1);
            // With a time scale of 1, 100 s adds 20 minutes, or 5 s per game minute, matching the
            // midnight test.
            worldTime.UpdateTime(100f);
            Assert.Equal("10:20", worldTime.GetTime());
        }
    }
}
