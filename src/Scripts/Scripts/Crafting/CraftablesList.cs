/*
 * Runs the crafting menu. Show stores the avatar, its inventory and an optional
 * CraftingInteractable, then RefreshList builds one entry per available craftable and selects the
 * first. Craft opens a quantity popup and starts a coroutine that turns held horizontal input into
 * ChangeCraftAmount steps. DoCraft removes the costs at once and sets progress flags, and
 * ShowCraftingProgress animates a bar before it adds the items and rebuilds the list. While the
 * progress UI is active, Close and DoCraft do nothing, and navigation events stay off from Craft
 * until the craft finishes or is cancelled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.UICore;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Crafting
{
	public class CraftablesList : MonoBehaviour
	{
		/// <summary>
		/// Written with the "crafting_selected_object" and "crafting_crafted_object" flags and with
		/// each CraftableInfo setting change.
		/// </summary>
		[SerializeField]
		private SettingsList instanceSettings;

		/// <summary>
		/// Maps an item guid to "true" once that item has been crafted. The override list is
		/// filtered by this flag.
		/// </summary>
		[SerializeField]
		private SettingsList progressTracker;

		[HideInInspector]
		public ContentManager contentManager;

		[SerializeField]
		private Craftables craftablesList;

		/// <summary>
		/// When assigned, this list replaces craftablesList as the source of entries.
		/// </summary>
		[SerializeField]
		private ItemList overrideItemsList;

		[SerializeField]
		private Transform container;

		[SerializeField]
		private GameObject listItemPrefab;

		[SerializeField]
		private UI_InfoPanelCraftable craftableInfo;

		public ScrollRect scrollView;

		[SerializeField]
		private GameObject fullWindowItems;

		[SerializeField]
		private GameObject craftingPopup;

		[SerializeField]
		private TextMeshProUGUI craftingItemName;

		[SerializeField]
		private RawImage craftingItemImage;

		[SerializeField]
		private GameObject inventoryFullText;

		[SerializeField]
		private GameObject craftButton;

		[SerializeField]
		private TextMeshProUGUI craftCountText;

		[Header("Showing Progress"), SerializeField]
		private GameObject craftingProgressUI;

		[SerializeField]
		private Image craftingProgressBar;

		[SerializeField]
		private AnimationCurve progressBarFillCurve;

		/// <summary>
		/// The item shown in the popup. It is set by Craft and cleared after completion or cancel.
		/// </summary>
		private ItemBase craftItem;

		private CraftingInteractable _craftingInteractable;

		private Inventory inventory;

		private Avatar avatar;

		/// <summary>
		/// The list entry that opened the popup. CancelCraft gives selection back to it.
		/// </summary>
		private GameObject selectedCraftable;

		private EventSystem _eventSystem;

		private Coroutine changeAmountRoutine;

		private List<GameObject> items = new List<GameObject>();

		/// <summary>
		/// ChangeCraftAmount keeps this at 1 or more. DoCraft multiplies every cost by it.
		/// </summary>
		private int amountToCraft = 1;

		private bool fullWindow = true;

		/// <summary>
		/// Reset by Show and advanced by Update. CraftSelected ignores a confirm that arrives
		/// within 0.2 s of Show.
		/// </summary>
		private float visibleTime;

		[SerializeField]
		private StringValue craftStat;

		[Header("Audio"), SerializeField, EventRef]
		private string craftingCompletedAudio;

		[SerializeField, EventRef]
		private string craftingAmountAudio;

		private void Awake()
		{
			// Starts hidden because Close and DoCraft treat an active progress UI as a craft in
			// progress.
			craftingProgressUI.SetActive(value: false);
			contentManager = UnityEngine.Object.FindObjectOfType<ContentManager>();
			Globals.gameCursor.visible = true;
		}

		private void Start()
		{
			craftingPopup.SetActive(value: false);
		}

		private void OnEnable()
		{
			// Gives selection back to the first entry when the menu is re-enabled, so gamepad
			// navigation has a starting point.
			if (Enumerable.Any(items))
			{
				UnityEngine.Object.FindObjectOfType<EventSystem>().SetSelectedGameObject(items[0]);
			}
			Globals.gameCursor.visible = true;
		}

		public void Show(Avatar avatar, CraftingInteractable craftingInteractable, bool fullWindow = true)
		{
			_craftingInteractable = craftingInteractable;
			inventory = avatar.inventory;
			this.avatar = avatar;
			this.fullWindow = fullWindow;
			RefreshList();
			fullWindowItems.SetActive(fullWindow);
			_eventSystem = UnityEngine.Object.FindObjectOfType<EventSystem>();
			// Craft turns navigation off while the popup is open. Show turns it back on here.
			_eventSystem.sendNavigationEvents = true;
			visibleTime = 0f;
		}

		public void Show()
		{
			// No interactable is passed, so Close later restores the HUD and destroys this object
			// itself.
			Show(Avatar.player0, null);
			Globals.gameCursor.visible = true;
		}

		private void RefreshList()
		{
			// Old entries are destroyed before the rebuild. The list is rebuilt again after every
			// craft.
			foreach (GameObject item in items)
			{
				UnityEngine.Object.Destroy(item);
			}
			items.Clear();
			List<GameObject> list = new List<GameObject>();
			if (!overrideItemsList)
			{
				list = craftablesList.GetUnlocked(avatar);
			}
			else
			{
				// With an override list, only items whose guid is already flagged as crafted are
				// shown. Each item needs an Item component.
				list = overrideItemsList.items.Where((GameObject item) => progressTracker.Get(item.GetComponent<Item>().guid) == "true").ToList();
			}
			foreach (GameObject craftable in list)
			{
				// Items that do not require an unlock always pass. Others need avatar.HasUnlocked,
				// whichever source was used.
				if (!craftable.GetComponent<ItemBase>().requiresUnlock || avatar.HasUnlocked(craftable))
				{
					GameObject listItem = UnityEngine.Object.Instantiate(listItemPrefab, container);
					listItem.GetComponent<CraftableListItem>().Init(craftable.GetComponent<ItemBase>(), this, fullWindow);
					items.Add(listItem);
				}
			}
			// A normalized y of 1 scrolls the view to the top.
			scrollView.normalizedPosition = new Vector2(scrollView.normalizedPosition.x, 1f);
			if (Enumerable.Any(items))
			{
				UnityEngine.Object.FindObjectOfType<EventSystem>().SetSelectedGameObject(items[0]);
			}
		}

		public void Close()
		{
			// Ignored while a craft is animating.
			if (!craftingProgressUI.activeInHierarchy)
			{
				Globals.gameCursor.visible = false;
				// With the popup open, Close only dismisses the popup, so a second Close is needed
				// to leave the menu.
				if (craftingPopup.activeInHierarchy)
				{
					CancelCraft();
					return;
				}
				TutorialManager.instance.Message("crafting_closed");
				// With a table, closing is handed to the table, which destroys this UI. Otherwise
				// the menu cleans up and destroys itself.
				if (_craftingInteractable)
				{
					_craftingInteractable.Close();
					return;
				}
				avatar.hud.SetActive(true);
				avatar.StopAllInteraction();
				UnityEngine.Object.Destroy(base.gameObject);
			}
		}

		public void Craft(ItemBase item, GameObject sender)
		{
			craftItem = item;
			selectedCraftable = sender;
			// Every new popup starts at a quantity of 1.
			amountToCraft = 1;
			craftCountText.text = amountToCraft.ToString();
			craftingItemImage.texture = contentManager.GetThumbnail(item.gameObject);
			craftingPopup.SetActive(value: true);
			craftingPopup.GetComponent<AppearAnimation>().Show();
			if (Globals.gamePadMode)
			{
				Globals.gameCursor.visible = false;
			}
			_eventSystem.sendNavigationEvents = false;
			// Stops any earlier input routine so only one reads the axis at a time.
			if (changeAmountRoutine != null)
			{
				StopCoroutine(changeAmountRoutine);
			}
			changeAmountRoutine = StartCoroutine(CheckForDirectionInput());
			craftingItemName.text = Loc.Translate(item.gameObject);
			// With no space, the craft button is hidden and the full message shown. DoCraft checks
			// space again anyway.
			bool hasSpace = inventory.HasSpace(item.gameObject);
			craftButton.SetActive(hasSpace);
			inventoryFullText.SetActive(!hasSpace);
			instanceSettings.Set("crafting_selected_object", "true");
		}

		public void DoCraft()
		{
			// Stops a second craft while one is animating.
			if (craftingProgressUI.activeInHierarchy || !inventory.HasSpace(craftItem.gameObject))
			{
				return;
			}
			craftingProgressBar.fillAmount = 0f;
			craftingProgressUI.SetActive(value: true);
			craftingProgressUI.GetComponent<AppearAnimation>().Show();
			StartCoroutine(ShowCraftingProgress());
			foreach (ObjectAmount cost in craftItem.costs)
			{
				// Each cost is scaled by the quantity. For example, a cost of 3 with amountToCraft
				// 4 removes 12.
				inventory.DecreaseItemWithVariants(cost.item, cost.amount * amountToCraft);
			}
			GameStats.IncrementStat(craftStat.value, amountToCraft);
			// This is the flag that the override-list filter and the table's intro check read.
			progressTracker.Set(craftItem.guid, "true");
			CraftableInfo component = craftItem.GetComponent<CraftableInfo>();
			if (component && component.settingsChangeOnCraft.Count > 0)
			{
				foreach (SettingChange item in component.settingsChangeOnCraft)
				{
					instanceSettings.Set(item);
				}
			}
			instanceSettings.Set("crafting_crafted_object", "true");
		}

		private IEnumerator ShowCraftingProgress()
		{
			// Freezes the quantity so it can't change during the animation.
			if (changeAmountRoutine != null)
			{
				StopCoroutine(changeAmountRoutine);
			}
			float t = 0f;
			float duration = 0.8f;
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			// t / duration runs from 0 to just under 1 over 0.8 s, and the curve shapes the fill.
			while (t < duration)
			{
				craftingProgressBar.fillAmount = progressBarFillCurve.Evaluate(t / duration);
				t += Time.deltaTime;
				yield return wait;
			}
			// The loop exits before the curve reaches 1, so the bar is set to full here.
			craftingProgressBar.fillAmount = 1f;
			// The crafted items are added only now, after the animation.
			inventory.Add(craftItem.gameObject, amountToCraft, removeOriginal: false);
			craftingPopup.SetActive(value: false);
			craftItem = null;
			if (!string.IsNullOrEmpty(craftingCompletedAudio))
			{
				Globals.audioManager.PlaySound(craftingCompletedAudio, base.transform.position);
			}
			// Keeps the full bar visible for 0.2 s before hiding it.
			yield return new WaitForSeconds(0.2f);
			craftingProgressUI.SetActive(value: false);
			// RefreshList then replaces these entries and selects the new first one.
			UnityEngine.Object.FindObjectOfType<EventSystem>().SetSelectedGameObject(items[0]);
			_eventSystem.sendNavigationEvents = true;
			Globals.gameCursor.visible = true;
			RefreshList();
		}

		public void ChangeCraftAmount(int direction)
		{
			if (!string.IsNullOrEmpty(craftingAmountAudio))
			{
				Globals.audioManager.PlaySound(craftingAmountAudio, base.transform.position);
			}
			amountToCraft += direction;
			// Stepping down past 1 wraps to the largest affordable quantity. For example, 10 wood
			// at cost 3 and 5 stone at cost 2 give 3 and 2, so the quantity becomes 2.
			if (amountToCraft == 0)
			{
				int maxAmount = int.MaxValue;
				foreach (ObjectAmount cost in craftItem.costs)
				{
					int countWithVariations = inventory.GetCountWithVariations(cost.item);
					// Integer division rounds down, so leftovers don't count toward the quantity.
					int affordable = countWithVariations / cost.amount;
					if (affordable < maxAmount)
					{
						maxAmount = affordable;
					}
				}
				amountToCraft = maxAmount;
			}
			else
			{
				// Stepping above what is affordable wraps back to 1. For example, 10 wood at cost
				// 3 with quantity 4 needs 12, so the quantity resets to 1.
				foreach (ObjectAmount cost2 in craftItem.costs)
				{
					if (inventory.GetCountWithVariations(cost2.item) < cost2.amount * amountToCraft)
					{
						amountToCraft = 1;
						break;
					}
				}
			}
			// Covers the wrap that finds nothing affordable (0), so the quantity never drops below
			// 1.
			amountToCraft = Mathf.Max(amountToCraft, 1);
			craftCountText.text = amountToCraft.ToString();
		}

		public void CancelCraft()
		{
			craftingPopup.SetActive(value: false);
			craftItem = null;
			UnityEngine.Object.FindObjectOfType<EventSystem>().SetSelectedGameObject(selectedCraftable);
			Globals.gameCursor.visible = true;
			_eventSystem.sendNavigationEvents = true;
			// Ends the quantity-input routine started by Craft.
			StopCoroutine(changeAmountRoutine);
		}

		/// <summary>
		/// Checks a single unit only, ignoring amountToCraft.
		/// </summary>
		public bool CanCraft(ItemBase item)
		{
			foreach (ObjectAmount cost in item.costs)
			{
				if (inventory.GetCountWithVariations(cost.item) < cost.amount)
				{
					return false;
				}
			}
			return true;
		}

		public void ShowCraftableInfo(GameObject craftable)
		{
			if (craftableInfo)
			{
				craftableInfo.Show(craftable, avatar);
			}
			TutorialManager.instance.Message("crafting_item_hovered");
		}

		public void CraftSelected()
		{
			if (!(visibleTime < 0.2f))
			{
				GameObject currentSelectedGameObject = UnityEngine.Object.FindObjectOfType<EventSystem>().currentSelectedGameObject;
				if (currentSelectedGameObject)
				{
					// Assumes the selected object carries a CraftableListItem.
					currentSelectedGameObject.GetComponent<CraftableListItem>().Craft();
				}
			}
		}

		/// <summary>
		/// Auto-repeat with acceleration. The first tick fires at once, since 100 is greater than
		/// 0.8. After that, the gaps between ticks are 0.4, 0.2, 0.1 and then 0.05 s at the floor.
		/// </summary>
		private IEnumerator CheckForDirectionInput()
		{
			float timeSinceTick = 100f;
			float tickInterval = 0.8f;
			int direction = 0;
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			InputReceiver _inputReceiver = GetComponent<InputReceiver>();
			while (true)
			{
				yield return wait;
				float axis = _inputReceiver.GetAxis("menu horizontal");
				if (Mathf.Abs(axis) < 0.1f)
				{
					// Releasing the stick (|axis| < 0.1) resets the timing, so the next push ticks
					// at once.
					timeSinceTick = 100f;
					tickInterval = 0.8f;
					continue;
				}
				direction = ((axis > 0f) ? 1 : (-1));
				if (timeSinceTick > tickInterval)
				{
					ChangeCraftAmount(direction);
					tickInterval = Mathf.Max(tickInterval / 2f, 0.05f);
					timeSinceTick = 0f;
				}
				else
				{
					// Time is scaled by the tilt, so a half-pushed stick repeats half as fast.
					timeSinceTick += Time.deltaTime * Mathf.Abs(axis);
				}
			}
		}

		private void Update()
		{
			visibleTime += Time.deltaTime;
		}

		public void ConfirmPressed()
		{
			// With the popup closed, confirm opens it for the selected entry. With it open,
			// confirm crafts.
			if (!craftingPopup.activeInHierarchy)
			{
				CraftSelected();
			}
			else
			{
				DoCraft();
			}
		}

		public void SelectFirst()
		{
			if (Enumerable.Any(items))
			{
				UnityEngine.Object.FindObjectOfType<EventSystem>().SetSelectedGameObject(items[0]);
			}
		}
	}
}
