/*
 * Shared interactable fields: a villager opt-out flag, an availability flag cleared while an
 * interaction runs, and a 0–1 chance value.
 */
using UnityEngine;

namespace Dallalor.Core
{
	public class InteractableObjectBase : MonoBehaviour
	{
		[HideInInspector]
		public bool dontAllowVillagerInteractions;

		[HideInInspector]
		public bool canReceiveInteractions = true;

		[Range(0f, 1f)]
		public float chanceOfInteract = 0.8f;
	}
}
