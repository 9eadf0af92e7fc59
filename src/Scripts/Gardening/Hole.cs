/*
 * A hole is a planting spot that can yield items when dug, can be filled in, or can take one
 * plant. Dig makes one roll against chanceOfSpawning to drop every item from the configured drop
 * list, and in winter also drops the snowball prefab whatever the roll. Each dropped item starts
 * at the hole. If it has an AutoPickup, it animates toward a navmesh drop point, and it is
 * registered with the location either way. Planting in the hole or filling it destroys the hole.
 */
using FMODUnity;
using Dallalor.Core;
using Dallalor.Player;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Dallalor.Gardening
{
    public class Hole : PlantingArea
    {
        [RangeAttribute(0, 1)]
        [SerializeField] float chanceOfSpawning = 0.4f;
        [SerializeField] Equipment.ItemSpawner.ItemDrop itemSpawn;
        [SerializeField] GameObject spawnParticle;
        [SerializeField, EventRef] string spawnAudioEvent;
        [SerializeField] GameObject snowball = null;

        public void Dig()
        {
            List<GameObject> items = itemSpawn.GetItems();
            // One roll covers the whole list: with chanceOfSpawning 0.4, a roll of 0.35 drops all
            // items and 0.5 drops none; an empty list skips the roll.
            if (items.Any() && Random.Range(0f, 1f) <= chanceOfSpawning)
            {
                foreach (GameObject item in items)
                    SpawnItem(item);
            }

            // Checked independently of the roll, so a winter dig can drop the snowball even when
            // no other items dropped.
            if (FindObjectOfType<Core.GameManager>()._worldInfo.season == Season.Winter)
                SpawnItem(snowball);
        }

        void SpawnItem(GameObject item)
        {
            // The sound plays once per spawned item, so several drops play it several times.
            if (!string.IsNullOrEmpty(spawnAudioEvent))
                Globals.audioManager.PlaySound(spawnAudioEvent, transform.position, false);

            GameObject instance = Instantiate(item);
            instance.transform.position = transform.position;
            // The drop target comes from Globals.GetDropOnNavMeshPos, not from GetNavMeshLocation
            // below.
            Vector3 targetPos = Globals.GetDropOnNavMeshPos(transform.position);
            AutoPickup pickupComp = instance.GetComponent<AutoPickup>();
            if (pickupComp)
            {
                pickupComp.targetLocation = targetPos; // gets dropped far away if navmesh unreachable
                pickupComp.startLocation = transform.position;
                pickupComp.StartAnimation();
            }
            
            if (spawnParticle)
            {
                GameObject particle = Instantiate(spawnParticle);
                // Parented with worldPositionStays false, so the particle sits on the item and
                // follows it while it animates.
                particle.transform.SetParent(instance.transform, false);
                particle.transform.localPosition = Vector3.zero;
                Destroy(particle, 2f);
            }

            FindObjectOfType<GameLocation>().ItemPlaced(instance);
        }

        /// <summary>
        /// Samples with radius 4, growing by 1 after each failed attempt up to 23 across 20 tries,
        /// and returns the input point if none succeeds.
        /// </summary>
        Vector3 GetNavMeshLocation(Vector3 location)
        {
            int attempts = 0;
            NavMeshHit hit;
            float dist = 4;
            while (attempts < 20)
            {
                if (NavMesh.SamplePosition(location, out hit, dist, NavMesh.AllAreas))
                    return hit.position;
                attempts++;
                dist += 1f;
            }

            ///no closer navmesh, just drop where it is
            return location;
        }

        public void Fill()
        {
            Destroy(gameObject);
        }

        /// <summary>
        /// Adds no rule beyond the base class check.
        /// </summary>
        public override bool CanPlant(Seed seed)
        {
            if (!base.CanPlant(seed))
                return false;

            return true;
        }

        public override bool Plant(GameObject plant)
        {
            // The plant gets a random whole-degree yaw from 0 to 359, since the int overload of
            // Random.Range excludes the maximum.
            GameObject instance = Instantiate(plant, transform.position, Quaternion.Euler(0, Random.Range(0, 360), 0));
            GameLocation gameLocation = FindObjectOfType<GameLocation>();
            instance.GetComponent<Plantable>().Plant(0);
            gameLocation.ItemPlaced(instance);

            // The hole is consumed once something is planted in it.
            Destroy(gameObject);
            return true;
        }
    }
}
