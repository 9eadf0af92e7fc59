/*
 * The shop selector UI: it shows a localized header, keeps the cash text current and reacts to
 * purchases. Purchased refreshes the list, shows the spent amount as a negative cash notification
 * and marks bought craftables as unlocked. Close forwards to the selector, cast to Shop.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.UICore;

namespace Dallalor.Shopping
{
    public class UI_Shop : UI_ItemSelector
    {
        [SerializeField]
        private TMPro.TextMeshProUGUI cashAmount;
        [SerializeField]
        private UI_CashNotification cashNotification;
        [SerializeField]
        private TMPro.TextMeshProUGUI storeHeader;
        [SerializeField]
        private string customStoreHeader;

        private void Start()
        {
            contentManager = FindObjectOfType<ContentManager>();
            if (storeHeader)
            {
                // The header text is translated first, then its "<villager_farmer>" tag is
                // replaced by the translated farmer name.
                var replaceTags = Loc.Translate(customStoreHeader);
                replaceTags = replaceTags.Replace("<villager_farmer>", Loc.Translate("farmer"));

                storeHeader.text = replaceTags;
            }
        }

        /// <summary>
        /// Finds ContentManager if Start has not run yet, before the base refresh needs it.
        /// </summary>
        public override void UpdateSelectionUI()
        {
            if (!contentManager)
            {
                contentManager = FindObjectOfType<ContentManager>();
            }
            base.UpdateSelectionUI();
        }

        public void Purchased(GameObject bought, int price)
        {
            UpdateSelectionUI();
            if (cashNotification)
            {
                cashNotification.Show(-price);
            }

            // Only craftables get the tick. This requires their button from GetButtonFor to have a
            // child named UnlockedTick.
            if (bought.GetComponent<Crafting.CraftableInfo>())
            {
                var item = GetButtonFor(bought.GetComponent<Dallalor.Core.DataObjects.ItemBase>().guid);
                item.transform.Find("UnlockedTick").gameObject.SetActive(true);
            }
        }

        public void Close()
        {
            (selector as Shop).Close();
        }

        private void OnGUI()
        {
            cashAmount.text = avatar.inventory.GetCash().ToString();
        }
    }
}
