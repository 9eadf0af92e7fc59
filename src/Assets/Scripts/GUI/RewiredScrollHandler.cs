using System.Collections;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.UICore
{
    /// <summary>
    /// Moves the ScrollRect's vertical position from Rewired axes each frame and keeps scrollSlider
    /// in step with it.
    /// </summary>
    [RequireComponent(typeof(ScrollRect))]
    public class RewiredScrollHandler : MonoBehaviour
    {
        [SerializeField]
        private Slider scrollSlider;

        private ScrollRect _scrollRect;
        private Coroutine _scrollRoutine;
        private float scrollSpeed = 0.1f;
        private Avatar _avatar;

        private void Awake()
        {
            _scrollRect = GetComponent<ScrollRect>();
        }

        private void OnEnable()
        {
            // The null check keeps a single scroll loop running per enable.
            if (_scrollRoutine == null)
            {
                _scrollRoutine = StartCoroutine(HandleScroll());
            }
        }

        private void OnDisable()
        {
            if (_scrollRoutine != null)
            {
                StopCoroutine(_scrollRoutine);
            }
            _scrollRoutine = null;
        }

        private IEnumerator HandleScroll()
        {
            // Waits frame by frame until Avatar.player0 exists; its Rewired player is then read
            // once and kept for the loop.
            while (!_avatar)
            {
                _avatar = Avatar.player0;
                yield return null;
            }

            Rewired.Player rewiredPlayer = _avatar.rewiredPlayer;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            float result = 0;

            while (true)
            {
                result = rewiredPlayer.GetAxis("menu scroll vertical");
                // The two axes add together, so using both at once scrolls faster.
                result += rewiredPlayer.GetAxis("maker camera zoom mouse"); //zoom with the mouse as well, cos it's more convienent

                // Dead zone: totals within 0.02 of zero move nothing.
                if (Mathf.Abs(result) > 0.02f) //ignore small inputs
                {
                    // With an axis total of 1 and scrollSpeed 0.1, each frame moves 0.1, so the
                    // full range takes ten frames.
                    _scrollRect.verticalNormalizedPosition += result * scrollSpeed; //premutiply by speed
                    _scrollRect.verticalNormalizedPosition = Mathf.Clamp01(_scrollRect.verticalNormalizedPosition); //make sure it stays nice and clamped and not scrolling past the edges
                }

                yield return wait;
            }
        }

        private void OnGUI()
        {
            //ensuring the slider is correct when we navigate via controller or keyboard while in gui mode.
            //updating every frame is a bit of a waste sure, but we can't know when the normalPosition is changed other than forcing an update every frame anyway
            scrollSlider.value = _scrollRect.verticalNormalizedPosition;
        }

        /// <summary>
        /// Skips the write while _scrollRect is unset or destroyed.
        /// </summary>
        public void SliderValueChanged(float value)
        {
            if (_scrollRect)
                _scrollRect.verticalNormalizedPosition = value;
        }
    }
}
