/*
 * Marks in the talking villager's save data that the intro item was requested, then reports
 * success.
 */
using System.Collections;
using Dallalor.Character;
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Dialog
{
    public class DialogActionSetIntroItemRequested : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            dialog.villager.villagerData.status.saveData.hasRequestedIntroItem = true;
            result = Result.succeeded;
            yield break;
        }
    }
}
