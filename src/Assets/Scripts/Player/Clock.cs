/*
 * Shows the world time as text and as analog hands, refreshed once a second by a coroutine that
 * OnEnable starts and OnDisable stops; OnEnable stops any earlier routine first, so only one runs
 * at a time.
 */
using System.Collections;
using Dallalor.Core;
using TMPro;
using UnityEngine;

namespace Dallalor.Player
{
    public class Clock : MonoBehaviour
    {
        [SerializeField]
        private WorldTime worldTime;
        [SerializeField]
        private TextMeshProUGUI dayText;
        [SerializeField]
        private TextMeshProUGUI dateText;
        [SerializeField]
        private TextMeshProUGUI timeText;

        [SerializeField]
        private RectTransform hourHand;
        [SerializeField]
        private RectTransform minuteHand;

        private Coroutine updateRoutine;

        private void OnEnable()
        {
            if (updateRoutine != null)
            {
                StopCoroutine(updateRoutine);
            }

            updateRoutine = StartCoroutine(UpdateClock());
        }

        private IEnumerator UpdateClock()
        {
            WaitForSeconds wait = new WaitForSeconds(1);
            while (true)
            {
                timeText.text = worldTime.GetTime();
                dayText.text = worldTime.GetDayOfWeek();
                dateText.text = worldTime.GetDate();
                // Hour 3 gives 3 / 12 * -360 = -90 degrees, and negative z turns the hand
                // clockwise; hour 15 gives -450, which is the same angle as 3.
                hourHand.localEulerAngles = new Vector3(0, 0, (worldTime.GetHour() / 12f) * -360);
                // The minute hand moves in ten-minute steps: minute 37 floors to 30, giving 30 /
                // 60 * -360 = -180 degrees.
                minuteHand.localEulerAngles = new Vector3(0, 0, (Mathf.FloorToInt(worldTime.GetMinute() / 10) * 10 / 60f) * -360);
                yield return wait;
            }

        }

        private void OnDisable()
        {
            if (updateRoutine != null)
            {
                StopCoroutine(updateRoutine);
            }

            updateRoutine = null;
        }
    }
}
