/*
 * Drives the backpack screen. Show places the player preview camera, builds one slot UI per
 * non-reserved inventory slot, greys out slots that don't fit the browser's current request, and
 * restarts a scale-in animation that Update plays. The InventoryBrowser supplies the mode,
 * inventory, avatar and request filters. Its mode decides whether the screen acts as a chooser
 * (Giving, with a request title and some parts hidden) or as the full backpack (Placing, with
 * unlockable tabs, tutorials and the creator code). Input arrives through SelectPressed,
 * ContextMenuPressed, SwitchTab and PageDirectionPressed, which act on whichever panel is active.
 * SetPanelVisibile leaves only one of four panels active, and Close undoes the look and HUD
 * changes made by Show.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FMODUnity;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Crafting;
using Dallalor.Maker;
using Dallalor.Online;
using Dallalor.Player;
using Dallalor.Quests;
using Dallalor.UI;
using Dallalor.UICore;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Backpack
{
	public class UI_Backpack : MonoBehaviour
	{
		/// <summary>
		/// Starts with the popup menu, the request title panel and the creator code hidden. Show
		/// turns the title back on only in Giving mode, and the code only once the city is unlocked
		/// and an online connection exists.
		/// </summary>
		private void Awake()
		{
			this.popupCanvas.gameObject.SetActive(false);
			this.eventSystem = Object.FindObjectOfType<EventSystem>();
			this._inputReceiver = base.GetComponent<InputReceiver>();
			this.chooseInfoPanel.SetActive(false);
			this.creatorCodeUI.SetActive(false);
		}

		/// <summary>
		/// Needs browser to have its mode, avatar and inventory set, since every step reads them.
		/// Modes other than Placing hide the collection and recipe tabs, and Giving also fills a
		/// request title. Placing freezes the avatar's gaze and HUD and opens tabs according to
		/// instance settings. Both paths then place the preview camera, rebuild the slots and
		/// restart the appear animation.
		/// </summary>
		public void Show()
		{
			TutorialManager.instance.Message("backpack_opened");
			if (this.browser.mode != InventoryBrowser.Mode.Placing)
			{
				this.collectionTab.gameObject.SetActive(false);
				this.recipesTab.gameObject.SetActive(false);
				if (this.browser.mode == InventoryBrowser.Mode.Giving)
				{
					this.chooseInfoPanel.SetActive(true);
					using (List<GameObject>.Enumerator enumerator = this.hideWhenGiving.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							enumerator.Current.SetActive(false);
						}
					}
					// Each later request kind overwrites the text picked by an earlier one, so
					// precedence is types, then blueprint, then type variant, then item key. For
					// example, a blueprint request with a variant also set shows the "bp_"
					// translation with amount 1.
					string requestItem = "";
					string requestAmount = "";
					if (this.browser.requestedItem != null && !string.IsNullOrEmpty(this.browser.requestedItem.key))
					{
						requestItem = Loc.Translate(Globals.contentManager.Search(this.browser.requestedItem.key));
						requestAmount = this.browser.requestedItem.value.ToString(CultureInfo.InvariantCulture);
					}
					if (this.browser.requestedTypeVariant.variant != "")
					{
						requestItem = Loc.Translate(this.browser.requestedTypeVariant.variant);
						requestAmount = this.browser.requestedTypeVariant.value.ToString();
					}
					if (!string.IsNullOrEmpty(this.browser.requestedBlueprint))
					{
						requestItem = Loc.Translate("bp_" + this.browser.requestedBlueprint);
						requestAmount = "1";
					}
					if (this.browser.requestedTypes.types != null && this.browser.requestedTypes.types.Count > 0)
					{
						requestAmount = this.browser.requestedTypes.value.ToString(CultureInfo.InvariantCulture);
						requestItem = Loc.Translate("player_creations");
					}
					// Placeholders missing from the translated template are simply left unreplaced
					// by Replace.
					this.chooseInfoTitle.text = Loc.Translate("backpack_request").Replace("<request_item>", requestItem).Replace("<request_amount>", requestAmount);
				}
			}
			else
			{
				Avatar playerAvatar = base.GetComponent<InputReceiver>().avatar;
				LookAround lookAround = playerAvatar.GetComponent<LookAround>();
				// Keeps the avatar from looking away, sets the blink parameter to zero and hides
				// its HUD while the preview is shown. Close re-enables look-away and the HUD on
				// Avatar.player0.
				lookAround.canLookAway = false;
				lookAround.eyeMaterial.SetFloat("_Blinking", 0f);
				playerAvatar.hud.SetActive(false, true);
				// Settings are compared as strings, so only the exact value "true" unlocks a tab.
				this.recipesTab.gameObject.SetActive(this.instanceSettings.Get("crafting_unlocked") == "true");
				if (this.instanceSettings.Get("fishing_unlocked") == "true" || this.instanceSettings.Get("bug_catcher_unlocked") == "true")
				{
					this.collectionTab.gameObject.SetActive(true);
				}
				else
				{
					this.collectionTab.gameObject.SetActive(false);
				}
				if (this.instanceSettings.Get("city_unlocked") == "true")
				{
					base.StartCoroutine(this.ShowCreatorCode());
				}
				if ((this.instanceSettings.Get("fishing_unlocked") == "true" || this.instanceSettings.Get("bug_catcher_unlocked") == "true") && !TutorialManager.instance.showingTutorial)
				{
					TutorialManager.instance.ShowStep(this.tutorialCollectionBook);
				}
				// The popup menu tutorial uses the same quest stage test that ShowPopupMenu uses
				// to allow the menu.
				if (this.popupUnlockQuest.stage >= this.popupUnlockStage && !TutorialManager.instance.showingTutorial)
				{
					TutorialManager.instance.ShowStep(this.tutorialPopupMenu);
				}
			}
			// The holder is first parented to the avatar's backpack attach point, so the offsets
			// apply in that space. It is pulled back along z, aimed at the attach point and turned
			// by playerCamRotation degrees around y. Then x and y are applied with z kept. Finally
			// it is reparented to this object with its world pose kept, so it stays put relative
			// to the UI rather than the avatar.
			this.playerCameraHolder.SetParent(this.browser.avatar.backpackCameraAttach, false);
			this.playerCameraHolder.localPosition = new Vector3(0f, 0f, this.playerCamOffset.z);
			this.playerCameraHolder.LookAt(this.browser.avatar.backpackCameraAttach.position);
			Vector3 eulerAngles = this.playerCameraHolder.eulerAngles;
			eulerAngles.y += this.playerCamRotation;
			this.playerCameraHolder.eulerAngles = eulerAngles;
			this.playerCameraHolder.localPosition = new Vector3(this.playerCamOffset.x, this.playerCamOffset.y, this.playerCameraHolder.localPosition.z);
			this.playerCameraHolder.SetParent(base.transform, true);
			// SetupCamera runs over the next two frames, so the holder is still active when Show
			// returns.
			base.StartCoroutine(this.SetupCamera());
			// FadeUnselectable and SelectLast read itemUIs, so FillItems must rebuild the slots
			// before them.
			this.FillItems();
			this.FadeUnselectable();
			this.ShowEquipmentIcons();
			this.SelectLast();
			if (this.hideSortPopupRoutine != null)
			{
				base.StopCoroutine(this.hideSortPopupRoutine);
			}
			this.sortInfoPopup.SetActive(false);
			this.ShowItemsPanel();
			// Resetting time makes Update scale animatedPanels from appearCurve(0) again.
			this.time = 0f;
			this.animating = true;
			this.cashAmount.text = this.browser.inventory.GetCash().ToString();
		}

		/// <summary>
		/// Marks each slot usable or not for the current request. With no item key, type-variant
		/// amount, maker category or type list requested, it returns at once and leaves slots as
		/// Init set them. An item key match decides alone. Otherwise the checks run in order, and a
		/// later SetAvailable overwrites an earlier one. So a slot whose type is in requestedTypes
		/// still ends unavailable if its maker category differs, if it isn't a player creation
		/// under onlyCustomItems, or if it is a storage item holding items.
		/// </summary>
		public void FadeUnselectable()
		{
			if (this.browser.requestedItem.key == "" && this.browser.requestedTypeVariant.value == 0 && this.browser.requestedMakerCategory == Item.MakerCategory.None && this.browser.requestedTypes.types.Count == 0)
			{
				return;
			}
			foreach (UI_ItemInventory ui_ItemInventory in this.itemUIs)
			{
				GameObject prefab = ui_ItemInventory.prefab;
				// Empty slots have no prefab and keep their state.
				if (prefab)
				{
					ItemBase itemBase = prefab.GetComponent<ItemBase>();
					if (this.browser.requestedItem.key != "")
					{
						ui_ItemInventory.SetAvailable(this.browser.requestedItem.key == itemBase.guid);
					}
					else
					{
						if (this.browser.requestedTypes.types.Count != 0)
						{
							ui_ItemInventory.SetAvailable(this.browser.requestedTypes.types.Contains(itemBase.type));
						}
						// A type-variant request ends this slot's checks with continue on a type
						// mismatch or when a variant is named. In those cases the maker category,
						// custom-only and storage checks are not reached. With no variant named,
						// any item of the type is made available and goes on to those checks.
						if (this.browser.requestedTypeVariant.value != 0)
						{
							if (itemBase.type != this.browser.requestedTypeVariant.type)
							{
								ui_ItemInventory.SetAvailable(false);
								continue;
							}
							if (this.browser.requestedTypeVariant.variant != "")
							{
								ui_ItemInventory.SetAvailable(itemBase.variant == this.browser.requestedTypeVariant.variant);
								continue;
							}
							ui_ItemInventory.SetAvailable(true);
						}
						if (this.browser.requestedMakerCategory != Item.MakerCategory.None)
						{
							ui_ItemInventory.SetAvailable(itemBase.makerCategory == this.browser.requestedMakerCategory);
						}
						if (this.browser.onlyCustomItems && !itemBase.playerCreation)
						{
							ui_ItemInventory.SetAvailable(false);
						}
						// A storage item is unavailable while its own inventory, found by
						// storageID, still has items.
						if (ui_ItemInventory.itemData.itemData != null)
						{
							InventoryItemDataStorageItem inventoryItemDataStorageItem = ui_ItemInventory.itemData.itemData as InventoryItemDataStorageItem;
							if (inventoryItemDataStorageItem != null && !string.IsNullOrEmpty(inventoryItemDataStorageItem.storageID))
							{
								Inventory inventory = this.browser.inventories.GetInventory(inventoryItemDataStorageItem.storageID);
								if (inventory.HasItems())
								{
									ui_ItemInventory.SetAvailable(false);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// time advances three units per second, so the appear animation takes about a third of a
		/// second. Once time reaches 1, the panels get appearCurve(1) and animating stops. Because
		/// time stays at or above 1, later frames keep taking that branch and reapply the final
		/// scale.
		/// </summary>
		private void Update()
		{
			if (this.animating)
			{
				this.time += Time.deltaTime * 3f;
			}
			float scale = this.appearCurve.Evaluate(this.time);
			if (this.time >= 1f)
			{
				scale = this.appearCurve.Evaluate(1f);
				foreach (Transform panel in this.animatedPanels)
				{
					panel.localScale = new Vector3(scale, scale, scale);
				}
				this.animating = false;
				return;
			}
			foreach (Transform transform in this.animatedPanels)
			{
				transform.localScale = new Vector3(scale, scale, scale);
			}
		}

		/// <summary>
		/// Re-enabling the object restarts the appear animation even without Show.
		/// </summary>
		private void OnEnable()
		{
			this.time = 0f;
			this.animating = true;
		}

		/// <summary>
		/// Destroys the buttons made by the previous call, then creates one UI_ItemEquipped button
		/// each for the worn head item, the worn hat and the held tool, whichever exist. Each
		/// button has its context menu disabled.
		/// </summary>
		private void ShowEquipmentIcons()
		{
			if (this.equipmentButtons != null)
			{
				using (List<GameObject>.Enumerator enumerator = this.equipmentButtons.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Object.Destroy(enumerator.Current);
					}
				}
			}
			// Worn items come from the browser's avatar, not from Avatar.player0.
			this.customization = this.browser.avatar.GetComponent<PlayerCustomization>();
			this.equipmentButtons = new List<GameObject>();
			PlayerWearable headItem = this.customization.GetWornItemFor(PlayerWearable.Location.Head);
			PlayerWearable hatItem = this.customization.GetWornItemFor(PlayerWearable.Location.Hat);
			if (headItem)
			{
				GameObject headButton = Object.Instantiate<GameObject>(this.equippedPrefab, this.headAttach);
				UI_ItemEquipped headSlot = headButton.GetComponent<UI_ItemEquipped>();
				headSlot.Init(headItem.gameObject, this.browser);
				headSlot.disableContextMenu = true;
				this.equipmentButtons.Add(headButton);
			}
			if (hatItem)
			{
				GameObject hatButton = Object.Instantiate<GameObject>(this.equippedPrefab, this.hatAttach);
				UI_ItemEquipped hatSlot = hatButton.GetComponent<UI_ItemEquipped>();
				// A custom hat pattern, when present, is shown in place of the hat item itself.
				GameObject customPatternFor = this.customization.GetCustomPatternFor(PlayerWearable.Location.Hat);
				if (customPatternFor)
				{
					hatSlot.Init(customPatternFor, this.browser);
				}
				else
				{
					hatSlot.Init(hatItem.gameObject, this.browser);
				}
				hatSlot.disableContextMenu = true;
				this.equipmentButtons.Add(hatButton);
			}
			InventoryItem equipped = this.browser.avatar.inventory.equipped;
			if (equipped != null)
			{
				GameObject toolButton = Object.Instantiate<GameObject>(this.equippedPrefab, this.toolAttach);
				UI_ItemEquipped toolSlot = toolButton.GetComponent<UI_ItemEquipped>();
				toolSlot.Init(equipped, this.browser);
				toolSlot.disableContextMenu = true;
				this.equipmentButtons.Add(toolButton);
			}
		}

		/// <summary>
		/// Waits until the end of the current frame before asking the browser to reopen the
		/// inventory.
		/// </summary>
		private IEnumerator DelayRefresh()
		{
			yield return new WaitForEndOfFrame();
			this.browser.OpenInventory();
			yield break;
		}

		/// <summary>
		/// Opens the item context menu only if every guard passes: the slot has data, its menu
		/// isn't disabled, it isn't the mine lantern inside a mine level, the browser isn't in Swap
		/// or Giving mode, and the unlock quest has reached popupUnlockStage. The index passed on
		/// is the slot's position in itemUIs. This differs from its inventory slot number once
		/// reserved slots or cash were skipped.
		/// </summary>
		public void ShowPopupMenu(UI_ItemInventory forItem)
		{
			if (forItem.itemData == null)
			{
				return;
			}
			if (forItem.disableContextMenu)
			{
				return;
			}
			if (forItem.prefab.GetComponent<ItemBase>().blueprintID == this.mineLanternBlueprint.id && Object.FindObjectOfType<GameLocation>().locationData.mineLevel)
			{
				return;
			}
			if (this.browser.mode == InventoryBrowser.Mode.Swap || this.browser.mode == InventoryBrowser.Mode.Giving)
			{
				return;
			}
			if (this.popupUnlockQuest.stage < this.popupUnlockStage)
			{
				return;
			}
			this.popupCanvas.gameObject.SetActive(true);
			this.popupUI.ShowPopup(forItem, this.itemUIs.IndexOf(forItem));
		}

		/// <summary>
		/// Returns whether the popup was visible before the call, so callers can tell whether a
		/// press closed a menu. ReturnControl runs even when the popup was already hidden.
		/// </summary>
		public bool TryHidePopupMenu()
		{
			bool activeInHierarchy = this.popupCanvas.gameObject.activeInHierarchy;
			this.popupUI.ReturnControl();
			this.popupCanvas.gameObject.SetActive(false);
			return activeInHierarchy;
		}

		public void HidePopupMenu()
		{
			this.TryHidePopupMenu();
		}

		/// <summary>
		/// Destroys all old slot objects and builds one per inventory slot, from reservedSlotsCount
		/// up to capacity + reservedSlotsCount - 1, so reserved slots never appear. With 2 reserved
		/// slots and a capacity of 20, slots 2 to 21 are shown. Cash items get no slot, while empty
		/// (null) slots still get one.
		/// </summary>
		private void FillItems()
		{
			using (List<UI_ItemInventory>.Enumerator enumerator = this.itemUIs.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					UI_ItemInventory ui_ItemInventory = enumerator.Current;
					if (ui_ItemInventory)
					{
						Object.Destroy(ui_ItemInventory.gameObject);
					}
				}
			}
			this.itemUIs.Clear();
			for (int i = this.browser.inventory.reservedSlotsCount; i < this.browser.inventory.capacity + this.browser.inventory.reservedSlotsCount; i++)
			{
				InventoryItem inventoryItem = this.browser.inventory.inventoryItems[i];
				if (inventoryItem == null || !inventoryItem.IsCash())
				{
					UI_ItemInventory itemUI = Object.Instantiate<GameObject>(this.itemPrefab, this.itemsPanel).GetComponent<UI_ItemInventory>();
					itemUI.Init(inventoryItem, this.browser);
					this.itemUIs.Add(itemUI);
				}
			}
		}

		/// <summary>
		/// index follows itemUIs order, not inventory slot numbers.
		/// </summary>
		public void SelectIndex(int index)
		{
			this.eventSystem.SetSelectedGameObject(this.itemUIs[index].gameObject);
		}

		/// <summary>
		/// With the popup open, a right click only closes it. A left click confirms the popup
		/// choice and then also passes the press to the currently selected slot, if any.
		/// </summary>
		public void SelectPressed(bool rightClick)
		{
			if (this.popupCanvas.gameObject.activeInHierarchy)
			{
				if (rightClick)
				{
					this.HidePopupMenu();
					return;
				}
				this.popupUI.Selected();
			}
			GameObject currentSelectedGameObject = this.eventSystem.currentSelectedGameObject;
			if (!currentSelectedGameObject)
			{
				return;
			}
			UI_ItemInventory itemUI = currentSelectedGameObject.GetComponent<UI_ItemInventory>();
			if (itemUI)
			{
				itemUI.SelectPressed(rightClick);
			}
		}

		/// <summary>
		/// On the items panel this acts as a right-click select, and on the tasks panel it clears
		/// elapsed requests. It does nothing on other panels.
		/// </summary>
		public void ContextMenuPressed()
		{
			if (this._itemsPanel.activeInHierarchy)
			{
				this.SelectPressed(true);
				return;
			}
			if (this._tasksPanel.activeInHierarchy)
			{
				this.requestList.ClearElapsed();
				return;
			}
		}

		/// <summary>
		/// Steps selectedTabIndex by direction with wrap-around and recurses in the same direction
		/// past inactive tabs. It then clicks the chosen tab through its EventTrigger. With 4 tabs,
		/// index 3 and direction 1 give 4 and then wrap to 0, while index 0 and direction -1 give
		/// -1 and then 3. Ignored in Giving mode.
		/// </summary>
		public void SwitchTab(int direction)
		{
			if (this.browser.mode == InventoryBrowser.Mode.Giving)
			{
				return;
			}
			this.selectedTabIndex += direction;
			if (this.selectedTabIndex == this.tabs.Count)
			{
				this.selectedTabIndex = 0;
			}
			if (this.selectedTabIndex < 0)
			{
				this.selectedTabIndex = this.tabs.Count - 1;
			}
			// The clamp matters only for steps larger than one: with 4 tabs, index 3 plus 2 is 5,
			// which is clamped to 3.
			this.selectedTabIndex = Mathf.Clamp(this.selectedTabIndex, 0, this.tabs.Count - 1);
			if (!this.tabs[this.selectedTabIndex].activeInHierarchy)
			{
				this.SwitchTab(direction);
				return;
			}
			// A synthetic pointer click runs the same handlers as clicking the tab with the mouse.
			this.tabs[this.selectedTabIndex].GetComponent<EventTrigger>().OnPointerClick(new PointerEventData(EventSystem.current));
		}

		/// <summary>
		/// Cycles through sortButtons with the same wrap and clamp rules as SwitchTab, then clicks
		/// the chosen button.
		/// </summary>
		public void SwitchItemSorting(int direction)
		{
			this.itemSortingIndex += direction;
			if (this.itemSortingIndex == this.sortButtons.Count)
			{
				this.itemSortingIndex = 0;
			}
			if (this.itemSortingIndex < 0)
			{
				this.itemSortingIndex = this.sortButtons.Count - 1;
			}
			this.itemSortingIndex = Mathf.Clamp(this.itemSortingIndex, 0, this.sortButtons.Count - 1);
			this.sortButtons[this.itemSortingIndex].GetComponent<EventTrigger>().OnPointerClick(new PointerEventData(EventSystem.current));
		}

		/// <summary>
		/// The collection book cycles its sections whatever the direction, and the items panel
		/// changes the sort order. Other panels ignore the press.
		/// </summary>
		public void PageDirectionPressed(int direction)
		{
			if (this._collectionPanel.activeInHierarchy)
			{
				this.collectionUI.GetComponent<CollectionBook>().CycleSection();
				return;
			}
			if (this._itemsPanel.activeInHierarchy)
			{
				this.SwitchItemSorting(direction);
			}
		}

		/// <summary>
		/// Selects the slot at the inventory's lastSelectedIndex, treating a negative index as 0
		/// and falling back to the first slot when the index is past the end. Does nothing when
		/// there are no slots. Turning on sendNavigationEvents lets directional input move the
		/// selection.
		/// </summary>
		private void SelectLast()
		{
			if (this.itemUIs.Any<UI_ItemInventory>())
			{
				if (this.browser.inventory.lastSelectedIndex < this.itemUIs.Count)
				{
					this.eventSystem.SetSelectedGameObject(this.itemUIs[Mathf.Max(this.browser.inventory.lastSelectedIndex, 0)].gameObject);
				}
				else
				{
					this.eventSystem.SetSelectedGameObject(this.itemUIs[0].gameObject);
				}
				this.eventSystem.sendNavigationEvents = true;
			}
		}

		/// <summary>
		/// Maps amount, time, type and value to Inventory.SortOrder, while null or any other string
		/// sorts with None. The popup text is still looked up as "sorted_by_" plus the raw string.
		/// The hide timer restarts on every call, so the popup stays up two seconds after the
		/// latest sort. The slots are rebuilt because the inventory order changed.
		/// </summary>
		public void Sort(string type)
		{
			Inventory.SortOrder sortOrder = Inventory.SortOrder.None;
			if (type != null)
			{
				if (!(type == "amount"))
				{
					if (!(type == "time"))
					{
						if (!(type == "type"))
						{
							if (type == "value")
							{
								sortOrder = Inventory.SortOrder.Value;
							}
						}
						else
						{
							sortOrder = Inventory.SortOrder.Type;
						}
					}
					else
					{
						sortOrder = Inventory.SortOrder.Time;
					}
				}
				else
				{
					sortOrder = Inventory.SortOrder.Amount;
				}
			}
			this.browser.inventory.Sort(sortOrder);
			this.sortInfoText.text = Loc.Translate("sorted_by_" + type);
			this.sortInfoPopup.SetActive(true);
			if (this.hideSortPopupRoutine != null)
			{
				base.StopCoroutine(this.hideSortPopupRoutine);
			}
			this.hideSortPopupRoutine = base.StartCoroutine(this.HideSortPopup());
			this.FillItems();
			this.SelectLast();
		}

		/// <summary>
		/// Clearing the handle tells Show and Sort that no hide timer is running.
		/// </summary>
		private IEnumerator HideSortPopup()
		{
			yield return new WaitForSeconds(2f);
			this.sortInfoPopup.SetActive(false);
			this.hideSortPopupRoutine = null;
			yield break;
		}

		public void ShowInfoPanelFor(InventoryItem inventoryItem, GameObject selected)
		{
			this._infoPanelHolder.Show(selected, this.browser.avatar, inventoryItem);
			this._infoPanelHolder.ShowSalePrice();
		}

		public void ClearInfoPanel()
		{
			this._infoPanelHolder.Clear();
		}

		/// <summary>
		/// Opens the items panel without the pulse and selects the first slot. At the end of Show,
		/// this replaces the selection SelectLast made.
		/// </summary>
		public void ShowItemsPanel()
		{
			this.SetPanelVisibile(this._itemsPanel, false);
			if (this.itemUIs.Count<UI_ItemInventory>() > 0)
			{
				this.eventSystem.SetSelectedGameObject(this.itemUIs[0].gameObject);
			}
			Globals.gameCursor.visible = true;
		}

		/// <summary>
		/// The recipe list is created once and kept across tab changes, hidden by SetPanelVisibile
		/// while other panels show, until Close destroys it.
		/// </summary>
		public void ShowCraftingPanel()
		{
			this.SetPanelVisibile(this._craftingPanel, true);
			TutorialManager.instance.Message("backpack_crafting_tab_opened");
			if (!this.recipesUI)
			{
				// Instantiated without a parent, so it lives outside the crafting panel and is
				// toggled separately.
				this.recipesUI = Object.Instantiate<GameObject>(this.recipeListPrefab);
				this.recipesUI.GetComponent<CraftablesList>().Show(this.browser.avatar, null, false);
			}
			this.recipesUI.GetComponent<CraftablesList>().SelectFirst();
		}

		/// <summary>
		/// The request list tutorial starts once the main quest reaches requestListStage and no
		/// tutorial is showing.
		/// </summary>
		public void ShowTasksPanel()
		{
			if (this.mainQuest.stage >= this.requestListStage && !TutorialManager.instance.showingTutorial)
			{
				TutorialManager.instance.ShowStep(this.tutorialRequestList);
			}
			this.SetPanelVisibile(this._tasksPanel, true);
		}

		/// <summary>
		/// The collection book is built on first use under the collection panel, with its own and
		/// its canvas's scale reset to one. The panel is activated before the book's Show(false)
		/// runs.
		/// </summary>
		public void ShowCollectionPanel()
		{
			if (!this.collectionUI)
			{
				this.collectionUI = Object.Instantiate<GameObject>(this.collectionPrefab, this._collectionPanel.transform);
				this.collectionUI.transform.localScale = Vector3.one;
				CollectionBook collectionBook = this.collectionUI.GetComponent<CollectionBook>();
				this._collectionPanel.SetActive(true);
				collectionBook.Show(false);
				collectionBook.avatar = this.browser.avatar;
				collectionBook.GetComponentInChildren<Canvas>().transform.localScale = Vector3.one;
			}
			// In gamepad mode the cursor is hidden here. ShowItemsPanel turns it back on.
			if (Globals.gamePadMode)
			{
				Globals.gameCursor.visible = false;
			}
			TutorialManager.instance.Message("backpack_collectionbook_tab_selected");
			this.SetPanelVisibile(this._collectionPanel, true);
		}

		/// <summary>
		/// First stops any running pulse and puts underPanel back at rest, so a new pulse never
		/// starts from an offset. Then it closes the popup, clears the selection and activates only
		/// toShow among the four panels. Bottom-bar prompts show only with their own panel, and
		/// prompts with UI_GamepadVisible also need shouldBeVisible.
		/// </summary>
		private void SetPanelVisibile(GameObject toShow, bool pulse = true)
		{
			if (this.pulseRoutine != null)
			{
				base.StopCoroutine(this.pulseRoutine);
				this.pulseRoutine = null;
				if (this.pulsingTransform)
				{
					this.pulsingTransform.localPosition = Vector3.zero;
				}
				this.underPanel.localPosition = Vector3.zero;
			}
			if (this.recipesUI)
			{
				this.recipesUI.SetActive(toShow == this._craftingPanel);
			}
			this.HidePopupMenu();
			this.eventSystem.SetSelectedGameObject(null);
			this._itemsPanel.SetActive(this._itemsPanel == toShow);
			this._tasksPanel.SetActive(this._tasksPanel == toShow);
			this._craftingPanel.SetActive(this._craftingPanel == toShow);
			this._collectionPanel.SetActive(this._collectionPanel == toShow);
			foreach (GameObject prompt in this.itemPanelVisiblePrompts)
			{
				UI_GamepadVisible gamepadVisible = prompt.GetComponent<UI_GamepadVisible>();
				if (gamepadVisible)
				{
					gamepadVisible.SetVisible(this._itemsPanel == toShow && gamepadVisible.shouldBeVisible);
				}
				else
				{
					prompt.SetActive(this._itemsPanel == toShow);
				}
			}
			foreach (GameObject prompt in this.collectorPanelVisiblePrompts)
			{
				UI_GamepadVisible gamepadVisible = prompt.GetComponent<UI_GamepadVisible>();
				if (gamepadVisible)
				{
					gamepadVisible.SetVisible(this._collectionPanel == toShow && gamepadVisible.shouldBeVisible);
				}
				else
				{
					prompt.SetActive(this._collectionPanel == toShow);
				}
			}
			if (pulse)
			{
				this.pulseRoutine = base.StartCoroutine(this.PulsePanel(toShow));
			}
		}

		/// <summary>
		/// Moves underPanel and the panel's child named CentralPanel vertically by tabPulseCurve
		/// for 0.2 seconds, then sets both back to zero. The curve is sampled at elapsed / 0.2, so
		/// at 0.1 seconds the offset is tabPulseCurve(0.5) * pulseOffset. The panel must have a
		/// CentralPanel child.
		/// </summary>
		private IEnumerator PulsePanel(GameObject panel)
		{
			float elapsed = 0f;
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			Transform pulsingTransform = panel.transform.Find("CentralPanel");
			while (elapsed < 0.2f)
			{
				float offset = this.tabPulseCurve.Evaluate(elapsed / 0.2f) * this.pulseOffset;
				this.underPanel.localPosition = new Vector3(0f, offset, 0f);
				pulsingTransform.localPosition = new Vector3(0f, offset, 0f);
				elapsed += Time.deltaTime;
				yield return wait;
			}
			this.underPanel.localPosition = Vector3.zero;
			pulsingTransform.localPosition = Vector3.zero;
			this.pulseRoutine = null;
			yield break;
		}

		/// <summary>
		/// Refreshes the total from the inventory and plays the notification for the changed
		/// amount.
		/// </summary>
		public void ShowCashNotification(int amount)
		{
			this.cashAmount.text = this.browser.inventory.GetCash().ToString();
			this._cashNotification.Show(amount);
		}

		/// <summary>
		/// Restores look-away and the HUD on Avatar.player0, reversing what Show did to the
		/// browser's avatar in Placing mode. Destroying recipesUI makes the next crafting tab build
		/// a new list.
		/// </summary>
		public void Close()
		{
			if (this.recipesUI)
			{
				Object.Destroy(this.recipesUI);
			}
			Avatar.player0.GetComponent<LookAround>().canLookAway = true;
			Avatar.player0.hud.SetActive(true, true);
			TutorialManager.instance.Message("backpack_closed");
		}

		/// <summary>
		/// If the LootLocker object exists but isn't connected, starts an online session and waits
		/// for it. The creator code shows only if a connection exists afterwards, so a failed
		/// session leaves it hidden.
		/// </summary>
		private IEnumerator ShowCreatorCode()
		{
			if (Globals.lootLocker && !Globals.lootLocker.connected)
			{
				OnlineActionStatus status = new OnlineActionStatus();
				yield return base.StartCoroutine(Globals.lootLocker.StartOnlineSession(status));
			}
			if (Globals.lootLocker && Globals.lootLocker.connected)
			{
				this.creatorCodeText.text = Globals.ConvertLootLockerID(Globals.lootLocker.playerID);
				this.creatorCodeUI.SetActive(true);
			}
			yield break;
		}

		/// <summary>
		/// Waits one frame, stops the avatar looking away and cancels any look in progress. After
		/// another frame it deactivates the camera holder.
		/// </summary>
		private IEnumerator SetupCamera()
		{
			yield return new WaitForEndOfFrame();
			LookAround lookAround = this.GetComponent<InputReceiver>().avatar.GetComponent<LookAround>();
			lookAround.canLookAway = false;
			lookAround.CancelLook(false);
			yield return new WaitForEndOfFrame();
			this.playerCameraHolder.gameObject.SetActive(false);
			yield break;
		}

		/// <summary>
		/// Found in Awake, and every selection change in this class goes through it.
		/// </summary>
		[HideInInspector]
		public EventSystem eventSystem;

		private InputReceiver _inputReceiver;

		[SerializeField]
		private SettingsList instanceSettings;

		public InventoryBrowser browser;

		[Header("Panel animation")]
		[SerializeField]
		private List<Transform> animatedPanels;

		[SerializeField]
		private Transform underPanel;

		[SerializeField]
		private AnimationCurve appearCurve;

		[SerializeField]
		private AnimationCurve tabPulseCurve;

		private Transform pulsingTransform;

		private Coroutine pulseRoutine;

		[SerializeField]
		private float pulseOffset;

		/// <summary>
		/// Progress of the appear animation; it reaches 1 after about a third of a second.
		/// </summary>
		private float time;

		private bool animating;

		private ScrollRect panelScrollable;

		[Header("Panels")]
		[SerializeField]
		private GameObject _itemsPanel;

		[SerializeField]
		private GameObject _tasksPanel;

		[SerializeField]
		private GameObject _craftingPanel;

		[SerializeField]
		private GameObject _collectionPanel;

		[Header("Tabs")]
		[SerializeField]
		private Image requestTab;

		[SerializeField]
		private Image collectionTab;

		[SerializeField]
		private Image recipesTab;

		[SerializeField]
		private List<GameObject> tabs;

		/// <summary>
		/// Changed only by SwitchTab, so cycling continues from the last tab reached that way.
		/// </summary>
		private int selectedTabIndex;

		[Header("Player Customization Panel")]
		private PlayerCustomization customization;

		private List<GameObject> equipmentButtons;

		[SerializeField]
		private Transform headAttach;

		[SerializeField]
		private Transform hatAttach;

		[SerializeField]
		private Transform toolAttach;

		[SerializeField]
		private GameObject equippedPrefab;

		[SerializeField]
		private GameObject collectionPrefab;

		[Header("Collection")]
		private GameObject collectionUI;

		private GameObject map;

		[FormerlySerializedAs("_taskList")]
		[Header("Tasks List")]
		[SerializeField]
		private UI_RequestList requestList;

		[Header("Crafting Recipes")]
		[SerializeField]
		private GameObject recipeListPrefab;

		private GameObject recipesUI;

		[Header("Items Panel")]
		[SerializeField]
		private Transform itemsPanel;

		[SerializeField]
		private GameObject itemPrefab;

		/// <summary>
		/// One entry per shown inventory slot, in slot order, rebuilt by FillItems.
		/// </summary>
		private List<UI_ItemInventory> itemUIs = new List<UI_ItemInventory>();

		private InventoryItem selectedItem;

		[SerializeField]
		private List<GameObject> sortButtons;

		private int itemSortingIndex;

		[Header("Popup Menu")]
		[SerializeField]
		private Canvas popupCanvas;

		[SerializeField]
		private UI_InventoryPopupMenu popupUI;

		[SerializeField]
		private Quest mainQuest;

		[SerializeField]
		private int requestListStage;

		/// <summary>
		/// The popup menu and its tutorial unlock once this quest's stage is at least
		/// popupUnlockStage.
		/// </summary>
		[SerializeField]
		private Quest popupUnlockQuest;

		[SerializeField]
		private int popupUnlockStage;

		[Header("Player preview area")]
		[SerializeField]
		private Transform playerCameraHolder;

		/// <summary>
		/// x and y shift the preview camera sideways and up, and z is how far it is pulled back
		/// from the attach point before aiming.
		/// </summary>
		[SerializeField]
		private Vector3 playerCamOffset;

		[SerializeField]
		private float playerCamRotation;

		[Header("Info Panel")]
		[SerializeField]
		private UI_InfoPanelHolder _infoPanelHolder;

		[Header("Sorting")]
		[SerializeField]
		private GameObject sortInfoPopup;

		[SerializeField]
		private TextMeshProUGUI sortInfoText;

		/// <summary>
		/// Handle to the running HideSortPopup, stopped before a new one starts or when Show runs.
		/// </summary>
		private Coroutine hideSortPopupRoutine;

		[Header("Bottom Bar")]
		[SerializeField]
		private List<GameObject> itemPanelVisiblePrompts;

		[SerializeField]
		private List<GameObject> collectorPanelVisiblePrompts;

		[Header("Money UI")]
		[SerializeField]
		private TextMeshProUGUI cashAmount;

		[SerializeField]
		private UI_CashNotification _cashNotification;

		/// <summary>
		/// Items made from this blueprint get no popup menu inside a mine level.
		/// </summary>
		[SerializeField]
		private MakerBlueprint mineLanternBlueprint;

		[Header("Choose text")]
		[SerializeField]
		private GameObject chooseInfoPanel;

		[SerializeField]
		private TextMeshProUGUI chooseInfoTitle;

		/// <summary>
		/// Objects hidden while the screen is used to choose an item in Giving mode.
		/// </summary>
		[SerializeField]
		private List<GameObject> hideWhenGiving;

		[Header("Online")]
		[SerializeField]
		private GameObject creatorCodeUI;

		[SerializeField]
		private TextMeshProUGUI creatorCodeText;

		[Header("Tutorials")]
		[SerializeField]
		private TutorialStep tutorialCollectionBook;

		[SerializeField]
		private TutorialStep tutorialPopupMenu;

		[SerializeField]
		private TutorialStep tutorialRequestList;
	}
}
