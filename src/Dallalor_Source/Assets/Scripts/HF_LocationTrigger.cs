/*
 * Serializable pairing of a string identifier with a UnityEvent, so each identifier can carry its
 * own list of listeners.
 */
using UnityEngine;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using FMODUnity;
namespace Dallalor.Core.DataObjects
{
	[System.Serializable]
	public struct StringEvent
	{
		public string id;
		public UnityEngine.Events.UnityEvent events;
	}
}
