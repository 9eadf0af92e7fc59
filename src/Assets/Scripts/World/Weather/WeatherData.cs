/*
 * A ScriptableObject describing one kind of weather: its chance, wind and precipitation flags,
 * audio parameters and cloud shadow settings. It also holds the lighting entries by start hour
 * that Weather blends between, and an optional effect prefab attached to the avatar.
 */
using Dallalor.Core.DataObjects;
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.World
{
    [CreateAssetMenu(fileName = "WeatherData", menuName = "Lansanor/Environment/Weather Data", order = 1)]
    public class WeatherData : ScriptableObject
    {
        [Range(0f, 1f)]
        public float probability;
        public float wind;
        public bool raining = false;
        public bool snowing = false;

        [Header("Audio")]
        public List<StringInt> weatherParameters;

        [Header("Clouds")]
        public Texture cloudTexture;
        public float cloudShadowIntensity = 0.8f;
        public Color cloudShadowColor;
        /// <summary>
        /// Used for both tiling axes of the cloud shadow.
        /// </summary>
        public int cloudTiling = 4;
        /// <summary>
        /// Weather negates this speed and applies it on both axes.
        /// </summary>
        public float cloudSpeed = 0.003f;

        [Header("Lighting")]
        public List<LightingSetting> lighting;

        [Header("FX")]
        public GameObject fxPrefab;
    }
}
