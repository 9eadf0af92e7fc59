/*
 * Runs a store screen where the player spends cash to unlock blueprints, craft recipes, piece
 * packs and brush packs. InteractStart fills four item selectors, keeps only entries that require
 * unlocking, decides which tabs are visible from instance settings, then opens the first tab and
 * selects the first recipe. NewSelection records the highlighted item in toUnlock, and Selected
 * charges for it and unlocks it. Close gives control back to the avatar's HUD and destroys the
 * store, while OnGUI keeps the cash readout current.
 */
using System.Collections.Generic;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Crafting;
using Dallalor.Maker;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.UICore;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using FMODUnity;
using System.Globalization;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Shopping
{
	public class CarpenterStore : ItemSelectorBase
	{
		/// <summary>
		/// Four selectors, one per list; itemPanels holds them in tab order so SetTab can index
		/// into it.
		/// </summary>
		[SerializeField] private UI_ItemSelector uiBlueprints;
		[SerializeField] private UI_ItemSelector uiCraftRecipes;
		[SerializeField] private UI_ItemSelector uiPiecePacks;
        [SerializeField] private UI_ItemSelector uiBrushPacks;

        [SerializeField] private ItemList blueprints;
		[SerializeField] private Craftables craftables;
		[SerializeField] private ItemList piecePacks;
        [SerializeField] private ItemList brushPacks;

        [SerializeField] private UI_InfoPanelHolder _infoPanelHolder;

		private Avatar avatar;

		[SerializeField] private GameObject craftablesPanel;
		[SerializeField] private GameObject blueprintsPanel;
		[SerializeField] private GameObject piecesPanel;
        [SerializeField] private GameObject brushesPanel;

        [SerializeField] private List<GameObject> tabs;
		[SerializeField] private GameObject blueprintsTab;
		[SerializeField] private GameObject piecesTab;
        [SerializeField] private GameObject brushesTab;

        [SerializeField] private List<UI_ItemSelector> itemPanels;
		/// <summary>
		/// Index into tabs; CycleTab wraps it and SetTab sets it directly.
		/// </summary>
		private int tabIndex = 0;
		/// <summary>
		/// Item last passed to NewSelection; Selected reads it, so a selection must have happened
		/// before a purchase.
		/// </summary>
		private GameObject toUnlock;

		[SerializeField] private GameObject loadingUI;

		[Header("Cash Area")]
		[SerializeField] private UI_CashNotification cashNotification;
		[SerializeField] private TextMeshProUGUI cashText;

		[Header("Tutorials")]
		[SerializeField] private TutorialStep firstOpenTutorial;

		private EventSystem _eventSystem;

		private void Awake()
		{
			// The loading overlay stays up from creation until InteractStart has filled the
			// panels.
			loadingUI.SetActive(true);

			_eventSystem = FindObjectOfType<EventSystem>();
		}

		public void InteractStart()
		{
			avatar = GetComponent<InputReceiver>().avatar;
			avatar.hud.SetActive(false, true);


			// Instantiate copies the blueprints asset, so the filtering and checkUnlocked change
			// below touch the copy rather than the serialized list.
			ItemList tempBPs = Instantiate(blueprints);

			tempBPs.checkUnlocked = false;
			tempBPs.items = tempBPs.items.Where(i => i.GetComponent<ItemBase>().requiresUnlock).ToList();
			// Craftable blueprints that are not AvailableForUnlock are dropped; entries without
			// CraftableInfo fail the first test and are kept.
			tempBPs.items.RemoveAll(bp => bp.GetComponent<CraftableInfo>() && !bp.GetComponent<CraftableInfo>().AvailableForUnlock());


			uiBlueprints.Show(gameObject, tempBPs);
			uiPiecePacks.Show(gameObject, piecePacks);
			uiBrushPacks.Show(gameObject, brushPacks);

			// Built fresh on each open from GetAvailable, with the same requiresUnlock filter as
			// the blueprints.
			ItemList craftableList = ScriptableObject.CreateInstance<ItemList>();
			craftableList.items = craftables.GetAvailable().Where(i => i.GetComponent<ItemBase>().requiresUnlock).ToList();
			uiCraftRecipes.Show(gameObject, craftableList);

			blueprintsPanel.SetActive(false);
			craftablesPanel.SetActive(true);
			piecesPanel.SetActive(false);

			int unlockProgress = 0;

			// The setting reads as the string "null" when unset, leaving progress at 0 and hiding
			// the pieces tab; a stored "2" parses to 2 and shows it.
			if (Globals.instanceSettings.Get("carpenter_store_unlock_progress") != "null")
			{
				unlockProgress = int.Parse(Globals.instanceSettings.Get("carpenter_store_unlock_progress"));
			}

			piecesTab.SetActive(unlockProgress >= 1);
            brushesTab.SetActive(Globals.instanceSettings.Get("painter_moved_in") == "true");
            blueprintsTab.SetActive(false);

			// A direction of 0 keeps tabIndex where it is and clicks that tab.
			CycleTab(0);
			Globals.gameCursor.visible = true;
			_eventSystem.sendNavigationEvents = true;

			loadingUI.SetActive(false);

			SetStoreSeen();

			uiCraftRecipes.SelectFirstItem();

			TutorialStep tut = firstOpenTutorial;
			TutorialManager.instance.ShowStep(tut);
		}

		public override void Selected(Object selection)
		{
			// Items already unlocked cost nothing and change nothing.
			if (avatar.HasUnlocked(toUnlock))
				return;

			// Cost comes from the first component found: MakerBlueprint.unlockPrice, then
			// CraftableInfo.unlockCost, then ItemBase.price.
			int cost = 0;
			MakerBlueprint mb = toUnlock.GetComponent<MakerBlueprint>();

			if (mb)
			{
				cost = mb.unlockPrice;
			}
			else
			{
				CraftableInfo ci = toUnlock.GetComponent<CraftableInfo>();

				if (ci)
				{
					cost = ci.unlockCost;
				}
				else
				{
					cost = toUnlock.GetComponent<ItemBase>().price;
				}
			}

			// With too little cash the method returns without any message.
			if (avatar.inventory.GetCash() < cost)
				return;

			avatar.inventory.TakeCash(cost);
			avatar.Unlock(toUnlock);

			// The notification receives a negative amount, e.g. -40 for a 40 cost, to show money
			// spent.
			cashNotification.Show(-cost);


			// The tick goes on the button in whichever panel is active, checked as craftables,
			// pieces, brushes, then blueprints as the fallback; each button needs a child named
			// "UnlockedTick".
			if(craftablesPanel.activeInHierarchy)
			{
				uiCraftRecipes.GetButtonFor(toUnlock.GetComponent<Item>().guid).transform.Find("UnlockedTick").gameObject.SetActive(true);
			}
			else if(piecesPanel.activeInHierarchy)
			{
				uiPiecePacks.GetButtonFor(toUnlock.GetComponent<Item>().guid).transform.Find("UnlockedTick").gameObject.SetActive(true);
			}
            else if(brushesPanel.activeInHierarchy)
            {
                uiBrushPacks.GetButtonFor(toUnlock.GetComponent<Item>().guid).transform.Find("UnlockedTick").gameObject.SetActive(true);
            }
            else
            {
                uiBlueprints.GetButtonFor(toUnlock.GetComponent<Item>().guid).transform.Find("UnlockedTick").gameObject.SetActive(true);
            }

            _infoPanelHolder.SetUnlockedVisibleOnActive(true);
		}

		public override void NewSelection(Object selection)
		{
			toUnlock = selection as GameObject;

			// Marks the UI item that now has focus as seen.
			if (_eventSystem.currentSelectedGameObject)
			{
				UI_Item ui = _eventSystem.currentSelectedGameObject.GetComponent<UI_Item>();
				if (ui)
					SeenItem(ui);
			}

			TutorialManager.instance.Message("carpenter_store_selection_changed");
		}

		public void Close()
		{
			TutorialManager.instance.Message("carpenter_store_closed");

			Globals.gameCursor.visible = false;

			avatar.StopAllInteraction();
			avatar.hud.SetActive(true, true);

			// Cursor, interaction and HUD are restored before the store object is destroyed.
			Destroy(gameObject);
		}

		public void CycleTab(int direction)
		{
			// Sends a pointer exit to the focused element so its hover state clears before the tab
			// changes.
			if (_eventSystem.currentSelectedGameObject)
			{
				EventTrigger et = _eventSystem.currentSelectedGameObject.GetComponent<EventTrigger>();

				if (et)
					et.OnPointerExit(null);
			}

			// Wrap example with 3 tabs: index 2 plus 1 gives 3, which becomes 0; index 0 minus 1
			// gives -1, which becomes 2. The clamp catches steps larger than one.
			tabIndex += direction;

			if (tabIndex == tabs.Count)
				tabIndex = 0;

			if (tabIndex < 0)
				tabIndex = tabs.Count - 1;

			tabIndex = Mathf.Clamp(tabIndex, 0, tabs.Count - 1);

			// Hidden tabs are skipped by stepping again in the same direction.
			if (!tabs[tabIndex].activeInHierarchy)
			{
				CycleTab(direction);
				return;
			}

			// Simulates a click on the tab's EventTrigger instead of switching panels here.
			tabs[tabIndex].GetComponent<EventTrigger>().OnPointerClick(null);
		}

		public void SetTab(int index)
		{
			// index must also be valid for itemPanels, whose order has to match tabs.
			tabIndex = index;

			itemPanels[index].SelectFirstItem();
		}

		void OnGUI()
		{
			// avatar stays null until InteractStart, so nothing is drawn before the store opens.
			if (!avatar)
				return;

			cashText.text = avatar.inventory.GetCash().ToString(CultureInfo.InvariantCulture);
		}
	}
}
