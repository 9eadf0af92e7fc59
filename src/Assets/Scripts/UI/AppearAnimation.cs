/*
 * Pops a RectTransform in by scaling it along a curve, can shrink it back after a delay, and can
 * then hide it or fade its CanvasGroup. Show starts the forward pass and plays its sounds, Update
 * drives the timer each frame, and Reverse restarts the timer backwards. All three share time,
 * reverse and animating, so calling Show during a reverse simply restarts the forward pass from
 * zero.
 */
using UnityEngine;
using UnityEngine.UI;
using FMODUnity;
using Dallalor.Core;

namespace Dallalor.UICore
{
    public class AppearAnimation : MonoBehaviour
    {
        [SerializeField] private bool autoPlayOnVisible = false;
        [SerializeField] private AnimationCurve scaleCurve;
        [SerializeField] private RectTransform scaleObject;
        [SerializeField] private float duration = 0.2f;
        [SerializeField] private bool reverseAfterScale;
        [SerializeField] private float waitTime;

        private bool animating;
        private Coroutine reverseWait = null;

        private Vector3 startScale;
        float time = 0;
        bool reverse;
        [SerializeField]
        bool hideAfter;
        [SerializeField]
        bool fadeOut;
        [SerializeField] private CanvasGroup _canvasGroup;

        [Header("Audio")]
        [SerializeField]
        [EventRef]
        string appearAudioEvent;

        [SerializeField]
        [EventRef]
        string appearWorldAudioEvent;

        private void OnEnable()
        {
            if (autoPlayOnVisible)
            {
                Show();
            }
        }

        private void Update()
        {
            if (!animating) return;
            if (reverseWait != null) return;

            time += Time.deltaTime;

            // Once past duration the scale snaps to startScale, (1,1,1), whichever direction ran;
            // a finished reverse pass is only deactivated if hideAfter is set.
            if (time > duration)
            {
                //final state
                scaleObject.localScale = startScale;

                if (reverse && hideAfter && gameObject.activeInHierarchy)
                {
                    gameObject.SetActive(false);
                    animating = false;
                }
                else if(!reverse && reverseAfterScale && reverseWait == null)
                {
                    // Reverse is called by name, so renaming that method breaks this delayed call.
                    Invoke("Reverse", waitTime);
                }

                animating = false;

                return;
            }

            // Reverse samples the curve backwards: with duration 0.2 and time 0.05, the forward
            // pass evaluates 0.25 and the reverse pass 0.75.
            float evaluationTime = reverse ? 1 - time / duration : time / duration;

            scaleObject.localScale = startScale * scaleCurve.Evaluate(evaluationTime);

            // fadeOut needs _canvasGroup assigned, since this branch uses it without a check; the
            // same numbers give an alpha of 0.75.
            if(reverse && fadeOut) _canvasGroup.alpha = 1 - time / duration;
            else if (_canvasGroup) _canvasGroup.alpha = 1;
        }

        public void Reverse()
        {
            animating = true;
            reverse = true;
            time = 0;
        }

        public void Show()
        {            
            startScale = new Vector3(1, 1, 1);
            time = 0;
            reverse = false;

            scaleObject.localScale = startScale * scaleCurve.Evaluate(0);

            gameObject.SetActive(true);
            animating = true;

            if (!string.IsNullOrEmpty(appearAudioEvent)) Globals.audioManager.PlaySound(appearAudioEvent, transform.position, false);
            if (!string.IsNullOrEmpty(appearWorldAudioEvent)) Globals.audioManager.PlaySound(appearWorldAudioEvent, transform.position, false);
        }
    }
}
