/*
 * Hands this screen to player0's InteractWith on start; Quit exits the application.
 */
using Dallalor.Player;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.UI
{
	public class BetaEndScreen : MonoBehaviour
	{
		private void Start()
		{
			Avatar.player0.InteractWith(gameObject);
		}

		public void Quit()
		{
			Application.Quit();
		}
	}
}
