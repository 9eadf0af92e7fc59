/*
 * Displays one inventory or storage slot: its icon, stack count, bait attachment, hover scaling
 * and info panel. Clicks are routed to an InventoryBrowser, a StorageItem, or both. Init either
 * fills the slot or turns it into an empty, non-clickable cell. Hover drives the info panel,
 * tooltip and scale animation. Clicked and SelectPressed start coroutines that act one frame
 * later, and subclasses can override those coroutines.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FMODUnity;
using Dallalor.Core;
using Dallalor.Core.DataObjects;

namespace Dallalor.Backpack
{
    /// <summary>
    /// UI element for inventory contents
    /// </summary>
    public class UI_ItemInventory : MonoBehaviour
    {
        #region Fields
        protected InventoryBrowser browser;
        /// <summary>
        /// Set only by the storage overload of Init. When present, hovers, clicks and right-clicks
        /// are also forwarded to it.
        /// </summary>
        protected StorageItem _storageItem;

        /// <summary>
        /// The GameObject of the resolved ItemBase. It is null until Init finds an item.
        /// </summary>
        [HideInInspector]
        public GameObject prefab
        {
            get
            {
                if (itemInfo == null)
                    return null;
                return itemInfo.gameObject;
            }
        }
        
        

        /// <summary>
        /// Passed along to the storage item with each selection and click.
        /// </summary>
        [HideInInspector]
        public bool backpackStorageItem;

        [HideInInspector]
        public InventoryItem itemData;

        public bool disableContextMenu;

        [SerializeField]
        GameObject itemCountUI;
        [SerializeField]
        TextMeshProUGUI itemCount;
        [SerializeField]
        protected RawImage itemIcon;
        [SerializeField]
        List<GameObject> hoverScaleItems;
        [HideInInspector]
        public ItemBase itemInfo;
        [SerializeField]
        AnimationCurve hoverCurve;
        [SerializeField]
        List<GameObject> visibleOnHover;

        Coroutine hoverRoutine;

        public bool showTooltipOnHover;

        [FMODUnity.EventRef]
        [SerializeField]
        protected string SFX_click;

        /// <summary>
        /// When false, an empty Init destroys the slot's EventTrigger so the cell stops receiving
        /// events.
        /// </summary>
        [SerializeField]
        bool dontRemoveEventsTriggerOnEmpty;
        #endregion

        #region Attachments
        [Header("Attachments")]
        [SerializeField]
        protected RawImage attachment0Icon;
        [SerializeField]
        protected RawImage attachment1Icon;
        #endregion

        /// <summary>
        /// Hover-only objects start hidden, and Hover toggles them later.
        /// </summary>
        private void Awake()
        {
            foreach (GameObject g in visibleOnHover)
            {
                g.SetActive(false);
            }
            
        }

        /// <summary>
        /// Fills the slot from an inventory entry. A null entry or id makes an empty cell.
        /// Attachment icons are hidden first, so a reused slot does not keep a previous rod's bait
        /// icon.
        /// </summary>
        public virtual void Init(InventoryItem inventoryItem, InventoryBrowser browser)
        {
            this.itemData = inventoryItem;
            this.browser = browser;
            attachment0Icon.gameObject.SetActive(false);
            attachment1Icon.gameObject.SetActive(false);

            // If item data null, call init as empty method
            if (inventoryItem == null || inventoryItem.id == null)
            {
                InitAsEmpty(this.dontRemoveEventsTriggerOnEmpty);
                return;
            }

            if (itemCount)
            {
                itemCount.text = inventoryItem.amount.ToString();
            }

            // The content prefab gives the ItemBase used for hover info, tooltips and the prefab
            // property.
            itemInfo = Globals.contentManager.Search(inventoryItem.id).GetComponent<ItemBase>();
            itemIcon.texture = Globals.contentManager.GetThumbnail(inventoryItem);
            itemIcon.gameObject.SetActive(true);

            // Set bait attachment thumbnail if has bait
            if (inventoryItem.itemData != null)
            {
                InventoryItemDataFishingRod rodData = inventoryItem.itemData as InventoryItemDataFishingRod;
                // Only rod data with a non-empty attachedBait shows the bait thumbnail in the
                // first attachment icon.
                if (rodData != null && rodData.attachedBait != "")
                {
                    attachment0Icon.gameObject.SetActive(true);
                    attachment0Icon.texture = Globals.contentManager.GetThumbnail(rodData.attachedBait, false);
                }
            }
        }

        /// <summary>
        /// Storage slots have no browser, so clicks reach only the StorageItem. _storageItem is set
        /// before the shared Init runs.
        /// </summary>
        public virtual void Init(InventoryItem inventoryItem, StorageItem storageItem)
        {
            _storageItem = storageItem;
            Init(inventoryItem, (InventoryBrowser)null);
        }

        /// <summary>
        /// Hides the count and icon and turns off raycasts on the slot's Image so pointer events
        /// pass it by. The default of true keeps the EventTrigger, which is what Refresh relies on.
        /// </summary>
        void InitAsEmpty(bool dontRemoveTrigger = true)
        {
            itemCountUI.SetActive(false);
            itemIcon.gameObject.SetActive(false);
            this.GetComponent<Image>().raycastTarget = false;

            if (!dontRemoveTrigger)
            {
                Destroy(this.GetComponent<UnityEngine.EventSystems.EventTrigger>());
            }
            
            Globals.HideTooltip(this.gameObject);
        }

        public void Hover(bool over)
        {
            // An empty slot only clears the browser's info panel: no animation, tooltip or hover
            // objects.
            if (!itemInfo)
            {
                if (browser && browser.uiObj)
                {
                    browser.uiObj.ClearInfoPanel();
                }
                return;
            }

            if (over)
            {
                // Set inv browser's last selected object
                if (browser)
                {
                    browser.SetLastSelected(itemData);
                    browser.uiObj.ShowInfoPanelFor(itemData, prefab);
                }

                // The animation is stored so ResetSize can stop it if the pointer leaves early.
                hoverRoutine = StartCoroutine(HoverAnimation());
                if (showTooltipOnHover)
                {
                    Globals.ShowTooltip(Loc.Translate(this.prefab), this.gameObject);
                }
                    

                if (_storageItem)
                {
                    // Pass selection to storageitem
                    _storageItem.NewSelection(backpackStorageItem);
                }
            }
            else
            {
                Globals.HideTooltip(this.gameObject);

                ResetSize();
            }

            // Set visibility of required items
            foreach (GameObject g in visibleOnHover)
            {
                g.SetActive(over);
            }
        }

        public void Select()
        {
            GameObject.FindObjectOfType<UnityEngine.EventSystems.EventSystem>().SetSelectedGameObject(this.gameObject);
        }

        /// <summary>
        /// Scales every hoverScaleItems object by the curve at t / 0.3 each frame for 0.3 seconds,
        /// then snaps to the curve's value at 1. After 0.15 seconds, for example, the scale is the
        /// curve's value at 0.5.
        /// </summary>
        IEnumerator HoverAnimation()
        {
            // Animate over 0.3 sec
            float t = 0f;
            UnityEngine.WaitForEndOfFrame wait = new WaitForEndOfFrame();


            // Animate scaling over duration 
            while (t < 0.3)
            {
                foreach (GameObject g in hoverScaleItems)
                {
                    g.transform.localScale = new Vector3(1f, 1f, 1f) * hoverCurve.Evaluate(t / 0.3f);
                }

                t += Time.deltaTime;
                yield return wait;
            }

            // Make sure full size
            foreach (GameObject g in hoverScaleItems)
            {
                g.transform.localScale = new Vector3(1f, 1f, 1f) * hoverCurve.Evaluate(1);
            }

            hoverRoutine = null;
        }

        /// <summary>
        /// Stops any running hover animation and restores the icon's scale to 1.
        /// </summary>
        void ResetSize()
        {
            if (hoverRoutine != null)
            {
                StopCoroutine(hoverRoutine);
            }

            itemIcon.transform.localScale = new Vector3(1f, 1f, 1f);
        }

        /// <summary>
        /// Pointer entry point. It does nothing for a slot without data, logs an error when neither
        /// a browser nor a storage owner is set, and otherwise sends left and right clicks to
        /// separate delayed handlers.
        /// </summary>
        public virtual void Clicked(UnityEngine.EventSystems.BaseEventData data)
        {
            UnityEngine.EventSystems.PointerEventData pointerData = data as UnityEngine.EventSystems.PointerEventData;

            if (this.itemData == null)
            {
                return;
            }

            if (!this.browser && !_storageItem)
            {
                Debug.LogError("Click: Selector missing!", this.gameObject);
                return;
            }

            if (pointerData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left)
            {
                // Wait for 2nd frame so there's no reselecting
                StartCoroutine(this.DelayClicked());
            }
            else if(pointerData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right)
            {
                // Wait for 2nd frame so there's no reselecting
                StartCoroutine(this.DelayRightClicked());
            }
        }

        /// <summary>
        /// Plays the click sound, waits until the end of the frame, then notifies the browser and
        /// the storage item, whichever are set.
        /// </summary>
        protected virtual IEnumerator DelayClicked()
        {
            // Play SFX
            RuntimeManager.PlayOneShot(SFX_click, this.transform.position);

            yield return new WaitForEndOfFrame();

            if (browser)
            {
                this.browser.Selected(this);
            }

            if (_storageItem)
            {
                _storageItem.Selected(this.itemData, backpackStorageItem);
            }
        }

        /// <summary>
        /// A right-click asks the browser for its right-click handling and has the storage item
        /// transfer the whole slot.
        /// </summary>
        protected virtual IEnumerator DelayRightClicked()
        {
            // Play SFX
            RuntimeManager.PlayOneShot(SFX_click, this.transform.position);

            yield return new WaitForEndOfFrame();

            if (browser)
            {
                this.browser.RightClicked(this);
            }
            
            if (_storageItem)
            {
                _storageItem.TransferAll(this);
            }
        }

        /// <summary>
        /// An amount of 0 turns the slot into an empty cell but keeps its EventTrigger. Otherwise
        /// only the count text is updated.
        /// </summary>
        public void Refresh()
        {
            if (itemData.amount == 0)
            {
                InitAsEmpty();
                return;
            }

            itemCount.text = itemData.amount.ToString();
        }

        /// <summary>
        /// Entry point for submit input that does not come from the pointer. It uses the same
        /// delayed handlers as mouse clicks.
        /// </summary>
        public void SelectPressed(bool rightClick)
        {
            if (!rightClick)
            {
                // Wait for 2nd frame so there's no reselecting
                StartCoroutine(this.DelayClicked());
            }
            else
            {
                // Wait for 2nd frame so there's no reselecting
                StartCoroutine(this.DelayRightClicked());
            }
        }

        /// <summary>
        /// An unavailable item is drawn at half alpha with its outline, if any, turned off.
        /// </summary>
        public void SetAvailable(bool visible)
        {
            Color c = itemIcon.color;
            c.a = visible ? 1f : .5f;
            itemIcon.color = c;
            Outline outline = itemIcon.GetComponent<Outline>();
            if (outline)
            {
                outline.enabled = visible;
            }
        }
    }
}
