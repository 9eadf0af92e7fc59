/*
 * A collectible insect that equipment can hit. It also holds spawn rules and a size, in
 * millimetres, that is randomised within a range. When the base Hittable accepts a hit, the model
 * is hidden at once. A coroutine then waits 0.2 seconds, hands the object to the owning avatar,
 * records its Item guid in the progress tracker and destroys it. SetScale, ShowCollected and
 * InitAsPlaced are virtual hooks that subclasses refine.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using Dallalor.Player;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.World
{
	public class Insect : Hittable
	{
		public enum SpawnSurface { Airborne, Trunk, Ground }

		[SerializeField] private SettingsList progressTracker;
		[SerializeField] protected SkinnedMeshRenderer skinnedMeshRenderer;
		public Animator animator;
		[SerializeField] protected Transform scaleObject;
		[SerializeField] protected Transform shadowProjector;

		[Header("Spawning")]
		public SpawnSurface spawnSurface = SpawnSurface.Airborne;
		public GameLocationData.LocationType spawnLocationType;
		public bool spawnWhenRaining = false;
		public List<TimeOfDay> spawnTimes = new() { TimeOfDay.Morning, TimeOfDay.Lunch, TimeOfDay.Afternoon, TimeOfDay.Evening };
		public List<Season> seasons = new();
		[Range(0, 1)] public float spawnProbability = 1;

		[Header("Size")]
		[Tooltip("Size range for this insect species in mm")]
		public Vector2 sizeRangeMM = new(.5f, 1);
		[HideInInspector] public float size; // randomised when spawned
		public float meshScale
		{
			get
			{
				// The ratio of size to the top of the range. With a range of (0.5, 1) and a size
				// of 0.75, the scale is 0.75, and the largest possible size gives 1.
				return size / sizeRangeMM.y;
			}
		}

		[HideInInspector] public bool placedInsect = false;

		/// <summary>
		/// Toggles only the scaled child, so the root object and its components stay active.
		/// </summary>
		public bool visible { set { scaleObject.gameObject.SetActive(value); } }

		public virtual void SetScale()
		{
			size = Random.Range(sizeRangeMM.x, sizeRangeMM.y);
			scaleObject.localScale = new Vector3(meshScale, meshScale, meshScale);
		}

		public override bool Hit(GameObject equipment)
		{
			if (!base.Hit(equipment)) return false;

			// Finds the avatar through the owner recorded on the equipment's EquipmentBase.
			Avatar avatar = equipment.GetComponent<EquipmentBase>().owner.GetComponent<Avatar>();
			// The model disappears straight away, while the object itself lives on until the
			// coroutine destroys it.
			scaleObject.gameObject.SetActive(false);
			StartCoroutine(DelayCutscene(avatar));
			return true;
		}

		IEnumerator DelayCutscene(Avatar avatar)
		{
			yield return new WaitForSeconds(0.2f);

			avatar.Collect(gameObject);

			// Insects set up through InitAsPlaced do not count toward the caught statistic.
			if (!placedInsect)
				GameStats.IncrementStat("bugs_caught", 1);

			// Marks this item's guid as collected, using the Item component on the same object.
			progressTracker.Set(gameObject.GetComponent<Item>().guid, "true");
			Destroy(gameObject, 0.1f);
		}

		public virtual void ShowCollected() { }
		public virtual void InitAsPlaced() { }

	}
}
