/*
 * Keeps a player's items as a ScriptableObject save object: a fixed array of slots whose leading
 * entries, indexed by ReservedSlots, hold cash, special cash and the equipped item, followed by
 * ordinary slots. Every change writes to inventoryItems and then usually calls RebuildIDLookup,
 * which regroups the slot objects by id into idLookup and refreshes lookup (id to prefab). The
 * count, stacking and space queries read those two dictionaries. Adds first ask HasSpace, which
 * compares occupied non-cash slots with capacity, then stack onto a matching slot or take the next
 * free one. Load builds the array and reads the saved XML or binary data, then a GameManager
 * coroutine waits for the level, drops unresolvable ids and sets readyForAction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Dallalor.Equipment;
using Dallalor.UI;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.Maker;

namespace Dallalor.Core
{
	
	/// <summary>
	/// Each asset of this type is one inventory; its live state is the inventoryItems array plus
	/// the two dictionaries derived from it.
	/// </summary>
	[CreateAssetMenu(fileName = "Inventory", menuName = "Wonderville/One-Time/Inventory", order = 1)]
	public class Inventory : SaveObject
	{
		/// <summary>
		/// None still compacts the ordinary items in Sort, keeping their current order.
		/// </summary>
		public enum SortOrder
		{
			None,
			Time,
			Value,
			Type,
			Amount
		}

		/// <summary>
		/// The values double as array indexes in Load, equipped and SetEquipped, and the number of
		/// names is the reserved-slot count, so adding or reordering a value shifts every ordinary
		/// slot.
		/// </summary>
		public enum ReservedSlots
		{
			ResourceCash,
			ResourceCashSpecial,
			Equipment
		}
		
		[HideInInspector]
		public string inventoryID;
		[HideInInspector]
		public InventoryItem[] inventoryItems;
		GameHUD hud;
		
		[SerializeField]
		List<int> backPackSizes;
		
		[SerializeField]
		GameObject inventoryFullUIPrefab = null;

		/// <summary>
		/// Measured from the first ordinary slot, as set by SetLastSelected.
		/// </summary>
		public int lastSelectedIndex;
		int selectedEquipmentIndex;

		public bool capacityFromBackpackSize;
		[HideInInspector]
		public int baseCapacity;
		/// <summary>
		/// Example with backPackSizes {10, 20, 30}: setting "1" gives 20, "5" is clamped to index 2
		/// and gives 30, and the string "null" gives 10.
		/// </summary>
		public int capacity
		{
			get
			{
				if(!capacityFromBackpackSize)
				{
					return baseCapacity;
				}

				var backpackSizeIndex = Globals.instanceSettings.Get("backpack_size");

				return backpackSizeIndex == "null" ? backPackSizes[0] : backPackSizes[Mathf.Min(int.Parse(backpackSizeIndex),
					backPackSizes.Count - 1)];
			}
		}

		/// <summary>
		/// Recomputed on every read: the number of ReservedSlots names (three) when
		/// hasReservedSlots is set, otherwise 0.
		/// </summary>
		public int reservedSlotsCount
		{
			get
			{
				if (hasReservedSlots)
				{
					return Enum.GetNames(typeof(ReservedSlots)).Length;
				}

				return 0;
			}
		}

		public bool hasReservedSlots;

		/// <summary>
		/// Reads the Equipment index directly, whatever hasReservedSlots says.
		/// </summary>
		public InventoryItem equipped
		{
			get
			{
				return inventoryItems[(int)ReservedSlots.Equipment];
			}
		}
		
		/// <summary>
		/// Holds the same InventoryItem objects as the array, so changing an amount through it
		/// changes the slot; RebuildIDLookup replaces it wholesale.
		/// </summary>
		public Dictionary<string, List<InventoryItem>> idLookup = new Dictionary<string, List<InventoryItem>>();
		/// <summary>
		/// One prefab per distinct id that ContentManager resolves; the type, category and
		/// blueprint counts and AutoTake read it.
		/// </summary>
		public Dictionary<string, GameObject> lookup = new Dictionary<string, GameObject>();

		/// <summary>
		/// Cleared while the load cleanup coroutine waits for the level and set again once invalid
		/// items are removed.
		/// </summary>
		public bool readyForAction = false;
		
		/// <summary>
		/// Coroutine version of AddWithPrompt: with room it adds at once, otherwise it waits until
		/// the avatar's interact object is the avatar itself, opens the inventory-full UI as the
		/// new interaction and yields until that UI reports finished.
		/// </summary>
		public IEnumerator AddWithPromptRoutine(ObjectAmount toAdd, Dallalor.Player.Avatar avatar, bool allowDestroy = true, bool removeOriginal = true)
		{
			// The single entry is wrapped so the ObjectAmount list overload, which turns it into
			// an id, decides whether it fits.
			List<ObjectAmount> inventoryTest = new List<ObjectAmount>();
			inventoryTest.Add(toAdd);
			if (HasSpace(inventoryTest))
			{
				Add(toAdd.item, toAdd.amount, removeOriginal);
				yield break;
			}

			while(avatar.currentInteractObject != avatar.gameObject)
			{
				yield return null;
			}

			GameObject uiObject = GameObject.Instantiate(inventoryFullUIPrefab);
			avatar.SetInteractObject(uiObject);
			avatar.StartInteraction();
			UI_InventoryFull message = uiObject.GetComponent<UI_InventoryFull>();
			message.Show(avatar, toAdd, allowDestroy, removeOriginal);
			while (!message.finished)
			{
				yield return null;
			}
		}
		
		
		/// <summary>
		/// Same check and prompt as the coroutine, but it neither waits for the avatar to be free
		/// nor for the prompt to close.
		/// </summary>
		public void AddWithPrompt(ObjectAmount toAdd, Dallalor.Player.Avatar avatar, bool allowDestroyPrompt = true, bool removeOriginal = true)
		{
			List<ObjectAmount> inventoryTest = new List<ObjectAmount>();
			inventoryTest.Add(toAdd);
			if (HasSpace(inventoryTest))
			{
				Add(toAdd.item, toAdd.amount, removeOriginal);
				return;
			}

			GameObject uiObject = GameObject.Instantiate(inventoryFullUIPrefab);
			avatar.SetInteractObject(uiObject);
			avatar.StartInteraction();
			UI_InventoryFull message = uiObject.GetComponent<UI_InventoryFull>();
			message.Show(avatar, toAdd, allowDestroyPrompt, removeOriginal);
		}

		/// <summary>
		/// Resolves a key: an ItemBase gives its guid, a GameObject with ItemBase and no
		/// MakerBlueprint gives the guid, any other GameObject gives its name, and other object
		/// types fail with false.
		/// </summary>
		public bool Add(UnityEngine.Object newItem, int amount = 1, bool removeOriginal = true)
		{
			if (newItem == null)
			{
				WSDebug.LogWarning("Trying to pickup a null object...");
				return false;
			}

			string itemKey = null;
			ItemBase newItemBase = newItem as ItemBase;
			if (newItemBase)
			{
				itemKey = newItemBase.guid;
			}
			else if (newItem as GameObject)
			{
				var itemObject = newItem as GameObject;
				newItemBase = itemObject.GetComponent<ItemBase>();
				MakerBlueprint blueprint = itemObject.GetComponent<MakerBlueprint>();
				if (newItemBase && !blueprint)
				{
					itemKey = newItemBase.guid;
				}
				else
				{
					itemKey = itemObject.name;
				}
			}

			if (itemKey == null)
			{
				WSDebug.LogWarning("Could not get an ID for inventory addition: " + newItem);
				return false;
			}

			// Items marked skipInventory report success without being stored, destroyed or
			// announced.
			if(newItemBase && newItemBase.skipInventory)
			{
				return true;
			}

			// The string overload does the space check and storage; when it refuses, the original
			// object stays in the scene.
			if (!Add(itemKey, amount))
			{
				return false;
			}

			// The original is destroyed only after a successful add.
			if (removeOriginal)
			{
				Destroy(newItem);
			}

			// The HUD is found once and cached in the field.
			if (!hud)
			{
				hud = FindObjectOfType<GameHUD>();
			}

			if(hud && newItemBase && !newItemBase.dontNotify)
			{
				hud.InventoryNotification(newItem as GameObject, amount);
			}

			return true;
		}

		/// <summary>
		/// Cash ids skip the space check and go straight onto the first idLookup entry for that id;
		/// other ids are resolved to a prefab through ContentManager.
		/// </summary>
		public bool Add(string id, int amount = 1)
		{
			GameObject newItem = null;
			
			if(id != "ResourceCash" && id != "ResourceCashSpecial")
			{
				newItem = ContentManager.manager.Search(id);
			}
			else
			{
				// A missing cash key is rebuilt from the array, where Load seeds the two cash
				// items in their reserved slots.
				if (!idLookup.ContainsKey(id))
				{
					RebuildIDLookup();
				}
				idLookup[id][0].amount += amount;
				if (!hud)
				{
					hud = FindObjectOfType<GameHUD>();
				}
				hud.ShowCashPopup(amount);
				return true;
			}

			// The GameObject overload replaces the id result whenever the prefab is found, because
			// it also accepts an existing stack.
			bool hasSpace = HasSpace(id);
			if (newItem)
			{
				hasSpace = HasSpace(newItem);
			}

			if (!hasSpace && id != "ResourceCash" && id != "ResourceCashSpecial")
			{
				GameHUD hud = FindObjectOfType<GameHUD>();
				if (hud)
				{
					hud.ShowMessage(Loc.Translate("inventory_full"));
				}
				return false;
			}
			
			InventoryItem toAdd = null;
			ItemBase newItemBase = newItem.GetComponent<ItemBase>();
			// For a stackable id already held, the amount joins the first matching ordinary slot
			// and timeAdded is refreshed so a Time sort lists it first; example: 3 in slot 5 plus
			// 2 makes 5 in slot 5, and no rebuild is needed because idLookup already holds that
			// object.
			if (newItemBase.inventoryStackable && idLookup.ContainsKey(id))
			{
				int stackableIndex = GetStackableSlotFor(newItemBase.guid);
				if (stackableIndex != -1)
				{
					inventoryItems[stackableIndex].amount += amount;
					inventoryItems[stackableIndex].timeAdded = Globals.realPlayTime;
					return true;
				}

				toAdd = new InventoryItem(id);
				toAdd.amount = amount;
				inventoryItems[NextFreeSlot()] = toAdd;
			}

			// Reads as (stackable and not yet held) or not stackable, so a held stackable id never
			// falls into this block after the one above.
			if (newItemBase.inventoryStackable && !idLookup.ContainsKey(id) || !newItemBase.inventoryStackable)
			{
				toAdd = new InventoryItem(id);
				toAdd.amount = amount;
				inventoryItems[NextFreeSlot()] = toAdd;
			}

			if(!idLookup.ContainsKey(id))
			{
				idLookup.Add(id, new List<InventoryItem> { toAdd});
			}
			else
			{
				idLookup[id].Add(toAdd);
			}

			// The rebuild from the array also refreshes lookup, so the new id's prefab is visible
			// to the count queries.
			RebuildIDLookup();

			return true;
		}

		/// <summary>
		/// Places an existing InventoryItem object, as UnEquip does; it fits when a stack accepts
		/// it or one ordinary slot is free.
		/// </summary>
		public bool Add(InventoryItem toAdd)
		{
			if (!HasSpace(toAdd) && !HasSpace())
			{
				return false;
			}

			int stackableIndex = GetStackableSlotFor(toAdd);
			if (stackableIndex > -1)
			{
				// A stacked amount of zero is counted as one.
				inventoryItems[stackableIndex].amount += Mathf.Max(1, toAdd.amount);
				RebuildIDLookup();
				return true;
			}

			// The start index skips the reserved slots, so the first null ordinary slot receives
			// the object itself.
			int firstFreeSpot = Array.IndexOf(inventoryItems, null, reservedSlotsCount);
			inventoryItems[firstFreeSpot] = toAdd;

			RebuildIDLookup();

			return true;
		}

		/// <summary>
		/// Returns -1 when every ordinary slot is taken; the string Add checks HasSpace before
		/// calling it.
		/// </summary>
		int NextFreeSlot()
		{
			for (int i = reservedSlotsCount; i < inventoryItems.Length; i++)
			{
				if (inventoryItems[i] == null)
				{
					return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// Returns -1 when the item is not in the array.
		/// </summary>
		int GetArrayPos(InventoryItem item)
		{
			return Array.IndexOf(inventoryItems, item);
		}

		/// <summary>
		/// Keys the object as its ItemBase guid or else its name, the same way Add does, then
		/// removes across all slots with that id.
		/// </summary>
		public bool DecreaseItem(GameObject obj, int count = 1)
		{
			string guid = obj.name;
			ItemBase item = obj.GetComponent<ItemBase>();
			if (item)
			{
				guid = item.guid;
			}
			return (DecreaseItem(guid, count));
		}
		
		/// <summary>
		/// Takes from the base item first, then from the variations in list order. Example: need 5,
		/// base holds 2, variation A 1, B 4: base drained leaves 3 needed, A drained leaves 2, B
		/// gives 2 and the call returns true.
		/// </summary>
		public bool DecreaseItemWithVariants(GameObject obj, int count = 1)
		{
			string guid = obj.name;
			ItemBase item = obj.GetComponent<ItemBase>();
			if (item)
			{
				guid = item.guid;
			}

			// Without variations, a shortfall of the base item fails before anything is removed.
			if (count > GetCountByID(guid) && item.variations.Count == 0)
			{
				return false;
			}
			
			if (GetCountByID(guid) >= count)
			{
				return DecreaseItem(guid, count);
			}
			
			// When base and variations together fall short, nothing is removed.
			if (GetCountWithVariations(obj) < count)
			{
				return false;
			}

			int countNeeded = count - GetCountByID(guid);
			DecreaseItem(guid, GetCountByID(guid));

			foreach (var variation in item.variations)
			{
				if (GetCount(variation) >= countNeeded)
				{
					DecreaseItem(variation, countNeeded);
					return true;
				}
				else
				{
					countNeeded -= GetCount(variation);
					DecreaseItem(variation, GetCount(variation));
				}
			}

			if (countNeeded == 0)
			{
				return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// Subtracts without any check; the slot is cleared only when the amount lands exactly on
		/// zero.
		/// </summary>
		public bool DecreaseItem(InventoryItem item, int count = 1)
		{
			item.amount -= count;
			if(item.amount == 0)
			{
				inventoryItems[GetArrayPos(item)] = null;
			}

			RebuildIDLookup();
			return true;
		}

		/// <summary>
		/// Empties the slot whatever amount it holds.
		/// </summary>
		public void DestroyItem(InventoryItem item)
		{
			inventoryItems[GetArrayPos(item)] = null;
			RebuildIDLookup();
		}

		/// <summary>
		/// Works by slot position: stackable items lose count and the slot clears at zero or below,
		/// non-stackable items clear the slot whatever count is.
		/// </summary>
		public bool DecreaseItem(int index, int count = 1)
		{
			GameObject item = ContentManager.manager.Search(inventoryItems[index].id);
			ItemBase itemBase = item.GetComponent<ItemBase>();

			if (itemBase.inventoryStackable)
			{
				inventoryItems[index].amount -= count;
				if (inventoryItems[index].amount <= 0)
				{
					inventoryItems[index] = null;
				}
			}
			else
			{
				inventoryItems[index] = null;
			}

			RebuildIDLookup();
			return true;
		}

		/// <summary>
		/// Removes count from the slot and spawns one scene object for it: template items through
		/// ContentManager by guid, others as a prefab copy. Without a prefab it logs, still removes
		/// the count and returns null.
		/// </summary>
		public GameObject TakeItem(InventoryItem inventoryItem, int count, GameObject receiver)
		{
			GameObject gm = ContentManager.manager.Search(inventoryItem.id);
			if (gm)
			{
				GameObject toGive = null;
				ItemBase itemBase = gm.GetComponent<ItemBase>();

				if(DecreaseItem(inventoryItem, count))
				{
					if (itemBase.templateObject)
					{
						toGive = ContentManager.manager.SpawnCustomObject(itemBase.guid);
					}
					else
					{
						// Adding the normalized forward vector places the copy one unit in front
						// of the receiver.
						toGive = Instantiate(gm, receiver.transform.position + receiver.transform.forward.normalized, Quaternion.identity);
					}
				}

				return toGive;
			}
			
			Debug.LogError("Could not find gameobject prefab for guid: " + inventoryItem.id);
			DecreaseItem(inventoryItem, count);
			return null;
		}

		/// <summary>
		/// Fails with nothing removed unless all slots with this id together hold amount, then
		/// drains the smallest stacks first. Example: stacks 2 and 5, remove 4: the 2 is emptied
		/// and cleared, the 5 drops to 3 and the call returns true.
		/// </summary>
		public bool DecreaseItem(string guid, int amount)
		{
			if (!idLookup.ContainsKey(guid))
			{
				return false;
			}
			
			List<InventoryItem> items = idLookup[guid];
			int totalAmount = 0;
			foreach (var i in items)
			{
				totalAmount += i.amount;
			}

			if (totalAmount < amount)
			{
				return false;
			}

			// Sorting makes a new list of the same item objects, so changing amounts still reaches
			// the slots.
			items = items.OrderBy(i => i.amount).ToList();

			int toTake = amount;
			foreach (var i in items)
			{
				if (i.amount > toTake)
				{
					i.amount -= toTake;
					// Cash entries are left at zero instead of cleared, so their reserved slots
					// keep an item.
					if (i.amount == 0 && guid != "ResourceCash" && guid != "ResourceCashSpecial")
					{
						inventoryItems[GetArrayPos(i)] = null;
					}

					RebuildIDLookup();
					return true;
				}
				else
				{
					toTake -= i.amount;
					i.amount = 0;
					if (guid != "ResourceCash" && guid != "ResourceCashSpecial")
					{
						inventoryItems[GetArrayPos(i)] = null;
					}
				}
			}
			
			
			// Reached when the stacks run out exactly at the requested amount.
			RebuildIDLookup();
			return true;
		}

		/// <summary>
		/// Same guid-or-name key as Add; ids not held count 0.
		/// </summary>
		public int GetCount(GameObject toCheck)
		{
			string cmp = toCheck.name;
			if (toCheck.GetComponent<ItemBase>())
			{
				cmp = toCheck.GetComponent<ItemBase>().guid;
				
			}

			if (idLookup.ContainsKey(cmp))
			{
				return GetCountByID(cmp);
			}

			return 0;
		}

		/// <summary>
		/// Adds the counts of every variation object to the base count.
		/// </summary>
		public int GetCountWithVariations(GameObject toCheck)
		{
			int count = 0;
			count += GetCount(toCheck);
			ItemBase itemBase = toCheck.GetComponent<ItemBase>();
			if (itemBase.variations != null && itemBase.variations.Count > 0)
			{
				foreach (var varGuid in itemBase.variations)
				{
					count += GetCount(varGuid);
				}
			}
			
			return count;
		}

		public int GetCountByType(Item.Type type)
		{
			return GetCountByTypeVariant(type, "");
		}
		
		/// <summary>
		/// Sums amounts of non-cash slots whose prefab ItemBase has this type and, when variant is
		/// non-empty, this variant; any id missing from lookup makes the whole result 0.
		/// </summary>
		public int GetCountByTypeVariant(Item.Type type, string variant = "")
		{
			int count = 0;
			foreach (var idSection in idLookup.Where(i => i.Key != "ResourceCash" && i.Key != "ResourceCashSpecial"))
			{
				foreach (var item in idSection.Value)
				{
					if (!lookup.ContainsKey(item.id))
					{
						WSDebug.LogWarning("Inventory Item exists but isn't in lookup: " + ContentManager.manager.Search(item.id));
						return 0;
					}

					if (lookup[item.id] == null)
					{
						continue;
					}
					
					ItemBase itemBase = lookup[item.id].GetComponent<ItemBase>();
					if (!itemBase)
					{
						Debug.LogError("Item in inventory without an item component: guid: " + item.id);
						GameObject missingObject = ContentManager.manager.Search(item.id);
						if (missingObject)
						{
							Debug.Log("Item: " + missingObject.name);
						}
					}
					else if (itemBase.type == type)
					{
						// An empty variant matches every variant of the type.
						if(variant != "" && itemBase.variant == variant || variant == "")
							count += item.amount;
					}

				}
			}
			return count;
		}

		/// <summary>
		/// Same walk as the type count, matching makerCategory, and the same early 0 when an id is
		/// missing from lookup.
		/// </summary>
		public int GetCountByMakerCategory(Item.MakerCategory category)
		{
			int count = 0;
			foreach (var idSection in idLookup.Where(i => i.Key != "ResourceCash" && i.Key != "ResourceCashSpecial"))
			{
				foreach (var item in idSection.Value)
				{
					if (!lookup.ContainsKey(item.id))
					{
						WSDebug.LogWarning("Inventory Item exists but isn't in lookup: " + ContentManager.manager.Search(item.id));
						return 0;
					}

					if(lookup[item.id].GetComponent<ItemBase>().makerCategory == category)
					{
						count += item.amount;
					}
				}
			}

			return count;
		}
		
		/// <summary>
		/// Same walk again, matching blueprintID.
		/// </summary>
		public int GetCountByItemBlueprint(string blueprintID)
		{
			int count = 0;
			foreach (var idSection in idLookup.Where(i => i.Key != "ResourceCash" && i.Key != "ResourceCashSpecial"))
			{
				foreach (var item in idSection.Value)
				{
					if (!lookup.ContainsKey(item.id))
					{
						WSDebug.LogWarning("Inventory Item exists but isn't in lookup: " + ContentManager.manager.Search(item.id));
						return 0;
					}

					if (lookup[item.id].GetComponent<ItemBase>().blueprintID == blueprintID)
					{
						count += item.amount;
					}
				}
			}

			return count;
		}

		/// <summary>
		/// Total over every slot with this id, 0 when none.
		/// </summary>
		public int GetCountByID(string search)
		{
			if (idLookup.ContainsKey(search))
			{
				int amount = 0;
				foreach (var item in idLookup[search])
				{
					amount += item.amount; 
				}
				return amount;
			}
			return 0;
		}

		/// <summary>
		/// Reads only the first ResourceCash entry; special cash is not included.
		/// </summary>
		public int GetCash()
		{
			if (idLookup.ContainsKey("ResourceCash"))
			{
				return idLookup["ResourceCash"][0].amount;
			}
			
			return 0;
		}
		
		/// <summary>
		/// DecreaseItem leaves the balance unchanged when it is below amount; the return value is
		/// the balance afterwards, or -1 when no cash entry exists.
		/// </summary>
		public int TakeCash(int amount)
		{
			if (idLookup.ContainsKey("ResourceCash"))
			{
				DecreaseItem("ResourceCash", amount);
				if (hud == null)
				{
					hud = FindObjectOfType<GameHUD>();
				}
				hud.ShowCashPopup(-amount);
				return idLookup["ResourceCash"][0].amount;
			}
			
			return -1;
		}

		/// <summary>
		/// Keeps the first prefab found per id; ids that do not resolve get no entry.
		/// </summary>
		public void GenerateLookup()
		{
			lookup = new Dictionary<string, GameObject>();
			foreach (InventoryItem item in inventoryItems)
			{
				if (item != null && item.id != null)
				{
					GameObject itemMesh = ContentManager.manager.Search(item.id);
					if (itemMesh && !lookup.ContainsKey(item.id))
					{
						lookup.Add(item.id, itemMesh);
					}
				}
			}
		}
		
		/// <summary>
		/// FileMode.Create replaces any older file with the whole array, null slots included; the
		/// exception is logged and rethrown, so compression is registered only after a successful
		/// write.
		/// </summary>
		public override void Save()
		{
			if (serializer == null)
			{
				serializer = new XmlSerializer(typeof(InventoryItem[]));
			}

			try
			{
				FileStream stream = new FileStream(filePath, FileMode.Create);
				serializer.Serialize(stream, inventoryItems);
				stream.Close();
				stream.Dispose();
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				throw;
			}
			
			Globals.saveManager.RegisterFileForCompression(filePath);
		}
		
		/// <summary>
		/// Runs once; the array gets the largest backpack size plus the reserved slots, so later
		/// backpack upgrades need no resize.
		/// </summary>
		public override void Load()
		{
			if(loaded)
			{
				return;
			}

			inventoryItems = new InventoryItem[backPackSizes[backPackSizes.Count - 1] + reservedSlotsCount];

			inventoryItems[(int) ReservedSlots.ResourceCash] = new InventoryItem("ResourceCash");
			inventoryItems[(int) ReservedSlots.ResourceCashSpecial] = new InventoryItem("ResourceCashSpecial");
			
			for (int i = reservedSlotsCount; i < inventoryItems.Length; i++)
			{
				inventoryItems[i] = null;
			}

			// The decompression result decides the format: Succeeded means XML, anything else is
			// read as binary data.
			SaveManager.CompressionActionStatus decompressResult = Globals.saveManager.DecompressFile(filePath);
			
			// Without a save file the seeded cash slots are indexed and the cleanup coroutine is
			// not started.
			if(!File.Exists(filePath) && decompressResult == SaveManager.CompressionActionStatus.NoFile)
			{
				RebuildIDLookup();
				return;
			}
			
			serializer = new XmlSerializer(typeof(InventoryItem[]));

			bool isCompressed = decompressResult == SaveManager.CompressionActionStatus.Succeeded;
			FileStream stream = null;
			try
			{
				stream = File.Open(filePath, FileMode.Open);
				if (isCompressed)
				{
					// XML is read with DTD processing prohibited and no resolver; the result
					// replaces the seeded array, so its length and reserved entries come from the
					// file.
					inventoryItems = serializer.Deserialize(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) as InventoryItem[];
				}
				else
				{
					// The binary path reads a SaveObjectData through SaveDataBinder and takes its
					// data field as the array.
					SaveManager.SaveObjectData data = (SaveManager.SaveObjectData) new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new SaveManager.SaveDataBinder() }.Deserialize(stream);
					inventoryItems = (InventoryItem[]) data.data;
				}
				
				
				
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				throw;
			}
			finally
			{
				if (stream != null)
				{
					stream.Close();
					stream.Dispose();
				}
			}
			
			// A ScriptableObject cannot run coroutines itself, so the cleanup runs on the scene's
			// GameManager.
			FindObjectOfType<GameManager>().StartCoroutine(CleanUpAndGenerateContentLookup());
		}
		
		/// <summary>
		/// Waits for levelLoaded because ContentManager lookups are needed to tell valid ids from
		/// stale ones; cash ids are never removed.
		/// </summary>
		public IEnumerator CleanUpAndGenerateContentLookup()
		{
			readyForAction = false;
			GameManager man = FindObjectOfType<GameManager>();
			while (!man.levelLoaded)
			{
				yield return null;
			}
			
			List<InventoryItem> cleanUpList = new List<InventoryItem>();
			foreach (InventoryItem i in inventoryItems)
			{
				if (i != null && !ContentManager.manager.Search(i.id))
				{
					if (i.id != "ResourceCash" && i.id != "ResourceCashSpecial")
					{
						WSDebug.LogWarning("Invalid item in inventory, removing");
						cleanUpList.Add(i);
					}
				}
			}
			foreach (var item in cleanUpList)
			{
				inventoryItems[GetArrayPos(item)] = null;
			}
			RebuildIDLookup();

			readyForAction = true;
		}

		/// <summary>
		/// Groups slot objects by id in slot order, so each list follows array order and stack
		/// searches pick the earliest slot; it also regenerates lookup.
		/// </summary>
		public void RebuildIDLookup()
		{
			idLookup = new Dictionary<string, List<InventoryItem>>();
			foreach (InventoryItem item in inventoryItems)
			{
				if (item != null)
				{
					if(!idLookup.ContainsKey(item.id))
					{
						idLookup.Add(item.id, new List<InventoryItem>());
					}

					idLookup[item.id].Add(item);
				}
			}
			
			GenerateLookup();
		}
		
		/// <summary>
		/// Lists one prefab per distinct id, not per unit or slot.
		/// </summary>
		public ItemList GetList()
		{
			ItemList result = ScriptableObject.CreateInstance<ItemList>();
			result.items = new List<GameObject>();

			GenerateLookup();
			
			foreach (var i in lookup)
			{
				result.Add(i.Value);
			}

			return result;
		}
		
		/// <summary>
		/// Returns the first ordinary slot with this id whose itemData is null or exactly
		/// InventoryItemData; subclasses such as flower data are never stacked here, and -1 means
		/// no slot.
		/// </summary>
		int GetStackableSlotFor(string guid)
		{
			ItemBase iBase = ContentManager.manager.Search(guid).GetComponent<ItemBase>();

			if (idLookup.ContainsKey(guid) && iBase.inventoryStackable)
			{
				//stack with equal item
				foreach (var i in idLookup[iBase.guid])
				{
					if (i.itemData != null && i.itemData.GetType() != typeof(InventoryItemData))
					{
						continue;
					}

					var pos = inventoryItems.ToList().IndexOf(i);
					if (pos >= reservedSlotsCount)
					{
						return pos;
					}
				}

				return -1;
			}

			return -1;
		}
		
		/// <summary>
		/// Plain items follow the string overload's rule. Flower data stacks only with another
		/// flower entry of equal isPicked; storage-item data takes the else branch, finds no flower
		/// match and gets -1, so it always needs its own slot.
		/// </summary>
		int GetStackableSlotFor(InventoryItem forItem)
		{
			ItemBase iBase = ContentManager.manager.Search(forItem.id).GetComponent<ItemBase>();

			if (idLookup.ContainsKey(forItem.id) && iBase.inventoryStackable)
			{
				//stack with equal item
				var flowerData = forItem.itemData as InventoryItemDataFlower;
				var hasStorageData = forItem.itemData as InventoryItemDataStorageItem;;
				if (flowerData == null && hasStorageData == null)
				{
					List<InventoryItem> tempInventory = inventoryItems.ToList();
					int foundIndex = -1;
					foreach (var i in idLookup[forItem.id])
					{
						if (i.itemData == null || i.itemData.GetType() == typeof(InventoryItemData))
						{
							foundIndex = tempInventory.IndexOf(i);
							// Equivalent to foundIndex being at least reservedSlotsCount.
							if (foundIndex > reservedSlotsCount - 1)
							{
								return foundIndex;
							}
						}
					}
				}
				else
				{
					for (int i = 0; i < idLookup[forItem.id].Count; i++)
					{
						var otherItemFlower = idLookup[forItem.id][i].itemData as InventoryItemDataFlower;
						
						if (flowerData != null && otherItemFlower != null)
						{
							if (flowerData.isPicked == otherItemFlower.isPicked)
							{
								int stackableIndex = inventoryItems.ToList().IndexOf(idLookup[forItem.id][i]);
								if (stackableIndex >= reservedSlotsCount)
								{
									return stackableIndex;
								}
							}
						}
					}
				}
			}

			return -1;
		}

		/// <summary>
		/// True when a stack accepts the item or one ordinary slot is free.
		/// </summary>
		public bool HasSpace(InventoryItem forItem)
		{
			if (GetStackableSlotFor(forItem) != -1)
			{
				return true;
			}
			
			return HasSpace();
		}

		/// <summary>
		/// Counts the new slots the ids would need: cash and unknown ids none, each non-stackable
		/// id one (repeats included), a stackable id with a stack none, one without a stack one per
		/// distinct id. Example: capacity 10, 8 used, {sword, sword, held apple, new berry} gives 8
		/// + 3 &gt; 10, so false.
		/// </summary>
		public bool HasSpace(List<string> forItems)
		{
			List<string> newItemsCollected = new List<string>();
			
			foreach(var item in forItems)
			{
				if (item == "ResourceCash" || item == "ResourceCashSpecial")
				{
					continue;
				}
				
				GameObject searchResult = ContentManager.manager.Search(item);
				if (!searchResult)
				{
					WSDebug.Log("Tried getting space count for null item: " + item);
					continue;
				}
				
				ItemBase itemBase = searchResult.GetComponent<ItemBase>();
				if (!itemBase.inventoryStackable)
				{
					//if item doesn't get added to stackable slot pos, we need to see if we can handle adding an extra slot to the amount of fill in inventory
					newItemsCollected.Add(item);
					continue;
				}
				
				if (idLookup.ContainsKey(item) && itemBase.inventoryStackable && GetStackableSlotFor(item) != -1)
				{
					continue;
				}
				
				if (idLookup.ContainsKey(item) && itemBase.inventoryStackable && GetStackableSlotFor(item) == -1 && !newItemsCollected.Contains(item))
				{
					newItemsCollected.Add(item);
				}
				else if(!idLookup.ContainsKey(item) && !newItemsCollected.Contains(item) && itemBase.inventoryStackable)
				{
					newItemsCollected.Add(item);
				}
			}
			
			// Only non-cash ordinary slots count as used.
			if (inventoryItems.Skip(reservedSlotsCount).Take(inventoryItems.Length - reservedSlotsCount).Where(i => i != null && !i.IsCash()).Count() + newItemsCollected.Count > capacity)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// An existing stack answers true at once; otherwise the list check decides.
		/// </summary>
		public bool HasSpace(GameObject forObject)
		{
			ItemBase itemBase = forObject.GetComponent<ItemBase>();

			if (idLookup.ContainsKey(itemBase.guid) && itemBase.inventoryStackable && GetStackableSlotFor(itemBase.guid) != -1)
			{
				return true;
			}

			List<string> singleObjectToInventoryAdd = new List<string>();
			singleObjectToInventoryAdd.Add(itemBase.guid);
			return HasSpace(singleObjectToInventoryAdd);
		}
		
		/// <summary>
		/// Cash is recognized by object name, other entries need an Item component for their guid;
		/// amounts are ignored because only slots matter.
		/// </summary>
		public bool HasSpace(List<ObjectAmount> forObjects)
		{
			List<string> toCheck = new List<string>();
			foreach (var objAmount in forObjects)
			{
				if (objAmount.item.name == "ResourceCash" || objAmount.item.name == "ResourceCashSpecial")
				{
					toCheck.Add(objAmount.item.name);
				}
				else
				{
					toCheck.Add(objAmount.item.GetComponent<Item>().guid);
				}
			}
			
			return HasSpace(toCheck);
		}

		/// <summary>
		/// True when one more slot still keeps the used count within capacity.
		/// </summary>
		public bool HasSpace()
		{
			return inventoryItems.Skip(reservedSlotsCount).Take(inventoryItems.Length - reservedSlotsCount)
						.Where(i => i != null && !i.IsCash()).Count() + 1 <= capacity;
		}

		public bool HasSpace(string forItem)
		{
			List<string> singleObjectToInventoryAdd = new List<string>();
			singleObjectToInventoryAdd.Add(forItem);
			return HasSpace(singleObjectToInventoryAdd);
		}

		/// <summary>
		/// Guids of the distinct held items whose prefab has EquipmentBase, the equipped slot
		/// included.
		/// </summary>
		public List<string> GetTools()
		{
			GenerateLookup();
			return lookup.Values.ToList().Where(v => v.GetComponent<Equipment.EquipmentBase>() != null).ToList().Select(o => o.GetComponent<ItemBase>().guid).ToList();
		}
		
		/// <summary>
		/// Removes value units of a type and optional variant, smallest stacks first within each id
		/// and ids in dictionary order; if fewer are held, every matching slot is cleared. lookup
		/// must be current, since each id is read from it.
		/// </summary>
		public void AutoTake(TypeVariantInt toTake)
		{
			int take = toTake.value;
			foreach (var idSection in idLookup.Where(i => i.Key != "ResourceCash" && i.Key != "ResourceCashSpecial"))
			{
				foreach (var item in idSection.Value.OrderBy(p => p.amount))
				{
					ItemBase itemBase = lookup[item.id].GetComponent<ItemBase>();
					
					if(itemBase.type != toTake.type)
					{
						continue;
					}

					if (toTake.variant != "" && itemBase.variant != toTake.variant)
					{
						continue;
					}

					if (toTake.variant != "" && itemBase.variant == toTake.variant || toTake.variant == "")
					{
						if (item.amount > take)
						{
							item.amount -= take;
							if (item.amount == 0)
							{
								inventoryItems[GetArrayPos(item)] = null;
							}
							
							RebuildIDLookup();
							return;
						}
						else
						{
							take -= item.amount;
							inventoryItems[GetArrayPos(item)] = null;
						}
					}
				}
			}
			
			RebuildIDLookup();
		}

		/// <summary>
		/// Swaps the two slots: the new equipment moves to the Equipment slot and the previous one,
		/// or null, takes its old position; the item must be in the array.
		/// </summary>
		public void SetEquipped(InventoryItem newEquipment)
		{
			int currentPos = Array.IndexOf(inventoryItems, newEquipment);
			InventoryItem toMove = inventoryItems[(int)ReservedSlots.Equipment];
			inventoryItems[(int)ReservedSlots.Equipment] = newEquipment;
			inventoryItems[currentPos] = toMove;
			RebuildIDLookup();
		}

		/// <summary>
		/// The equipped object goes into an ordinary slot or stack first, and the Equipment slot is
		/// cleared only when that succeeds.
		/// </summary>
		public bool UnEquip()
		{
			if (Add(equipped))
			{
				inventoryItems[(int)ReservedSlots.Equipment] = null;
				RebuildIDLookup();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Scans every slot, the reserved Equipment slot included.
		/// </summary>
		public List<InventoryItem> GetEquipmentItems()
		{
			List<InventoryItem> resultList = new List<InventoryItem>();

			foreach (InventoryItem i in inventoryItems.Where(i => i != null && !i.IsCash()))
			{
				GameObject searchResult = ContentManager.manager.Search(i.id);
				if (searchResult.GetComponent<Equipment.EquipmentBase>())
				{
					resultList.Add(i);
				}
			}
			
			return resultList;
		}

		public void ReplaceItem(InventoryItem toReplace, InventoryItem newItem)
		{
			int index = Array.IndexOf(inventoryItems, toReplace);
			inventoryItems[index] = newItem;
			RebuildIDLookup();
		}

		public void RemoveItem(InventoryItem toRemove)
		{
			inventoryItems[Array.IndexOf(inventoryItems, toRemove)] = null;
			RebuildIDLookup();
		}

		/// <summary>
		/// Rebuilds the array with the reserved slots copied over and the sorted ordinary items
		/// packed from the first ordinary slot, removing gaps. idLookup is not rebuilt; it still
		/// holds the same objects, so counts stay right.
		/// </summary>
		public void Sort(SortOrder order)
		{
			int toPlaceStartPos = Enum.GetNames(typeof(ReservedSlots)).Length;
			List<InventoryItem> list = inventoryItems.ToList().GetRange(toPlaceStartPos, inventoryItems.Length - toPlaceStartPos).Where(i => i != null).ToList();

			switch (order)
			{
				case SortOrder.Amount:
					list = list.OrderByDescending(i => i.amount).ToList();
					break;
				case SortOrder.Time:
					list = list.OrderByDescending(i => i.timeAdded).ToList();
					break;
				// tempSortValue holds the Item type as an int for ordering and is reset to 0
				// afterwards; unresolved ids sort as 0.
				case SortOrder.Type:
					foreach (var i in list)
					{
						GameObject g = ContentManager.manager.Search(i.id);
						if (!g)
						{
							i.tempSortValue = 0;
							continue;
						}
						
						Item itemComp = g.GetComponent<Item>();
						i.tempSortValue = (int)itemComp.type;
					}
					list = list.OrderBy(i => i.tempSortValue).ToList();
					foreach (var i in list)
					{
						i.tempSortValue = 0;
					}
					break;
				// Value is price times saleMultiplier, rounded, with a multiplier below 0.01
				// treated as 1: price 40 at 0.5 gives 20, at 0 gives 40; ordered highest first.
				case SortOrder.Value:
					foreach (var i in list)
					{
						GameObject g = ContentManager.manager.Search(i.id);
						if (!g)
						{
							i.tempSortValue = 0;
							continue;
						}
						ItemBase itemComp = g.GetComponent<ItemBase>();
						i.tempSortValue = Mathf.RoundToInt(itemComp.price * (itemComp.saleMultiplier < .01f ? 1 : itemComp.saleMultiplier));
					}
					list = list.OrderByDescending(i => i.tempSortValue).ToList();
					foreach (var i in list)
					{
						i.tempSortValue = 0;
					}
					break;
			}

			//save reserved amounts for use
			InventoryItem[] prefix = new InventoryItem[toPlaceStartPos];
			for (int i = 0; i < prefix.Length; i++)
			{
				prefix[i] = inventoryItems[i];
			}
			inventoryItems = new InventoryItem[backPackSizes[backPackSizes.Count - 1] + reservedSlotsCount];
			
			for (int i = reservedSlotsCount; i < inventoryItems.Length; i++)
			{
				inventoryItems[i] = null;
			}

			//restore reserved
			for (int i = 0; i < prefix.Length; i++)
			{
				inventoryItems[i] = prefix[i];
			}

			int count = prefix.Length;
			foreach (InventoryItem transferItem in list)
			{
				inventoryItems[count] = transferItem;
				count++;
			}
		}

		/// <summary>
		/// Stores the position relative to the first ordinary slot, clamped at 0: slot 7 gives 4,
		/// and an item not in the array gives 0.
		/// </summary>
		public void SetLastSelected(InventoryItem item)
		{
			lastSelectedIndex = Mathf.Max(inventoryItems.ToList().IndexOf(item) - Enum.GetNames(typeof(ReservedSlots)).Length, 0);
		}

		/// <summary>
		/// Cash entries seeded by Load count as items here.
		/// </summary>
		public bool HasItems()
		{
			if (inventoryItems == null)
			{
				return false;
			}

			return inventoryItems.Any(item => item != null);
		}
	}

}
