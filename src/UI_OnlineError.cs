/*
 * Error popup that hides itself on creation. Show sets the text, plays the appear animation and
 * shows the cursor outside gamepad mode. Confirm ends the player's interaction with the popup,
 * then either travels to the exit location or destroys the popup.
 */
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.UICore;
using TMPro;
using UnityEngine;

namespace Dallalor.Online
{
    public class UI_OnlineError : MonoBehaviour
    {
        private bool quitOnOK;
        [SerializeField] private TextMeshProUGUI messageText;
        [SerializeField] private GameLocationData exitLocation;

        private void Awake()
        {
            gameObject.SetActive(false);
        }
        
        public void Show(string message, bool quitOnOK)
        {
            this.quitOnOK = quitOnOK;
            messageText.text = message;
            gameObject.SetActive(true);
            GetComponent<AppearAnimation>().Show();
            if (!Globals.gamePadMode)
                Globals.gameCursor.visible = true;
        }

        public void Confirm()
        {
            // With quitOnOK set, the popup is not destroyed here and the level manager moves to
            // exitLocation.
            if (quitOnOK)
            {
                Avatar.player0.StopInteraction(gameObject, true);
                Globals.levelManager.GoToLocation(exitLocation);
            }
            else
            {
                Avatar.player0.StopInteraction(gameObject, true);
                Destroy(gameObject);
            }
            
        }
    }
}
