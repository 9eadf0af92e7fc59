/*
 * Maps animation event names to configured actions and runs those actions on a character.
 * AnimationEvents builds a name lookup in Awake from its own action list first. It then adds
 * shared-list entries whose names are not already taken, so local entries win over shared ones.
 * When the animator calls AnimationEvent, the component may report a footstep, then
 * AnimEventActions.Trigger spawns objects, plays or updates FMOD audio, changes facial emotion and
 * invokes UnityEvents. A coroutine clears the action's fired flag at end of frame, and tracked
 * audio instances are stored per sender so later ParameterChange actions can reach them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Dallalor.Character
{
    /// <summary>
    /// Asset of actions that several AnimationEvents components can share; its entries join a
    /// component's lookup only where no local action has the same name.
    /// </summary>
    [CreateAssetMenu(fileName = "AnimationEventList", menuName ="Lansanor/Animation/Animation Event List", order = 0)]
    public class AnimationEventList : ScriptableObject
    {
        public List<AnimEventActions> events;
    }

    [Serializable]
    public class AnimEventActions
    {
        /// <summary>
        /// Key matched against the string passed to AnimationEvents.AnimationEvent; two local
        /// actions with the same name make Awake throw, because Dictionary.Add rejects a repeated
        /// key.
        /// </summary>
        public string name;
        /// <summary>
        /// Optional origin for spawned objects and the position reported for footsteps; footstep
        /// actions read joint.position without a null check, so they need a joint.
        /// </summary>
        public Transform joint;

        [Header("Footsteps")]
        public bool footstepEvent;
        public Footsteps.FootStepType footstepType;
        
        
        [Header("Audio")] 
        [FormerlySerializedAs("sound")]
        [EventRef]
        public string soundEventName;
        [Tooltip("Simple Distance Cull that stops a sound effect being played if it's more than 20m away")]
        [SerializeField] private bool distanceCull;

        /// <summary>
        /// OneShot plays at the sender's position, AudioStart attaches to the sender's GameObject,
        /// AudioStartTracked does the same and stores the instance on the sender, and
        /// ParameterChange edits an instance stored earlier under the same event name.
        /// </summary>
        public enum AudioEventType
        {
            AudioStart, OneShot, AudioStartTracked, ParameterChange
        }
        
        [SerializeField]
        private AudioEventType _audioEventType;
        /// <summary>
        /// Parameter name and value sent to the tracked instance when the type is ParameterChange.
        /// </summary>
        [SerializeField]
        private StringFloat parameterSetting;
        
        [Header("Emotions")]
        [SerializeField]
        FaceEmotion emotion;
        [SerializeField]
        string emotionString;
        /// <summary>
        /// Applied after emotion and emotionString in Trigger, so when both are set the reset is
        /// the last change.
        /// </summary>
        [SerializeField]
        bool resetEmotion;

        [Header("Spawning Objects")]
        public GameObject spawnObject;
        /// <summary>
        /// Seconds before a spawned instance is destroyed.
        /// </summary>
        public float objectLifetime = 1f;
        /// <summary>
        /// Local to the sender and rotated by its transform, so (0, 0, 1) puts the object one unit
        /// in front of the sender, whatever way it faces.
        /// </summary>
        public Vector3 offset;
        public bool inheritRotation;

        [Header("Events")]
        public UnityEvent events;

        [HideInInspector]
        public bool fired;
        private AnimationEvents firedBy;
        private int firedFrame;

        public void Trigger(AnimationEvents sender)
        {
            // Ignores a second trigger from the same sender in the same frame; another sender or a
            // later frame runs the actions again.
            if (fired && firedBy == sender && firedFrame == Time.frameCount)
                return;
            
            fired = true;
            firedBy = sender;
            firedFrame = Time.frameCount;

            if (spawnObject)
            {
                GameObject spawned = null;

                if (joint != null)
                {
                    spawned = GameObject.Instantiate(spawnObject);
                    // Position is the joint plus the sender-rotated offset; inheritRotation is
                    // honoured only in this branch.
                    spawned.transform.position = joint.position + sender.transform.TransformDirection(offset);
                    if (inheritRotation)
                        spawned.transform.rotation = joint.rotation;
                }
                else
                {
                    spawned = GameObject.Instantiate(spawnObject);
                    spawned.transform.position = sender.transform.position + sender.transform.TransformDirection(offset);
                }

                // Schedules removal of the spawned object after objectLifetime seconds.
                if (spawned)
                    GameObject.Destroy(spawned, objectLifetime);
            }

            if (!String.IsNullOrEmpty(soundEventName))
            {
                if (_audioEventType == AudioEventType.OneShot)
                {
                    Globals.audioManager.PlaySound(soundEventName, sender.transform.position, distanceCull);
                }
                // Both start types play attached to the sender's GameObject; only the tracked type
                // is stored for later parameter changes.
                if ((_audioEventType == AudioEventType.AudioStart) || (_audioEventType == AudioEventType.AudioStartTracked))
                {
                    var eventInstance = Globals.audioManager.PlaySound(soundEventName, sender.gameObject, distanceCull);
                    if (_audioEventType == AudioEventType.AudioStartTracked)
                    {
                        // AddAudioEvent keeps the first instance stored under a name and ignores
                        // later ones.
                        sender.AddAudioEvent(soundEventName, eventInstance);
                    }
                }

                if (_audioEventType == AudioEventType.ParameterChange)
                {
                    // GetAudioEvent returns a default EventInstance for an unknown name, which
                    // isValid reports as invalid, leading to the warning.
                    var instance = sender.GetAudioEvent(soundEventName);
                    if (!instance.isValid())
                    {
                        WSDebug.LogWarning("Trying to update parameter on Audio Event: " + soundEventName + ", but event hasn't been started");
                    }
                    else
                    {
                        instance.setParameterByName(parameterSetting.key, parameterSetting.value);
                    }
                }
            }

            // Emotion changes go through the sender, which logs a warning and does nothing when it
            // has no face animation component.
            if (emotion)
                sender.PlayEmotion(emotion);

            if (!String.IsNullOrEmpty(emotionString))
                sender.PlayEmotion(emotionString);
            
            if (resetEmotion)
                sender.ResetEmotion();

            // UnityEvent listeners run last, after spawning, audio and emotion changes.
            events.Invoke();
        }
    }

    /// <summary>
    /// Component the animator calls by event name; it also holds the face animation and the tracked
    /// audio instances used by AnimEventActions.
    /// </summary>
    public class AnimationEvents : MonoBehaviour
    {
        Dictionary<string, AnimEventActions> lookup;

        [SerializeField]
        Footsteps footstepManager;

        [SerializeField]
        List<AnimEventActions> actions;
        [SerializeField]
        AnimationEventList sharedEvents;

        [FormerlySerializedAs("_faceAnimation")] 
        public FaceAnimationBase faceAnimation;

        WaitForEndOfFrame wait = new WaitForEndOfFrame();

        /// <summary>
        /// Instances started by AudioStartTracked actions, keyed by sound event name, for later
        /// ParameterChange actions.
        /// </summary>
        private Dictionary<string, FMOD.Studio.EventInstance> parameterAudioEvents;
        
        void Awake()
        {
            lookup = new Dictionary<string, AnimEventActions>();
            foreach (var action in actions)
            {
                lookup.Add(action.name, action);
            }

            if (sharedEvents)
            {
                foreach (var action in sharedEvents.events)
                {
                    // Shared actions fill only names the local list lacks, so a local action
                    // overrides a shared one.
                    if (!lookup.ContainsKey(action.name))
                        lookup.Add(action.name, action);
                }
            }

            parameterAudioEvents = new Dictionary<string, FMOD.Studio.EventInstance>();
        }

        public void AnimationEvent(string eventName)
        {
            if (lookup.ContainsKey(eventName))
            {
                if (lookup[eventName].footstepEvent)
                {
                    // Runs before Trigger and outside its same-frame guard, so each call reports a
                    // footstep.
                    footstepManager.Footstep(lookup[eventName].joint.position, lookup[eventName].footstepType);
                }

                lookup[eventName].Trigger(this);
                // Started on every call, including calls that Trigger ignored, and clears fired
                // once the frame ends.
                StartCoroutine(ResetEvent(lookup[eventName]));
            }
            else
            {
                WSDebug.LogWarning("Trying to trigger animation event: " + eventName + " but no actions found", gameObject);
            }
        }

        public void PlayEmotion(FaceEmotion emotion)
        {
            if (!faceAnimation)
            {
                WSDebug.LogWarning("Can't trigger emotion without a face animation component", gameObject);
                return;
            }
            faceAnimation.SetEmotion(emotion);
        }

        public void PlayEmotion(string emotion)
        {
            if (!faceAnimation)
            {
                WSDebug.LogWarning("Can't trigger emotion without a face animation component", gameObject);
                return;
            }
            faceAnimation.SetEmotion(emotion);
        }

        public void ResetEmotion()
        {
            if (!faceAnimation)
            {
                WSDebug.LogWarning("Can't trigger emotion without a face animation component", gameObject);
                return;
            }
            faceAnimation.Reset();
        }

        /// <summary>
        /// Stops audio tied to this GameObject through the first AudioManager found; if none
        /// exists, nothing is stopped.
        /// </summary>
        void OnDestroy()
        {
            var audioManager = FindObjectOfType<AudioManager>();
            if (audioManager)
                audioManager.StopAudioFor(gameObject);
        }

        IEnumerator ResetEvent(AnimEventActions action)
        {
            yield return wait;
            action.fired = false;
        }

        public void AddAudioEvent(string eventName, FMOD.Studio.EventInstance eventInstance)
        {
            if (!parameterAudioEvents.ContainsKey(eventName))
            {
                parameterAudioEvents.Add(eventName, eventInstance);
            }
        }

        /// <summary>
        /// Returns the stored instance, or a default one that callers must test with isValid.
        /// </summary>
        public FMOD.Studio.EventInstance GetAudioEvent(string eventName)
        {
            if (parameterAudioEvents.ContainsKey(eventName))
            {
                return parameterAudioEvents[eventName];
            }

            return new FMOD.Studio.EventInstance();
        }

    }
}
