/*
 * Fills a tooltip-style info panel for a selected item object: thumbnail, localized name and
 * description, backpack count, price and, for fertilizers, a row of hole images matching its hit
 * location count. The three-argument Show first reads per-instance inventory data. From it, it
 * prepares flower growth or picked-state overrides and a storage contents marker. It then runs the
 * two-argument Show and applies the overrides afterwards, since that call writes the name and
 * icon. Subclasses override the two-argument Show and build on it. ShowSaleInfo reuses the item
 * cached by the last Show.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Crafting;
using Dallalor.Gardening;

namespace Dallalor.UICore
{
    public class UI_InfoPanel : MonoBehaviour
    {
        public RectTransform rect;
        [SerializeField] private RawImage backgroundPanel;
        [SerializeField] private RawImage itemIcon;
        [SerializeField] protected TextMeshProUGUI itemNameText;
        [SerializeField] protected TextMeshProUGUI itemDescriptionText;
        [SerializeField] private TextMeshProUGUI backpackAmount;
        [SerializeField] private GameObject saleInfoPanel;
        [SerializeField] protected TextMeshProUGUI priceText;
        [SerializeField] protected TextMeshProUGUI priceHeader;
        public GameObject unlockedTag;

        [SerializeField] protected TextMeshProUGUI additionalInfo;

        /// <summary>
        /// Item component of the last shown object. ShowSaleInfo and subclasses read it after Show.
        /// </summary>
        protected ItemBase _selectedItem;

        /// <summary>
        /// When set, the price shown is the item's price field instead of its sale price.
        /// </summary>
        [SerializeField] bool showNewPrice = false;

        [Header("Flower")]
        [SerializeField] GameObject growthIcon;
        [SerializeField] Image growthProgress;
        [SerializeField] GameObject petalsIcon;
        [SerializeField] GameObject noPetalsOver;
        /// <summary>
        /// Name and thumbnail replacements computed from flower inventory data. Null means keeping
        /// what the two-argument Show writes.
        /// </summary>
        string flowerNameOverride;
        Texture2D flowerOverrideThumb;

        [Header("Storage")]
        [SerializeField] GameObject containsItemsIcon = null;
        [SerializeField] InventoriesList inventories = null;

        [Header("Fertilizer")]
        [SerializeField] GameObject fertilizerHoleImage = null;
        [SerializeField] Transform fertilizerContainer = null;
        [SerializeField] GameObject fertilizerInfo;


        /// <summary>
        /// Optional extras start hidden. Show turns them on again only where the data calls for it.
        /// </summary>
        private void Awake()
        {
            if (additionalInfo)
            {
                additionalInfo.gameObject.SetActive(false);
            }
            if (growthIcon)
            {
                growthIcon.SetActive(false);
            }
            if (petalsIcon)
            {
                petalsIcon.SetActive(false);
            }
        }

        public virtual void Show(GameObject selected, Player.Avatar avatar, InventoryItem inventoryItem)
        {
            if(additionalInfo)
            {
                additionalInfo.gameObject.SetActive(false);
            }
            if(containsItemsIcon)
            {
                containsItemsIcon.SetActive(false);
            }

            // Overrides are cleared on each call, so a previous flower's name or thumbnail does
            // not carry over to the next item.
            flowerNameOverride = null;
            flowerOverrideThumb = null;

            if(inventoryItem != null)
            {
                World.FlowerBase flower = selected.GetComponent<World.FlowerBase>();
                // Seeds are excluded even when they carry a FlowerBase, so only non-seed flower
                // objects get growth and petal info.
                if (flower && !selected.GetComponent<Gardening.Seed>())
                {
                    ShowFlowerInfo(flower, inventoryItem);
                }
                else
                {
                    growthIcon.SetActive(false);
                    petalsIcon.SetActive(false);
                    flowerNameOverride = null;
                    flowerOverrideThumb = null;
                }

                if (containsItemsIcon && inventoryItem.itemData != null)
                {
                    // Only storage-type item data with a non-empty storage ID is looked up. The
                    // icon then shows whether that inventory holds anything.
                    InventoryItemDataStorageItem storageDatas = inventoryItem.itemData as InventoryItemDataStorageItem;
                    if(storageDatas != null && !String.IsNullOrEmpty(storageDatas.storageID))
                    {
                        Inventory i = inventories.GetInventory(storageDatas.storageID);
                        containsItemsIcon.SetActive(i.HasItems());
                    }
                }
            }

            // Runs the virtual two-argument Show, which sets the name and icon. The overrides must
            // come after it or they would be overwritten.
            Show(selected, avatar);

            if (!String.IsNullOrEmpty(flowerNameOverride))
            {
                itemNameText.text = flowerNameOverride;
            }
            if(flowerOverrideThumb != null)
            {
                itemIcon.texture = flowerOverrideThumb;
            }
            // The background mirrors the final icon texture, including any flower override.
            backgroundPanel.texture = itemIcon.texture;
        }

        public virtual void Show(GameObject selected, Player.Avatar avatar)
        {
            if(itemIcon)
            {
                itemIcon.texture = ContentManager.manager.GetThumbnail(selected);
            }
            if (itemNameText)
            {
                itemNameText.text = Loc.Translate(selected);
            }

            _selectedItem = selected.GetComponent<ItemBase>();

            if (itemDescriptionText)
            {
                // The key is the item's own descriptionLocID when non-empty, otherwise the object
                // name without the (Clone) suffix plus _description. For example, Rose(Clone)
                // gives Rose_description. A key without a translation leaves the description
                // blank.
                string descriptionLocID = "";
                if (_selectedItem && _selectedItem.descriptionLocID != "")
                {
					descriptionLocID = _selectedItem.descriptionLocID;
                }
				else
				{
					descriptionLocID = selected.name.Replace("(Clone)", "") + "_description";
				}
                if (Loc.HasTranslation(descriptionLocID))
                {
                    itemDescriptionText.text = Loc.Translate(descriptionLocID);
                }
                else
                {
                    itemDescriptionText.text = "";
                }
            }

            if (backpackAmount)
            {
                backpackAmount.text = avatar.inventory.GetCount(selected).ToString();
            }

            if (priceText)
            {
                // Price priority, from lowest to highest: the sale price, then the price field
                // when showNewPrice is set, then the cost computed for a user-created object found
                // by the item's guid.
                int amt = _selectedItem.GetSalePrice();

                if(showNewPrice)
                {
                    amt = _selectedItem.price;
                }
                
                WUserCreatedObject o = Globals.contentManager.customContentLookup.Find(_selectedItem.guid);
                if (o != null)
                {
                    amt = o.CalculateCost();
                }

                // The currency sprite code is prefixed so the amount renders next to the currency
                // icon.
                priceText.text = $"{Loc.GetSpriteCodeFor("currency_normal")} {amt}";
            }

            PlantFertilizer fertilizer = selected.GetComponent<PlantFertilizer>();
            if (fertilizer)
            {
                fertilizerInfo.SetActive(true);

                // Children whose names contain Hole are counted in order. Once the count passes
                // hitLocationCount, that child and every later child are queued for removal. For
                // example, four holes and a count of 2 queue the third and fourth. One hole and a
                // count of 3 adds two new hole images in the loop below.
                int holeCounter = 0;
                List<GameObject> toDestroy = new List<GameObject>();

                foreach (Transform child in fertilizerContainer)
                {
                    if (child.gameObject.name.Contains("Hole"))
                    {
                        holeCounter++;
                    }
                    if (holeCounter > fertilizer.hitLocationCount)
                    {
                        toDestroy.Add(child.gameObject);
                    }
                }

                for (int i = 0; i < fertilizer.hitLocationCount - holeCounter; i++)
                {
                    GameObject g = Instantiate(fertilizerHoleImage, fertilizerContainer);
                }

                // Destroying after the loop leaves the child enumeration untouched while it runs.
                foreach (GameObject go in toDestroy)
                {
                    Destroy(go);
                }
            }
            else if (fertilizerInfo)
            {
                fertilizerInfo.SetActive(false);
            }
        }

        /// <summary>
        /// Uses _selectedItem from the last Show, so Show must run first. The number is written
        /// first and then prefixed with the currency sprite code.
        /// </summary>
        public void ShowSaleInfo()
        {
            saleInfoPanel.SetActive(true);

            WUserCreatedObject o = ContentManager.manager.customContentLookup.Find(_selectedItem.guid);
            if (o != null)
            {
                priceText.text = o.CalculateCost().ToString();
            }
            else
            {
                priceText.text = _selectedItem.GetSalePrice().ToString();
            }

            priceText.text = $"{Loc.GetSpriteCodeFor("currency_normal")} {priceText.text}";
            priceHeader.text = $"{Loc.Translate("sale_price")}";
        }

        /// <summary>
        /// Works from flower inventory data only. Without it, the flower is shown as grown, with
        /// petals and no overrides.
        /// </summary>
        private void ShowFlowerInfo(World.FlowerBase flower, InventoryItem inventoryItem)
        {
            InventoryItemDataFlower flowerDatas = inventoryItem.itemData as InventoryItemDataFlower;
            if(flowerDatas != null)
            {
                // An age below growTime counts as infant, which brings the infant_ name key, the
                // infant thumbnail and a growth bar.
                if (flowerDatas.age < flower.growTime)
                {
                    flowerNameOverride = Loc.Translate("infant_" + flower.gameObject.name);
                    // The fill is the age ratio floored at 0.1. Age 5 of growTime 10 gives 0.1 +
                    // (0.5 - 0.1) = 0.5, while age 0 gives 0.1 + 0 = 0.1, so the bar never shows
                    // empty.
                    growthProgress.fillAmount = 0.1f + Mathf.Clamp01(((float)flowerDatas.age / (float)flower.growTime) - 0.1f);
                    growthIcon.SetActive(true);
                    petalsIcon.SetActive(false);

                    flowerOverrideThumb = flower.infantThumb;
                }
                else
                {
                    growthIcon.SetActive(false);
                    petalsIcon.SetActive(true);
                }

                noPetalsOver.SetActive(flowerDatas.isPicked);

                // The picked state is applied after the age check, so a picked infant ends up with
                // the picked name and thumbnail.
                if(flowerDatas.isPicked)
                {
                    flowerNameOverride = Loc.Translate("picked_" + flower.gameObject.name);
                    flowerOverrideThumb = flower.pickedThumb;
                }
            }
            else
            {
                growthIcon.SetActive(false);
                petalsIcon.SetActive(true);
                noPetalsOver.SetActive(false);
                flowerNameOverride = null;
                flowerOverrideThumb = null;
            }
            
        }
    }
}
