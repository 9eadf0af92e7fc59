/*
 * Moves the cutscene that NarrativeManager has active from inside a dialog. The only action it
 * accepts is "continue". The result is never set, not even on error.
 */
using System;
using System.Collections;
using Dallalor.Core;
using Dallalor.Quests;
using UnityEngine;

namespace Dallalor.Dialog
{
    public class DialogActionCutscene : DialogAction
    {
        private string action;
        
        public DialogActionCutscene(string action)
        {
            this.action = action;
        }

        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // This check runs before the action string is read, so with no active cutscene any
            // action, valid or not, only logs an error and ends.
            if (!NarrativeManager.instance.activeCutscene)
            {
                Debug.LogError("No active cutscene to continue");
                yield break;
            }
            switch (action)
            {
                case "continue":
                    NarrativeManager.instance.activeCutscene.Continue();
                    break;
                default:
                    // Any string other than "continue" throws here and stops the coroutine.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
