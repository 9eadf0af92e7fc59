/*
 * A door into another game location, with an open flag and optional opening hours. TryOpen returns
 * the flag, and when the door is closed it shows the player a thought with the translated closed
 * text and each open span as HH:MM-HH:MM. Enter sends the level manager to the stored location.
 */
using System.Collections.Generic;
using System.Linq;
using Dallalor.Core;
using Dallalor.Player;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.World
{
    public class Door : MonoBehaviour
    {
        public GameLocationData location;
        public Transform exitTransform;
        public bool dontShowName;
        [HideInInspector] public bool open = true;

        private List<Vector2> openHours;

        public void SetOpen(bool open, List<Vector2> openHours)
        {
            this.open = open;
            this.openHours = openHours;
        }

        public bool TryOpen()
        {
            if (!open)
            {
                // With no hours set, the message is just the closed text and a trailing space.
                string hours = openHours == null ? "" : string.Join(", ", openHours.Select(h => HourText(h.x) + "-" + HourText(h.y)));
                Avatar.player0.hud.ShowThought(UI_HUDMessages.ThoughtType.Generic, gameObject, Loc.Translate("door_closed") + " " + hours);
            }
            return open;
        }

        public void Enter()
        {
            Globals.levelManager.GoToLocation(location);
        }

        private static string HourText(float hour)
        {
            // The fraction of an hour becomes minutes: 8.25 gives "08:15" and 17.5 gives "17:30".
            return Mathf.FloorToInt(hour).ToString("00") + ":" + Mathf.RoundToInt(hour % 1 * 60).ToString("00");
        }
    }
}
