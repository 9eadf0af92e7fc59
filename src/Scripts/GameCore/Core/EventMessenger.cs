/*
 * Runs inspector-assigned UnityEvents when a message id arrives: ReceiveMessage compares the id
 * with each entry's message and invokes the event of every entry that matches.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace Dallalor.Core
{
    public class EventMessenger : MonoBehaviour
    {
        [System.Serializable]
        public class MessageEvent
        {
            public string message;
            public UnityEvent unityEvent;
        }

        public string receiverID;

        [SerializeField]
        private List<MessageEvent> events;

        public void ReceiveMessage(string id)
        {
            // Case is ignored because both sides are lowered invariantly, so "OpenDoor" matches
            // "opendoor". Matching entries fire in list order, and when nothing matches nothing is
            // invoked.
            IEnumerable<MessageEvent> relevantEvents = events.Where(e => e.message.ToLowerInvariant() == id.ToLowerInvariant());
            if (!relevantEvents.Any())
            {
                return;
            }

            foreach (MessageEvent messageEvent in relevantEvents)
            {
                messageEvent.unityEvent.Invoke();
            }
        }
    }
}
