/*
 * Drives the HUD thumbnail of the equipped item and the panel for choosing other equipment. OnGUI
 * polls the inventory and hides the canvas while the menu avatar is active, nothing is equipped or
 * the selection panel is up. It reloads the icon and prefab only when the equipped item changes
 * and the bait thumbnail only when the bait id changes, but it rewrites the counts on every call.
 * ToggleEquipmentSelect opens the panel by making it the player's interaction object and closes it
 * by sliding it out. ShowEquipmentSelect rebuilds one button per equipment item, sizes the panel
 * and slides it in, and the buttons call ChangeEquipment, which equips the item and closes the
 * panel through the same toggle.
 */
using Dallalor.Backpack;
using Dallalor.Core;
using Dallalor.Gardening;
using Dallalor.UI;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Dallalor.Player
{
    public class EquipmentHUD : MonoBehaviour
    {
        [SerializeField]
        private Inventory _inventory;
        [SerializeField]
        private Canvas _canvas;
        [SerializeField]
        private RawImage equippedThumb;
        [SerializeField]
        private GameObject amountUI;
        [SerializeField]
        private TextMeshProUGUI equippedAmount;

        [SerializeField]
        private GameObject attachmentUI;
        [SerializeField]
        private RawImage equippedAttachmentThumb;
        /// <summary>
        /// Last equipped item that thumbnails were loaded for, compared by reference with the
        /// inventory. It is cleared when nothing is equipped, so equipping the same item again
        /// reloads its icon.
        /// </summary>
        private InventoryItem currentEquipped;

        /// <summary>
        /// Content prefab for currentEquipped. It is looked up only when the item changes and is
        /// checked on every OnGUI call for Seed or PlantFertilizer.
        /// </summary>
        private GameObject equippedPrefab;

        /// <summary>
        /// Bait id whose thumbnail is loaded. It is cleared whenever no bait is shown, so the
        /// thumbnail is fetched again the next time bait appears.
        /// </summary>
        private string attachedGUID;

        [SerializeField]
        [FormerlySerializedAs("equipmentIcon")]
        private GameObject normalIcon;
        [SerializeField]
        private UI_ItemEquipped equippedItemUI;
        /// <summary>
        /// The take-out prompt is shown only while this is false; OnGUI keeps the prompt in step
        /// with it.
        /// </summary>
        [HideInInspector]
        public bool backpackMode;
        [SerializeField]
        private GameObject takeOutEquipmentPrompt;


        [Header("Equipment Selection UI")]
        [SerializeField]
        private CanvasGroup equipGroup;
        [SerializeField]
        private GameObject selectionUI;
        [SerializeField]
        private GameObject emptySlot;
        [SerializeField]
        private Transform equipmentButtonContainer;
        [SerializeField]
        private GameObject equipmentItemPrefab;
        [SerializeField]
        private TextMeshProUGUI hoverText;
        /// <summary>
        /// Buttons built by the last ShowEquipmentSelect, destroyed and replaced on each call.
        /// </summary>
        private List<GameObject> equipmentUIs;
        /// <summary>
        /// Position in equipmentUIs of the equipped item's button, used to preselect it and snap
        /// the cursor to it.
        /// </summary>
        private int currentEquipmentIndex;

        [SerializeField]
        private RectTransform animatedPanel;
        [SerializeField]
        private AnimationCurve appearAnim;
        /// <summary>
        /// Running slide animation. It is stopped before a new one starts so that two never write
        /// the panel position at once, and it is set to null when it finishes.
        /// </summary>
        private Coroutine appearRoutine;


        [SerializeField]
        private float spacing;
        [SerializeField]
        private float padding;

        /// <summary>
        /// Reads the panel's active state, which AnimatePanel clears only at the end of the
        /// slide-out, so this stays true while the panel is closing.
        /// </summary>
        public bool choicePanelVisible => selectionUI.activeInHierarchy;

        private void Awake()
        {
            // Start with the plain icon shown, the equipment group not interactable and the panel
            // hidden.
            SetEquipmentButtonEnabled(false);
            selectionUI.SetActive(false);
            hoverText.text = "";
        }

        private void OnGUI()
        {
            // These early returns must come before anything reads currentEquipped or
            // equippedPrefab, which are unset until an item is equipped.
            if (Avatar.player0.menuAvatar)
            {
                _canvas.enabled = false;
                return;
            }
            if (_inventory.equipped == null)
            {
                _canvas.enabled = false;
                currentEquipped = null;
                return;
            }

            if (selectionUI.activeInHierarchy)
            {
                _canvas.enabled = false;
                return;
            }

            // The prompt is toggled only when its state matches backpackMode, so after this it is
            // active exactly when backpackMode is false.
            if (takeOutEquipmentPrompt.activeInHierarchy == backpackMode)
            {
                takeOutEquipmentPrompt.SetActive(!backpackMode);
            }

            // Reference comparison, so a different InventoryItem instance counts as a change even
            // if it holds the same id.
            if (_inventory.equipped != currentEquipped)
            {
                currentEquipped = _inventory.equipped;

                Texture2D icon = Globals.contentManager.GetThumbnail(currentEquipped.id);
                equippedThumb.texture = icon;

                equippedPrefab = Globals.contentManager.Search(currentEquipped.id);

            }

            Seed seed = equippedPrefab.GetComponent<Seed>();
            PlantFertilizer fertilizer = equippedPrefab.GetComponent<PlantFertilizer>();
            if (seed || fertilizer)
            {
                amountUI.SetActive(true);
                // Seeds and fertilizer show how many of that prefab the inventory holds.
                equippedAmount.text = _inventory.GetCount(equippedPrefab).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                amountUI.SetActive(false);
            }

            // Exact type match, so a subclass of InventoryItemDataFishingRod takes the non-rod
            // branch.
            if (currentEquipped.itemData != null && currentEquipped.itemData.GetType() == typeof(InventoryItemDataFishingRod))
            {
                //is rod with attachment/bait?
                InventoryItemDataFishingRod rod = (InventoryItemDataFishingRod)currentEquipped.itemData;
                if (!string.IsNullOrEmpty(rod.attachedBait))
                {
                    if (attachedGUID != rod.attachedBait)
                    {
                        equippedAttachmentThumb.texture = Globals.contentManager.GetThumbnail(rod.attachedBait);
                        attachedGUID = rod.attachedBait;
                    }

                    //if it has a bait, show it on the HUD
                    equippedAmount.text = rod.attachedBaitAmount.ToString(CultureInfo.InvariantCulture);
                    attachmentUI.SetActive(true);
                    amountUI.SetActive(true);
                }
                else
                {
                    attachedGUID = null;
                    attachmentUI.SetActive(false);
                    amountUI.SetActive(false);
                }
            }
            else
            {
                attachedGUID = null;
                attachmentUI.SetActive(false);
            }

            // The canvas is enabled only after every hide case above has been passed.
            _canvas.enabled = true;
        }

        /// <summary>
        /// Swaps the plain icon for the equipped-item UI. Alpha is always set to 1, so the group
        /// stays visible while it is not interactable or raycast-blocking.
        /// </summary>
        public void SetEquipmentButtonEnabled(bool enabled)
        {
            //if enabled show thumb icon
            normalIcon.gameObject.SetActive(!enabled);
            equippedItemUI.gameObject.SetActive(enabled);
            if (equipGroup)
            {
                equipGroup.interactable = enabled;
                equipGroup.alpha = 1;
                equipGroup.blocksRaycasts = enabled;
            }
            else
            {
                WSDebug.LogWarning("Canvas group missing on Equipment HUD");
            }
        }

        //triggered when clicking on the equipped item thumbnail
        public void ToggleEquipmentSelect() //methods used by buttons need to be public
        {
            // Closing branch: the panel slides out and AnimatePanel deactivates it at the end, not
            // here.
            if (selectionUI.activeInHierarchy)
            {
                if (appearRoutine != null)
                {
                    StopCoroutine(appearRoutine);
                }

                appearRoutine = StartCoroutine(AnimatePanel(true));
                if (Globals.gameCursor.visible)
                {
                    Globals.gameCursor.visible = false;
                }

                // The animator's menu_exit flag is set to true when closing and false when
                // opening.
                Avatar.player0.animator.SetBool("menu_exit", true);
                Avatar.player0.StopInteraction(selectionUI);
            }
            else
            {
                // An open backpack is closed before the selection panel becomes the interaction
                // object.
                InventoryBrowser backpack = Avatar.player0.currentInteractObject.GetComponent<InventoryBrowser>();
                if (backpack)
                {
                    backpack.CloseInventory();
                }
                Avatar.player0.animator.SetBool("menu_exit", false);
                Avatar.player0.PutAwayTool(false);

                Avatar.player0.SetInteractObject(selectionUI);
                Avatar.player0.StartInteraction();
            }
        }

        //called when the selection UI actually should show on screen
        public void ShowEquipmentSelect()
        {
            TutorialManager.instance.Message("equipment_panel_shown");

            //show hud
            Avatar.player0.hud.SetActive(true);
            hoverText.text = "";
            Avatar.player0.hud.FadeIn(0.5f);

            //grab equipable items only
            List<InventoryItem> equipment = _inventory.GetEquipmentItems();
            //make ui
            if (equipmentUIs != null)
            {
                foreach (GameObject item in equipmentUIs)
                {
                    Destroy(item);
                }

                equipmentUIs.Clear();
            }
            equipmentUIs = new List<GameObject>();
            foreach (InventoryItem item in equipment)
            {
                var itemButton = Instantiate(equipmentItemPrefab, equipmentButtonContainer);
                var uiSwitchButton = itemButton.GetComponent<UI_EquipmentSwitchButton>();
                uiSwitchButton.Init(this, item, Globals.contentManager);
                uiSwitchButton.hoverText = hoverText;

                equipmentUIs.Add(itemButton);
                // Reference equality with the inventory's equipped item picks out which button to
                // preselect.
                if (item == _inventory.equipped)
                {
                    currentEquipmentIndex = equipmentUIs.IndexOf(itemButton);
                }
            }
            // With 3 buttons 80 wide, spacing 10 and padding 20, the width is 3 * 90 + 20 = 290.
            // An empty list is still sized for one slot so that the empty-slot graphic fits.
            animatedPanel.sizeDelta = new Vector2(Mathf.Max(1, equipmentUIs.Count) * (equipmentItemPrefab.GetComponent<RectTransform>().sizeDelta.x + spacing) + padding,
                                                  animatedPanel.sizeDelta.y);
            selectionUI.SetActive(true);
            if (equipmentUIs.Any())
            {
                // Navigation events are switched on so that a gamepad can move between the
                // buttons.
                EventSystem eventSystem = FindObjectOfType<EventSystem>();
                eventSystem.sendNavigationEvents = true;
                // With nothing equipped, the first button is selected instead.
                if (_inventory.equipped != null)
                {
                    eventSystem.SetSelectedGameObject(equipmentUIs[currentEquipmentIndex]);
                    Globals.gameCursor.SnapCursorTo(equipmentUIs[currentEquipmentIndex]);
                }
                else
                {
                    eventSystem.SetSelectedGameObject(equipmentUIs[0]);
                    Globals.gameCursor.SnapCursorTo(equipmentUIs[0]);
                }

                emptySlot.SetActive(false);
            }
            else
            {
                emptySlot.SetActive(true);
            }

            //UI animation opening
            if (appearRoutine != null)
            {
                StopCoroutine(appearRoutine);
            }
            appearRoutine = StartCoroutine(AnimatePanel());
        }

        //called by equipment item buttons
        public void ChangeEquipment(InventoryItem equipment)
        {
            // Buttons are clicked only while the panel is open, so the toggle takes its closing
            // branch.
            Avatar.player0.EquipItem(equipment);
            ToggleEquipmentSelect();
        }

        //triggered upon interacting while an equipment item is hovered
        public void Confirm()
        {
            // Acts only when the selected object is an equipment button. It fires that button's
            // EventTrigger click with null event data, so click handlers must not rely on pointer
            // data.
            GameObject currentHover = FindObjectOfType<EventSystem>().currentSelectedGameObject;
            if (!currentHover || !currentHover.GetComponent<UI_EquipmentSwitchButton>())
            {
                return;
            }

            var eventTrigger = currentHover.GetComponent<EventTrigger>();
            eventTrigger.OnPointerClick(null);
        }

        /// <summary>
        /// Over 0.2 seconds the panel's y follows appearAnim, evaluated from 0 to 1 going forward
        /// and from 1 to 0 in reverse; for example, reverse at timer 0.05 samples the curve at
        /// 0.75.
        /// </summary>
        private IEnumerator AnimatePanel(bool reverse = false)
        {
            float timer = 0f;
            const float duration = 0.2f;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (timer < duration)
            {
                Vector2 animateDimension = animatedPanel.anchoredPosition;
                float evaluationPos = reverse ? 1 - (timer / duration) : timer / duration;
                animateDimension.y = appearAnim.Evaluate(evaluationPos);
                animatedPanel.anchoredPosition = animateDimension;
                // Time is accumulated frame by frame, so at 60 fps the slide takes about 12 frames
                // and the last sample can stop short of the curve end.
                timer += Time.deltaTime;
                yield return wait;
            }

            // The final position is snapped because the loop can stop short: forward ends at y 0,
            // reverse at the curve's value at 1.
            Vector2 lastValue = animatedPanel.anchoredPosition;
            if (reverse)
            {
                lastValue.y = appearAnim.Evaluate(1);
            }
            else
            {
                lastValue.y = 0;
            }
            animatedPanel.anchoredPosition = lastValue;
            if (reverse)
            {
                // Deactivating the panel here makes choicePanelVisible false and lets OnGUI show
                // the HUD again.
                selectionUI.SetActive(false);
            }
            else
            {
                // The game cursor is shown only once the panel has fully slid in.
                Globals.gameCursor.visible = true;
            }
            appearRoutine = null;
        }
    }
}
