/*
 * Runs the side effects tied to trigger ids raised by a conversation. DialogEvent entries are set
 * in the inspector and indexed by id in Start, so Trigger relies on Start having run. For each id,
 * Trigger invokes the UnityEvent and can spawn a prefab for the player to interact with after a
 * delay. It can also SendMessage to a named scene object and pass an event id to EventMessenger
 * components whose receiver id matches.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using System;
using UnityEngine;
using Dallalor.Core;
using System.Linq;
using Dallalor.Player;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Settings for one trigger id. Trigger runs the sections in the order declared here; a prefab,
    /// receiver name or messenger ID that is left empty skips that section.
    /// </summary>
    [Serializable]
    public class DialogEvent
    {
        public string id;
        public UnityEvent uEvent;
        [Header("Message Object")]
        public string nameOfMessageReceiver;
        public string message;
        [Header("Spawn and Interact On")]
        public GameObject objectPrefab;
        public bool interactWith = false;
        public float interactDelay = 0.1f;
        [Header("Event Messenger")]
        public string eventMessengerID;
        public string messagedEventID;

    }
    public class DialogEvents : MonoBehaviour
    {
        [SerializeField]
        List<DialogEvent> events;

        Dictionary<string, DialogEvent> lookup;

        void Start()
        {
            lookup = new Dictionary<string, DialogEvent>();
            foreach (var e in events)
            {
                // Dictionary.Add throws on a duplicate id, so ids must be unique within the list.
                lookup.Add(e.id, e);
            }
        }



        public void Trigger(List<string> triggers)
        {

            foreach (var trigger in triggers)
            {
                // An unknown id logs a warning and is skipped; the remaining triggers still run.
                if (!lookup.ContainsKey(trigger))
                {
                    WSDebug.LogWarning("Failed looking up event: " + trigger + " from conversation");
                    continue;
                }

                lookup[trigger].uEvent.Invoke();

  

                if (lookup[trigger].objectPrefab)
                {

                    var child = Instantiate(lookup[trigger].objectPrefab);
                    if (lookup[trigger].interactWith)
                    {
                        // The player's current interaction is stopped before the delayed
                        // interaction with the new object is scheduled.
                        Dallalor.Player.Avatar.player0.StopInteraction(null, true);
                        StartCoroutine(DelayInteract(child, lookup[trigger].interactDelay));
                    }
                }
                // An empty receiver name skips the SendMessage step.
                if (lookup[trigger].nameOfMessageReceiver != "")
                {
                    var gameObject = GameObject.Find(lookup[trigger].nameOfMessageReceiver);
                    if (!gameObject)
                    {
                        Debug.LogError("Could not find Gameobject to message: " + lookup[trigger].nameOfMessageReceiver);
                    }
                    else
                    {
                        gameObject.SendMessage(lookup[trigger].message);
                    }
                }

                if (!string.IsNullOrEmpty(lookup[trigger].eventMessengerID))
                {
                    var objs = GameObject.FindObjectsOfType<EventMessenger>();
                    if (objs.Length == 0)
                    {
                        Debug.LogWarning("Couldn't find any event messengers to receive message call");
                        // The continue moves on to the next trigger; this is the last step for a
                        // trigger, so nothing else for it is skipped.
                        continue;
                    }
                    // Receiver ids are compared case-insensitively, and every matching messenger
                    // receives the event id.
                    objs = objs.Where(receiver => receiver.receiverID.ToLowerInvariant() == lookup[trigger].eventMessengerID.ToLowerInvariant()).ToArray();
                    if (objs.Length == 0)
                    {
                        Debug.LogWarning("Couldn't find any event messengers to receive message call from id");
                        continue;
                    }
                    foreach (var o in objs)
                    {
                        o.ReceiveMessage(lookup[trigger].messagedEventID);
                    }
                }
            }

        }


        private IEnumerator DelayInteract(GameObject with, float delay)
        {
            // The avatar is read before the wait, so the player object seen at trigger time is the
            // one that interacts.
            var avatar = Dallalor.Player.Avatar.player0;
            yield return new WaitForSeconds(delay);
            avatar.InteractWith(with);
        }
    }
}
