/*
 * Sells the items in forSale, filtered by typesToShow, through a UI_Shop, either adding them to
 * the inventory or unlocking craftables for cash. InteractStart opens the UI and captures the
 * avatar. NewSelection sets toBuy. Selected and ConfirmPressed buy craftables at once and send
 * other items to a confirmation popup with an amount picker. While the popup is open, a coroutine
 * reads the horizontal axis and changes the amount with repeats that speed up. Purchase charges
 * price times amount, or the unlock cost, and then closes the popup.
 */
using System.Collections;
using System.Collections.Generic;
using Dallalor.UI.Analytics;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UICore;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using Dallalor.Crafting;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Shopping
{
	public class Shop : ItemSelectorBase
	{
		private Avatar _avatar;
		[SerializeField] private ItemList forSale;
		/// <summary>
		/// Set by NewSelection; Purchase, the popup and ChangeAmount all read it.
		/// </summary>
		private GameObject toBuy;
		[SerializeField] private GameObject uiPrefab;
		[SerializeField] private UI_Shop uI;
		[SerializeField] private List<string> typesToShow;

		[Tooltip("If something shown is craftable, we unlock it on purchase")] [SerializeField]
		private bool unlockCraftables;

		private EventSystem _eventSystem;

		[Header("Confirm Popup")]
		[SerializeField] private GameObject confirmPopup;
		[SerializeField] private TextMeshProUGUI confirmationPopupName;
		[SerializeField] private TextMeshProUGUI confirmationPopupAmount;
		[SerializeField] private TextMeshProUGUI confirmationPopupPrice;

		private void Awake()
		{
			_eventSystem = FindObjectOfType<EventSystem>();
		}

		private void Start()
		{
			// A UI assigned in the scene is used as is; otherwise one is spawned from uiPrefab.
			if (!uI)
			{
				uI = Instantiate(uiPrefab).GetComponent<UI_Shop>();
			}

			uI.gameObject.SetActive(false);

			FindObjectOfType<GameHUD>().SetActive(false, true);
		}

		public override void ConfirmPressed()
		{
			base.ConfirmPressed();

			// Non-craftables go through the popup so an amount can be chosen; craftables are
			// bought straight away at the current purchaseAmount.
			if (!toBuy.GetComponent<CraftableInfo>())
			{
				ShowConfirmationPopup();
				return;
			}

			Purchase();
		}

		public override void Selected(Object selection)
		{
			if (!toBuy.GetComponent<CraftableInfo>())
			{
				ShowConfirmationPopup();
				return;
			}

			Purchase();
		}

		/// <summary>
		/// Quantity for the next purchase, kept in 1..99 by ChangeAmount and reset to 1 on open and
		/// when the popup is shown.
		/// </summary>
		private int purchaseAmount = 1;

		public void Purchase()
		{
			if (!toBuy)
				return;

			// Special items skip the space check. A full inventory also does not block unlocking a
			// craftable when unlockCraftables is set, since that path adds nothing to the
			// inventory.
			if (!_avatar.inventory.HasSpace(toBuy.GetComponent<ItemBase>().guid) &&
			    !toBuy.GetComponent<ShopSpecialItem>())
			{
				if (!unlockCraftables || !toBuy.GetComponent<CraftableInfo>())
				{
					_avatar.hud.ShowMessage(Loc.Translate("inventory_full"));

					return;
				}
			}

			ItemBase ib = toBuy.GetComponent<ItemBase>();
			CraftableInfo ci = toBuy.GetComponent<CraftableInfo>();

			// Example: price 25 with amount 3 gives 75; the unlock path replaces this with
			// unlockCost whatever the amount.
			int price = ib.price * purchaseAmount;

			if (unlockCraftables && ci)
			{
				price = ci.unlockCost;
			}

			if (_avatar.inventory.GetCash() >= price)
			{
				// Cleared only when a craftable is already unlocked, so nothing is charged or
				// announced.
				bool shouldTakeCash = true;

				// This local means the purchased item, not the shop's own object.
				GameObject gameObject = toBuy;

				ShopSpecialItem ssi = toBuy.GetComponent<ShopSpecialItem>();
				
				if (ssi)
				{
					ssi.Purchased(_avatar);

					if (ssi.removeFromShopOnPurchase)
						uI.RemoveButtonFor(toBuy);
					
					WSAnalytics.ItemPurchased(gameObject);
				}
				else if (unlockCraftables && ci)
				{
					if (!_avatar.HasUnlocked(toBuy))
					{
						_avatar.Unlock(toBuy);

						WSAnalytics.ItemUnlocked(gameObject);
					}
					else
					{
						shouldTakeCash = false;
					}
				}
				else
				{
					_avatar.inventory.Add(gameObject, purchaseAmount);

					WSAnalytics.ItemPurchased(gameObject);
				}

				if (shouldTakeCash) _avatar.inventory.TakeCash(price);

				// The button is reselected after every purchase, but uI.Purchased is only told
				// when cash was taken.
				uI.SelectButtonFor(toBuy);

				if(shouldTakeCash) uI.Purchased(gameObject, price);
			}
			else
			{
				GetComponent<InputReceiver>().avatar.hud.ShowMessage(Loc.Translate("insufficient_funds"));
			}

			// The popup closes whether the purchase went through or funds ran short.
			HideConfirmationPopup();
		}

		public void Close()
		{
			uI.gameObject.SetActive(false);

			_avatar.hud.SetActive(true, true);

			GetComponent<InputReceiver>().avatar.StopInteraction(gameObject);

			Globals.gameCursor.visible = false;
		}

		public override void NewSelection(Object selection)
		{
			toBuy = selection as GameObject;

			if (_eventSystem.currentSelectedGameObject)
			{
				UI_Item ui = _eventSystem.currentSelectedGameObject.GetComponent<UI_Item>();
				if (ui)
					SeenItem(ui);
			}
		}

		public void ChangeAmount(int amount)
		{
			int price = toBuy.GetComponent<ItemBase>().price;

			// Example: price 30, cash 100, amount 3 stepped up to 4 costs 120, so the amount drops
			// back to 3 and 90 is shown.
			purchaseAmount = Mathf.Clamp(purchaseAmount + amount, 1, 99);

			price *= purchaseAmount;

			if (price > _avatar.inventory.GetCash())
			{
				purchaseAmount--;
				price = toBuy.GetComponent<ItemBase>().price * purchaseAmount;
			}

			confirmationPopupPrice.text = price + Loc.GetSpriteCodeFor("currency_normal");
			confirmationPopupAmount.text = purchaseAmount.ToString();
		}

		public void ShowConfirmationPopup()
		{
			ItemBase ib = toBuy.GetComponent<ItemBase>();
			CraftableInfo ci = toBuy.GetComponent<CraftableInfo>();

			int price = ib.price;

			if (unlockCraftables && ci)
			{
				price = ci.unlockCost;
			}

			// The popup does not open if one unit costs more than the cash held, and no message is
			// shown.
			if (_avatar.inventory.GetCash() < price)
			{
				return;
			}

			confirmationPopupName.text = Loc.Translate(toBuy);

			purchaseAmount = 1;

			confirmationPopupPrice.text = ib.price + Loc.GetSpriteCodeFor("currency_normal");
			confirmationPopupAmount.text = purchaseAmount.ToString();

			confirmPopup.SetActive(true);
			// The popup becomes the avatar's current interaction, which HideConfirmationPopup
			// checks before stopping it.
			_avatar.SetInteractObject(confirmPopup);
			_avatar.StartInteraction();

			if (Globals.gamePadMode)
				Globals.gameCursor.visible = false;

			// UI navigation events stop while the popup is open, leaving the horizontal axis to
			// the amount coroutine.
			FindObjectOfType<EventSystem>().sendNavigationEvents = false;

			// Started by name so the string overload of StopCoroutine can end it.
			StartCoroutine("CheckForAmountIncrease");
		}

		public void HideConfirmationPopup()
		{
			confirmPopup.SetActive(false);

			if (_avatar.currentInteractObject == confirmPopup)
			{
				_avatar.StopInteraction(confirmPopup);
			}

			Globals.gameCursor.visible = true;

			StopCoroutine("CheckForAmountIncrease");
			FindObjectOfType<EventSystem>().sendNavigationEvents = true;
		}

		private IEnumerator CheckForAmountIncrease()
		{
			// timeSinceTick starts at 100 so the first push changes the amount at once; each tick
			// halves the interval, 0.8, 0.4, 0.2, 0.1, down to 0.05.
			float timeSinceTick = 100;
			float tickInterval = 0.8f;
			int tickDirection = 0;
			WaitForEndOfFrame wait = new WaitForEndOfFrame();

			InputReceiver ipr = confirmPopup.GetComponent<InputReceiver>();

			while (true)
			{
				yield return wait;

				float tickDirectionValue = ipr.GetAxis("menu horizontal");

				// Inside the 0.1 dead zone the timers reset, so the next push starts slow again.
				if (Mathf.Abs(tickDirectionValue) < 0.1f)
				{
					timeSinceTick = 100;
					tickInterval = 0.8f;
					continue;
				}

				tickDirection = tickDirectionValue > 0 ? 1 : -1;

				if (timeSinceTick > tickInterval)
				{
					ChangeAmount(tickDirection);
					tickInterval = Mathf.Max(tickInterval / 2, 0.05f);
					timeSinceTick = 0;
				}
				else
				{
					// Time accumulates scaled by stick deflection, so a half tilt repeats at half
					// the rate.
					timeSinceTick += Time.deltaTime * Mathf.Abs(tickDirectionValue);
				}
			}
		}

		public void InteractStart()
		{
			uI.gameObject.SetActive(true);

			// _avatar is only set here, so every other method that uses it depends on
			// InteractStart having run.
			_avatar = GetComponent<InputReceiver>().avatar;
			uI.avatar = _avatar;

			uI.Show(gameObject, forSale, typesToShow);

			Globals.gameCursor.visible = true;
			_avatar.hud.SetActive(false, true);

			confirmPopup.SetActive(false);

			purchaseAmount = 1;

			SetStoreSeen();
		}
	}
}
