/*
 * Opens and closes a shop on a schedule. Once the location reports loaded, it checks the world
 * hour every ten seconds against openHours. When the hour leaves every range, it closes the door,
 * turns off any lights and removes the object from the location's interactables. When the hour
 * enters a range, it reverses this. The open flag makes each change fire once per transition.
 */
using System.Collections;
using System.Collections.Generic;
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.World
{
    public class OpeningTimes : MonoBehaviour
    {
        [SerializeField] private WorldTime worldTime;
        /// <summary>
        /// Each entry is an hour range with x inclusive and y exclusive; (9, 17) is open from 9 up
        /// to, but not including, 17. Several ranges allow split hours.
        /// </summary>
        [SerializeField] private List<Vector2> openHours;
        [SerializeField] private Door door;
        [SerializeField] private LightOnOff lights;
        [SerializeField] private InteractableObject interactable;

        private bool open;
        public bool dontUpdate;

        private void Start()
        {
            if (enabled)
            {
                StartCoroutine(CheckHours());
            }
        }

        private IEnumerator CheckHours()
        {
            var wait = new WaitForSeconds(10.0f);
            var location = FindObjectOfType<GameLocation>();
            // Waits at frame ends until the location has finished loading.
            while (!location.loaded)
            {
                yield return new WaitForEndOfFrame();
            }

            var firstCheck = true;

            while (true)
            {
                // While dontUpdate is set the schedule is paused and nothing changes.
                if (dontUpdate)
                {
                    yield return wait;
                    continue;
                }


                bool foundHour = false;
                foreach (var range in openHours)
                {
                    if (worldTime.GetHour() >= range.x && worldTime.GetHour() < range.y)
                    {
                        foundHour = true;
                        break;
                    }
                }

                // firstCheck forces the closing path on the first check so a shop that is closed
                // starts closed. It is cleared only here, so a shop first found open keeps the
                // flag until its first closing.
                if ((open || firstCheck) && !foundHour)
                {
                    door.SetOpen(false, openHours);
                    if (lights)
                    {
                        lights.someoneHome = false;
                        lights.Off();
                    }

                    open = false;
                    firstCheck = false;
                    // The add and the remove happen only for objects that are listed among the
                    // scene's interactables.
                    if (!interactable.dontAddToSceneInteractables)
                    {
                        FindObjectOfType<GameLocation>().interactables.Remove(gameObject);
                    }
                }
                else if (foundHour && !open)
                {
                    door.SetOpen(true, null);
                    open = true;
                    if (lights)
                    {
                        lights.someoneHome = true;
                    }

                    if (!interactable.dontAddToSceneInteractables)
                    {
                        FindObjectOfType<GameLocation>().interactables.Add(gameObject);
                    }
                }

                yield return wait;
            }
        }
    }
}
