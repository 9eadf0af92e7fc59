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
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Tests
{
    public class CoreATimeTests : GameTest
    {
        SettingsList instance;
        WorldTime worldTime;
        WorldInfo worldInfo;
        Quest introQuest;
        VillagerData villager;
        readonly Dictionary<Season, WeatherData[]> weather = new Dictionary<Season, WeatherData[]>();

        /// <summary>The time assets as the project wires them, a player to host coroutines, and a saved day/time loaded.</summary>
        void MakeWorld(string day, string time, string season, int introStage = 5)
        {
            SaveRoot();
            instance = ScriptableObject.CreateInstance<SettingsList>();
            if (day != null) instance.DoSet("day", day);
            if (time != null) instance.DoSet("time", time);
            if (season != null) instance.DoSet("season", season);
            introQuest = Scenes.Asset<Quest>("Intro", "stage", introStage);
            var seasons = new List<WorldInfo.SeasonWeather>();
            foreach (Season s in new[] { Season.Spring, Season.Summer, Season.Autumn, Season.Winter })
            {
                weather[s] = new[] { Scenes.Asset<WeatherData>(s + "Sun", "probability", 0f), Scenes.Asset<WeatherData>(s + "Rain", "probability", 1f) };
                seasons.Add(new WorldInfo.SeasonWeather { season = s, weather = new List<WeatherData>(weather[s]) });
            }
            worldTime = ScriptableObject.CreateInstance<WorldTime>();
            worldInfo = Scenes.Asset<WorldInfo>("WorldInfo", "instanceSettings", instance, "worldTime", worldTime, "weather", seasons, "firstDaySnow", weather[Season.Winter][0]);
            villager = ScriptableObject.CreateInstance<VillagerData>();
            var villagers = Scenes.Asset<VillagerManager>("Villagers", "worldTime", worldTime, "instanceSettings", instance, "villagers", new List<VillagerData> { villager });
            Scenes.Set(villagers, "requestManager", Scenes.Asset<RequestManager>("Requests", "_worldTime", worldTime, "villagerManager", villagers, "instanceSettings", instance));
            var calendar = Scenes.Asset<CalendarEventManager>("Calendar", "_worldInfo", worldInfo, "events", new List<CalendarEvent>());
            Fields(worldTime, "_worldInfo", worldInfo, "instanceSettings", instance, "villagerManager", villagers, "_calendarEventManager", calendar,
                "introQuest", introQuest, "resumeTimeFromQuestStage", 3);
            var player = new GameObject("Player");
            player.SetActive(false);
            Scenes.Set(player.AddComponent<Avatar>(), "animator", player.AddComponent<Animator>());
            player.SetActive(true);
            worldTime.Load();
            instance.ProcessQueue();
        }

        [Fact]
        public void ClockRunsOverMidnightIntoTheNextDay()
        {
            MakeWorld("29", (23 * 60 + 50).ToString(), "spring");
            villager.request = new Request { startDay = 22, duration = 5 };
            Assert.Equal(Season.Spring, worldInfo.season);
            Assert.Equal("23:50", worldTime.GetTime());

            for (int frame = 0; frame < 60 * 60 && worldTime.GetPlaytimeGameDays() == 29; frame++)
                worldTime.UpdateTime(1f / 60f);

            Assert.Equal(30, worldTime.GetPlaytimeGameDays());
            Assert.Equal("00:00", worldTime.GetTime());
            Assert.Equal(RequestStatus.TimeLapsed, villager.request.status);
            Assert.InRange(worldTime.playtime, 49, 51);

            worldTime.SaveToSettings();
            instance.ProcessQueue();
            Assert.Equal("30", instance.Get("day"));
            Assert.Equal("0", instance.Get("time"));
        }

        [Fact]
        public void NextDayAtTheSeasonBoundaryChangesSeasonAndRollsWeather()
        {
            MakeWorld("29", "600", "spring");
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
            MakeWorld("89", "600", "autumn");
            worldTime.NextDay(true);
            instance.ProcessQueue();
            Assert.Equal(Season.Winter, worldInfo.season);
            Assert.Same(weather[Season.Winter][0], worldInfo.currentWeather);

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
            Assert.Equal(System.Tuple.Create(Season.Spring, 6), worldInfo.ConvertDaysToDate(125));
            Assert.Equal(Season.Autumn, worldInfo.GetSeasonFromDay(70 + 120));

            worldTime.SkipDays(30);
            Assert.Equal(Season.Summer, worldInfo.GetSeasonFromDay(40));
        }

        [Fact]
        public void TimeCrawlsUntilTheIntroQuestReachesItsStage()
        {
            MakeWorld("3", "600", "spring", introStage: 1);
            worldTime.UpdateTime(100f);
            Assert.Equal("10:00", worldTime.GetTime());

            worldTime.SetTimeScale(1);
            worldTime.UpdateTime(100f);
            Assert.Equal("10:20", worldTime.GetTime());
        }
    }
}
