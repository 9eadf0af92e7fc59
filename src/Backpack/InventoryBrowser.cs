/*
 * Shows an inventory in the backpack UI and acts on the item the player picks, with the action
 * chosen by mode: wear, place, equip or open in Placing; hand over to a receiver in Giving; open a
 * sale-amount popup in Selling; or move the stack in Swap and Transfer. OpenInventory must run
 * first, because it fills avatar, contentManager and uiObj, which Selected, CloseInventory and
 * DropItem use later. In Giving mode, the caller sets receiver and the requested* fields before
 * the player picks an item. Most successful actions end in CloseInventory, which destroys this
 * object. Selling instead leaves the browser open behind the sale popup.
 */
using System.Collections.Generic;
using UnityEngine;

using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using Dallalor.Player;
using Dallalor.Dialog;
using Dallalor.World;

namespace Dallalor.Backpack
{
    public class InventoryBrowser : MonoBehaviour
    {
        /// <summary>
        /// Causes selecting an item to take it out of the inventory if true
        /// e.g. put on a wearable, plant an item or give as a gift
        /// </summary>
        [HideInInspector]
        public bool removeFromInventory = true;
        /// <summary>
        /// Key/value settings read with Get: "placement_unlocked" must read "true" before placeable
        /// items can be taken out. The same settings also hold the unlock flags and item guids that
        /// ItemDisposable checks.
        /// </summary>
        [SerializeField]
        SettingsList instanceSettings;
                
        [HideInInspector]
        public ContentManager contentManager;
        /// <summary>
        /// Used to find the inventory behind a storage item's storageID, so a container that still
        /// holds items can't be given away or sold.
        /// </summary>
        public InventoriesList inventories;
        /// <summary>
        /// The inventory being browsed; its lookup is rebuilt on every OpenInventory.
        /// </summary>
        public Inventory inventory; 
        [HideInInspector]
        public UI_Backpack uiObj;
        [HideInInspector] 
        public Player.Avatar avatar;

        /// <summary>
        /// Picks the branch Selected takes; only Placing switches the equipment HUD into backpack
        /// mode on open.
        /// </summary>
        [HideInInspector]
        public Mode mode = Mode.Placing;

        /// <summary>
        /// The request fields below are read only in Giving mode; a non-empty requestedItem.key
        /// selects the exact-item check, otherwise the maker/blueprint/type filters apply.
        /// </summary>
        [HideInInspector]
        public StringInt requestedItem;
        [HideInInspector]
        public TypeVariantInt requestedTypeVariant;
        [HideInInspector]
        public TypeListInt requestedTypes;
        [HideInInspector]
        public bool onlyCustomItems;
        [HideInInspector]
        public Item.MakerCategory requestedMakerCategory;
        [HideInInspector]
        public string requestedBlueprint;

        /// <summary>
        /// Passed to TakeItem in Placing mode; in Giving mode it must carry a Player.Avatar, which
        /// receives the gift.
        /// </summary>
        [HideInInspector] 
        public GameObject receiver;
        
        [SerializeField]
        GameObject saleAmountPrefab;
        /// <summary>
        /// Created from saleAmountPrefab under this object on the first sale, then reused.
        /// </summary>
        UI_SaleAmountChoice saleAmountUI;

        [SerializeField]
        GameObject cashResource;

        /// <summary>
        /// These three lists are merged into sellUnlockCheckLookup the first time ItemDisposable
        /// runs.
        /// </summary>
        [SerializeField]
        List<StringObject> dontSellObjectUnlocks;
        [SerializeField]
        List<StringValueString>dontSellDesignUnlocks;
        [SerializeField]
        List<string> dontSellItemsFromSettings;

        /// <summary>
        /// Maps an item guid to the settings key that must read "true" before the item may be sold;
        /// built once and then cached.
        /// </summary>
        Dictionary<string, string> sellUnlockCheckLookup;

        public void OpenInventory()
        {
            // The avatar comes from the InputReceiver on this same object, so that component must
            // be present before opening.
            avatar = GetComponent<InputReceiver>().avatar;
            avatar.hud.SetActive(false, false);
            if (mode == Mode.Placing)
            {
                var ehud = avatar.hud.equipmentHud;
                // The equipment choice panel is closed before the HUD is switched to backpack
                // mode.
                if (ehud.choicePanelVisible) ehud.ToggleEquipmentSelect();
                ehud.backpackMode = true;
                avatar.hud.FadeIn(0.1f, true);
            }
            contentManager = FindObjectOfType<ContentManager>();
            // The lookup must be regenerated before its values are copied into the item list.
            inventory.GenerateLookup();

            ItemList itemList = ScriptableObject.CreateInstance<ItemList>();
            itemList.items = new List<GameObject>(inventory.lookup.Values);

            ItemListCollection itemListCollection = ScriptableObject.CreateInstance<ItemListCollection>();
            if (itemListCollection.itemLists == null) itemListCollection.itemLists = new List<ItemList>();
            itemListCollection.itemLists.Add(itemList);
            uiObj = GetComponent<UI_Backpack>();
            uiObj.browser = this;
            uiObj.Show();
            // enable mouse
            Globals.gameCursor.visible = true;
            // Reselects the last used slot; a negative index is clamped to the first slot, e.g. -1
            // becomes 0.
            uiObj.SelectIndex(Mathf.Max(inventory.lastSelectedIndex, 0));
        }

        public void CloseInventory(bool skipIdle = false)
        {
            // When a popup menu is open, the first close only hides that popup and the browser
            // stays open.
            if (uiObj.TryHidePopupMenu())
                return;
            
            avatar.hud.equipmentHud.SetEquipmentButtonEnabled(false);
            avatar.hud.equipmentHud.backpackMode = false;
            avatar.StopInteraction(gameObject, true);
            uiObj.Close();
            // Equipping a weapon passes true here, so the Idle animation is not forced in that
            // case.
            if (!skipIdle) avatar.animator.Play("Idle");
            // disable mouse
            Globals.gameCursor.visible = false;
            // enable HUD if dialog is not open
            if (mode != Mode.Giving && !FindObjectOfType<DialogUI>()) avatar.hud.SetActive(true, true);
            // Unity carries out Destroy after the current frame, so callers can still use fields
            // such as inventory and avatar after this returns.
            Destroy(gameObject);
        }

        /// <summary>
        /// Triggered when selecting an item
        /// </summary>
        public void Selected(UI_ItemInventory selected)
        {
            InventoryItem item = selected.itemData;
            // A slot with no prefab is ignored and the browser stays open.
            if (!selected.prefab) return;

            ItemBase itemInfo = selected.prefab.GetComponent<ItemBase>();
            switch (mode)
            {
                // The checks run in a fixed order: wearable, wearable pattern, money bag,
                // container, notPlaceable, equipment, placeable, and then any other item.
                case Mode.Placing:
                    // wearable - put on
                    PlayerWearable wearable = itemInfo.GetComponent<PlayerWearable>();
                    if (wearable)
                    {
                        // One unit is removed before wearing; if Wear reports failure, one unit
                        // with the same id is added back.
                        avatar.inventory.DecreaseItem(item, 1);
                        if (!avatar.GetComponent<PlayerCustomization>().Wear(wearable, true)) avatar.inventory.Add(item.id, 1);
                        PlayClothingFX();
                        CloseInventory(false);

                        //turn it outwards
                        avatar.transform.rotation = Quaternion.identity;
                        return;
                    }
                    else
                    {
						// wearable pattern - put on
						Pattern pattern = itemInfo as Pattern;
						if(pattern && pattern.isWearable)
						{
							avatar.inventory.DecreaseItem(item, 1);
                            if (!avatar.GetComponent<PlayerCustomization>().Wear(pattern, true)) avatar.inventory.Add(item.id, 1);
                            PlayClothingFX();
                            CloseInventory(false);

                            //turn it outwards
                            avatar.transform.rotation = Quaternion.identity;
                            return;
                        }
                    }

                    // money bag - add to money
                    MoneyBag moneyBag = selected.prefab.GetComponent<MoneyBag>();
                    if (moneyBag)
                    {
                        // Example: a bag with value 50 adds 50 cashResource and removes one bag.
                        inventory.Add(cashResource, moneyBag.value, false);
                        inventory.DecreaseItem(item, 1);
                        CloseInventory(false);
                        return;
                    }

                    // container - add content, empty item
                    if (itemInfo.containsItem != null && itemInfo.containsItem.item)
                    {
                        // close inventory BEFORE we try to add item
                        // because it can close it self when we wait for auto-save popup
                        CloseInventory(false);

                        // The contained item is added first, and only then is the container unit
                        // removed.
                        inventory.AddWithPrompt(itemInfo.containsItem, avatar, false, false);
                        inventory.DecreaseItem(item, 1);
                        return;
                    }

                    // weapon - equip it
                    if (itemInfo.notPlaceable) return;
                    EquipmentBase equipment = selected.prefab.GetComponent<EquipmentBase>();
                    if (equipment)
                    {
                        avatar.EquipItem(item, true);
                        CloseInventory(true);
                        return;
                    }

                    // placement - enter placement mode
                    PlaceableItem placeableItem = itemInfo as PlaceableItem;
                    // Without the unlock setting, nothing is taken and the browser stays open.
                    if (placeableItem && instanceSettings.Get("placement_unlocked") != "true") return;
                    
                    // One unit is taken out as a scene object, which both the placeable and
                    // non-placeable branches below use.
                    GameObject newObj = inventory.TakeItem(item, 1, receiver);

                    if (placeableItem)
                    {
                        // Stored flower state and storage id are copied onto the new object so it
                        // keeps them; the StorageItem may sit on a child.
                        if (item.itemData != null)
                        {
                            var iData = item.itemData as InventoryItemDataFlower;
                            if (iData != null)
                                newObj.GetComponent<FlowerBase>().SetData(iData);

                            var iData2 = item.itemData as InventoryItemDataStorageItem;
                            if (iData2 != null)
                            {
                                var sItem = newObj.GetComponent<StorageItem>();
                                if (!sItem) sItem = newObj.GetComponentInChildren<StorageItem>();
                                sItem.SetupFromPlacement(iData2.storageID);
                            }
                        }
                        FindObjectOfType<GameLocation>().ItemPlaced(newObj, true, false);
                        CloseInventory(false);

                        // A one-unit record is built for placement mode. Its data is replaced by a
                        // type-matched copy of the selected item's data, but only when the new
                        // record already has itemData.
                        InventoryItem invItem = new InventoryItem(item.id, 1);
                        if (invItem.itemData != null)
                        {
                            var iData1 = item.itemData as InventoryItemDataFlower;
                            if (iData1 != null)
                                invItem.itemData = new InventoryItemDataFlower(iData1);

                            var iData2 = item.itemData as InventoryItemDataFishingRod;
                            if (iData2 != null)
                                invItem.itemData = new InventoryItemDataFishingRod(iData2);

                            var iData3 = item.itemData as InventoryItemDataStorageItem;
                            if (iData3 != null)
                                invItem.itemData = new InventoryItemDataStorageItem(iData3);
                        }
                        avatar.EnterPlacementMode(newObj, invItem, false);
                        return;
                    }
                    else
                    {
                        // insect placing
                        Insect ins = newObj.GetComponent<Insect>();
                        if (ins) ins.InitAsPlaced();
                        bool placed = FindObjectOfType<GameLocation>().ItemPlaced(newObj, true, true);
                        AutoPickup ap = newObj.GetComponent<AutoPickup>();
                        if (placed && ap)
                        {
                            ap.startLocation = avatar.transform.position;
                            // The integer Random.Range excludes its maximum, so the sideways
                            // offset is -2, -1, 0 or 1.
                            ap.targetLocation = Globals.GetDropOnNavMeshPos(avatar.transform.position + avatar.transform.forward + new Vector3(Random.Range(-2, 2), 0, 2), 1, 8, 0);
                            ap.StartAnimation();
                        }
                        // A pattern that could not be placed goes back into the inventory.
                        if (itemInfo as Pattern && !placed) inventory.Add(newObj, 1, true);
                    }
                    CloseInventory(false);
                    return;
                case Mode.Giving:
                    // Stays 0 unless one of the branches below sets it.
                    int amount = 0;

                    // can't be a storage container with items
                    if (item.itemData != null)
                    {
                        var iData = item.itemData as InventoryItemDataStorageItem;
                        if(iData != null)
                        {
                            if (!string.IsNullOrEmpty(iData.storageID))
                            {
                                // A storage item whose inventory still holds items can't be given;
                                // the browser stays open.
                                if (inventories.GetInventory(iData.storageID).HasItems()) return;
                            }
                        }
                    }

                    // gift
                    if (requestedItem.key != "")
                    {
                        // The selected item must be the requested one or be in its variations
                        // list; a missing variations list rejects any other item.
                        GameObject requestedObj = contentManager.Search(requestedItem.key);
                        if (itemInfo.guid != requestedItem.key)
                        {
                            List<GameObject> vars = requestedObj.GetComponent<ItemBase>().variations;
                            if (vars != null)
                            {
                                if (!vars.Contains(selected.prefab)) return;
                            }
                            else
                            {
                                return;
                            }
                        }

                        // Example: 5 requested and 3 owned gives 3.
                        amount = Mathf.Min(requestedItem.value, item.amount);
                    }

                    // maker one
                    else
                    {
                        // When a maker category is requested, only the category is checked;
                        // otherwise a requested blueprint must match.
                        if (requestedMakerCategory != Item.MakerCategory.None && itemInfo.makerCategory != requestedMakerCategory) return;
                        // With neither a category nor a blueprint, a non-empty requestedTypes list
                        // must contain the item's type; an empty list requires
                        // requestedTypeVariant.type instead (next line).
                        if (requestedMakerCategory == Item.MakerCategory.None && string.IsNullOrEmpty(requestedBlueprint) && requestedTypes.types.Count > 0 && !requestedTypes.types.Contains(itemInfo.type)) return;
                        if (requestedMakerCategory == Item.MakerCategory.None && string.IsNullOrEmpty(requestedBlueprint) && itemInfo.type != requestedTypeVariant.type && requestedTypes.types.Count <= 0) return;
                        // Whenever a variant is given, it must match as well, whichever type rule
                        // applied.
                        if (requestedMakerCategory == Item.MakerCategory.None && string.IsNullOrEmpty(requestedBlueprint) && !string.IsNullOrEmpty(requestedTypeVariant.variant) && itemInfo.variant != requestedTypeVariant.variant) return;
                        if (requestedMakerCategory == Item.MakerCategory.None && !string.IsNullOrEmpty(requestedBlueprint) && itemInfo.blueprintID != requestedBlueprint) return;

                        if (onlyCustomItems && !itemInfo.playerCreation) return;

                        // A variant request gives min(value, owned); a blueprint request sets 1
                        // and, coming later, overrides that.
                        if (!string.IsNullOrEmpty(requestedTypeVariant.variant))
                            amount = Mathf.Min(requestedTypeVariant.value, item.amount);
                        if (!string.IsNullOrEmpty(requestedBlueprint))
                            amount = 1;
                    }

                    // When false, the gift is delivered and the inventory is left unchanged.
                    if (removeFromInventory)
                    {
                        inventory.DecreaseItem(item, amount);
                    }
					receiver.GetComponent<Player.Avatar>().ReceiveItem(new ObjectAmount(selected.prefab, amount));
                    

                    CloseInventory();
                    return;
                case Mode.Selling:
                    // can't have a storage container with items
                    if (item.itemData != null)
                    {
                        var iData = item.itemData as InventoryItemDataStorageItem;
                        if (iData != null)
                        {
                            if (!string.IsNullOrEmpty(iData.storageID))
                            {
                                if (inventories.GetInventory(iData.storageID).HasItems()) return;
                            }
                        }
                    }

                    // empty item?
                    if (item.amount == 0) return;

                    ItemBase info = selected.prefab.GetComponent<ItemBase>();

                    // not saleable item
                    if (info.notSellable) return;

                    // custom item that should not be sold
                    if (!ItemDisposable(info)) return;
                    
                    // The popup takes over from here: it becomes the avatar's interaction target,
                    // and the browser is not closed.
                    if (!saleAmountUI) saleAmountUI = Instantiate(saleAmountPrefab, transform).GetComponent<UI_SaleAmountChoice>();
                    saleAmountUI.Show(selected, avatar, uiObj);

                    avatar.SetInteractObject(saleAmountUI.gameObject);
                    avatar.StartInteraction();
                    return;
            }
            // Swap and Transfer have no case in the switch above, so they are handled here after
            // it.
            if(mode == Mode.Swap)
            {
                // The avatar receives the full stack, and then DropItem drops the same amount as a
                // pickup and reduces avatar.inventory by it.
                avatar.ReceiveItem(new ObjectAmount(selected.prefab, item.amount));
                DropItem(item, true);
                CloseInventory(false);
                return;
            }
            if (mode == Mode.Transfer)
            {
                // The whole InventoryItem is passed, so its itemData goes with it.
                avatar.ReceiveItem(item);
                CloseInventory(false);
                return;
            }
        }

        /// <summary>
        /// Check for sell unlock checks, so we won't sell important items unknowingly
        /// </summary>
        /// <param name="itemInfo"></param>
        public bool ItemDisposable(ItemBase itemInfo)
        {
            // Built on the first call and cached for the rest of this browser's life.
            if (sellUnlockCheckLookup == null)
            {
                sellUnlockCheckLookup = new Dictionary<string, string>();
                foreach (StringObject stObj in dontSellObjectUnlocks)
                {
                    // The key is the guid of the Item on the listed object; Dictionary.Add throws
                    // if two entries share a guid.
                    sellUnlockCheckLookup.Add(stObj.value.GetComponent<Item>().guid, stObj.key);
                }
                foreach (StringValueString strValStr in dontSellDesignUnlocks)
                {
                    if (!sellUnlockCheckLookup.ContainsKey(strValStr.key.value))
                        sellUnlockCheckLookup.Add(strValStr.key.value, strValStr.value);
                }
                foreach(string setting in dontSellItemsFromSettings)
                {
                    string guid = instanceSettings.Get(setting);
                    // A setting that reads "null" is skipped. Other guids map to the key
                    // "never_set_to_true", so the item can't be sold unless that setting reads
                    // "true".
                    if (guid != "null" && !sellUnlockCheckLookup.ContainsKey(guid))
                        sellUnlockCheckLookup.Add(guid, "never_set_to_true");
                }
            }
            // Example: when an item's guid maps to "key_a" and instanceSettings.Get("key_a")
            // returns anything but "true", the item can't be sold. Items not in the lookup can
            // always be sold.
            if (sellUnlockCheckLookup.ContainsKey(itemInfo.guid))
            {
                if (instanceSettings.Get(sellUnlockCheckLookup[itemInfo.guid]) != "true")
                {
                    return false;
                }
            }
            return true;
        }

        void PlayClothingFX()
        {
            var customization = avatar.GetComponent<PlayerCustomization>();
            // The coroutine runs on PlayerCustomization rather than on this browser, so it keeps
            // running after the browser is destroyed.
            customization.StartCoroutine(customization.PlayFX(0.1f));
        }

        public void RightClicked(UI_ItemInventory item)
        {
            // The popup shown here is what the first CloseInventory call hides.
            uiObj.ShowPopupMenu(item);
        }

        public void SetLastSelected(InventoryItem item)
        {
            inventory.SetLastSelected(item);
        }

        /// <summary>
        /// Drops one unit, or the whole stack when all is true, as a pickup next to the avatar. A
        /// zero amount does nothing.
        /// </summary>
        public void DropItem(InventoryItem selectedItem, bool all = false)
        {
            if (selectedItem.amount == 0)
                return;

            var asset = contentManager.Search(selectedItem.id);
            var dropped = avatar.DropPickup(new ObjectAmount(asset, (all ? selectedItem.amount : 1)), false);
            // Only data subclasses are copied: flower age and picked state, or the storage id, are
            // written as ItemSettings strings so the pickup keeps them.
            if (selectedItem.itemData != null && selectedItem.itemData.GetType() != typeof(InventoryItemData))
            {
                var iData = selectedItem.itemData as InventoryItemDataFlower;
                if (iData != null)
                {
                    var sets = dropped.GetComponent<ItemSettings>();
                    sets.Set("age", iData.age.ToString());
                    sets.Set("item_type", "flower");
                    // Stored as lowercase "true" or "false".
                    sets.Set("picked", iData.isPicked.ToString().ToLowerInvariant());
                }

                var iData2 = selectedItem.itemData as InventoryItemDataStorageItem;
                if (iData2 != null)
                {
                    var sets = dropped.GetComponent<ItemSettings>();
                    sets.Set("storage_id", iData2.storageID);
                    sets.Set("item_type", "storage");
                }
            }
            // Removed from avatar.inventory by the same count that was dropped.
            avatar.inventory.DecreaseItem(selectedItem, (all ? selectedItem.amount : 1));
        }

        /// <summary>
        /// Placing, Giving and Selling are handled in the switch in Selected; Swap and Transfer are
        /// handled after it.
        /// </summary>
        public enum Mode
        {
            Placing,
            Giving,
            Selling,
            Swap,
            Transfer
        }
    }
}
