/*
 * Runs dialog actions as coroutines at a dialog point and uses the outcome to choose the next
 * point. Each Perform writes `result`, and GetNextPoint reads it afterwards to look up
 * `resultPoints`, so it has to be called only once Perform has finished. The base action just
 * fails. The subclasses end the conversation, copy a request onto the dialog UI, or accept the
 * villager's current request.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.UI;
using Dallalor.Player;

namespace Dallalor.Dialog
{
    public class DialogAction
    {
        /// <summary>
        /// The ordinal order matters because GetNextPoint compares against `succeeded`.
        /// `incomplete`, `cancelled` and `failed`, plus `fail_time` and `fail_item`, count as
        /// failures, and every other value counts as a success.
        /// </summary>
        public enum Result
        {
            incomplete,
            cancelled,
            failed,
            succeeded,
            fail_time,
            fail_item,
            rewarded,
            special_reward,
            placement,
            placement_outdoors
        }

        public Result result;

        public virtual IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // The base action sets `failed` and then waits one frame before the coroutine ends.
            result = Result.failed;
            yield return null;
        }

        /// <summary>
        /// An exact key wins first; otherwise the result falls back to the generic `failed` or
        /// `succeeded` entry. For example, `fail_item` (ordinal 5) with only `failed` and
        /// `succeeded` keys returns the `failed` point despite being above 3, and `rewarded` with
        /// no entry of its own returns the `succeeded` point.
        /// </summary>
        public DialogPoint GetNextPoint()
        {
            if(resultPoints.ContainsKey(result))
            {
                return resultPoints[result];
            }
            if(((int)result < (int)Result.succeeded || result == Result.fail_time || result == Result.fail_item) && resultPoints.ContainsKey(Result.failed))
            {
                return resultPoints[Result.failed];
            }
            else if ((int)result >= (int)Result.succeeded && result != Result.fail_time && result != Result.fail_item && resultPoints.ContainsKey(Result.succeeded))
            {
                return resultPoints[Result.succeeded];
            }
            else
            {
                // A null return means no exact entry and no matching fallback entry were
                // configured.
                return null;
            }
        }

        public Dictionary<string, string> resultPointStrings = new Dictionary<string, string>();
        public Dictionary<Result, DialogPoint> resultPoints = new Dictionary<Result, DialogPoint>();
    }





    public class DialogActionEndConversation : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // The coroutine ends on `yield break` without waiting a frame, so the success result
            // is readable immediately.
            dialog.FinishConversation();
            result = Result.succeeded;
            yield break;
        }
    }





    public class DialogActionSetDialogRequest : DialogAction
    {
        Request request;
        bool grabFromVillager = false;

        /// <summary>
        /// Each request is copied through its type's copy constructor so that the action holds its
        /// own instance. A request of none of the listed types leaves `request` null, and Perform
        /// then assigns null to the dialog.
        /// </summary>
        public DialogActionSetDialogRequest(Request request)
        {
            if (request is RequestItem)
            {
                this.request = new RequestItem(request as RequestItem);
            }
            if (request is RequestItemMultiple)
            {
                this.request = new RequestItemMultiple(request as RequestItemMultiple);
            }
            if (request is RequestDelivery)
            {
                this.request = new RequestDelivery(request as RequestDelivery);
            }
            if (request is RequestCreation)
            {
                this.request = new RequestCreation(request as RequestCreation);
            }
            if (request is RequestDecorate)
            {
                this.request = new RequestDecorate(request as RequestDecorate);
            }
            if (request is RequestWeedPull)
            {
                this.request = new RequestWeedPull(request as RequestWeedPull);
            }
        }

        /// <summary>
        /// With this constructor, the villager's request is read and copied at Perform time instead
        /// of at construction time.
        /// </summary>
        public DialogActionSetDialogRequest()
        {
            grabFromVillager = true;
        }

        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            if (!grabFromVillager)
            {
                dialog.dialogRequest = request;
            }
            else
            {
                Request villagerRequest = dialog.villager.villagerData.request;
                if (villagerRequest == null)
                {
                    // This exits without setting `result`, which then keeps its earlier value
                    // (initially `incomplete`, the enum default), so GetNextPoint follows a
                    // failure path.
                    WSDebug.LogWarning("Trying to assign a request to a dialog point but villager has none: " + dialog.villager.villagerData.name + " point id: " + point.id, null);
                    yield break;
                }
                if (villagerRequest is RequestItem)
                {
                    dialog.dialogRequest = new RequestItem(villagerRequest as RequestItem);
                }
                if (villagerRequest is RequestItemMultiple)
                {
                    dialog.dialogRequest = new RequestItemMultiple(villagerRequest as RequestItemMultiple);
                }
                if (villagerRequest is RequestDelivery)
                {
                    dialog.dialogRequest = new RequestDelivery(villagerRequest as RequestDelivery);
                }
                if (villagerRequest is RequestCreation)
                {
                    dialog.dialogRequest = new RequestCreation(villagerRequest as RequestCreation);
                }
                if (villagerRequest is RequestDecorate)
                {
                    dialog.dialogRequest = new RequestDecorate(villagerRequest as RequestDecorate);
                }
                if (villagerRequest is RequestWeedPull)
                {
                    dialog.dialogRequest = new RequestWeedPull(villagerRequest as RequestWeedPull);
                }
            }
            result = Result.succeeded;
        }
    }

    public class DialogActionRequestAccept : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // Delivery requests first hand the player the item to be delivered, and every request
            // is then registered with the request manager.
            Request villagerRequest = dialog.villager.villagerData.request;
            if (villagerRequest is RequestDelivery)
            {
                //If no room, then we can't do the delivery, so it fails.
                if (!dialog.avatar.inventory.HasSpace((villagerRequest as RequestDelivery).itemGuid))
                {
                    // This fails before RequestAccepted, so a delivery the player can't carry is
                    // never stored as active.
                    result = Result.failed;
                    yield break;
                }
                dialog.avatar.inventory.Add((villagerRequest as RequestDelivery).itemGuid);
            }
            //Store the request in our active requests
            point.manager.requestManager.RequestAccepted(villagerRequest);
            result = Result.succeeded;
        }
    }
}
