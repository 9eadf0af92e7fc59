/*
 * Runs a one-shot fade through the inherited transition, then keeps this object until a loading
 * screen exists and destroys it; fading is true only while the transition itself runs.
 */
using System.Collections;
using UnityEngine;
using Dallalor.UI;

namespace Dallalor.UICore
{
    public class ScreenFade : UI_ScreenTransition
    {
        [HideInInspector] public bool fading = false;

        private void Awake()
        {
            Reset();
        }

        public void Fade()
        {
            Cursor.visible = false;
            fading = true;
            StartCoroutine(Wipe());
        }

        IEnumerator Wipe()
        {
            Reset();

            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            yield return StartCoroutine(FadeTransition(false, false));

            fading = false;

            yield return wait;

            // Polls once per frame; if no UI_LoadingScreen ever appears, this object is never
            // destroyed.
            while(FindObjectOfType<UI_LoadingScreen>() == null)
            {
                yield return wait;
            }

            yield return wait;

            Destroy(gameObject);
        }
    }
}
