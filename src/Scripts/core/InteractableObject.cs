/*
 * Runs a timed interaction between this object and an avatar or villager that calls InteractWith.
 * InteractWith sets up the sender's animator, rolls a duration and marks the state Interacting,
 * and it may start coroutines that move or turn the interactor. Update then advances the timer
 * each frame, fires due timed events, starts this object's own animation after animDelay, and
 * calls StopInteraction when the duration ends or the interactor is destroyed. StopInteraction
 * undoes the animator changes and resets the flags so the object accepts interactions again. When
 * a villager interacts with another villager, a conversation starts instead and no timer runs.
 */
using FMODUnity;
using Dallalor.Character;
using Dallalor.Player;
using Dallalor.World;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Core
{
	/// <summary>
	/// One timed callback, measured in seconds from the start of the interaction. Once fired,
	/// triggered blocks it from firing again, and only events with allowRepeatInteracts are reset
	/// by each new InteractWith.
	/// </summary>
	[System.Serializable]
	public class InteractEvent
	{
		public float time;

		public UnityEvent triggeredEvent;

		[HideInInspector]
		public bool triggered;

		public bool allowRepeatInteracts = false;
	}

	public class InteractableObject : InteractableObjectBase
	{
		public enum InteractState
		{
			Idle,
			Interacting,
			WaitingForInteract
		}

		/// <summary>
		/// Start registers the object with the scene's GameLocation unless this is set, but objects
		/// tagged "Template" register anyway.
		/// </summary>
		public bool dontAddToSceneInteractables;

		/// <summary>
		/// With forceState this is a state played directly; otherwise it is used as a bool or
		/// trigger parameter name.
		/// </summary>
		[SerializeField]
		private string interactorState = "";

		[SerializeField]
		private bool forceState;

		/// <summary>
		/// Read only by ResumeInteraction, and only when forceState is set.
		/// </summary>
		[SerializeField]
		private string interactorResumeState = "";

		/// <summary>
		/// Optional extra bool on the interactor, set true on start or resume and false on stop;
		/// empty skips it.
		/// </summary>
		[SerializeField]
		private string interactorSetBool = "";

		[Tooltip("Use a trigger instead of bool in state machine")]
		[SerializeField]
		private bool useSMTrigger = false;

		/// <summary>
		/// Interactor animator layers set to weight 1 on start or resume and 0 on stop; names the
		/// animator lacks (index -1) are skipped.
		/// </summary>
		[SerializeField]
		private List<string> animSetLayers;

		[SerializeField]
		private bool hideHUDDuringUse;

		[Header("Duration")]
		[SerializeField]
		private float interactDuration = 1f;

		/// <summary>
		/// Extra random time added to interactDuration, so 1 and 0.5 give a duration between 1.0
		/// and 1.5 seconds.
		/// </summary>
		[SerializeField]
		private float interactDurationRandom = 0f;

		/// <summary>
		/// For an avatar interactor, Update keeps the interaction running past its duration, so
		/// something else must call StopInteraction or Interrupt; villagers still stop on time.
		/// </summary>
		[Tooltip("It's up to the avatar to interrup the interaction")]
		[FormerlySerializedAs("avatarControlledDuration")]
		[SerializeField]
		private bool durationControlledExternally = false;

		[SerializeField]
		private float faceBlendDuration = .3f;

		/// <summary>
		/// Rolled in InteractWith and compared against timeInteracting in Update.
		/// </summary>
		private float duration;

		[Header("Transforms")]
		public List<GameObject> startInteractTransforms = new List<GameObject>();

		public GameObject interactTransform;

		[Tooltip("Blend interactor position to interact transform over x seconds")]
		[SerializeField]
		private float blendToTransformDuration;

		/// <summary>
		/// Seconds PositionInteractor waits before it starts blending.
		/// </summary>
		[FormerlySerializedAs("blendToStart")]
		[SerializeField]
		private float blendDelay;

		/// <summary>
		/// Bool on myAnimator, set true after animDelay and false on stop.
		/// </summary>
		[SerializeField]
		private string myAnimState = "";

		[Header("Blend to face")]
		[SerializeField]
		private bool blendInteractorToFace;

		/// <summary>
		/// Only Idle and Interacting are assigned in this class.
		/// </summary>
		[HideInInspector]
		public InteractState currentState;

		private float timeInteracting;

		/// <summary>
		/// Set on the first Interacting frame, so timed events are checked from that frame on and
		/// ones with time 0 fire at once.
		/// </summary>
		private bool interactTriggered;

		[SerializeField]
		private float animDelay;

		private bool animTriggered = false;

		[SerializeField]
		private bool orientSelfToOther;

		[HideInInspector]
		public GameObject interactingObject;

		[FormerlySerializedAs("animator")]
		public Animator myAnimator;

		[SerializeField]
		private List<InteractEvent> events;

		/// <summary>
		/// Present only when this object is itself a villager, which changes how InteractWith
		/// treats senders.
		/// </summary>
		private Villager myVillager;

		private void Awake()
		{
			myVillager = GetComponent<Villager>();
		}

		private void Start()
		{
			if (!dontAddToSceneInteractables || gameObject.tag == "Template")
			{
				GameLocation gameLocation = Object.FindObjectOfType<GameLocation>();
				if (gameLocation)
				{
					gameLocation.interactables.Add(gameObject);
				}
			}
		}

		private void Update()
		{
			if (currentState == InteractState.Interacting)
			{
				// Forced false each interacting frame and restored only by StopInteraction.
				canReceiveInteractions = false;
				timeInteracting += Time.deltaTime;
				if (!interactTriggered)
				{
					interactTriggered = true;
				}
				if (orientSelfToOther && interactingObject)
				{
					base.transform.LookAt(interactingObject.transform.position);
				}
				if (interactTriggered)
				{
					UpdateEvents();
				}
				// Runs after UpdateEvents, so events due this frame still fire before a destroyed
				// interactor ends the interaction.
				if (!interactingObject)
				{
					StopInteraction();
					return;
				}
				// The duration check comes first, so if duration is shorter than animDelay (for
				// example 1 and 2) this object's own animation never starts.
				if (timeInteracting >= duration)
				{
					// Returning keeps the state Interacting, so the timer keeps growing and events
					// with later times can still fire.
					if (interactingObject.GetComponent<Avatar>() && durationControlledExternally)
					{
						return;
					}
					StopInteraction();
				}
				else if (myAnimator && timeInteracting >= animDelay && !animTriggered)
				{
					myAnimator.SetBool(myAnimState, true);
					myAnimator.SetBool("interacting", true);
					animTriggered = true;
				}
			}
		}

		/// <summary>
		/// Fires, in list order, every event whose time has passed and that has not fired yet.
		/// </summary>
		private void UpdateEvents()
		{
			foreach (InteractEvent @event in events)
			{
				if (timeInteracting >= @event.time && !@event.triggered)
				{
					@event.triggeredEvent.Invoke();
					@event.triggered = true;
				}
			}
		}

		/// <summary>
		/// Returns false only when an avatar is refused by a Door on this object. Any other sender
		/// is treated as a villager.
		/// </summary>
		public bool InteractWith(GameObject sender)
		{
			Avatar avatar = sender.GetComponent<Avatar>();
			Animator animator = null;
			if (avatar)
			{
				animator = avatar.animator;
				if(myVillager)
				{
					// Marks the avatar as seen by this villager under the key "player".
					myVillager.villagerData.status.Seen("player");
				}
				Door door = GetComponent<Door>();
				if (door && !door.TryOpen())
				{
					return false;
				}
				if (hideHUDDuringUse)
				{
					avatar.hud.SetActive(false, true);
				}
			}
			else
			{
				Villager villager = sender.GetComponent<Villager>();
				villager.interactingWith = gameObject;
				animator = villager.animator;
				// Villager meets villager: both record each other as seen and a conversation
				// starts, returning before any state change so Update runs no timer.
				if(myVillager)
				{
					myVillager.StopMood();
					myVillager.villagerData.status.Seen(villager.villagerData.name);
					villager.villagerData.status.Seen(myVillager.villagerData.name);
					transform.LookAt(villager.transform);
					myVillager.currentConversation = villager.HaveConversationWith(gameObject);
					return true;
				}
			}
			if (animator)
			{
				// A forced state is played without setting the "interacting" bool. The other two
				// branches set it beside the state bool or trigger.
				if (forceState)
				{
					animator.Play(interactorState);
					if (!string.IsNullOrEmpty(interactorSetBool))
					{
						animator.SetBool(interactorSetBool, true);
					}
				}
				else if (!useSMTrigger)
				{
					animator.SetBool(interactorState, true);
					animator.SetBool("interacting", true);
				}
				else
				{
					animator.SetTrigger(interactorState);
					animator.SetBool("interacting", true);
				}
				foreach (string animSetLayer in animSetLayers)
				{
					int layerIndex = animator.GetLayerIndex(animSetLayer);
					if (layerIndex != -1)
					{
						animator.SetLayerWeight(layerIndex, 1f);
					}
				}
			}
			currentState = InteractState.Interacting;
			timeInteracting = 0f;
			// Duration is rolled again for each interaction.
			duration = interactDuration + Random.Range(0f, interactDurationRandom);
			interactingObject = sender;
			interactTriggered = false;
			// Re-arms only repeatable events. Others that fired in an earlier interaction stay
			// spent.
			foreach (InteractEvent @event in events)
			{
				if (@event.allowRepeatInteracts)
				{
					@event.triggered = false;
				}
			}
			if (interactTransform)
			{
				StartCoroutine(PositionInteractor());
			}
			if (blendInteractorToFace)
			{
				StartCoroutine(BlendInteractor(interactingObject));
			}
			return true;
		}

		/// <summary>
		/// Records the interactor's starting pose, waits blendDelay, then interpolates position and
		/// rotation toward interactTransform using a = t / blendToTransformDuration. With 0.5
		/// seconds, a frame at t = 0.25 is halfway. It finishes by snapping to the exact target
		/// pose.
		/// </summary>
		private IEnumerator PositionInteractor()
		{
			Vector3 startPos = interactingObject.transform.position;
			Quaternion startRot = interactingObject.transform.rotation;
			yield return new WaitForSeconds(blendDelay);
			float t = 0f;
			while (t < blendToTransformDuration)
			{
				float a = t / blendToTransformDuration;
				// Either object going missing mid-blend stops the loop early and logs a warning.
				if (interactingObject == null)
				{
					WSDebug.LogWarning("Interacting object missing " + gameObject.name, gameObject);
					break;
				}
				if (interactTransform == null)
				{
					WSDebug.LogWarning("Interacting transform null", gameObject);
					break;
				}
				interactingObject.transform.position = Vector3.Slerp(startPos, interactTransform.transform.position, a);
				interactingObject.transform.rotation = Quaternion.Slerp(startRot, interactTransform.transform.rotation, a);
				t += Time.deltaTime;
				yield return new WaitForEndOfFrame();
			}
			// A destroyed interactor gets no final snap, only a warning.
			if(interactingObject == null)
			{
				WSDebug.LogWarning("Blending failed on object, maybe blend time is longer than interact?", gameObject);
			}
			else
			{
				interactingObject.transform.position = interactTransform.transform.position;
				interactingObject.transform.rotation = interactTransform.transform.rotation;
			}
		}

		/// <summary>
		/// Reverses InteractWith's animator changes on the interactor, then resets the flags. With
		/// no interactor set, it only clears this object's own animation and flags, so calling it
		/// again when idle does no harm.
		/// </summary>
		public void StopInteraction()
		{
			currentState = InteractState.Idle;
			if (interactingObject)
			{
				Avatar avatar = interactingObject.GetComponent<Avatar>();
				if (avatar)
				{
					foreach (string animSetLayer in animSetLayers)
					{
						int layerIndex = avatar.animator.GetLayerIndex(animSetLayer);
						if (layerIndex != -1)
						{
							avatar.animator.SetLayerWeight(layerIndex, 0f);
						}
					}
					if (!string.IsNullOrEmpty(interactorSetBool))
					{
						avatar.animator.SetBool(interactorSetBool, false);
					}
					// The avatar is told this object stopped, and the HUD is restored only if it
					// was hidden at start.
					avatar.StopInteraction(gameObject, false);
					if (hideHUDDuringUse)
					{
						avatar.hud.SetActive(true, true);
					}
				}
				else
				{
					Villager villager = interactingObject.GetComponent<Villager>();
					if (!string.IsNullOrEmpty(interactorSetBool))
					{
						villager.animator.SetBool(interactorSetBool, false);
					}
					villager.animator.SetBool("interacting", false);
					foreach (string animSetLayer in animSetLayers)
					{
						int layerIndex = villager.animator.GetLayerIndex(animSetLayer);
						if (layerIndex != -1)
						{
							villager.animator.SetLayerWeight(layerIndex, 0f);
						}
					}
					// Clears the link InteractWith set on the villager.
					villager.interactingWith = null;
				}
			}
			if (myAnimator)
			{
				myAnimator.SetBool(myAnimState, false);
			}
			// These resets let the next InteractWith run the animation delay and event gate again.
			animTriggered = false;
			interactTriggered = false;
			canReceiveInteractions = true;
			interactingObject = null;
		}

		public GameObject GetInteractTransform()
		{
			if (startInteractTransforms.Count == 0)
			{
				return interactTransform;
			}
			return startInteractTransforms[Random.Range(0, startInteractTransforms.Count)];
		}

		/// <summary>
		/// Resets both animators by hand and asks the avatar to stop all interactions. It needs
		/// myAnimator and an avatar interactor, and it does not change currentState itself.
		/// </summary>
		public void DebugStopInteracting()
		{
			myAnimator.SetBool("interacting", false);
			Avatar avatar = interactingObject.GetComponent<Avatar>();
			avatar.animator.Play("Idle");
			avatar.animator.SetBool("open_door", false);
			avatar.StopAllInteraction();
		}

		public void Interrupt()
		{
			StopInteraction();
		}

		/// <summary>
		/// Reattaches an avatar and restores its layers, extra bool and optional resume state. It
		/// resets the timer to 0 but leaves currentState and duration unchanged, so timing
		/// continues only while the state is still Interacting.
		/// </summary>
		public void ResumeInteraction(GameObject withObject)
		{
			interactingObject = withObject;
			timeInteracting = 0f;
			Avatar avatar = interactingObject.GetComponent<Avatar>();
			foreach (string animSetLayer in animSetLayers)
			{
				int layerIndex = avatar.animator.GetLayerIndex(animSetLayer);
				if (layerIndex != -1)
				{
					avatar.animator.SetLayerWeight(layerIndex, 1f);
				}
			}
			if (!string.IsNullOrEmpty(interactorSetBool))
			{
				avatar.animator.SetBool(interactorSetBool, true);
			}
			if (forceState && !string.IsNullOrEmpty(interactorResumeState))
			{
				avatar.animator.Play(interactorResumeState);
			}
		}

		/// <summary>
		/// Turns the interactor toward this object over faceBlendDuration. Each frame it rotates by
		/// at most (1 / faceBlendDuration) × deltaTime radians, which adds up to about 1 radian
		/// over the blend: with 0.3 seconds at 60 fps, that is about 0.056 rad per frame. A final
		/// LookAt then snaps to the exact facing.
		/// </summary>
		private IEnumerator BlendInteractor(GameObject interactor)
		{
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			float t = 0f;
			Vector3 ownerPos = interactor.transform.position;
			// Uses the interactor's own height so the turn stays horizontal; the target direction
			// is computed once, at the start.
			Vector3 interactablePos = new Vector3(base.transform.position.x, ownerPos.y, base.transform.position.z);
			Vector3 targetVector = interactablePos - ownerPos;
			while (t < faceBlendDuration)
			{
				float amount = 1f / faceBlendDuration * Time.deltaTime;
				Vector3 newDir = Vector3.RotateTowards(interactor.transform.forward, targetVector, amount, 1f);
				interactor.transform.rotation = Quaternion.LookRotation(newDir);
				t += Time.deltaTime;
				yield return wait;
			}
			interactor.transform.LookAt(new Vector3(interactablePos.x, ownerPos.y, interactablePos.z));
		}
	}
}
