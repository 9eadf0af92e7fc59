/*
 * Dialog for selling part or all of one inventory stack. Show records the chosen item, resets the
 * amount to 1 and starts a coroutine that turns the horizontal menu axis into repeated amount
 * changes. ConfirmPressed sells at the item's sale price, adds the cash, closes and reopens the
 * inventory, while CancelPressed only closes. Close stops that coroutine and ends the avatar's
 * interaction with this dialog.
 */
using System.Collections;
using System.Globalization;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using TMPro;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Backpack
{
    public class UI_SaleAmountChoice : MonoBehaviour
    {
        [SerializeField]
        TextMeshProUGUI itemNameText;
        [SerializeField]
        TextMeshProUGUI amountText;
        [SerializeField]
        TextMeshProUGUI priceText;

        InventoryItem item;
        ItemBase itemInfo;
        Avatar avatar;
        UI_Backpack backpack;
        int amount;
        Coroutine amountChangeRoutine;

        public void Show(UI_ItemInventory selected, Avatar avatar, UI_Backpack backpack)
        {
            item = selected.itemData;
            itemInfo = selected.prefab.GetComponent<ItemBase>();
            this.avatar = avatar;
            this.backpack = backpack;
            amount = 1;

            itemNameText.text = Loc.Translate(selected.prefab);
            UpdateTexts();
            gameObject.SetActive(true);
            amountChangeRoutine = StartCoroutine(DetectAmountChange());
        }

        public void ChangeAmount(int direction)
        {
            amount += direction;
            // The amount wraps: with a stack of 5, stepping up from 5 gives 1 and stepping down
            // from 1 gives 5.
            if (amount > item.amount)
                amount = 1;
            if (amount < 1)
                amount = item.amount;
            UpdateTexts();
        }

        public void ConfirmPressed()
        {
            // Worked out before the stack shrinks; for example, sale price 12 and amount 3 give 36
            // cash.
            int total = itemInfo.GetSalePrice() * amount;
            avatar.inventory.DecreaseItem(item, amount);
            avatar.inventory.Add("ResourceCash", total);
            backpack.ShowCashNotification(total);
            Close();
            // Reopened after Close, so the browser is back on the inventory view.
            backpack.browser.OpenInventory();
        }

        public void CancelPressed()
        {
            Close();
        }

        void Close()
        {
            if (amountChangeRoutine != null)
                StopCoroutine(amountChangeRoutine);
            gameObject.SetActive(false);
            avatar.StopInteraction(gameObject);
        }

        void UpdateTexts()
        {
            amountText.text = amount.ToString(CultureInfo.InvariantCulture);
            priceText.text = itemInfo.GetSalePrice() * amount + Loc.GetSpriteCodeFor("currency_normal");
        }

        IEnumerator DetectAmountChange()
        {
            // Starting above any interval makes the first tilt change the amount on the next
            // frame.
            float timeSinceTick = 100;
            float tickInterval = 0.8f;
            InputReceiver inputReceiver = GetComponent<InputReceiver>();
            while (true)
            {
                // Yielding first means the frame that opened the dialog never reads the axis.
                yield return null;
                float axis = inputReceiver.GetAxis("menu horizontal");
                // Inside the 0.1 dead zone the repeat resets, so the next tilt acts at once and
                // then slowly again.
                if (Mathf.Abs(axis) < 0.1f)
                {
                    timeSinceTick = 100;
                    tickInterval = 0.8f;
                    continue;
                }
                if (timeSinceTick > tickInterval)
                {
                    ChangeAmount(axis > 0 ? 1 : -1);
                    // Each repeat halves the wait down to 0.05 seconds: 0.8, 0.4, 0.2, 0.1, then
                    // 0.05.
                    tickInterval = Mathf.Max(tickInterval / 2, 0.05f);
                    timeSinceTick = 0;
                }
                else
                {
                    // Time is scaled by the tilt, so a half-tilted stick repeats half as fast.
                    timeSinceTick += Time.deltaTime * Mathf.Abs(axis);
                }
            }
        }
    }
}
