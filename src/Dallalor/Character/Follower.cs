/*
 * Keeps a persistent object that, after a delay, spawns or finds the matching villager beside the
 * player and keeps it walking after them. Follow must run first to record the VillagerData.
 * StartFollowing then runs a delayed spawn coroutine, which hands off to a quarter-second polling
 * loop. Stop ends that loop and destroys this object.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Dallalor.Character
{
	public class Follower : MonoBehaviour
	{
		[SerializeField]
		private GameObject villagerBasePrefab;

		[HideInInspector]
		public VillagerData villager;

        private Villager spawnedVillager;

		Coroutine followRoutine;

        private void Awake()
        {
            // Survives scene loads, so the VillagerData recorded by Follow outlives the scene it
            // was set in.
            DontDestroyOnLoad(this.gameObject);
        }

        public void Follow(Villager villager)
		{
			this.villager = villager.villagerData;
			this.name = "Follower:" + villager.villagerData.name;
		}

		public void StartFollowing(bool indoors = false)
		{
			// Indoors the call does nothing: no villager is spawned and no follow loop starts.
			if (indoors)
				return;

			StartCoroutine(DelayVillagerSpawn());
		}

		public void Stop()
		{
			if (followRoutine != null) StopCoroutine(followRoutine);
			Destroy(gameObject);
		}

		IEnumerator DelayVillagerSpawn()
		{
			yield return new WaitForSeconds(1f);
			WaitForEndOfFrame wait = new();

			while (!Player.Avatar.player0.gameObject)
				yield return wait;

			Dallalor.Core.GameLocation gameLocation = FindObjectOfType<Dallalor.Core.GameLocation>();
            GameObject spawnVillager = gameLocation.SpawnVillager(villagerBasePrefab, villager, Dallalor.Player.Avatar.player0.transform.position, false);
			if (!spawnVillager)
			{
				// If SpawnVillager returns nothing, the villager already in spawnedVillagers whose
				// key matches the name case-insensitively is used. At least one match must exist,
				// since [0] on an empty list throws.
				spawnVillager = gameLocation.spawnedVillagers.Where(vil => vil.Key.ToLowerInvariant() == villager.name.ToLowerInvariant()).ToList()[0].Value;
			}

			spawnedVillager = spawnVillager.GetComponent<Villager>();
            spawnedVillager.Follow(Player.Avatar.player0.gameObject);
            followRoutine = StartCoroutine(ContinueFollow());
		}

		IEnumerator ContinueFollow()
		{
			var wait = new WaitForSeconds(0.25f);
			Animator animator = spawnedVillager.animator;
            while (true)
			{
                yield return wait;
                if (!spawnedVillager)
                {
                    yield break;
                }

                if (animator.GetAIStateBehaviour() as BehaviourStateAIIdle)
                {
                    // Only an idle villager more than 2 units from the player gets a new follow
                    // order, so one already walking is not interrupted.
                    if (Vector3.Distance(spawnedVillager.transform.position, Player.Avatar.player0.transform.position) > 2f)
                    {
                        spawnedVillager.Follow(Player.Avatar.player0.gameObject);
                    }
                }
            }
        }
	}
}
