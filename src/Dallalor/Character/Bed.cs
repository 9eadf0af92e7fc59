/*
 * Sleeping moves world time to the next day and lets the current location handle sleep. A bed
 * marked izakayaBed works only while the player_home setting is "izakaya"; otherwise the player's
 * interactions are simply stopped.
 */
using Dallalor.Core;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Character
{
    public class Bed : MonoBehaviour
    {
        [HideInInspector]
        public bool izakayaBed;

        [SerializeField]
        private WorldTime worldTime;

        public void Sleep()
        {
            if (izakayaBed && Globals.instanceSettings.Get("player_home") != "izakaya")
            {
                Avatar.player0.StopAllInteraction();
                return;
            }

            worldTime.NextDay(true);
            FindObjectOfType<GameLocation>().Sleep();
        }
    }
}
