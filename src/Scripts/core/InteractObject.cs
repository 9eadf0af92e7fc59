/*
 * Inspector-set data component holding an action kind from a fixed enum and two display flags; it
 * has no behaviour, so other code must read these fields.
 */
using Dallalor.Character;
using Dallalor.Player;
using Dallalor.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Dallalor.Core
{
	public class InteractPrompt : MonoBehaviour
	{
		public enum InteractableLocAction
		{
			Interact,
			Open,
			Talk,
			Sit,
			Sleep,
			Paint,
			Craft,
			Design,
			View,
			Pull,
			Read,
			BoardTrain,
			Pick,
			Switch,
			Shake,
			Harvest
		}

		public InteractableLocAction interactPrompt;

		public bool dontDisplayName;

		public bool hideIfEquipped;
	}
}
