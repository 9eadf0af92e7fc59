/*
 * Timed collecting challenge: catch a set number of fish, insects or one specific item before a
 * deadline. Generate picks the target and amount and computes the deadline; Init creates the
 * persistent UI in its info mode, and Commence records startTime and switches the UI to active
 * mode. Caught counts matching catches, UpdateUI draws progress and the countdown, and
 * CheckCompleted ends the challenge on success or timeout. Pause records a time, and the next
 * UpdateUI moves startTime forward by the paused span so it is not counted.
 */
using UnityEngine;
using System.Linq;
using TMPro;
using System;
using Dallalor.UI;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.World;
using Dallalor.Fishing;
using UnityEngine.UI;

namespace Dallalor.Collecting
{
    [CreateAssetMenu(fileName = "TimerChallenge", menuName = "Lansanor/Collecting/Timer Challenge")]
    public class CollectingChallengeTimer : CollectingChallenge
    {
        [Header("Timer")]
        public int deadlineSeconds;

        /// <summary>
        /// Time.time when Commence ran, moved forward by pauses; all remaining-time maths subtracts
        /// it from Time.time.
        /// </summary>
        private float startTime;

        [SerializeField]
        private GameObject uiTemplate;

        private UI_ChallengeSeconds _ui;

        [SerializeField]
        private GameObject completedAnimationPrefab;

        [SerializeField]
        private GameObject failedAnimationPrefab;

        public override void UpdateUI()
        {
            if (!_ui || !_ui.gameObject.activeInHierarchy)
                return;

            // Keeps the challenge canvas shown only while the player's HUD is active.
            if (!Avatar.player0.hud.hudActive && _ui.canvas.enabled)
                _ui.canvas.enabled = false;
            if (Avatar.player0.hud.hudActive && !_ui.canvas.enabled)
                _ui.canvas.enabled = true;

			if (paused)
			{
				// Example: paused at 100 s and resumed at 130 s shifts startTime by 30 s. The
				// resume happens here, so it waits until the UI is active again.
				var pauseDelta = Time.time - pausedTime;
				startTime += pauseDelta;
				paused = false;
			}

			if (active)
			{
				_ui.progressText.text = amountCaught.ToString() + " / " + toCatch.amount.ToString();

                // Example: a 180 s deadline with 61.7 s elapsed floors to 61 and leaves 119 s,
                // shown as 01:59.
                var secondsRemaining = deadlineSeconds - Mathf.FloorToInt(Time.time - startTime);
                var timeSpan = TimeSpan.FromSeconds(secondsRemaining);
                _ui.timerText.text = timeSpan.ToString(@"mm\:ss");
                // The colour change is not undone in this method, so the timer keeps that colour
                // from the last ten seconds on.
                if (secondsRemaining <= 10)
                    _ui.timerText.color = _ui.timeCloseOverColor;
			}
			else
			{
				// Before Commence, the UI shows zero progress and the full deadline.
				_ui.progressText.text = "0";
				_ui.timerText.text = TimeSpan.FromSeconds(deadlineSeconds).ToString(@"mm\:ss");
			}
        }

		private bool paused;
		private float pausedTime;

		public override void Pause()
		{
			// Repeated Pause calls keep the first pause time until UpdateUI resumes.
			if (paused)
				return;
			
			paused = true;
			pausedTime = Time.time;
		}

        public override void Init()
        {
            base.Init();

            amountCaught = 0;

            _ui = Instantiate(uiTemplate).GetComponent<UI_ChallengeSeconds>();
            // Kept across scene loads; CheckCompleted destroys it on success and only hides it on
            // timeout.
            DontDestroyOnLoad(_ui.gameObject);
            _ui.SetupUI(this);
            _ui.activeUI.SetActive(false);
            _ui.infoUI.SetActive(true);
        }

		public override void Caught(GameObject caught)
		{
			//Don't count boobies
			if (boobyPrizes && boobyPrizes.Contains(caught))
				return;

			// Booby prizes are filtered out before base.Caught sees them.
			base.Caught(caught);

            // With no specific item, any fish or insect matching collectType counts; otherwise
            // only a catch equal to toCatch.item counts.
            if (toCatch.item == null)
            {
                if (collectType == Item.Type.Fish && caught.GetComponent<FishVariant>())
                    amountCaught++;
                if (collectType == Item.Type.Insect && caught.GetComponent<Insect>())
                    amountCaught++;
            }
            else if (caught == toCatch.item)
			{
				amountCaught++;
			}
		}

        public override void Commence()
        {
            startTime = Time.time;
            active = true;

            _ui.gameObject.SetActive(true);
            _ui.activeUI.SetActive(true);
            _ui.infoUI.SetActive(false);
        }

        public override void Reset()
        {
			base.Reset();
			active = false;
			amountCaught = 0;
        }

        public override bool CheckCompleted()
        {
            // Success is checked before the deadline, so reaching the amount as time runs out
            // still counts as a win.
            succeeded = amountCaught >= toCatch.amount;

            if (succeeded)
            {
                Destroy(Instantiate(completedAnimationPrefab), 2);
                Destroy(_ui.gameObject);
                active = false;
                return true;
            }

            // Same remaining-seconds formula as UpdateUI; zero or below means time is up.
            var timeIsUp = deadlineSeconds - Mathf.FloorToInt(Time.time - startTime) <= 0;

            if (timeIsUp)
            {
                Destroy(Instantiate(failedAnimationPrefab), 2);
                _ui.gameObject.SetActive(false);
                active = false;
                return true;
            }

            return false;
        }

        public override void Generate(CollectionSave collectionData)
        {
            var weather = FindObjectOfType<Weather>();
            var timeMultiplier = 1f;
            var extraSeconds = 0;

            if (collectType == Item.Type.Fish)
            {
                // Only fish whose spawn criteria pass for the current world time and weather are
                // candidates; with none, toCatch.item stays as it was.
                var possibleFish = collectionData.allFish.items.Where(f => f.GetComponent<FishVariant>().spawnCriteria.Check(collectionData.worldTime, weather, f.GetComponent<FishVariant>())).ToList();
                if (possibleFish.Any())
                {
                    toCatch.item = possibleFish[UnityEngine.Random.Range(0, possibleFish.Count)];

                    var fish = toCatch.item.GetComponent<FishVariant>();
                    var catchProbability = fish.GetCatchProbability(null);

                    // A fish with under 0.5 catch probability gets 1.75 times as long.
                    if (catchProbability < 0.5f)
                        timeMultiplier = 1.75f;

                    // If no FishingArea in the scene matches the fish's location type, 60 extra
                    // seconds are added.
                    if (FindObjectsOfType<FishingArea>().Count(a => fish.spawnCriteria.location == a.locationType) == 0)
                        extraSeconds = 60;
                }
            }

            // Random.Range with ints excludes the upper bound, so any entry of catchAmounts can be
            // chosen.
            toCatch.amount = catchAmounts[UnityEngine.Random.Range(0, catchAmounts.Count)];

            // Rounds up to whole minutes: perItemTime 45, multiplier 1.75 and amount 3 give 236.25
            // s, 3.94 min, rounded to 4 min, so 240 s plus extraSeconds.
            deadlineSeconds = Mathf.CeilToInt(perItemTime * timeMultiplier * toCatch.amount / 60f) * 60 + extraSeconds;
        }

        public override bool IsLastMinute()
        {
            // True when fewer than 60 whole seconds remain, using the same elapsed-time flooring
            // as the countdown.
            return deadlineSeconds - Mathf.FloorToInt(Time.time - startTime) < 60;
        }
    }
}
