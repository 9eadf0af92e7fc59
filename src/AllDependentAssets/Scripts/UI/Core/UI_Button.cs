/*
 * Drives a UI button's visual response to hover, press and click. It swaps sprites, tints a fill
 * image and label between stored and highlight colours, plays a one-shot click sound and, while
 * selected, scales a target along a zoom curve every frame. Hover handlers call Select, which
 * resets the animation progress that Update advances, and they also raise a localized tooltip and
 * reveal extra objects. Original colours are captured once in Awake, and Select(false), ButtonDown
 * and Clicked restore those values. Pulse runs a coroutine that briefly scales the RectTransform
 * size.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using TMPro;
using FMODUnity;

namespace Dallalor.UICore
{
    public class UI_Button : MonoBehaviour
    {
        // text
        [SerializeField] protected TextMeshProUGUI buttonText;

        /// <summary>
        /// Optional tinted image. Its colour at Awake becomes the restore colour, and Select(true)
        /// swaps in highlightColor_Button.
        /// </summary>
        public Image fillArea;

        /// <summary>
        /// Restore colours captured in Awake from fillArea and the label. Each stays at its default
        /// value when its source is absent at that point.
        /// </summary>
        [HideInInspector]
        public Color originalColor_Button;
        [HideInInspector]
        public Color originalColor_Text;

        // to rescale the button 
        [SerializeField] protected Color highlightColor_Button = Color.white;
        [SerializeField] protected Color highlightColor_Text = Color.white;
        [SerializeField] protected AnimationCurve zoomCurve;
        [SerializeField] protected bool zoomOnSelect = true;
        [SerializeField] AnimationCurve pulseCurve = null;
        [SerializeField] private float pulseDuration;
        /// <summary>
        /// Handle of the running pulse, null when idle. Pulse uses it to stop an overlapping pulse
        /// before starting another.
        /// </summary>
        Coroutine pulseRoutine;
        /// <summary>
        /// Size recorded at the start of the latest pulse, so an interrupted pulse can be put back
        /// to its unscaled size.
        /// </summary>
        Vector2 pulseStartSize;

        [FormerlySerializedAsAttribute("hoverForceOver")]
        [SerializeField] private bool hoverForceLastSibling = false;

        // transition
        protected float animP;
        /// <summary>
        /// Last state passed to Select. It gates the sprite swaps to real transitions, and Update
        /// only zooms while it is true.
        /// </summary>
        protected bool selected;

        // to rescale the button 
        [SerializeField] protected GameObject scaleItem;

        // sprites
        [SerializeField] protected Sprite normalSprite;
        [SerializeField] protected Sprite overSprite;
        [SerializeField] private Sprite downSprite;
        protected Image image;
        
        // extra visibility on hover
        [SerializeField] protected List<GameObject> hoverVisible;

        [Header("Sounds")]
        [EventRef]
        [SerializeField] protected string SFX_click;

        /// <summary>
        /// Localization key for the hover tooltip. An empty string means HoverEnter shows none.
        /// </summary>
        public string tooltipLocID = "";
        // get attached component references
        private void Awake()
        {
            // Image on the same object, used for sprite swaps. Every swap checks that it exists.
            image = GetComponent<Image>();
            if (!buttonText)
            {
                buttonText = GetComponentInChildren<TextMeshProUGUI>();
            }
            if(fillArea)
            {
                originalColor_Button = fillArea.color;
            }
            if(buttonText)
            {
                originalColor_Text = buttonText.color;
            }
            // Hover-only objects start hidden and are toggled by HoverEnter and HoverExit.
            foreach(GameObject go in hoverVisible)
            {
                go.SetActive(false);
            }
        }

        // manually set the text of the button (if any)
        public void SetText(string text)
        {
            // The label is looked up lazily here as well, so text can be set before Awake has run
            // or on buttons with no assigned label.
            if (!buttonText)
            {
                buttonText = GetComponentInChildren<TextMeshProUGUI>();
            }
            if (buttonText)
            {
                buttonText.text = text;
            }
        }

        // animate
        void Update()
        {
            // Progress grows at four units per second and is clamped at 1. The zoom curve
            // therefore plays from 0 to 1 over a quarter second after each Select, then holds its
            // last value.
            animP += Time.deltaTime * 4;
            animP = Mathf.Min(animP, 1);

            // button scaling animation
            if (selected && zoomOnSelect)
            {
                float animValue = zoomCurve.Evaluate(animP);

                // Scales the dedicated scaleItem if one is assigned, otherwise the button itself.
                // Select(false) resets the same target to 1.
                if (scaleItem)
                {
                    scaleItem.transform.localScale = new Vector3(animValue, animValue, animValue);
                }
                else
                {
                    transform.localScale = new Vector3(animValue, animValue, animValue);
                }
            }

        }
        public virtual void Select(bool on_off)
        {
            // Resetting progress replays the zoom curve from its start each time selection
            // changes.
            animP = 0;
            if (on_off)
            {
                // The !selected test limits the sprite swap to an unselected-to-selected change.
                // It reads the old state because selected is only updated at the end of this
                // method.
                if (image && !selected && overSprite)
                {
                    image.sprite = overSprite;
                }
                if(fillArea)
                {
                    fillArea.color = highlightColor_Button;
                }
                if (buttonText)
                {
                    buttonText.color = highlightColor_Text;
                }
            }
            else
            {
                if (image && selected && normalSprite)
                {
                    image.sprite = normalSprite;
                }
                if (fillArea)
                {
                    fillArea.color = originalColor_Button;
                }
                if (buttonText)
                {
                    buttonText.color = originalColor_Text;
                }
                // button scaling animation
                if (scaleItem)
                {
                    // Deselect snaps the scale straight back to 1, because Update stops scaling
                    // once selected is false.
                    scaleItem.transform.localScale = new Vector3(1, 1, 1);
                }
                else
                {
                    transform.localScale = new Vector3(1, 1, 1);
                }
            }

            selected = on_off;
        }

        // executed on pointer down/up
        public void ButtonDown(bool down = true)
        {
            // update for click animation
            if (down) // on down
            {
                // Down swaps to the pressed sprite and plays the click event at the button's
                // position. Nothing plays when SFX_click is null or empty.
                if (image && downSprite)
                {
                    image.sprite = downSprite;
                }
                if (!string.IsNullOrEmpty(SFX_click))
                {
                    RuntimeManager.PlayOneShot(SFX_click, transform.position);
                }
            }
            else // on up
            {
                if (image && normalSprite)
                {
                    image.sprite = normalSprite;
                }
            }

            // update color
            if (fillArea)
            {
                fillArea.color = originalColor_Button; // normal colours
            }
            if (buttonText)
            {
                buttonText.color = originalColor_Text; // normal colours
            }
        }

        /// <summary>
        /// Clears press and highlight styling. It sets the normal sprite only if the button was
        /// selected, restores the original colours, then calls ButtonDown(false), which sets the
        /// normal sprite again whenever one is assigned. The selected flag is left unchanged, so
        /// Update keeps applying the zoom while it is true.
        /// </summary>
        public virtual void Clicked(BaseEventData data)
        {
            // remove selected style animation
            if (image && selected && normalSprite)
            {
                image.sprite = normalSprite;
            }

            
            // update color
            if (fillArea)
            {
                fillArea.color = originalColor_Button; // normal colours
            }
            if (buttonText)
            {
                buttonText.color = originalColor_Text; // normal colours
            }

            // reset button down using same event (to play animation)
            ButtonDown(false);

        }

        /// <summary>
        /// Empty hooks for subclasses to handle left clicks.
        /// </summary>
        public virtual void ClickedLeft()
        {

        }

        /// <summary>
        /// Empty hooks for subclasses to handle right clicks.
        /// </summary>
        public virtual void ClickedRight()
        {

        }

        public virtual void HoverEnter()
        {
            Select(true);

            // fix for render stacking - in the case where some buttons overlap
            if (hoverForceLastSibling)
            {
                // Moving to the last sibling draws this button above overlapping siblings in the
                // same parent.
                transform.SetAsLastSibling();
            }

            if (tooltipLocID != "")
            {
                Dallalor.Core.Globals.ShowTooltip(Dallalor.Core.Loc.Translate(tooltipLocID), gameObject);
            }

            foreach (GameObject go in hoverVisible)
            {
                go.SetActive(true);
            }
        }

        public virtual void HoverExit()
        {
            Select(false);
            // The tooltip is hidden for this object whether or not HoverEnter showed one.
            Dallalor.Core.Globals.HideTooltip(gameObject);

            foreach (GameObject go in hoverVisible)
            {
                go.SetActive(false);
            }
        }

        public virtual void Pulse()
        {
            // Stopping an unfinished pulse and restoring the size it started from makes the next
            // pulse scale from the base size rather than a mid-pulse size.
            if (pulseRoutine != null)
            {
                StopCoroutine(pulseRoutine);
                GetComponent<RectTransform>().sizeDelta = pulseStartSize;
            }
            pulseRoutine = StartCoroutine(DoPulse());
        }

        IEnumerator DoPulse()
        {
            RectTransform rect = this.GetComponent<RectTransform>();
            Vector2 startSize = rect.sizeDelta;
            pulseStartSize = startSize;
            float t = 0f;
            while(t < pulseDuration)
            {
                // Each frame sets the size to the start size times the curve at t/pulseDuration.
                // For example, with a duration of 0.5s and t at 0.25, the curve is evaluated at
                // 0.5. With pulseDuration at zero or below, the loop is skipped.
                rect.sizeDelta = startSize * pulseCurve.Evaluate(t / pulseDuration);
                t += Time.deltaTime;
                yield return new WaitForEndOfFrame();
            }
            // Restoring the start size after the loop removes whatever curve value the last frame
            // left. Clearing the handle marks the pulse as finished for Pulse.
            rect.sizeDelta = startSize;
            pulseRoutine = null;
        }
    }
}
