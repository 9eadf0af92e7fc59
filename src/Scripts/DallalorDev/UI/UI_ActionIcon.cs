/*
 * Shows the input prompt for one action, as a gamepad sprite or as a keyboard/mouse key name or
 * sprite, depending on Globals.gamePadMode. Start may call Refresh, then registers the icon with
 * the shared ActionIconLookup, and OnDestroy removes it again. Refresh asks that lookup for the
 * graphic matching actionID. When a label is assigned, Refresh narrows it in gamepad mode to make
 * room for the icon and restores it in keyboard mode, using the width captured in Awake.
 */
using UnityEngine;
using UnityEngine.UI;

using TMPro;

using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UICore;

namespace Dallalor.UI
{
    // Displays the current and correct input button for the player for a given action
    public class UI_ActionIcon : MonoBehaviour
    {
        /// <summary>
        /// When false, the icon stays blank until some other code sets actionID and calls Refresh,
        /// as the tutorial and button prompts do.
        /// </summary>
        [SerializeField] private bool refreshOnStart = true;
        [SerializeField] private ActionIconLookup _iconLookup;
        [SerializeField] public string actionID;

        [SerializeField] private GameObject mainContainer;

        [SerializeField] private RectTransform textToShift;
        /// <summary>
        /// Holds the label's original width so each Refresh resizes from the same base and repeated
        /// calls don't shrink the label further.
        /// </summary>
        private float shiftTextStartX;

        #region Gamepad Prompt
        [Header("Gamepad")]
        [SerializeField] private bool _visibleController = true;
        [SerializeField] private GameObject gamepadGraphic;
        [SerializeField] private Image _graphic;
        #endregion

        #region KBM prompt
        [Header("Keyboard")]
        [SerializeField] private bool _visibleKeyboardMouse = true;
        [SerializeField] private GameObject keyboardGraphic;
        [SerializeField] private TextMeshProUGUI keyName;
        #endregion

        private void Awake()
        {
            if (textToShift)
            {
                // Awake runs before Start or any outside Refresh, so this is always the unmodified
                // width.
                shiftTextStartX = textToShift.rect.width;
            }
        }

        private void Start()
        {

            if(refreshOnStart)
            {
                Refresh();
            }


            // The lookup keeps this reference until OnDestroy removes it.
            _iconLookup.RegisterIcon(this);
        }

        private void OnDestroy()
        {
            _iconLookup.RemoveIcon(this);
        }

        // For external views being able to refresh us if they know we are on screen
        public void Refresh()
        {
            // Get current bindings
            // Light up based on player's current device type
            if (Globals.gamePadMode)
            {
                // The container follows the per-mode visibility flag; when it is hidden, nothing
                // else on the icon is updated.
                mainContainer.SetActive(_visibleController);
                if (!_visibleController)
                {
                    return;
                }

                _graphic.sprite = _iconLookup.GetSprite(actionID, gameObject);

                gamepadGraphic.SetActive(true);
                keyboardGraphic.SetActive(false);

                // Shift text to the right a bit so the icon has somewhere to go
                if (textToShift)
                {
                    // Insets the label 66 from the left and shortens it by the same amount: a
                    // 200-wide label becomes 134 wide, leaving 66 units on its left for the icon.
                    textToShift.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 66f, shiftTextStartX - 66f);
                    textToShift.GetComponent<TextMeshProUGUI>().alignment = TextAlignmentOptions.MidlineLeft;
                }
            }
            else
            {
                mainContainer.SetActive(_visibleKeyboardMouse);

                if (textToShift)
                {
                    // Width goes back to the full original value. This runs before the visibility
                    // check below, so the label is reset even when the keyboard prompt is hidden.
                    textToShift.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 11f, shiftTextStartX);
                    textToShift.GetComponent<TextMeshProUGUI>().alignment = TextAlignmentOptions.Center;
                }

                if (!_visibleKeyboardMouse)
                {
                    return;
                }
                
                keyboardGraphic.SetActive(true);
                gamepadGraphic.SetActive(false);

                ActionIcon icon = _iconLookup.GetKeyboardMouseIcon(actionID);

                // The icon looked for doesn't exist, log where it was asked for
                if(icon is ActionIconKeyName iconName && iconName.keyName == "??")
                {
                   
                    // A key name of "??" marks an action with no keyboard icon; the log points at
                    // this object so the faulty prompt can be found.
                    WSDebug.Log("On icon: " + gameObject, gameObject);
                }

                // A sprite icon is shown in the gamepad graphic slot, so the two toggles set just
                // above are reversed.
                if (icon is ActionIconSprite iconSprite)
                {
                    keyboardGraphic.SetActive(false);
                    gamepadGraphic.SetActive(true);
                    _graphic.sprite = iconSprite.sprite;
                }
                else
                {
                    // Any icon that is not a sprite is cast to a key name; a different ActionIcon
                    // subclass would throw here.
                    keyName.text = ((ActionIconKeyName)icon).keyName;
                }
            }
        }
    }
}
