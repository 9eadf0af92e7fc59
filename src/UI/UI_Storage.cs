/*
 * Shows one inventory as a panel of slot UIs. SetUISize picks the panel size from the base
 * capacity, and FillItems rebuilds one prefab per visible slot, skipping reserved slots and cash.
 * The index helpers translate between the EventSystem's current selection and positions in that
 * rebuilt list. Close passes a cancel to the owning storage item, if there is one.
 */
using System.Collections.Generic;
using Dallalor.Backpack;
using Dallalor.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Dallalor.UI
{
    public class UI_Storage : MonoBehaviour
    {
        [HideInInspector] public Inventory inventory;
        [HideInInspector] public StorageItem storageItem;

        [SerializeField] private GameObject itemPrefab;
        [SerializeField] private Transform itemsPanel;
        public TextMeshProUGUI storageName;
        public RawImage storageIcon;
        [SerializeField] private bool backpackContents;

        [SerializeField] private Vector2 size16;
        [SerializeField] private Vector2 size24;
        [SerializeField] private RectTransform panel;

        private List<UI_ItemInventory> itemUIs = new List<UI_ItemInventory>();

        public void SetUISize()
        {
            // Exactly 16 selects size16; every other capacity uses size24.
            if(inventory.baseCapacity == 16)
            {
                panel.sizeDelta = size16;
            } else
            {
                panel.sizeDelta = size24;
            }
        }

        public void FillItems()
        {
            // Old slot UIs are destroyed before the rebuild; entries already destroyed elsewhere
            // are skipped.
            foreach(UI_ItemInventory itemUI in itemUIs)
            {
                if (itemUI)
                {
                    Destroy(itemUI.gameObject);
                }
            }
            itemUIs.Clear();

            // Reserved slots are skipped. With reservedSlotsCount 2 and capacity 16, i runs from 2
            // to 17.
            for (int i = inventory.reservedSlotsCount; i < inventory.capacity + inventory.reservedSlotsCount; i++)
            {
                InventoryItem slot = inventory.inventoryItems[i];
                // Empty slots still get a UI. Cash items get none, so a list position can differ
                // from the inventory index.
                if(slot == null || !slot.IsCash())
                {
                    UI_ItemInventory itemUI = Instantiate(itemPrefab, itemsPanel).GetComponent<UI_ItemInventory>();
                    itemUI.Init(slot, storageItem);
                    itemUI.showTooltipOnHover = true;
                    itemUI.backpackStorageItem = backpackContents;

                    itemUIs.Add(itemUI);
                }
            }
        }

        public void Close()
        {
            if (storageItem)
            {
                storageItem.CancelPressed();
            }
        }

        public GameObject GetFirstItemUI()
        {
            // Expects FillItems to have created at least one slot UI.
            return itemUIs[0].gameObject;
        }

        public int GetSelectedIndex()
        {
            EventSystem system = FindObjectOfType<EventSystem>();
            if (!system.currentSelectedGameObject)
            {
                return 0;
            }
            // Returns 0 when nothing is selected, and -1 when the selection is not one of these
            // slot UIs.
            return itemUIs.IndexOf(system.currentSelectedGameObject.GetComponent<UI_ItemInventory>());
        }

        public GameObject GetUIFromIndex(int index)
        {
            if (index>= itemUIs.Count || index < 0)
            {
                return null;
            }
            return itemUIs[index].gameObject;
        }
    }
}
