using System.Collections;
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.Dialog
{
	public class DialogActionCompleteRequest : DialogAction
	{
		private readonly Request request;

		public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
		{
			// Handle different request behaviours: Some complete on Activate, while others need the player to collect stuff.
			if (request is RequestDecorate || request is RequestWeedPull)
			{
				// These requests complete on talking, with no item handed over. The popup is shown
				// whatever the result.
				result = point.manager.requestManager.Complete(request, dialog.villager, dialog.avatar);
				dialog.ShowRequestPopup();
				yield break;
			}
			// Creation requests that are already placed complete the same way, without asking for
			// the item again.
			if (request is RequestCreation && request.status == RequestStatus.PlacementComplete)
			{
				result = point.manager.requestManager.Complete(request, dialog.villager, dialog.avatar);
				dialog.ShowRequestPopup();
				yield break;
			}

			var singleRequest = request as RequestItem;
			var mutliRequest = request as RequestItemMultiple;

			// GiveItem fills received with what the player handed over. An empty list means
			// nothing was given.
			var received = new List<ObjectAmount>();
			var taken = new List<ObjectAmount>();
			if (singleRequest != null)
			{
                yield return dialog.avatar.GiveItem(new StringInt(singleRequest.itemGuid, singleRequest.amount), received);
			}
			else if (mutliRequest != null)
			{
				// A multiple request holding one item behaves like a plain item request.
				if (mutliRequest.items.Count == 1)
				{
					yield return dialog.avatar.GiveItem(new StringInt(mutliRequest.items[0].key, mutliRequest.items[0].value), received);
				}
				else
				{	
					for (int i = 1; i < mutliRequest.items.Count; ++i)
					{
						yield return dialog.avatar.GiveItem(new StringInt(mutliRequest.items[i].key, mutliRequest.items[i].value), received);
						// Failed to get this item, so abort
						if (received.Count == 0)
						{
							result = Result.cancelled;
							break;
						}
						// Store the taken item in case we need to give it back.
                        taken = new List<ObjectAmount>(received);
					}
				}
			}
			else
			{
				// Creation
				if (request is RequestCreation creationRequest)
				{
					// A blueprint ID takes priority; without one, any item of the maker category
					// is asked for.
					if (!string.IsNullOrEmpty(creationRequest.blueprintID))
					{
						yield return dialog.avatar.GiveItemFromBlueprint(creationRequest.blueprintID, received);
					}
					else
					{
						yield return dialog.avatar.GiveItem(creationRequest.makerCategory, received);
					}
				}
			}
			// Failed to give the right item, so end.
			if (received.Count == 0)
			{
				result = Result.cancelled;
				// Give the taken item back, if we have subrequests
				foreach (ObjectAmount re in taken)
				{
					dialog.avatar.inventory.Add(re.item, re.amount);
				}
			}
			else
			{
				if (request is RequestCreation)
				{
					// Creation requests complete against the first item given rather than against
					// the villager.
					result = point.manager.requestManager.Complete(request, received[0].item);
					// We got a placable item so put it back in the inventory
					if (result == Result.placement || result == Result.placement_outdoors || result == Result.fail_item || result == Result.fail_time)
					{
						dialog.avatar.inventory.Add(received[0].item);
					}
				}
				else if (mutliRequest != null)
				{
					if (mutliRequest.items.Count == 1)
					{
						result = point.manager.requestManager.Complete(request, dialog.villager, dialog.avatar);
					}
					else
					{
						// If we got all the subrequests, complete the main request
						if (taken.Count == mutliRequest.items.Count - 1)
						{
							result = point.manager.requestManager.Complete(request, dialog.villager, dialog.avatar);
						}
						else if (taken.Count < mutliRequest.items.Count - 1)
						{
							foreach (ObjectAmount re in taken)
							{
								dialog.avatar.inventory.Add(re.item, re.amount);
							}
						}
					}
				}
				else
				{
					result = point.manager.requestManager.Complete(request, dialog.villager, dialog.avatar);
				}

				// The popup appears only for success results. Placement and failure results leave
				// it closed.
				if (result == Result.rewarded || result == Result.special_reward || result == Result.succeeded)
				{
					dialog.ShowRequestPopup();
				}
			}

		}

		public DialogActionCompleteRequest(Request request)
		{
			this.request = request;
		}
	}
}
