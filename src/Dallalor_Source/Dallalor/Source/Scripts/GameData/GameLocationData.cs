/*
 * Defines the pattern type enumeration and a serializable record that assigns separate day and
 * night audio tracks to each location type.
 */
using System;
using System.Xml.Serialization;
using Dallalor.Core;
using Dallalor.Fishing;
using FMODUnity;
using FMOD.Studio;

namespace Dallalor.Core.DataObjects
{
	public enum PatternType { Floor, Wall, Object, Fabric, None, Exterior_Wall, Exterior_Roof, Custom, UpperBody, LowerBody, Painting }

	[System.Serializable]
	public struct LocationTypeAudio
    {
			public GameLocationData.LocationType type;

			/// <summary>
			/// EventRef marks this string as an FMOD event reference, so the inspector offers an
			/// event picker for it.
			/// </summary>
			[EventRef]
            public string audioTrackDay;

			[EventRef]
			public string audioTrackNight;
    }
}
