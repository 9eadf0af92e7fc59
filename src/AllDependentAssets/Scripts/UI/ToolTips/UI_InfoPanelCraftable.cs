/*
 * Shows a craftable item's resource costs on top of the base panel, either against the avatar's
 * holdings or as plain requirements. It also shows its unlock cost, its unlocked state and an
 * optional can-craft marker.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Crafting;

namespace Dallalor.UICore
{
    public class UI_InfoPanelCraftable : UI_InfoPanel
    {
        [SerializeField] ItemAreaFillerResources resourceFiller;
        [SerializeField] Crafting.CraftablesList _craftablesList;
        [SerializeField] GameObject canCraftIcon = null;
        [SerializeField] bool showAvatarAmounts = false;
        [SerializeField] bool showCanCraft = false;

        public override void Show(GameObject selected, Player.Avatar avatar)
        {
            base.Show(selected, avatar);

            ItemBase itemBase = selected.GetComponent<ItemBase>();
            if (showAvatarAmounts)
            {
                resourceFiller.Fill(itemBase.costs, avatar);
            }
            else // otherwise fills requirements for crafting
            {
                resourceFiller.Fill(itemBase.costs);
            }

            if (priceText)
            {
                // The price is the CraftableInfo unlock cost, formatted with the invariant
                // culture, and it replaces the base price.
                priceText.text = $"{Loc.GetSpriteCodeFor("currency_normal")} {selected.GetComponent<CraftableInfo>().unlockCost.ToString(CultureInfo.InvariantCulture)}";
            }

            if (unlockedTag)
            {
                unlockedTag.SetActive(avatar.HasUnlocked(selected));
            }

            if (canCraftIcon)
            {
                // The marker is hidden first and shown again only when showCanCraft is set and the
                // craftables list reports the item can be crafted.
                canCraftIcon.SetActive(false);
            }

            if (showCanCraft)
            {
                canCraftIcon.SetActive(_craftablesList.CanCraft(itemBase));
            }
        }
    }
}
