/*
 * Shows a confirmation panel when the player avatar enters this trigger and marks the avatar as
 * interacting with this object. Nothing happens while a building PlacerObject exists. Cancel hides
 * the panel, hides the cursor and ends the interaction. Confirm hides the cursor and travels to
 * the town location.
 */
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.UICore;
using UnityEngine;
using UnityEngine.EventSystems;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.World
{
    public class TrainStationPrompt : MonoBehaviour
    {
        [SerializeField] private GameObject confirmUI;
        [SerializeField] private GameObject cancelButton;
        [SerializeField] private GameLocationData townLocation;

        private void Awake()
        {
            confirmUI.SetActive(false);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.GetComponent<Avatar>())
            {
                // Disable when other UI is up
                if (FindObjectOfType<Building.PlacerObject>()) return;

                Avatar.player0.InteractWith(gameObject);

                confirmUI.SetActive(true);
                confirmUI.GetComponent<AppearAnimation>().Show();

                // Outside gamepad mode the cursor is shown and the cancel button gets UI focus, so
                // cancel is the default selection.
                if (!Globals.gamePadMode)
                {
                    Globals.gameCursor.visible = true;
                    FindObjectOfType<EventSystem>().SetSelectedGameObject(cancelButton);
                }
            }
        }

        public void Cancel()
        {
            confirmUI.SetActive(false);
            Globals.gameCursor.visible = false;
            Avatar.player0.StopAllInteraction();
        }

        public void Confirm()
        {
            Globals.gameCursor.visible = false;
            Globals.levelManager.GoToLocation(townLocation);
        }
    }
}
