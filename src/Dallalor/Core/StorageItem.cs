/*
 * Runs a storage container the player opens to move items between its inventory and the avatar's
 * backpack. InteractStart proceeds only after SetupFromPlacement, Placed or SettingsLoaded has set
 * settingsLoaded. Init then finds the storage inventory in the shared list, or reads it from an
 * XML save file, or else creates a new one under a fresh GUID, and shows the storage and backpack
 * panels. Selecting a one-item stack moves it at once. Larger stacks open an amount popup whose
 * value is stepped by a coroutine. Transfer moves whole or split stacks. CancelPressed closes the
 * popup first, then the whole UI.
 */
using Dallalor.Backpack;
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.UI.Analytics;
using Dallalor.UICore;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Event = Dallalor.UI.Analytics.Event;

namespace Dallalor.Core
{
	public class StorageItem : MonoBehaviour
	{
		private EventSystem _eventSystem;
		[SerializeField] private InventoriesList storageList;
		[HideInInspector] public Inventory inventory;
		[SerializeField] protected ItemSettings settings;
		[HideInInspector] public string storageID;
		/// <summary>
		/// Slot count given to newly created inventories, and the base capacity forced onto loaded
		/// ones.
		/// </summary>
		[SerializeField] private int capacity = 10;

		private Dallalor.Player.Avatar avatar;

		/// <summary>
		/// Guards InteractStart: interaction is refused until placement or loaded settings have
		/// supplied the storage ID.
		/// </summary>
		private bool settingsLoaded = false;

		Coroutine addRoutine;
		[SerializeField] private UI_Storage storageUI;
		[SerializeField] private UI_Storage backpackUI;
		[SerializeField] private GameObject ui;
		[SerializeField] private GameObject loadingUI;

		/// <summary>
		/// True while Init runs; it stops a second Init from starting and makes CancelPressed
		/// ignore input during loading.
		/// </summary>
		private bool initialising = false;

		[SerializeField]
		private GameObject _amountChoice;
		protected InventoryItem selectedItem;
		/// <summary>
		/// Direction of the pending move: true means backpack to storage, false means storage to
		/// backpack.
		/// </summary>
		private bool transferToStorage;
		protected int amountToTransfer;
		private Coroutine amountChangeRoutine;
		[SerializeField] private TextMeshProUGUI amountText;
		[SerializeField] private TextMeshProUGUI amountPopupName;
		[SerializeField] private RawImage amountPopupIcon;
		/// <summary>
		/// Slot index focused when the popup opened or when NewSelection was last called; used to
		/// put focus back after a transfer.
		/// </summary>
		private int previouslySelectedIndex;

		[SerializeField] private List<GameObject> gamepadPrompts;
		[SerializeField] private List<GameObject> mousePrompts;

		[Header("Audio")]
		[SerializeField, FMODUnity.EventRef] private string amountChangeAudio;

		private int currentSelectionIndex;
		private bool currentSelectionIsStorage;

		/// <summary>
		/// Hides every panel so nothing shows until Init has wired the inventories and fills the
		/// lists.
		/// </summary>
		void Awake()
		{
			ui.gameObject.SetActive(false);
			_amountChoice.SetActive(false);

			storageUI.gameObject.SetActive(false);
			backpackUI.gameObject.SetActive(false);
		}

		public virtual void InteractStart()
		{
			// The avatar comes from this object's InputReceiver, so that component must be present
			// and already have its avatar assigned.
			avatar = GetComponent<InputReceiver>().avatar;
			avatar.hud.SetActive(false);
			_eventSystem = FindObjectOfType<EventSystem>();

			if (!settingsLoaded)
			{
				Debug.Log("Storage settings not loading, aborting interact");
				avatar.StopInteraction(gameObject);
				return;
			}

			// A repeated interact while loading does not start a second Init, but the prompts
			// below are still refreshed.
			if (!initialising)
			{
				StartCoroutine(Init());

			}

			// Shows only the button prompts that match the current input mode.
			foreach (GameObject prompt in gamepadPrompts)
			{
				prompt.SetActive(Globals.gamePadMode);
			}
			foreach (GameObject prompt in mousePrompts)
			{
				prompt.SetActive(!Globals.gamePadMode);
			}
		}

		/// <summary>
		/// Gives a newly placed storage its ID, stores it under "storage_id" in its settings and
		/// marks the settings as ready.
		/// </summary>
		public void SetupFromPlacement(string id)
		{
			storageID = id;
			settingsLoaded = true;
			settings.Set("storage_id", storageID);
			settings.inventoryData = new InventoryItemDataStorageItem(id);
		}

		public void Placed()
		{
			settingsLoaded = true;
		}

		IEnumerator Init()
		{
			// Globals.editingStorage stays true until the storage is closed or the load aborts.
			initialising = true;
			Globals.editingStorage = true;
			loadingUI.SetActive(true);
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			// The lookup runs only when no inventory is attached yet, so reopening the same
			// storage skips loading.
			if (!inventory)
			{
				if (!string.IsNullOrEmpty(storageID))
				{
					inventory = storageList.GetInventory(storageID);
				}
				if (inventory != null)
				{
					yield return StartCoroutine(inventory.CleanUpAndGenerateContentLookup());
					yield return null;
					// Delete with non-recorded saves
					string path = Globals.savePath + storageID + "." + SaveManager.SaveExtension.hko;
					if (File.Exists(Globals.saveManager.ConvertPathToCompressed(path)))
					{
						try
						{
							File.Delete(Globals.saveManager.ConvertPathToCompressed(path));
						}
						catch (System.Exception e)
						{
							System.Console.WriteLine(e);
						}
					}
	                if (File.Exists(path))
					{
						try
						{
							File.Delete(path);
						}
						catch (System.Exception e)
						{
							System.Console.WriteLine(e);
						}
					}
				}
				// Load storage from file if available
				if (!string.IsNullOrEmpty(storageID) && !inventory)
				{
					// Reached only when an ID exists but the shared list has no inventory for it.
					XmlSerializer serializer = new XmlSerializer(typeof(List<InventoryItem>));

					// Starts as capacity empty slots, so a missing, unreadable or
					// null-deserialised file still yields an empty storage of the configured size.
					InventoryItem[] inventoryItems = new InventoryItem[capacity];
					for (int i = 0; i < inventoryItems.Length; i++)
					{
						inventoryItems[i] = null;
					}
					string path = Globals.savePath + storageID + "." + SaveManager.SaveExtension.hko;
					SaveManager.CompressionActionStatus decompressionStatus = Globals.saveManager.DecompressFile(path);
					// A missing compressed file only logs a warning here. Loading goes on with the
					// plain file at the same path.
					if (decompressionStatus == SaveManager.CompressionActionStatus.NoFile && File.Exists(path))
					{
						Debug.LogWarning("No compressed version of file was found, but non-compressed existed, loading that. THIS SHOULD NOT HAPPEN");
					}
					// On failed decompression the state set at the start is undone and the
					// interaction ends before any UI is shown.
					if (decompressionStatus == SaveManager.CompressionActionStatus.Failed)
					{
						Debug.LogError("Failed decompressing storage file");
						loadingUI.SetActive(false);
						Globals.editingStorage = false;
						initialising = false;
						avatar.hud.SetActive(true);
						avatar.StopInteraction(gameObject);
						yield break;
					}
					FileStream file = null;
					try
					{
						file = new FileStream(path, FileMode.Open);
						List<InventoryItem> loadedInventory = serializer.Deserialize(file) as List<InventoryItem>;
						if (loadedInventory != null)
						{
							Debug.Log("Inventory Loaded");
							// The loaded list replaces the prefilled array, so the slot count
							// comes from the file rather than from capacity.
							inventoryItems = loadedInventory.ToArray();
							Debug.Log("Item count: " + inventoryItems.Where(i => i != null).Count());
						}
					}
					catch (System.Exception e)
					{
						Debug.LogError(e);
					}
					finally
					{
						// The file is closed in finally, so a deserialisation exception still
						// releases the handle before the empty fallback is used.
						if (file != null)
						{
							file.Close();
							file.Dispose();
						}
					}
					yield return null;
					CreateNewInventory();
					inventory.inventoryID = storageID;
					inventory.inventoryItems = new InventoryItem[inventoryItems.Length];
					inventoryItems.CopyTo(inventory.inventoryItems, 0);
					yield return StartCoroutine(inventory.CleanUpAndGenerateContentLookup());
				}

				// No inventory was found so create a new one (and save it upon closing menu)
				if (inventory == null)
				{
					// Reached when no ID was set or no inventory could be built.
					// CreateNewInventory reads storageID, so the new lowercase GUID must be
					// assigned first.
					storageID = System.Guid.NewGuid().ToString().ToLower();
					CreateNewInventory();
					inventory.inventoryItems = new InventoryItem[capacity];
					inventory.baseCapacity = capacity;
					inventory.capacityFromBackpackSize = false;
				}
				else // We loaded an existing inventory, make sure the ui update size based on capacity
				{
					// Overrides whatever capacity the found or loaded inventory had with this
					// container's configured size.
					inventory.baseCapacity = capacity;
					inventory.capacityFromBackpackSize = false;
				}
			}
			
			yield return null;
			
			storageUI.storageItem = this;
			storageUI.inventory = inventory;
			// The thumbnail and translated name come from the parent object, so this component
			// must sit on a child of the placed item.
			storageUI.storageIcon.texture = Globals.contentManager.GetThumbnail(transform.parent.gameObject);
			if (storageUI.storageName)
			{
				storageUI.storageName.text = Loc.Translate(transform.parent.gameObject);
			}
			storageUI.SetUISize();
			// Each end-of-frame wait lets a frame pass between sizing, filling, unhiding and
			// showing the panels.
			yield return wait;
			backpackUI.inventory = avatar.inventory;
			backpackUI.storageItem = this;
			Globals.gameCursor.visible = true;
			RefreshList();
			ui.SetActive(true);
			yield return wait;
			loadingUI.SetActive(false);
			yield return wait;
			storageUI.gameObject.SetActive(true);
			backpackUI.gameObject.SetActive(true);
			storageUI.GetComponent<AppearAnimation>().Show();
			backpackUI.GetComponent<AppearAnimation>().Show();
			
			// Puts initial focus on the first backpack slot so gamepad navigation has a starting
			// point.
			_eventSystem.SetSelectedGameObject(backpackUI.GetFirstItemUI());
			
			initialising = false;
		}

		/// <summary>
		/// Builds an empty inventory keyed by the current storageID, writes that ID into the
		/// settings and registers the inventory in the shared list, where the next Init finds it.
		/// </summary>
		private void CreateNewInventory()
		{
			Debug.Log("Creating new inventory");
			inventory = ScriptableObject.CreateInstance<Inventory>();
			inventory.baseCapacity = capacity;
			inventory.capacityFromBackpackSize = false;
			inventory._extension = SaveManager.SaveExtension.hko;
			inventory._fileName = storageID;
			inventory.inventoryID = storageID;
			settings.Set("storage_id", storageID);
			settings.inventoryData = new InventoryItemDataStorageItem(storageID);
			storageList.AddInventory(inventory);
		}

		void RefreshList()
		{
			storageUI.FillItems();
			backpackUI.FillItems();
			Globals.gameCursor.visible = true;
			// Restores UI navigation after the popup or loading disabled it.
			_eventSystem.sendNavigationEvents = true;
		}

		public virtual void SettingsLoaded()
		{
			string id = settings.Get("storage_id");
			// The literal "null" means no ID was saved; storageID is then kept as it is.
			if (id != "null")
			{
				storageID = id;
			}
			settings.inventoryData = new InventoryItemDataStorageItem(storageID);
			settingsLoaded = true;
		}

		public virtual void CancelPressed()
		{
			// Two-stage cancel: an open amount popup is closed first, and only a later cancel
			// closes the storage.
			if (_amountChoice.activeInHierarchy)
			{
				HideTransferUI();
				return;
			}
			if (initialising)
	        {
				return;
	        }
			inventory.RebuildIDLookup();
			// An empty storage clears inventoryData. A non-empty one makes sure inventoryData
			// exists for its ID.
			if (!inventory.HasItems())
			{
				settings.inventoryData = null;
			}
			else
			{
				if (settings.inventoryData == null)
				{
					settings.inventoryData = new InventoryItemDataStorageItem(storageID);
				}
			}
			avatar.inventory.RebuildIDLookup();
			Globals.gameCursor.visible = false;
			avatar.StopInteraction(gameObject);
			ui.gameObject.SetActive(false);
			avatar.hud.SetActive(true);
			_eventSystem.sendNavigationEvents = false;
			_eventSystem.SetSelectedGameObject(null);
			Globals.HideTooltip();
			TutorialManager.instance.Message("storage_closed");
			Globals.editingStorage = false;
		}

		/// <summary>
		/// With the popup open, confirm commits the chosen amount. Otherwise it fires the focused
		/// object's EventTrigger click, so a gamepad confirm runs the same handlers as a left mouse
		/// click.
		/// </summary>
		public void ConfirmPressed()
		{
			if (_amountChoice.activeInHierarchy)
			{
				Transfer();
				return;
			}
			if (_eventSystem.currentSelectedGameObject)
			{
				PointerEventData pointer = new PointerEventData(_eventSystem);
				pointer.button = PointerEventData.InputButton.Left;
				EventTrigger eventTrigger = _eventSystem.currentSelectedGameObject.GetComponent<EventTrigger>();
				if (eventTrigger)
				{
					eventTrigger.OnPointerClick(pointer);
				}
			}
		}

		public void Selected(InventoryItem item, bool backpackItem)
		{
			if (item == null)
				return;
			
			selectedItem = item;
			amountToTransfer = item.amount;
			transferToStorage = backpackItem;
			// Single items skip the popup. Larger stacks start the popup at the full stack amount.
			if (item.amount == 1)
			{
				Transfer();
			}
			else
			{
				TutorialManager.instance.Message("storage_item_selected");
				amountText.text = amountToTransfer.ToString(CultureInfo.InvariantCulture);
				amountPopupIcon.texture = Globals.contentManager.GetThumbnail(selectedItem);
				amountPopupName.text = Loc.Translate(Globals.contentManager.Search(selectedItem.id));

				if (Globals.gamePadMode)
				{
					Globals.gameCursor.visible = false;
				}
				_amountChoice.SetActive(true);
				amountChangeRoutine = StartCoroutine(DetectAmountChange());
				previouslySelectedIndex = backpackItem ? backpackUI.GetSelectedIndex() : storageUI.GetSelectedIndex();
				// Navigation is turned off so the horizontal axis changes the amount through
				// DetectAmountChange instead of moving the focus.
				_eventSystem.sendNavigationEvents = false;
				_eventSystem.SetSelectedGameObject(null);
			}
		}

		public void NewSelection(bool backpackItem)
		{
			TutorialManager.instance.Message("storage_item_new_selection");
			previouslySelectedIndex = backpackItem ? backpackUI.GetSelectedIndex() : storageUI.GetSelectedIndex();
		}

		/// <summary>
		/// Wraps within 1..amount. With a stack of 5, +1 from 5 gives 6, which becomes 1, and −1
		/// from 1 gives 0, which becomes 5. The Max keeps the value at least 1.
		/// </summary>
		public void ChangeAmount(int direction)
		{
			amountToTransfer += direction;
			if (selectedItem.amount < amountToTransfer)
	        {
				amountToTransfer = 1;
	        }
			if (amountToTransfer == 0)
			{
				amountToTransfer = selectedItem.amount;
			}
			amountToTransfer = Mathf.Max(amountToTransfer, 1);
			amountText.text = amountToTransfer.ToString();
			if (!string.IsNullOrEmpty(amountChangeAudio))
			{
				Globals.audioManager.PlaySound(amountChangeAudio, transform.position);
			}
		}

		/// <summary>
		/// Repeats amount steps while the axis is held, faster over time. The first step fires at
		/// once, then the wait halves each step (0.8, 0.4, 0.2, 0.1, 0.05 s). Elapsed time is
		/// scaled by tilt, so a half tilt counts at half speed. Dropping below 0.1 resets it. The
		/// loop runs until HideTransferUI stops it.
		/// </summary>
		IEnumerator DetectAmountChange()
		{
			float timeSinceTick = 100;
			float tickInterval = 0.8f;
			int direction = 0;
			WaitForEndOfFrame wait = new WaitForEndOfFrame();

			InputReceiver _inputReceiver = this.GetComponent<InputReceiver>();
			while (true)
			{
				yield return wait;
				float axis = _inputReceiver.GetAxis("menu horizontal");

				if (Mathf.Abs(axis) < 0.1f)
				{
					timeSinceTick = 100;
					tickInterval = 0.8f;
					continue;
				}
				direction = axis > 0 ? 1 : -1;
				if (timeSinceTick > tickInterval)
				{
					ChangeAmount(direction);
					tickInterval = Mathf.Max(tickInterval / 2, 0.05f);
					timeSinceTick = 0;
				}
				else
				{
					timeSinceTick += Time.deltaTime * Mathf.Abs(axis);
				}
			}
		}

		/// <summary>
		/// Moves the whole stack of the focused slot with no popup. The slot's backpackStorageItem
		/// flag gives the direction, and focus then goes back to the source panel at
		/// previouslySelectedIndex.
		/// </summary>
		public void TransferAll()
	    {
			GameObject itemHolder = _eventSystem.currentSelectedGameObject;
			if (itemHolder)
			{
				Dallalor.Backpack.UI_ItemInventory ui = itemHolder.GetComponent<Dallalor.Backpack.UI_ItemInventory>();
				selectedItem = ui.itemData;
				if (selectedItem == null)
					return;
				amountToTransfer = selectedItem.amount;
				transferToStorage = ui.backpackStorageItem;
				Transfer();
				_eventSystem.SetSelectedGameObject(transferToStorage ? backpackUI.GetUIFromIndex(previouslySelectedIndex) : storageUI.GetUIFromIndex(previouslySelectedIndex));
			}
		}
		/// <summary>
		/// Same whole-stack move, but for a given slot UI instead of the focused object.
		/// </summary>
		public void TransferAll(UI_ItemInventory fromUI)
	    {
			if (!fromUI)
				return;
			
			selectedItem = fromUI.itemData;
			if (selectedItem == null)
				return;
			amountToTransfer = selectedItem.amount;
			transferToStorage = fromUI.backpackStorageItem;
			Transfer();
			_eventSystem.SetSelectedGameObject(transferToStorage ? backpackUI.GetUIFromIndex(previouslySelectedIndex) : storageUI.GetUIFromIndex(previouslySelectedIndex));
		}

		public virtual void Transfer()
		{
			Inventory fromInventory = transferToStorage ? avatar.inventory : inventory;
			Inventory toInventory = transferToStorage ? inventory : avatar.inventory;
			// When the destination lacks space nothing changes and the popup stays open, since
			// HideTransferUI is not reached.
			if (!toInventory.HasSpace(selectedItem))
			{
				return;
			}
			if (amountToTransfer == selectedItem.amount)
			{
				// A full-stack move hands the same item object to the destination before removing
				// it from the source.
				toInventory.Add(selectedItem);
				fromInventory.RemoveItem(selectedItem);
			}
			else
			{
				// Decrease the amount of the item in the inventory
				fromInventory.DecreaseItem(selectedItem, amountToTransfer);
				// Create a new item to be added to this inventory
				InventoryItem newItem = new InventoryItem(selectedItem);
				newItem.amount = amountToTransfer;
				toInventory.Add(newItem);
			}
			RefreshList();
			HideTransferUI();
		}

		public void HideTransferUI()
		{
			Globals.gameCursor.visible = true;
			_eventSystem.sendNavigationEvents = true;
			// Focus returns to the panel the item came from: the backpack when moving to storage,
			// the storage otherwise.
			_eventSystem.SetSelectedGameObject(transferToStorage ? backpackUI.GetUIFromIndex(previouslySelectedIndex) : storageUI.GetUIFromIndex(previouslySelectedIndex));
			_amountChoice.SetActive(false);
			if (amountChangeRoutine != null)
			{
				StopCoroutine(amountChangeRoutine);
			}
		}
	}
}
