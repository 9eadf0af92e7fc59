/*
 * Runs a world pickup for an inventory item. Spawn or the inspector sets which item and how many,
 * and Spawn flies the object along an arc to a drop point on the nav mesh. Item and amount are
 * written to ItemSettings, and SettingsLoaded reads them back. When an Avatar enters the trigger,
 * the pickup registers with it, waits a frame and checks inventory space; if there is room, PickUp
 * shrinks the object toward the avatar and adds the item. Space is checked again before and after
 * that flight, and on failure the object is restored and its collider re-enabled.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.World;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Dallalor.Player
{
	public class AutoPickup : MonoBehaviour
	{
		/// <summary>
		/// Evaluated at progress 0 to 1 and added to the interpolated height, so it shapes the arc
		/// above the straight path from start to target.
		/// </summary>
		[SerializeField]
		private AnimationCurve heightAnimCurve;

		[SerializeField]
		private float animationDuration = 1f;

		[HideInInspector]
		public Vector3 targetLocation;

		[HideInInspector]
		public Vector3 startLocation;

		[Header("Sound")]
		[SerializeField, FMODUnity.EventRef]
		private string SFX_pickup;

		[SerializeField, FMODUnity.EventRef]
		private string SFX_bounce;

		/// <summary>
		/// Fractions of animationDuration at which a bounce sound plays; they must be ascending,
		/// since Animate only ever tests the next entry after currentBounce.
		/// </summary>
		private List<float> bounceTimes = new List<float>
	{
		0.6f,
		0.85f
	};

		/// <summary>
		/// Index of the last bounce already played; -1 means none yet, so the first test is against
		/// bounceTimes[0].
		/// </summary>
		private int currentBounce = -1;

		[Header("Proxy Settings")]
		public GameObject attachedObject;

		/// <summary>
		/// Units added to the inventory on pickup; stored in the settings as an invariant-culture
		/// string under "item_amount".
		/// </summary>
		[SerializeField]
		private int amount = 1;

		[SerializeField]
		private MeshRenderer spriteRenderer;

		private AudioManager audioManager;

		private ItemSettings _settings;

		/// <summary>
		/// Set once a pickup has started, so a second trigger entry does not start another one;
		/// cleared whenever PickUp gives up.
		/// </summary>
		private bool pickedUp;

		private void Awake()
		{
			audioManager = UnityEngine.Object.FindObjectOfType<AudioManager>();
			_settings = GetComponent<ItemSettings>();
		}

		/// <summary>
		/// Only acts when attachedObject was assigned beforehand, copying its guid and the amount
		/// into the settings so they can be restored later.
		/// </summary>
		private void Start()
		{
			if (attachedObject != null)
			{
				ContentManager contentManager = UnityEngine.Object.FindObjectOfType<ContentManager>();
				if (spriteRenderer)
				{
					spriteRenderer.material.SetTexture("_MainTex", contentManager.GetThumbnail(attachedObject));
				}
				_settings.SetComponentSetting(this, "item", attachedObject.GetComponent<Dallalor.Core.DataObjects.Item>().guid);
				_settings.SetComponentSetting(this, "item_amount", amount.ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// Reverse of what Start and Spawn write: looks up the item by stored guid and parses the
		/// amount, which fails if the stored value is not an integer.
		/// </summary>
		public void SettingsLoaded()
		{
			ContentManager contentManager = UnityEngine.Object.FindObjectOfType<ContentManager>();
			attachedObject = contentManager.Search(_settings.GetComponentSetting(this, "item"));
			amount = int.Parse(_settings.GetComponentSetting(this, "item_amount"));
			spriteRenderer.material.SetTexture("_MainTex", contentManager.GetThumbnail(attachedObject));
		}

		private System.Collections.IEnumerator Animate()
		{
			Collider collider = GetComponent<Collider>();
			// The collider stays off during the flight so the item cannot be picked up in mid-air.
			collider.enabled = false;
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			float t = 0f;
			float p = 0f;
			// Scale starts at zero and reaches full size at progress 0.4; at p = 0.2 the scale is
			// 0.5.
			base.transform.localScale = new Vector3(0f, 0f, 0f);
			while (t < animationDuration)
			{
				// With duration 1 and bounce times 0.6 and 0.85, the first bounce sound plays on
				// the first frame where t reaches 0.6, and the second at 0.85.
				if (t / animationDuration < 1f && currentBounce + 1 < bounceTimes.Count && t / animationDuration >= bounceTimes[currentBounce + 1])
				{
					currentBounce++;
					if (SFX_bounce != null && SFX_bounce != "")
					{
						audioManager.PlaySound(SFX_bounce, base.gameObject, true);
					}
				}
				base.transform.localScale = new Vector3(Mathf.Clamp01(p / 0.4f), Mathf.Clamp01(p / 0.4f), Mathf.Clamp01(p / 0.4f));
				base.transform.position = new Vector3(Mathf.Lerp(startLocation.x, targetLocation.x, p), Mathf.Lerp(startLocation.y, targetLocation.y, p) + heightAnimCurve.Evaluate(p), Mathf.Lerp(startLocation.z, targetLocation.z, p));
				// p is updated after position and scale have been set, so they lag one frame
				// behind and never reach p = 1 inside the loop; the snap after the loop sets the
				// final position.
				p = t / animationDuration;
				// Re-enables pickup just before landing, at 95 percent of the duration.
				if (p >= 0.95)
				{
					collider.enabled = true;
				}
				t += Time.deltaTime;
				yield return wait;
			}
			base.transform.position = targetLocation;
			collider.enabled = true;
		}

		public void StartAnimation()
		{
			StartCoroutine(Animate());
		}

		private void OnTriggerEnter(Collider col)
		{
			Avatar avatar = col.gameObject.GetComponent<Avatar>();
			if (avatar)
			{
				if (pickedUp)
				{
					return;
				}
				avatar.PickingUp(this);
				StartCoroutine(WaitToPickup(avatar));
			}
		}

		private void OnTriggerExit(Collider col)
		{
			Avatar avatar = col.gameObject.GetComponent<Avatar>();
			if (avatar)
			{
				avatar.RemovePickup(this);
			}
		}

		/// <summary>
		/// Waits one frame before checking space. pickedUp is set right after PickUp starts, and
		/// because PickUp yields first, the flag is already set before PickUp checks anything.
		/// </summary>
		private System.Collections.IEnumerator WaitToPickup(Avatar avatar)
		{
			yield return new WaitForEndOfFrame();
			if (AvatarHasSpace(avatar))
			{
				StartCoroutine(PickUp(avatar));
				pickedUp = true;
			}
			avatar.RemovePickup(this);
		}

		/// <summary>
		/// Refuses while the avatar reports IsPickingUpSomething for this pickup. Flowers that are
		/// grown and not yet picked are checked as one plain item. Grown and picked flowers are
		/// checked as an InventoryItem with flower data. Ungrown flowers only need any free space.
		/// Other attached items are checked with their amount. With nothing attached, the game
		/// object itself is checked.
		/// </summary>
		private bool AvatarHasSpace(Avatar avatar)
		{
			if (avatar.IsPickingUpSomething(this))
			{
				return false;
			}
			if (_settings && _settings.Get("item_type") == "flower")
			{
				InventoryItem inventoryItem = new InventoryItem(attachedObject.GetComponent<Dallalor.Core.DataObjects.Item>().guid, 1);
				InventoryItemDataFlower inventoryItemDataFlower = new InventoryItemDataFlower();
				// Age and picked state come from the settings strings; "picked" counts only when
				// it is exactly "true".
				inventoryItemDataFlower.age = int.Parse(_settings.Get("age"));
				inventoryItemDataFlower.isPicked = _settings.Get("picked") == "true";
				inventoryItem.itemData = inventoryItemDataFlower;
				FlowerBase component = attachedObject.GetComponent<FlowerBase>();
				if (inventoryItemDataFlower.age >= component.growTime && !inventoryItemDataFlower.isPicked)
				{
					Inventory inventory = avatar.inventory;
					List<ObjectAmount> list = new List<ObjectAmount>();
					list.Add(new ObjectAmount(attachedObject, 1));
					return inventory.HasSpace(list);
				}
				if (inventoryItemDataFlower.age >= component.growTime && inventoryItemDataFlower.isPicked)
				{
					return avatar.inventory.HasSpace(inventoryItem);
				}
				return avatar.inventory.HasSpace();
			}
			if (attachedObject)
			{
				Inventory inventory = avatar.inventory;
				List<ObjectAmount> list = new List<ObjectAmount>();
				list.Add(new ObjectAmount(attachedObject, amount));
				return inventory.HasSpace(list);
			}
			return avatar.inventory.HasSpace(base.gameObject);
		}

		/// <summary>
		/// Each of the three space checks undoes its own partial state. The failure paths also
		/// clear pickedUp and deregister from the avatar, so a later trigger entry can try again.
		/// </summary>
		private System.Collections.IEnumerator PickUp(Avatar avatar)
		{
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			yield return wait;
			if (!AvatarHasSpace(avatar))
			{
				pickedUp = false;
				avatar.RemovePickup(this);
				GetComponent<Collider>().enabled = true;
				yield break;
			}
			if (audioManager == null)
			{
				audioManager = UnityEngine.Object.FindObjectOfType<AudioManager>();
			}
			if (SFX_pickup != "")
			{
				audioManager.PlaySound(SFX_pickup, base.gameObject, distanceCull: false);
			}
			GetComponent<Collider>().enabled = false;
			float t = 0f;
			float p = 0f;
			Vector3 startpos = base.transform.position;
			// The flight lasts 0.3 seconds toward a point 1.5 units above the avatar, with scale
			// shrinking as 1 - p; halfway through, the object is at half size.
			while (t < 0.3f)
			{
				base.transform.localScale = new Vector3(Mathf.Clamp01(1f - p), Mathf.Clamp01(1f - p), Mathf.Clamp01(1f - p));
				base.transform.position = Vector3.Lerp(startpos, avatar.transform.position + new Vector3(0f, 1.5f, 0f), p);
				p = t / 0.3f;
				t += Time.deltaTime;
				yield return wait;
			}
			// The inventory may have changed during the flight, so space is checked again before
			// anything is added.
			if (!AvatarHasSpace(avatar))
			{
				base.transform.localScale = Vector3.one;
				base.transform.position = startpos;
				pickedUp = false;
				avatar.RemovePickup(this);
				GetComponent<Collider>().enabled = true;
				yield break;
			}
			// With no attached object, the game object itself is added, and this path does not
			// destroy it.
			if (!attachedObject)
			{
				if (!avatar.inventory.HasSpace(base.gameObject))
				{
					yield break;
				}
				avatar.inventory.Add(base.gameObject, 1, true);
			}
			else
			{
				if (_settings && _settings.Get("item_type") == "flower")
				{
					InventoryItem inventoryItem = new InventoryItem(attachedObject.GetComponent<Dallalor.Core.DataObjects.Item>().guid, 1);
					InventoryItemDataFlower inventoryItemDataFlower = new InventoryItemDataFlower();
					inventoryItemDataFlower.age = int.Parse(_settings.Get("age"));
					inventoryItemDataFlower.isPicked = _settings.Get("picked") == "true";
					FlowerBase component = attachedObject.GetComponent<FlowerBase>();
					// Grown, unpicked flowers go in as a plain item; every other flower keeps its
					// age and picked state as item data.
					if (inventoryItemDataFlower.age >= component.growTime && !inventoryItemDataFlower.isPicked)
					{
						avatar.inventory.Add(attachedObject, 1, false);
					}
					else
					{
						inventoryItem.itemData = inventoryItemDataFlower;
						avatar.inventory.Add(inventoryItem);
					}
				}
				else if (_settings && _settings.Get("item_type") == "storage")
				{
					InventoryItem inventoryItem = new InventoryItem(attachedObject.GetComponent<Dallalor.Core.DataObjects.Item>().guid, 1);
					// Storage items carry the "storage_id" setting in their item data.
					InventoryItemDataStorageItem inventoryItemDataStorageItem = new InventoryItemDataStorageItem();
					inventoryItemDataStorageItem.storageID = _settings.Get("storage_id");
					inventoryItem.itemData = inventoryItemDataStorageItem;
					avatar.inventory.Add(inventoryItem);
				}
				else
				{
					Inventory inventory = avatar.inventory;
					List<ObjectAmount> list = new List<ObjectAmount>();
					list.Add(new ObjectAmount(attachedObject, amount));
					if (!inventory.HasSpace(list))
					{
						pickedUp = false;
						avatar.RemovePickup(this);
						GetComponent<Collider>().enabled = true;
						base.transform.localScale = Vector3.one;
						base.transform.position = startpos;
						yield break;
					}
					avatar.inventory.Add(attachedObject, amount, false);
				}
				// Destroyed only after the inventory add on each attached-item branch.
				UnityEngine.Object.Destroy(base.gameObject);
			}
		}

		/// <summary>
		/// Stores the item and amount in both fields and settings. It picks a landing point on the
		/// nav mesh within the given distances, starts the arc animation, and reports the object to
		/// the GameLocation as placed.
		/// </summary>
		public void Spawn(ObjectAmount toSpawn, Vector3 spawnPos, int startDistance, int maxDistance, int avoidDistance)
		{
			attachedObject = toSpawn.item;
			ContentManager contentManager = UnityEngine.Object.FindObjectOfType<ContentManager>();
			spriteRenderer.material.SetTexture("_MainTex", contentManager.GetThumbnail(toSpawn.item));
			_settings.SetComponentSetting(this, "item", attachedObject.GetComponent<Dallalor.Core.DataObjects.Item>().guid);
			_settings.SetComponentSetting(this, "item_amount", toSpawn.amount.ToString(CultureInfo.InvariantCulture));
			amount = toSpawn.amount;
			startLocation = base.transform.localPosition;
			targetLocation = Globals.GetDropOnNavMeshPos(spawnPos, startDistance, maxDistance, avoidDistance);
			StartAnimation();
			UnityEngine.Object.FindObjectOfType<GameLocation>().ItemPlaced(base.gameObject, true, false);
		}
	}
}
