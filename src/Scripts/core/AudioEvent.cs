/*
 * Pairs an FMOD Studio event instance with the GameObject it belongs to.
 */
using FMOD.Studio;
using UnityEngine;

namespace Dallalor.Core
{
	public class AudioEvent
	{
		public EventInstance fmodEvent;

		public GameObject owner;

		public AudioEvent(EventInstance fmodEvent, GameObject owner)
		{
			this.fmodEvent = fmodEvent;
			this.owner = owner;
		}
	}
}
