using System;
using System.Xml.Serialization;
using Dallalor.Buildings;
using Dallalor.Core;
using Dallalor.Environment;
using Dallalor.Fishing;
using Dallalor.Insects;
using Dallalor.Items;
using Dallalor.Tutorial;
using FMODUnity;
using FMOD.Studio;
using Dallalor.Apartment;

namespace Dallalor.Core.DataObjects
{
	public enum PatternType { Floor, Wall, Object, Fabric, None, Exterior_Wall, Exterior_Roof, Custom, UpperBody, LowerBody, Painting }

	[System.Serializable]
	public struct LocationTypeAudio
    {
			public GameLocationData.LocationType type;

			[EventRef]
            public string audioTrackDay;

			[EventRef]
			public string audioTrackNight;
    }
}
