/*
 * Shows one shared tooltip at the mouse position with the given text, and hides it when its sender
 * asks, when the sender is destroyed, or after about five seconds. Show records the sender and
 * restarts the countdown coroutine, so only the timer from the latest Show runs, and Hide(sender)
 * from an earlier sender is ignored.
 */
using System.Collections;
using Dallalor.Core;
using Rewired.Components;
using UnityEngine;
using TMPro;

namespace Dallalor.UICore
{
    public class Tooltip : MonoBehaviour
    {
        [SerializeField] private RectTransform toolTip;
        [SerializeField] private TextMeshProUGUI text;
        private Coroutine hideCountdown;
        private GameObject currentHoverObject;
        [SerializeField] private CustomContentLookup customContent;
        private ContentManager contentManager;
        private PlayerMouse _playerMouse;

        private void Awake()
        {
            toolTip.gameObject.SetActive(false);
            _playerMouse = FindObjectOfType<PlayerMouse>();
        }

        public void Show(string text, GameObject sender)
        {
            if (!contentManager) 
                contentManager = FindObjectOfType<ContentManager>();
            
            if (!_playerMouse)
                _playerMouse = FindObjectOfType<PlayerMouse>();

            // Converts the player mouse's screen position to local coordinates of the Canvas on
            // this GameObject; the null camera fits a screen-space overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(GetComponent<Canvas>().transform as RectTransform, _playerMouse.screenPosition, null, out Vector2 mouseRect);
            toolTip.anchoredPosition = mouseRect;

            currentHoverObject = sender;
            if (hideCountdown != null)
            {
                StopCoroutine(hideCountdown);
            }
            hideCountdown = StartCoroutine(WaitToHide());

            toolTip.gameObject.SetActive(true);

            this.text.text = text;
        }

        //quick and easy dirty way of showing and hiding all tool tips, but it stops them all overlapping
        public void MouseOver()
        {
            toolTip.gameObject.SetActive(false);
        }

        IEnumerator WaitToHide()
        {
            float time = 0;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            // time adds the scaled Time.deltaTime, so with timeScale at 0 only the sender check
            // can hide the tooltip.
            while (time < 5)
            {
                // A destroyed sender compares equal to null here; the tooltip is then hidden one
                // frame later.
                if(currentHoverObject == null)
                {
                    yield return wait;
                    toolTip.gameObject.SetActive(false);
                    yield break;
                }

                time += Time.deltaTime;
                yield return wait;
            }

            toolTip.gameObject.SetActive(false);
        }

        public void Hide(GameObject sender)
        {
            if (sender == currentHoverObject)
            {
                toolTip.gameObject.SetActive(false);
            }
        }

        public void Hide()
        {
            toolTip.gameObject.SetActive(false);
        }
    }
}
