/*
 * A response button in a talk dialog. Init sets its label and stores the owning DialogUI. A click
 * runs the base button behaviour, then passes this button's GameObject to the parent as the chosen
 * response.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using TMPro;
using Dallalor.Core;
using Dallalor.UI;
using Dallalor.UICore;
using Rewired;
using Dallalor.Player;

namespace Dallalor.Dialog
{
	public class DialogUIResponse : UI_Button
	{
		DialogUI parent;
		/// <summary>
		/// Hides the base member and fetches the RectTransform again on every access.
		/// </summary>
		public new RectTransform rect => gameObject.GetComponent<RectTransform>();

		public void Init(string text, DialogUI parent)
		{
			SetText(text);

			this.parent = parent;
		}

		public override void Clicked(BaseEventData data)
		{
			base.Clicked(data);
			// Init must run before a click, because parent is only set there.
			parent.ChooseResponse(gameObject);
		}
	}
}
