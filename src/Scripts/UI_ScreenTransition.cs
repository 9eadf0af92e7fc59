/*
 * Fades a full-screen image in, from alpha 0 to 1, or out, from 1 to 0, depending on fadeIn. Reset
 * shows the object at its start alpha, records the time and shows the listed objects. Transition
 * then runs FadeTransition, which ramps the alpha over 0.3 seconds and afterwards disables or
 * destroys the object. transitioning stays true from Reset until the fade ends.
 */
using System.Collections;
using System.Collections.Generic;
using Dallalor.Player;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.UI
{
    public class UI_ScreenTransition : MonoBehaviour
    {
        [SerializeField] private Image fadeImage;
        private float resetTime;
        [HideInInspector] public bool transitioning;
        [SerializeField] private bool fadeIn;
        [SerializeField] private List<GameObject> hideBeforeTransition;
        [SerializeField] private List<GameObject> showOnReset;
        [SerializeField] private bool setPlayerMovementEnabledOnFinish;

        /// <summary>
        /// This sets the time that a fade-out waits on, so it needs to run before Transition is
        /// called.
        /// </summary>
        public virtual void Reset()
        {
            gameObject.SetActive(true);
            fadeImage.color = new Color(fadeImage.color.r, fadeImage.color.g, fadeImage.color.b, fadeIn ? 0 : 1);
            resetTime = Time.time;
            transitioning = true;
            Cursor.visible = false;
            foreach (var go in showOnReset)
            {
                go.SetActive(true);
            }
        }

        public virtual void Transition(bool disableAfter = true, bool destroyAfter = false)
        {
            StartCoroutine(FadeTransition(disableAfter, destroyAfter));
        }

        public IEnumerator FadeTransition(bool disableAfter = true, bool destroyAfter = false)
        {
            transitioning = true;
            var currentTime = Time.time;

            if (!fadeIn)
            {
                // A fade-out does not start until at least one second after the last Reset. If
                // Reset was never called, resetTime is 0, so the wait ends once Time.time reaches
                // 1.
                while (currentTime - resetTime < 1f)
                {
                    currentTime = Time.time;
                    yield return null;
                }
            }
            
            fadeImage.color = new Color(fadeImage.color.r, fadeImage.color.g, fadeImage.color.b, fadeIn ? 0 : 1);

            if (!fadeIn)
            {
                foreach (var go in hideBeforeTransition)
                {
                    go.SetActive(false);
                }
            }

            // FADE TIME READJUST HERE
            var duration = 0.3f;
            var startTime = Time.time;
            currentTime = startTime;
            var percent = (currentTime - startTime) / duration;
            // Alpha follows the time elapsed: 0.15 seconds into a fade-out gives a percent of 0.5
            // and an alpha of 0.5. The last frame inside the loop can stop just short of 1.
            while (currentTime <= startTime + duration)
            {
                percent = (currentTime - startTime) / duration;
                fadeImage.color = new Color(fadeImage.color.r, fadeImage.color.g, fadeImage.color.b,
                    fadeIn ? percent : 1f - percent);
                yield return null;
                currentTime = Time.time;
            }

            // Sets the exact end alpha, since the loop can finish just below it.
            fadeImage.color = new Color(fadeImage.color.r, fadeImage.color.g, fadeImage.color.b, fadeIn ? 1 : 0);
            transitioning = false;

            if (setPlayerMovementEnabledOnFinish && Avatar.player0 && Avatar.player0.movement)
            {
                Avatar.player0.movement.levelLoaded = true;
            }

            // destroyAfter takes priority, so disableAfter only applies when the object is kept.
            if (destroyAfter)
            {
                Destroy(gameObject);
            }
            else if (disableAfter)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
