/*
 * Extends the base item with the inventory, store, request and maker settings that designers fill
 * in, and adds three small helpers that other systems read. GetResourceCost picks what the maker
 * shows as this item's cost, ShowShopItem swaps the visible child for a store preview, and
 * GetSalePrice works out what selling pays. None of them keep state between calls. Each reads only
 * serialized fields and the object's own hierarchy.
 */
using System;
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Quests;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;

namespace Dallalor.Core.DataObjects
{
    public class ItemBase : Item
    {
        /// <summary>
        /// When dragged into Maker, do I use resource costs for this item, or just add the item itself
        /// </summary>
        [Tooltip("When dragged into Maker, do I use resource costs for this item, or just add the item itself")]
        public bool hideCostsInMaker = true;

        [Header("Base attributes")]
        public Texture2D thumbnail;

        public bool requiresUnlock;
        public bool inventoryStackable = true;
        public ColorValue themeColor;

        [Header("Costs")] public List<ObjectAmount> costs;


        [Header("Custom Object")]
        [HideInInspector]
        public string customName;

        [HideInInspector] public bool templateObject;
        [HideInInspector] public bool playerCreation;

        
        [Header("Inventory & Pickup")]
        public bool skipInventory;
        public bool notPlaceable;
        public bool dontNotify;

        [Tooltip("When interacted with in the backpack, will add this item to the backpack instead")]
        public ObjectAmount containsItem;

        [Header("Store options")]
        public bool hideInStore;
        public bool onlyOneInStore;
        [Range(0, 1)] public float storeProbability = 1;
        public int price;
        public float saleMultiplier = 0.75f;
        public bool notSellable;

        [Tooltip("Required unlock setting in store for this item to show up")]
        public SettingCheck settingRequired;

        [Tooltip("Does a villager make this item available through a request before it can show up in a store")]
        public bool madeAvailableByVillager;

        [Tooltip("The mesh shown in shop if the actual mesh is too big")]
        [SerializeField]
        private GameObject shopItemMesh;

        public SettingChange setOnPurchase;

        [Header("Seasonal")]
        [Tooltip("What key value needs to be set on Loot Locker to show this item")]
        public StringString lootLockerKeyValueRequirement;

        [Header("Requesting")]
        [SerializeField]
        [Tooltip("What plant did this item grow from? This is used to determine due dates for Requests")]
        public GameObject grownFrom;
        public SettingCheck requiredBeforeRequestable;
        public StringValue requestDialogueOverride;

        [Header("Item Variations")]
        [Tooltip("When checking requests, accept any of these variations")]
        public List<GameObject> variations;

        [Header("Maker")]
        public bool canBeUsedInDesign;
        public float makerMaxScale = 3;
        public GameObject makerRendererObject;

        public bool deleteOtherChildren;
        public bool setMeshOffsetToZero;


        /// <summary>
        /// Used in CustomObjectSelector to display correct costs
        /// </summary>
        /// <returns></returns>
        public GameObject GetResourceCost()
        {
            // Only the first cost entry is used. With no costs, or with hideCostsInMaker left at
            // its default of true, the item stands for itself.
            if (costs != null && costs.Count > 0 && !hideCostsInMaker)
            {
                return costs[0].item;
            }

            return gameObject;
        }

        public void ShowShopItem()
        {
            // Only direct children are touched. The preview child is switched on and every sibling
            // off, and it stays that way until something re-enables them. Without a preview
            // assigned, the hierarchy is left as it is.
            if (shopItemMesh)
                foreach (Transform child in transform)
                {
                    child.gameObject.SetActive(child.gameObject == shopItemMesh);
                }
        }

        public int GetSalePrice()
        {
            // A zero multiplier counts as 1, so selling pays the full price. Example: price 10 at
            // 0.75 gives 7.5, which Mathf.RoundToInt rounds to the even 8; price 5 gives 3.75,
            // which rounds to 4.
            return Mathf.RoundToInt(price * (saleMultiplier == 0 ? 1 : saleMultiplier));
        }
    }
}
