/*
 * Decides whether a fish variant may appear. Every overload requires the world's season to be
 * listed. Rain or snow requires raining, and clear weather requires sunny. The first overload also
 * needs an exact location match, and both of the first two need a listed time of day. When a
 * tournament controller exists, its target fish skips the time test, and in the first overload it
 * also skips the weather test.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.Fishing
{
    using Core;
    using Script.Seasonal;
    using World;
    [System.Serializable]
    public class FishSpawnCriteria
    {
        [Header("Weather")]
        public bool sunny = true;
        public bool raining = true;

        /// <summary>
        /// An empty list allows the fish at no time of day, except as the tournament target.
        /// </summary>
        public List<TimeOfDay> appearsDuring;
        public FishingArea.LocationType location;
        /// <summary>
        /// An empty list makes every Check fail.
        /// </summary>
        public List<Season> seasons;

        public bool Check(WorldTime worldTime, Weather weather, FishingArea.LocationType locationType, FishVariant fish)
        {
            if (location != locationType)
            {
                return false;
            }

            // Searched for in the scene on every call.
            FishingTournamentController controller = UnityEngine.Object.FindObjectOfType<FishingTournamentController>();

            // Snow counts as rain.
            bool weatherCheck = weather.currentWeather.raining || weather.currentWeather.snowing;
            if (weatherCheck && !raining)
            {
                // Failed weather is overlooked only for the fish the tournament asks for.
                if (controller == null || controller != null && controller.fishToCatch.fish != fish)
                {
                    return false;
                }
            }
            if (!weatherCheck && !sunny)
            {
                if (controller == null || controller != null && controller.fishToCatch.fish != fish)
                {
                    return false;
                }
            }

            if (controller == null && !appearsDuring.Contains(worldTime.timeOfDay))
            {
                return false;
            }

            if (controller != null && controller.fishToCatch.fish != fish && !appearsDuring.Contains(worldTime.timeOfDay))
            {
                return false;
            }

            if (!seasons.Contains(weather.worldInfo.season))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Weather failures get no tournament exemption here.
        /// </summary>
        public bool Check(WorldTime worldTime, Weather weather, FishVariant fish)
        {
            if (weather.currentWeather.raining && !raining)
            {
                return false;
            }
            if (weather.currentWeather.snowing && !raining)
            {
                return false;
            }
            if (!weather.currentWeather.raining && !weather.currentWeather.snowing && !sunny)
            {
                return false;
            }

            FishingTournamentController controller = UnityEngine.Object.FindObjectOfType<FishingTournamentController>();
            if (controller == null && !appearsDuring.Contains(worldTime.timeOfDay))
            {
                return false;
            }
            if (controller != null && controller.fishToCatch.fish != fish && !appearsDuring.Contains(worldTime.timeOfDay))
            {
                return false;
            }

            if (!seasons.Contains(weather.worldInfo.season))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only weather and season are tested.
        /// </summary>
        public bool Check(WorldInfo worldInfo)
        {
            if (worldInfo.currentWeather.raining && !raining)
            {
                return false;
            }
            if (worldInfo.currentWeather.snowing && !raining)
            {
                return false;
            }
            if (!worldInfo.currentWeather.raining && !worldInfo.currentWeather.snowing && !sunny)
            {
                return false;
            }

            if (!seasons.Contains(worldInfo.season))
            {
                return false;
            }

            return true;
        }
    }
}
