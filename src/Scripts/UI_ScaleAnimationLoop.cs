/*
 * Loops a UI element's size by multiplying the size it had at Awake by scaleCurve evaluated at a
 * time that runs from 0 to loopTime and then restarts. When time reaches loopTime it is reset to 0
 * rather than wrapped, so with loopTime 1 a step from 0.98 to 1.03 lands on 0.
 */
using UnityEngine;

namespace Dallalor.UI
{
    public class UI_ScaleAnimationLoop : MonoBehaviour
    {
        private RectTransform rect;
        private Vector2 startSize;
        [SerializeField] private AnimationCurve scaleCurve;
        [SerializeField] private float loopTime = 1f;
        private float t;
        
        private void Awake()
        {
            rect = GetComponent<RectTransform>();
            startSize = rect.sizeDelta;
        }

        private void Update()
        {
            t += Time.deltaTime;
            if (t >= loopTime)
                t = 0;

            rect.sizeDelta = startSize * scaleCurve.Evaluate(t);
        }
    }
}
