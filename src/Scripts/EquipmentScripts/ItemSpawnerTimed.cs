/*
 * Spawns items from an item drop around this object at most once per played game day, and only
 * after the scene's GameLocation reports it has loaded. The day of the last spawn is stored in
 * instance settings under the object's name with spaces removed plus "_spawndate". When a
 * SpawnedItemContainer is linked, spawned items are parented under it. Its child count then caps
 * how many more can appear, so uncollected items block new ones. The container relinks to its
 * spawner on load through a spawner name saved in its own ItemSettings.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Dallalor.Core;
using Dallalor.Core.DataObjects;

namespace Dallalor.Equipment
{
    /// <summary>
    /// Spawns random objects at most once per game day
    /// around the object it is attached to
    /// </summary>
    public class ItemSpawnerTimed : MonoBehaviour
    {
        [SerializeField]
        private ItemSpawner.ItemDrop items;
        [SerializeField]
        private WorldTime worldTime;
        [SerializeField]
        private SettingsList instanceSettings;

        [SerializeField]
        private float radius;
        [SerializeField]
        private Vector3 rotationMulitplier;
        [SerializeField]
        private int maxSpawnCount = 2;

        /// <summary>
        /// This is the settings key prefix, so two spawners whose names match once spaces are
        /// removed share one spawn date.
        /// </summary>
        private string myName;


        [SerializeField]
        private SpawnedItemContainer container;

        private void Start()
        {
            myName = gameObject.name.Replace(" ", "");
            StartCoroutine(WaitForLevelLoaded());
        }

        /// <summary>
        /// The loop polls once per end of frame until the location is loaded, because spawning
        /// places items through that location.
        /// </summary>
        IEnumerator WaitForLevelLoaded()
        {
            GameLocation location = FindObjectOfType<GameLocation>();
            while (!location.loaded)
            {
                yield return new WaitForEndOfFrame();
            }
            //only spawn items once per day
            if (instanceSettings.Get(myName + "_spawndate") != worldTime.GetPlaytimeGameDays().ToString())
            {
                // Any stored value other than the current played-day count triggers a spawn, which
                // includes a spawner that has never run.
                SpawnItems();
            }
        }

        private void SpawnItems()
        {
            int spawnCount = maxSpawnCount;
            //If we have a container connected, max spawn count is the space available
            //in the container

            //only happens if already spawned item are present
            if (container && container.Count() >= maxSpawnCount)
            {
                // Returning here skips saving the date, so a full container is rechecked on the
                // next load rather than waiting for the next day.
                return;
            }
            if (container)
            {
                // For example, a maxSpawnCount of 2 with 1 child already in the container spawns
                // only 1 item.
                spawnCount = maxSpawnCount - container.Count();
            }

            GameLocation location = FindObjectOfType<GameLocation>();
            // Spawning stops when the allowance reaches zero, or earlier if GetItems returns fewer
            // objects.
            foreach (GameObject go in items.GetItems())
            {
                GameObject newItem = Instantiate(go);
                Vector2 randPos = Random.insideUnitCircle;
                // The item is offset by a random point inside a circle of `radius` on the
                // horizontal plane, keeping the spawner's height.
                newItem.transform.position = transform.position + new Vector3(randPos.x * radius, 0, randPos.y * radius);
                //make sure they're on land
                NavMeshHit hit;
                // This snaps the item to the nearest navmesh point within 2 units, and if none is
                // found it keeps the random position.
                if (NavMesh.SamplePosition(newItem.transform.position, out hit, 2.0f, NavMesh.AllAreas))
                {
                    newItem.transform.position = hit.position;
                }

                //Apply random rotation, user should dictate multipliers for x,y, and z
                Vector3 randRot = new Vector3(Random.Range(0, 360) * rotationMulitplier.x, Random.Range(0, 360) * rotationMulitplier.y, Random.Range(0, 360) * rotationMulitplier.z);
                // Each axis gets an integer angle from 0 to 359 scaled by its multiplier, so a
                // zero multiplier leaves that axis unrotated.
                newItem.transform.eulerAngles = randRot;
                //Tell the world the object has spawned.
                location.ItemPlaced(newItem, true, false);

                if (container)
                {
                    container.ItemSpawned(newItem, this);
                }

                --spawnCount;
                if (spawnCount == 0)
                {
                    break;
                }
            }
            //Save the day so that we avoid a double spawn
            instanceSettings.Set(myName + "_spawndate", worldTime.GetPlaytimeGameDays().ToString());
        }

        public void RegisterContainer(SpawnedItemContainer container)
        {
            this.container = container;
        }
    }

    public class SpawnedItemContainer : MonoBehaviour
    {
        ItemSettings settings;
        ItemSpawnerTimed spawner;

        public void Loaded()
        {
            settings = GetComponent<ItemSettings>();
            string spawnerName = settings.Get("linked_spawner");
            if (spawnerName != null)
            {
                GameObject spawnerObj = GameObject.Find(spawnerName);
                if (spawnerObj)
                {
                    spawner = spawnerObj.GetComponent<ItemSpawnerTimed>();
                    // This linking lets the spawner count this container's children before its
                    // next spawn.
                    spawner.RegisterContainer(this);
                }
                else
                {
                    Debug.LogError("Couldn't find spawner with name: " + spawnerName + " to connect Container too", gameObject);
                }
            }
        }

        /// <summary>
        /// Only the first spawner is kept. The item is parented with its world position preserved,
        /// and the spawner's name is saved so that Loaded can relink after a reload.
        /// </summary>
        public void ItemSpawned(GameObject newItem, ItemSpawnerTimed spawner)
        {
            if(this.spawner == null)
            {
                this.spawner = spawner;
            }

            newItem.transform.SetParent(transform, true);
            settings.Set("linked_spawner", this.spawner.name);
        }

        /// <summary>
        /// This counts every child transform, not just spawned items.
        /// </summary>
        public int Count()
        {
            return transform.childCount;
        }
    }
}
