/*
 * Routes a player's interaction with an object, and the Rewired input received during it, to
 * events set in the inspector. InteractStart is called by other scripts and checks reachability.
 * It may hand off to a game event or a linked object; otherwise it switches the avatar's Rewired
 * maps to this receiver's category and calls the InteractableObject or the start event.
 * TakeDirection, GetAxis, TakeButtonPress and TakeButtonUp only accept input once readyForInteract
 * is set. That happens at the end of the starting frame unless warm-up is skipped. InteractEnd,
 * InteractResume and Reset end, restart or clear the stored avatar and interactor.
 */
using Dallalor.Character;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.UICore;
using Dallalor.World;
using FMODUnity;
using Rewired;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Core
{
	/// <summary>
	/// Manages the InputReceiver object logic for when it is accepting input from the player; or being rendered inactive. Also assigns basic interaction values like BaseInteractor.
	/// </summary>
	public class InputReceiver : MonoBehaviour
	{

		#region Variables

        [Header("Input")]
        // Events
        // Gameobject linked for interaction events
        public GameObject linkedObject;
        /// <summary>
        /// When set, InteractStart stops the interaction right after starting it.
        /// </summary>
        [SerializeField] 
        private bool immediateRelease;
        [Tooltip("Toggle for temporarily stopping functions from being called on input")]
        public bool disableFunctionCalls = false;

        // BUTTONS
        [SerializeField]
        private List<InputFunctionMapping> functionMappings;
        /// <summary>
        /// Built from functionMappings on the first button event and keyed by lower-cased action
        /// name. It is not rebuilt if the list changes later.
        /// </summary>
        private Dictionary<string, InputFunctionMapping> _mappingLookup;

        [Header("Events")]
        // EVENTS
        // Event to call when an object is interacted with
        [SerializeField]
        private UnityEvent interactStartEvent;

        // Event to call when object interaction has been completed
        [SerializeField]
        private UnityEvent interactEndEvent;

        [SerializeField]
        private UnityEvent interactResumeEvent;

        /// <summary>
        /// Set while an interaction is running and cleared by InteractEnd and Reset.
        /// </summary>
        [HideInInspector]
        public GameObject interactor;
		[HideInInspector]
		public Avatar avatar;
        [Header("Avatar")]
        public bool lookAtOnInteract = true;


        //Direction values
        private Vector2 inputLeftStick;
        private Vector2 inputRightStick;

        /// <summary>
        /// Animator state played on the avatar when an interaction starts, unless immediateRelease
        /// is set.
        /// </summary>
        [SerializeField]
        private string avatarInteractState;
        /// <summary>
        /// Animator trigger set on the avatar by InteractEnd.
        /// </summary>
        [SerializeField]
        private string avatarStateExitTrigger;

        /// <summary>
        /// Rewired map category enabled on the avatar during an interaction. InteractStart replaces
        /// an empty value with "Default".
        /// </summary>
        public string rewiredMapCategory = "Default";
        // Some objects, like for example the door, can short-circuit the logic by checking if an event is linked and just triggering the event and no other logic
        [Header("Triggering Game Events")]
        [Tooltip("If event is hooked up component will skip interaction and trigger the event only")]
        [SerializeField]
        private GameEvent triggeredGameEvent;
        /// <summary>
        /// Used by the path test at the start of InteractStart.
        /// </summary>
        [Tooltip("Makes sure the avatar can get to this object before starting interaction")]
        [SerializeField]
        private bool checkReachable;

        //Store this so don't need repeated calls to GetComponent
        private InteractableObject iObject;

        [Tooltip("Player won't be able to interact with this object if they have equipment out")]
        public bool disableWithEquipment;

        [Header("Audio")]
        [SerializeField]
        [EventRef]
        private string interactAudioSnapshot;
        [SerializeField]
        [EventRef]
        private string interactStartAudioEvent;
        [SerializeField]
        [EventRef]
        private string interactEndAudioEvent;
        [SerializeField]
        [EventRef]
        private string interactResumeAudioEvent;

        /// <summary>
        /// Last value per lower-cased axis name, written by TakeDirection and read by GetAxis.
        /// </summary>
        public Dictionary<string, float> axisAmounts = new Dictionary<string, float>();

        /// <summary>
        /// Makes the mapping validation in InteractStart run once per instance.
        /// </summary>
        bool warned = false;
        /// <summary>
        /// True while any UI_LoadingScreen exists. It searches the scene on every read.
        /// </summary>
        private bool gameLoading { get { return FindObjectOfType<UI_LoadingScreen>(); } }

        [SerializeField]
        [Tooltip("Ignore the warm up we do when starting interaction, useful for things like the Avatar")]
        private bool ignoreWarmup;
        /// <summary>
        /// Gates all four input methods and is set by Unlock.
        /// </summary>
        private bool readyForInteract;

        [System.Serializable]
        public struct InputFunctionMapping { public string action; public UnityEvent function; public UnityEvent upFunction; }
        #endregion

        #region Lifecycle Functions 

        // Get reference to the linked GameObject's InteractableObject component
        private void Awake()
        {
            // Check for linked object, otherwise just link to self
            if (!linkedObject)
            {
                linkedObject = this.gameObject;
            }
            // iObject is cached from the linked object. The reachability check in InteractStart
            // and InteractResume instead read the InteractableObject on this object itself.
            iObject = linkedObject.GetComponent<InteractableObject>();
            // Without ignoreWarmup, input is ignored until an interaction has started and Unlock
            // has run.
            readyForInteract = ignoreWarmup;
        }
        #endregion

        #region Input Functions
        public void TakeDirection(string axis, float amount)
        {
            if(!readyForInteract)
            {
                return;
            }
            // Axis names are lower-cased, so "Horizontal" and "horizontal" share one entry.
            if(!axisAmounts.ContainsKey(axis.ToLowerInvariant()))
            {
                axisAmounts.Add(axis.ToLowerInvariant(), 0);
            }
            axisAmounts[axis.ToLowerInvariant()] = amount;
		}

        public float GetAxis(string axis)
        {
            if (!readyForInteract)
            {
                return 0;
            }
            if (!axisAmounts.ContainsKey(axis.ToLowerInvariant()))
            {
                return 0;
            }
            return axisAmounts[axis.ToLowerInvariant()];
        }

        #endregion

        #region Button Functions

        public void TakeButtonPress(string button)
        {
            // Input is dropped before warm-up ends, while a loading screen exists or while calls
            // are disabled. Unmapped actions are ignored.
            if (!readyForInteract)
            {
                return;
            }
            if(gameLoading)
            {
                return;
            }
            if (disableFunctionCalls)
            {
                return;
            }
            if(_mappingLookup == null)
            {
                GenerateLookup();
            }
            if(!_mappingLookup.ContainsKey(button.ToLowerInvariant()))
            {
                return;
            }
            _mappingLookup[button.ToLowerInvariant()].function.Invoke();
            // The tutorial message is sent only after a mapped function was invoked.
            TutorialManager.instance.Message("input_button_pressed");

        }

        public void TakeButtonUp(string button)
        {
            if (!readyForInteract)
            {
                return;
            }
            if (gameLoading)
            {
                return;
            }
            if (disableFunctionCalls)
            {
                return;
            }
            if (_mappingLookup == null)
            {
                GenerateLookup();
            }
            if (!_mappingLookup.ContainsKey(button.ToLowerInvariant()))
            {
                return;
            }
            // Runs under the same conditions as TakeButtonPress, but sends no tutorial message.
            _mappingLookup[button.ToLowerInvariant()].upFunction.Invoke();
        }

        System.Collections.IEnumerator DelayedLinkedInteract(GameObject sender)
        {
            // sender must carry an Avatar component. That avatar's interact object is switched to
            // linkedObject and a new interaction is started on it.
            var player = sender.GetComponent<Avatar>();
            yield return new WaitForEndOfFrame(); //Delay to end of frame to make sure InteractableObject "InteractWith" function is called
            player.SetInteractObject(linkedObject);
            player.StartInteraction();
        }

        private void GenerateLookup()
        {
            _mappingLookup = new Dictionary<string, InputFunctionMapping>();
            foreach (var m in functionMappings)
            {
                // Empty action names are skipped. Two mappings whose names match after
                // lower-casing make Add throw.
                if (m.action == "")
                {
                    continue;
                }
                _mappingLookup.Add(m.action.ToLowerInvariant(), m);
            }
        }

        #endregion


        #region Interaction Functions

        //triggered from other scripts
        public void InteractStart(GameObject sender)
        {
            // sender must carry an Avatar, since the steps below use it without a null check.
            avatar = sender.GetComponent<Avatar>();
            if(checkReachable)
            {
                // If startInteractTransforms is empty, the list stays empty, no path is found and
                // the interaction is stopped.
                InteractableObject iObject = this.GetComponent<InteractableObject>();
                var checkVectors = new List<Vector3>();
                
                if(iObject)
                {
                    //Check interact transforms
                    foreach (var interactTransform in iObject.startInteractTransforms)
                    {
                        checkVectors.Add(interactTransform.transform.position);
                    }

                } else
                {
                    //Check object transform
                    checkVectors.Add(transform.position);
                }

                //Calculate Paths
                var path = new NavMeshPath();
                bool pathExists = false; 
                // A target counts as reachable only if CalculatePath succeeds and the path is
                // complete, not partial or invalid. The first such target ends the search.
                foreach(var v in checkVectors)
                {
                    if (avatar.GetComponent<NavMeshAgent>().CalculatePath(v, path)
                    && path.status != NavMeshPathStatus.PathInvalid
                    && path.status != NavMeshPathStatus.PathPartial)
                    {
                        //This path is valid
                        pathExists = true;
                        break;
                    }
                }
                if(!pathExists)
                {
                    avatar.StopInteraction(gameObject,true);
                    return;
                }
            }

            if (!warned)
            {
                // Logs an error for each mapping whose action, lower-cased, is not among Rewired's
                // action names.
                List<string> validActions = (from Rewired.InputAction a in ReInput.mapping.Actions select a.name).ToList();

                foreach (var m in functionMappings)
                {
                    if (m.action == "")
                    {
                        WSDebug.LogWarning("Input Receiver has an action id that's empty", gameObject);
                    }
                    if (!validActions.Contains(m.action.ToLowerInvariant()))
                    {

                        Debug.LogError("Input Receiver has an action id that's not in Rewired: " + m.action, gameObject);
                    }
                }
                warned = true;
            }

            // Stop Player for certain interactions
            if (avatar.movement)
            {
                avatar.movement.Stop();
            }

            // A game event takes precedence over everything below: the interaction is stopped and
            // only the event fires.
            if(triggeredGameEvent) //Handle it the hard way
            {
                avatar.StopInteraction(gameObject, true);
                triggeredGameEvent.TriggerEvents();
                return;
            }
            
            if(linkedObject && linkedObject != gameObject) //In 99% of cases the linked object will be the game object, this supports the 1% where we need to seperate object and interactible
            {
                //Trigger the other object instead
                avatar.StopInteraction(gameObject, true);
                // Stops this interaction and, through DelayedLinkedInteract, starts one on
                // linkedObject at the end of the frame.
                StartCoroutine(nameof(DelayedLinkedInteract), sender);
                return;
            }

            interactor = sender;
            // Assign rewired mapping for the player when interacting with an object. This resets to Default when StopInteraction is called on the player
            avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
            // Input is blocked again until Unlock runs on the avatar at the end of this frame, so
            // any input delivered during the rest of this frame is dropped.
            readyForInteract = ignoreWarmup;
            avatar.StartCoroutine(Unlock());
            if(rewiredMapCategory == "")
            {
                rewiredMapCategory = "Default";
            }
            avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, rewiredMapCategory);

            // Call InteractWith method on the linked InteractableObject script
            if(iObject && !gameObject.GetComponent<Villager>()) //Might prevent removing inputreceiver from character prefab creation, but this fixes a softlock
            {
                // A false return from InteractWith makes the avatar stop the interaction.
                if(!iObject.InteractWith(sender))
                {
                    //iObject is telling us we stopped the interaction, usually in some failure condition
                    //Just cleanup and exit
                    avatar.StopInteraction(gameObject, true);
                }

            }
            else
            {
                // If no iObject found, use the default events set in the inspector
                if (interactStartEvent != null)
                {
                    // Reached when there is no InteractableObject or when this object has a
                    // Villager component.
                    interactStartEvent.Invoke();
                }
            }
            if (immediateRelease)
            {
                avatar.StopInteraction(gameObject,true);
            }
            else if (avatar && !string.IsNullOrEmpty(avatarInteractState))
            {
                avatar.animator.Play(avatarInteractState);
            }

            // Play Audio
            if (!string.IsNullOrEmpty(interactAudioSnapshot))
            {
                // The snapshot instance is created and started here and stored on the avatar.
                avatar.currentInteractSnapshot = RuntimeManager.CreateInstance(interactAudioSnapshot);
                avatar.currentInteractSnapshot.start();
            }

            if(!string.IsNullOrEmpty(interactStartAudioEvent))
            {
                Globals.audioManager.PlaySound(interactStartAudioEvent, avatar.transform.position);
            }

        }

        private System.Collections.IEnumerator Unlock()
        {
            // Waits for the end of the frame in which InteractStart ran before accepting input.
            yield return new WaitForEndOfFrame();
            readyForInteract = true;
        }

        // Called by the player when button is letup for an object
        public void InteractEnd() 
		{
            // The animation trigger and end audio need the avatar set by InteractStart or
            // InteractResume.
            if(!string.IsNullOrEmpty(avatarStateExitTrigger) && avatar)
            {
                avatar.animator.SetTrigger(avatarStateExitTrigger);
            }
            if(!string.IsNullOrEmpty(interactEndAudioEvent) && avatar)
            {
                Globals.audioManager.PlaySound(interactEndAudioEvent, avatar.transform.position);
            }
            // An InteractableObject handles the end when present; otherwise the end event fires.
            // Unlike InteractStart, no Villager check is made here.
            if(iObject)
            {
                iObject.StopInteraction();
            }
            else
            {
			    if (interactEndEvent != null)
			    {
				    interactEndEvent.Invoke();
			    }
            }
			interactor = null;
			avatar = null;
		}

        public void InteractResume(GameObject sender)
        {
            // Unlike InteractStart, resuming skips the reachability, game-event and linked-object
            // handling and does not reset readyForInteract.
            if (interactResumeEvent != null)
            {
                interactResumeEvent.Invoke();
            }

            interactor = sender;
            avatar = sender.GetComponent<Avatar>();
            // Re-enables only this receiver's map category. An empty category is not replaced with
            // "Default" here.
            avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
            avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, rewiredMapCategory);

            InteractableObject sideObject = GetComponent<InteractableObject>();
            if (sideObject)
            {
                sideObject.ResumeInteraction(sender);
            }
            if(!string.IsNullOrEmpty(interactResumeAudioEvent))
            {
                Globals.audioManager.PlaySound(interactResumeAudioEvent, avatar.transform.position);
            }
        }

        /// <summary>
        /// Clears the references without ending the interaction. Unity also calls a method with
        /// this name in the editor when the component is added or reset.
        /// </summary>
        public void Reset()
        {
            interactor = null;
            avatar = null;
        }
        #endregion
    }
}
