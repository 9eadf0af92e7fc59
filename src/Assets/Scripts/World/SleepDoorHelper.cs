/*
 * Carries a location across a scene load. The object persists, and on LevelLoaded it points the
 * first Door found at doorLocation and destroys itself; when no location is set it stays alive.
 */
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.World
{
    public class SleepDoorHelper : MonoBehaviour
    {
        public GameLocationData doorLocation;

        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
        }

        public void LevelLoaded()
        {
            if (doorLocation == null)
            {
                return;
            }

            FindObjectOfType<Door>().location = doorLocation;
            Destroy(gameObject);
        }
    }
}
