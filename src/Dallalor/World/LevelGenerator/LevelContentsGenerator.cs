/*
 * Spawns large objects at scene locator points for the current location, and does so only when
 * this location's stored generation day is missing or older than the current playtime day.
 * Generate runs as a coroutine. It takes locator points not flagged for small items and skips any
 * point where LocationValid finds the area occupied. For each remaining point it picks an object,
 * either from a one-of-each queue or by weighted roll, then instantiates and unpacks it and waits
 * a frame. The day of the last run is kept in instanceSettings under the location name plus
 * "_generated", and that value both gates a run and is rewritten at its end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using SaveManager = Dallalor.Core.SaveManager;

namespace Dallalor.World.LevelGeneration
{
    public class LevelContentsGenerator : MonoBehaviour
    {
        [SerializeField]
        private SettingsList instanceSettings;

        [SerializeField]
        private WorldTime _worldTime;

        [SerializeField]
        private List<ObjectRange> largeObjects = null;
        [SerializeField]
        float largeObjectCastRadius;

        /// <summary>
        /// Returns false when a sphere of the given radius overlaps any collider in the inverse of
        /// the mask Globals gives for Ground. Colliders carrying AutoPickup or tagged
        /// LevelGenIgnore never block placement.
        /// </summary>
        bool LocationValid(Vector3 location, float radius)
        {
            Collider[] hitColliders = Physics.OverlapSphere(
                                                   location,
                                                   radius,
                                                   ~Globals.GetLayerMaskInt("Ground", true)
                                                );
            if (hitColliders.Where(hit =>
                !hit.gameObject.GetComponent<AutoPickup>() &&
                hit.gameObject.tag != "LevelGenIgnore"
            ).Any())
            {
                return false;
            }
            return true;
        }

        [SerializeField]
        bool debugNukeContents;
        [SerializeField]
        bool minimumOneOfEach;
        /// <summary>
        /// Must be started as a coroutine, since it yields once for each object it places.
        /// </summary>
        public IEnumerator Generate()
        {
            if (debugNukeContents && Application.isEditor)
            {
                foreach (Transform child in FindObjectOfType<GameLocation>().transform.Find("Contents"))
                {
                    Destroy(child.gameObject);
                }
            }

            GameLocation location = FindObjectOfType<GameLocation>();
            string generated = instanceSettings.Get(location.locationData.name + "_generated");
            // A stored "null" means this location was never generated. Otherwise the value must
            // parse as an int, and generation reruns only when that day is earlier than the
            // current one: stored 3 with current 4 regenerates, while stored 4 does not.
            if (generated == "null" || int.Parse(generated) < _worldTime.GetPlaytimeGameDays())
            {
                List<MapGeneratorLocator> ondGenBlanks = FindObjectsOfType<MapGeneratorLocator>().Where(point => point.smallItems == false).ToList();

                WaitForEndOfFrame wait = new WaitForEndOfFrame();

                List<GameObject> startingObjects = new List<GameObject>();
                if (minimumOneOfEach)
                {
                    List<ObjectRange> largeObjectsSortable = new List<ObjectRange>(largeObjects);
                    // With minimumOneOfEach, the first valid points each receive one distinct
                    // listed item, highest amount first, before any weighted rolls happen.
                    startingObjects = largeObjectsSortable.OrderByDescending(i => i.amount).Select(l => l.item).ToList();
                }

                ondGenBlanks.Shuffle();
                foreach (MapGeneratorLocator point in ondGenBlanks.ToList())
                {
                    if (LocationValid(point.transform.position, largeObjectCastRadius))
                    {
                        GameObject chosenObject = largeObjects[Random.Range(0, largeObjects.Count - 1)].item;
                        if (minimumOneOfEach && startingObjects.Count > 0)
                        {
                            chosenObject = startingObjects[0];
                            startingObjects.RemoveAt(0);
                        }
                        else
                        {
                            //weighted roll
                            float rand = Random.Range(0f, largeObjects.Sum(o => o.amount));
                            for (int i = 0; i < largeObjects.Count; i++)
                            {
                                if (rand < largeObjects[i].amount)
                                {
                                    chosenObject = largeObjects[i].item;
                                    break;
                                }
                                else
                                {
                                    rand -= largeObjects[i].amount;
                                }
                            }
                        }

                        //Instantiate
                        GameObject gameObject = Object.Instantiate(chosenObject, point.transform.position, Quaternion.Euler(0f, Random.Range(0, 350), 0f));

                        location.ItemPlaced(gameObject, true, false);

                        WPrefab wPrefab = gameObject.GetComponent<WPrefab>();
                        if (wPrefab)
                        {
                            wPrefab.Unpack();
                        }

                        // Spreads instantiation over frames; points that fail LocationValid
                        // consume no frame.
                        yield return wait;
                    }

                }
                // Written only after every point has been tried, so a run stopped midway leaves
                // the old day stored.
                instanceSettings.Set(location.locationData.name + "_generated", _worldTime.GetPlaytimeGameDays().ToString());
            }
        }
    }
}
