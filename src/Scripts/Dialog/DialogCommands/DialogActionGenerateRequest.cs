/*
 * Asks the request manager to create a new request for the talking villager's data, then reports
 * success.
 */
using System.Collections;
using Dallalor.Character;
using UnityEngine;

namespace Dallalor.Dialog
{
    public class DialogActionGenerateRequest : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            point.manager.requestManager.GenerateRequest(dialog.villager.villagerData);
            result = Result.succeeded;
            yield break;
        }
    }
}
