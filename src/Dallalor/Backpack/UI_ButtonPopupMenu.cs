/*
 * Relays a click, through Clicked, to whatever listeners clickEvent holds.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Dallalor.Backpack
{
	public class UI_ButtonPopupMenu : MonoBehaviour
	{
		public void Clicked()
		{
			this.clickEvent.Invoke();
		}

		public UnityEvent clickEvent;
	}
}
