/*
 * Shows a cash change as a counter that runs up from the old balance. Show takes an amount that
 * has already been added to player0's cash, works out the old balance and restarts the counting
 * coroutine on player0. The counter runs for about one second, ends on the real balance and hides
 * itself 0.3 seconds later.
 */
using System.Collections;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace Dallalor.Player
{
    public class UI_CashNotification : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI amountText;

        private Coroutine countingRoutine;

        void Awake()
        {
            gameObject.SetActive(false);
        }

        public void Show(int amount)
        {
            int currentCash = Avatar.player0.inventory.GetCash();
            // The amount is assumed to be in the balance already. Example: cash 150 after adding
            // 50 gives a start value of 100.
            var previous = currentCash - amount;
            gameObject.SetActive(true);
            if (countingRoutine != null)
            {
                Avatar.player0.StopCoroutine(countingRoutine);
            }
            // Run on player0, so the handle can be stopped there when Show is called again.
            countingRoutine = Avatar.player0.StartCoroutine(Count(previous, amount));
        }

        private IEnumerator Count(int previous, int amount)
        {
            gameObject.SetActive(true);
            amountText.text = previous.ToString(CultureInfo.InvariantCulture);
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            float t = 0;
            while (t < 1)
            {
                // Counts up with t in seconds. Example: a start of 100 and an amount of 50 show
                // 125 at t = 0.5.
                amountText.text = (previous + Mathf.CeilToInt(t * amount)).ToString(CultureInfo.InvariantCulture);
                t += Time.deltaTime;
                yield return wait;
            }

            // Ends on the actual balance, which differs from the last counted value if cash
            // changed while counting.
            amountText.text = Avatar.player0.inventory.GetCash().ToString(CultureInfo.InvariantCulture);
            yield return new WaitForSeconds(0.3f);
            countingRoutine = null;

            if (gameObject)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
