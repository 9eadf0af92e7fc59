/*
 * Fires a single named event on the DialogEvents component found on the talking villager or on one
 * of its children. If no such component exists, it logs an error and does nothing more.
 */
using System.Collections;
using System.Collections.Generic;
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Used to control miscellaneous events on villagers from a dialog.
    /// </summary>
    public class DialogActionEvent : DialogAction
    {
        private readonly string eventName;

        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // The search covers the villager's own GameObject as well as its children.
            DialogEvents events = dialog.villager.GetComponentInChildren<DialogEvents>();
            if (!events)
            {
                Debug.LogError("Trying to trigger dialog event action but no ConversationEvents script found!");
                yield break;
            }
            // Trigger takes a list of names, so the one stored name is wrapped in a list of one
            // element.
            events.Trigger(new List<string> {eventName});
        }

        public DialogActionEvent(string eventName)
        {
            this.eventName = eventName;
        }
    }
}
