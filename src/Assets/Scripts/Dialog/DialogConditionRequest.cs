/*
 * Dialog condition that compares the status of the villager's current request with a RequestStatus
 * parsed case-insensitively from the constructor string.
 */
using Dallalor.Player;
using Dallalor.Character;
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.Dialog
{
	public class DialogConditionRequest : DialogCondition
	{
		private RequestStatus _status;

		public DialogConditionRequest(string statusCheck)
		{
			// Enum.Parse throws on an unknown name, so a bad status string fails at construction.
			_status = (RequestStatus)System.Enum.Parse(typeof(RequestStatus), statusCheck, true);
		}

		public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
		{
			// Check if there's a request available from this villager
			var status = RequestStatus.None;
			var request = villager.villagerData.request;

			// A villager with no request counts as None, so a None check passes for them.
			if (request != null)
				status = request.status;

			return invert ? status != _status : status == _status;
		}
	}
}
