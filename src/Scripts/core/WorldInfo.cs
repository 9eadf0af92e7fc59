/*
 * Tracks the in-game season and the daily weather, and pushes season visuals into global shader
 * values. The season comes from the day within the year using fixed start days: spring from 0,
 * summer from 30, autumn from 60, and winter from 90 to the end of the year. SetSeason reads the
 * stored season, stores any change, sets the shader globals, then calls LoadWeather. LoadWeather
 * restores the saved weather index, or picks new weather through NewDay. SetSeason must run before
 * NewDay so that the first winter day gets firstDaySnow.
 */
using System.Globalization;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.World;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Dallalor.Core
{
    [CreateAssetMenu(fileName = "WorldInfo", menuName = "Wonderville/World/World Info", order = 1)]
    public class WorldInfo : ScriptableObject
    {
        [SerializeField] SettingsList instanceSettings = default;
        public WorldTime worldTime;
        [SerializeField] List<SeasonWeather> weather = default;

        /// <summary>
        /// Zero-based day within the current season. Seasons are checked from latest to earliest.
        /// For example, with yearLength 120, day 215 gives day of year 95, which is winter day 5.
        /// </summary>
        public int dayOfSeason
        {
            get
            {
                int playtimeDays = worldTime.GetPlaytimeGameDays();
                int dayOfYear = playtimeDays % (worldTime.yearLength);

                if (dayOfYear >= winterStartDay)
                {
                    return dayOfYear - winterStartDay;
                }
                if (dayOfYear >= autumnStartDay)
                {
                    return dayOfYear - autumnStartDay;
                }
                if (dayOfYear >= summerStartDay)
                {
                    return dayOfYear - summerStartDay;
                }
                return dayOfYear;
            }
        }



        [HideInInspector]
        public WeatherData currentWeather;

        [Header("Snow")]

        [SerializeField] Texture2D globalSnowTexture = default;
        [SerializeField] float globalSnowSmoothness = .1f;
        [SerializeField] Vector2 globalSnowTexTiling = default;

        [SerializeField] WeatherData firstDaySnow = default;
        /// <summary>
        /// SetSeason sets this when the season switches to winter and clears it on every other
        /// call. NewDay then uses firstDaySnow instead of a random pick.
        /// </summary>
        bool firstDayOfWinter = false;

        public void NewDay()
        {
            //remove any existing FX
            currentWeather = null;
            Dallalor.Player.Avatar player0 = Dallalor.Player.Avatar.player0;
            if (player0.attachedWeatherFX)
            {
                Destroy(player0.attachedWeatherFX);
            }

            if (firstDayOfWinter)
            {
                currentWeather = firstDaySnow;
                SaveWeather();
                return;
            }

            // Only the first SeasonWeather entry for the season is used. Each season needs at
            // least one entry, or the indexing below throws.
            List<SeasonWeather> seasonWeather = weather.Where(w => w.season == season).ToList();
            int weatherIndex = 0;
            float totalWeatherChance = 0;
            for (int i = 0; i < seasonWeather[0].weather.Count; i++)
            {
                totalWeatherChance += seasonWeather[0].weather[i].probability;
            }
            // Weighted pick. For example, with probabilities 3 and 1 the total is 4. A roll of 3.5
            // is not below 3, so it drops to 0.5, which is below 1, and index 1 is chosen. A roll
            // that matches no entry keeps index 0.
            float weatherChance = UnityEngine.Random.Range(0, totalWeatherChance);
            for (int i = 0; i < seasonWeather[0].weather.Count; i++)
            {
                if (weatherChance < seasonWeather[0].weather[i].probability)
                {
                    weatherIndex = i;
                    break;
                }
                else
                {
                    weatherChance -= seasonWeather[0].weather[i].probability;
                }
            }

            currentWeather = seasonWeather[0].weather[weatherIndex];
            SaveWeather();
        }

        public void SaveWeather()
        {
            List<SeasonWeather> seasonWeather = weather.Where(w => w.season == season).ToList();
            // IndexOf gives -1 when the current weather is not in this season's list. LoadWeather
            // later turns that into index 0.
            int weatherIndex = seasonWeather[0].weather.IndexOf(currentWeather);
            // Records the day of the update along with the index, in invariant culture.
            instanceSettings.Set("last_weather_update", (worldTime.GetPlaytimeGameDays()).ToString(CultureInfo.InvariantCulture));
            instanceSettings.Set("weather_index", weatherIndex.ToString(CultureInfo.InvariantCulture));
        }


        public void LoadWeather()
        {
            Dallalor.Player.Avatar player0 = Dallalor.Player.Avatar.player0;
            if (player0.attachedWeatherFX)
            {
                Destroy(player0.attachedWeatherFX);
            }

            string weatherIndex = instanceSettings.Get("weather_index");
            // An empty setting or the literal text "null" means no weather was saved, so new
            // weather is rolled.
            if (string.IsNullOrEmpty(weatherIndex) || weatherIndex == "null")
            {
                NewDay();
                return;
            }

            List<SeasonWeather> seasonWeather = weather.Where(w => w.season == season).ToList();

            int index = Mathf.Max(0, int.Parse(weatherIndex));
            // The index is clamped into the list's range, so a stored index that is too large or
            // negative still selects a valid entry.
            index = Mathf.Clamp(index, 0, seasonWeather[0].weather.Count - 1);
            currentWeather = seasonWeather[0].weather[index];
        }

        /// <summary>
        /// Determines what season it should be, and if season has changed, updates the season change date
        /// </summary>
        public void SetSeason()
        {
            // Autumn foliage blends in over this many days.
            int transitionDays = 6;
            firstDayOfWinter = false;
            string temp = instanceSettings.Get("season");
            // A literal "null" leaves the current season field unchanged. Parsing ignores case
            // because the season is stored in lowercase.
            if (temp != "null")
            {
                season = (Season)Enum.Parse(typeof(Season), temp, true);
            }

            Season newSeason = GetSeasonFromDay(worldTime.GetPlaytimeGameDays());
            int year = worldTime.GetYear(); //0, 1, 2, 3, etc.
            int dayOnYear = worldTime.GetPlaytimeGameDays() - year * worldTime.yearLength; //0 - yearLength

            //if it's a new day in a new season
            if (newSeason != season)
            {
                season = newSeason;
                instanceSettings.Set("season", newSeason.ToString().ToLowerInvariant());
                // Stores the day of the year on which the new season started.
                instanceSettings.Set("season_start_day", dayOnYear.ToString(CultureInfo.InvariantCulture));
                if (season == Season.Winter)
                {
                    firstDayOfWinter = true;
                }

            }

            //use a float from 0-1 to blend the foliage over the first few days of autumn
            if (season == Season.Autumn)
            {
                // For example, on day of year 63 the blend is (63 − 60) / 6 = 0.5. From day 66
                // onward it stays at 1.
                seasonProgress = Mathf.Clamp01((dayOnYear - autumnStartDay) / (float)transitionDays);
            }
            else
            {
                seasonProgress = 1;
            }

            SetSeasonVisuals(season, seasonProgress);
            LoadWeather();
        }
        [HideInInspector]
        public float seasonProgress = 0;
        [Header("Seasons")]
        int summerStartDay = 30;
        int autumnStartDay = 60;
        int winterStartDay = 90;

        public Season season = Season.Summer;
        /// <summary>
        /// The snow texture, tiling and smoothness are only set for winter. Other seasons just zero
        /// the snow amount. The autumn blend equals progress in autumn and 0 otherwise.
        /// </summary>
        public void SetSeasonVisuals(Season forSeason, float progress)
        {
            if (forSeason == Season.Winter)
            {
                Shader.SetGlobalTexture("_GlobalSnowTexture", globalSnowTexture);
                Shader.SetGlobalFloat("_GlobalSnowAmount", 1);
                Shader.SetGlobalVector("_GlobalSnowTextureTiling", globalSnowTexTiling);
                Shader.SetGlobalFloat("_GlobalSnowSmoothness", globalSnowSmoothness);
                Shader.SetGlobalFloat("_GlobalAutumnBlend", 0);
            }
            else
            {
                Shader.SetGlobalFloat("_GlobalSnowAmount", 0);
            }

            if (forSeason == Season.Autumn)
            {
                Shader.SetGlobalFloat("_GlobalAutumnBlend", progress);
            }
            else
            {
                Shader.SetGlobalFloat("_GlobalAutumnBlend", 0);
            }
        }

        /// <summary>
        /// Returns a tuple representing a date using the in-game calender.
        /// </summary>
        public Tuple<Season, int> ConvertDaysToDate(int date)
        {
            Season seasonFromDay = GetSeasonFromDay(date);
            int dayOfYear = date % worldTime.yearLength;
            int dayOfSeason = dayOfYear;

            if (dayOfYear >= summerStartDay)
            {
                dayOfSeason = dayOfYear - summerStartDay;
            }
            if (dayOfYear >= autumnStartDay)
            {
                dayOfSeason = dayOfYear - autumnStartDay;
            }
            if (dayOfYear >= winterStartDay)
            {
                dayOfSeason = dayOfYear - winterStartDay;
            }
            return Tuple.Create(seasonFromDay, dayOfSeason + 1);
        }
        /// <summary>
        /// Works on the day within the year, so a day count past one year wraps back to spring.
        /// </summary>
        public Season GetSeasonFromDay(int days)
        {
            int dayOnYear = days % worldTime.yearLength; //doesn't include years
            Season newSeason = Season.Spring;
            if (dayOnYear >= summerStartDay)
            {
                newSeason = Season.Summer;
            }
            if (dayOnYear >= autumnStartDay)
            {
                newSeason = Season.Autumn;
            }
            if (dayOnYear >= winterStartDay)
            {
                newSeason = Season.Winter;
            }
            return newSeason;
        }

        /// <summary>
        /// Pairs a season with the weather options that NewDay rolls from using each option's
        /// probability.
        /// </summary>
        [System.Serializable] public class SeasonWeather
        {
            public Season season;
            public List<WeatherData> weather;
        }
    }
}
