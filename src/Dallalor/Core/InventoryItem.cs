/*
 * Defines inventory entries: an id, a stack amount, a timestamp and an InventoryItemData payload
 * whose subclasses hold per-kind state for fishing rods, flowers, storage items and watering cans.
 * Each subclass has a copy constructor and a parameterless constructor, and the base class lists
 * them with XmlInclude so XML serialization can handle them.
 */
using System;
using System.Xml.Serialization;

namespace Dallalor.Core
{
	/// <summary>
	/// XmlSerializer only writes or reads a derived object through the base-typed itemData field if
	/// that subtype is listed here, so a new subclass needs its own XmlInclude.
	/// </summary>
	[Serializable]
	[XmlInclude(typeof(InventoryItemDataWateringCan))]
	[XmlInclude(typeof(InventoryItemDataStorageItem))]
		[XmlInclude(typeof(InventoryItemDataFlower))]
		[XmlInclude(typeof(InventoryItemDataFishingRod))]
		public class InventoryItemData
		{
		
		}
		
		[Serializable]
		public class InventoryItemDataFishingRod : InventoryItemData
		{
			public string attachedBait = "";
			public int attachedBaitAmount;
			
			public InventoryItemDataFishingRod(InventoryItemDataFishingRod copyFrom)
			{
				this.attachedBait = copyFrom.attachedBait;
				this.attachedBaitAmount = copyFrom.attachedBaitAmount;
			}
			
			/// <summary>
			/// XmlSerializer needs a public parameterless constructor to rebuild each of these
			/// classes when loading.
			/// </summary>
			public InventoryItemDataFishingRod()
			{
				
			}
		}
		
		[Serializable]
		public class InventoryItemDataFlower : InventoryItemData
		{
			public int age;
			public bool isPicked;
			
			public InventoryItemDataFlower(InventoryItemDataFlower copyFrom)
			{
				age = copyFrom.age;
				isPicked = copyFrom.isPicked;
			}
			public InventoryItemDataFlower()
			{
				age = 0;
				isPicked = false;
			}
		}
		
		[Serializable]
		public class InventoryItemDataStorageItem : InventoryItemData
		{
			public string storageID;
			public InventoryItemDataStorageItem(InventoryItemDataStorageItem copyFrom)
			{
				this.storageID = copyFrom.storageID;
			}
			
			public InventoryItemDataStorageItem(string storageID)
			{
				this.storageID = storageID;
			}

			public InventoryItemDataStorageItem()
			{
				
			}
		}
		
		[Serializable]
		public class InventoryItemDataWateringCan : InventoryItemData
		{
			public int fillAmount;
			
			public InventoryItemDataWateringCan(InventoryItemDataWateringCan copyFrom)
			{
				fillAmount = copyFrom.fillAmount;
			}
			
			public InventoryItemDataWateringCan(int fillAmount)
			{
				this.fillAmount = fillAmount;
			}

			public InventoryItemDataWateringCan()
			{
				
			}
		}

		[Serializable]
		public class InventoryItem
		{
			public string id = "";

			public int amount = 1;
			
			public InventoryItemData itemData;
			
			/// <summary>
			/// Set from Globals.realPlayTime whenever an item is built through the id or copy
			/// constructors; the parameterless constructor leaves it at 0.
			/// </summary>
			public int timeAdded = 0;
			public int tempSortValue = 0;
			
			/// <summary>
			/// A new stack starts at amount 1 with a plain base InventoryItemData, so it carries no
			/// kind-specific state.
			/// </summary>
			public InventoryItem(string id)
			{
				amount = 1;
				this.id = id;
				itemData = new InventoryItemData();
				timeAdded = Globals.realPlayTime;
			}
			
			public InventoryItem(string id, int amount)
			{
				this.amount = amount;
				this.id = id;
				itemData = new InventoryItemData();
				timeAdded = Globals.realPlayTime;
			}
			
			/// <summary>
			/// itemData is a class reference, so the copy shares the same payload object with the
			/// source; timeAdded is stamped fresh rather than copied.
			/// </summary>
			public InventoryItem(InventoryItem copyFrom)
			{
				this.id = copyFrom.id;
				this.amount = copyFrom.amount;
				this.itemData = copyFrom.itemData;
				timeAdded = Globals.realPlayTime;
			}

			public InventoryItem()
			{
				
			}

			public bool IsCash()
			{
				// Exact, case-sensitive match against two ids only.
				return this.id == "ResourceCash" || this.id == "ResourceCashSpecial";
			}
		}
}
