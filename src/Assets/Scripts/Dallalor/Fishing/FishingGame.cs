/*
 * Runs a reeling minigame for a hooked fish, driven by the reel button and a horizontal axis.
 * StartGame seeds the per-game state from the rod and the fish's stats, and Update then moves
 * progress and stress every frame. ResistRoutine runs each fish resist phase by setting
 * resistDirection and resistStrength, which Update reads. ShowTreasure can offer a prize chosen by
 * ConfigurePrize, and that prize is only granted if WinGame runs. WinGame and LoseGame both finish
 * through End, which stops audio and destroys this object, so StartGame must run first and each
 * game ends exactly once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Rewired;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Fishing
{
    /// <summary>
    /// Expects an InputReceiver on the same GameObject, since StartGame reads the avatar from it,
    /// and lives for one game only because End destroys it.
    /// </summary>
    public class FishingGame : MonoBehaviour
    {
        [SerializeField] private StringValue fishingStat;
        [SerializeField] private SettingsList progressTracker;
        
        [Header("UI")]
        [SerializeField] private GameObject ui;
        [SerializeField] private Image progressBar;
        [SerializeField] private List<Image> rodStressIndicators;
        [SerializeField] private GameObject leftArrowIndicator;
        [SerializeField] private GameObject rightArrowIndicator;
        [SerializeField] private Color stressHighColor;
        [SerializeField] private Color stressMediumColor;
        [SerializeField] private Color stressLowColor;
        [SerializeField] private GameObject stressWarningIcon;
        /// <summary>
        /// Stress thresholds on the 0..1 scale: x switches indicators to the medium colour, y to
        /// the high colour, and z shows the warning icon and allows the warning sound.
        /// </summary>
        [SerializeField] private Vector3 stressWarningIntervals;
        /// <summary>
        /// Minimum number of seconds between repeated warning sounds while stress stays at or above
        /// stressWarningIntervals.z.
        /// </summary>
        [SerializeField] private float warningSignalCooldown = 3f;
        [SerializeField] private Sprite fishSpriteRight;
        [SerializeField] private Sprite fishSpriteLeft;
        [SerializeField] private RectTransform fishIcon;
        [SerializeField] private RectTransform fishIconContainer;
        [SerializeField] private Image treasureTimer;
        [SerializeField] private GameObject treasurePopup;
        [SerializeField] private GameObject treasurePrompt;
        [SerializeField] private RectTransform mainPanel;
        [SerializeField] private AnimationCurve stressShakeIntensityCurve;
        [SerializeField] private AnimationCurve stressShakeCurveX;
        [SerializeField] private AnimationCurve stressShakeCurveY;
        [SerializeField] private float stressShakeSpeed;
        [SerializeField] private float stressShakeOffsetAmount;
        [SerializeField] private float arrowFlashSpeed;
        [SerializeField] private FishGameStats tutorialGameStats;

        [Header("Prizes")]
        [SerializeField] private ItemListWeighted prizes;
        /// <summary>
        /// cashChance, baitChance and prizeChance are relative weights that ConfigurePrize sums, so
        /// with the defaults of 0.5 each, every outcome gets one third.
        /// </summary>
        [SerializeField] private float cashChance = 0.5f;
        [SerializeField] private GameObject containerBoxPrefab;
        [SerializeField] private GameObject moneyBagPrize;
        /// <summary>
        /// Count of the equipped bait handed out when the treasure roll lands on bait.
        /// </summary>
        [SerializeField] private int prizeBaitAmount = 10;
        [SerializeField] private float baitChance = 0.5f;
        [SerializeField] private float prizeChance = 0.5f;
        /// <summary>
        /// Key of the claimed treasure ("cash", "bait" or "prize"), written by ConfigurePrize and
        /// read by WinGame; empty means nothing was claimed.
        /// </summary>
        private string prizeObtained = "";
        
        [Header("Audio")]
        [SerializeField, EventRef] string reelingAudioEvent;
        [SerializeField, EventRef] string pullAudioEvent;
        [SerializeField, EventRef] string stressAudioEvent;
        [SerializeField, EventRef] string snapAudioEvent;
        [SerializeField, EventRef] string warningUIAudioEvent;
        [SerializeField, EventRef] string transitionAudioEvent;
        [SerializeField, EventRef] string fishFlapAudioEvent;
        private float timeSinceWarningSignal = 0f;
        /// <summary>
        /// Audio instances are kept in fields so End can stop and release every one of them,
        /// whichever state the game ends in.
        /// </summary>
        private EventInstance reelingEvent;
        private EventInstance resistEvent;
        private EventInstance stressEvent;
        private EventInstance fishFlapEvent;
        
        private Avatar _avatar;
        private Rewired.Player _rewiredPlayer;

        private float gameTime;
        private FishingRod rod;
        private Fish caughtFish;
        private FishGameStats _gameStats;

        private float progress;
        private float stress;
        private bool gameActive;
        private float timeSinceResist;
        /// <summary>
        /// 0 while the fish is calm, -1 or 1 during a resist; the player counters by pushing the
        /// axis the opposite way.
        /// </summary>
        private int resistDirection;
        /// <summary>
        /// Ramps from 0 to 1 over the first half second of a resist and scales the extra stress
        /// gained while reeling against it.
        /// </summary>
        private float resistStrength;
        /// <summary>
        /// Both timings are rolled from the game stats' ranges at start and re-rolled at the end of
        /// every resist.
        /// </summary>
        private float nextResistAfterSeconds;
        private float nextResistDuration;

        /// <summary>
        /// treasureGame is decided once per game; treasureTime is the gameTime at which the popup
        /// opens, and shownTreasure keeps it to one showing.
        /// </summary>
        private bool treasureGame;
        private float treasureTime;
        private bool shownTreasure;
        /// <summary>
        /// Object handed out for the bait or prize outcomes; cash uses moneyBagPrize instead.
        /// </summary>
        private GameObject prize;
        /// <summary>
        /// Held so End can stop a resist that is still running when the game finishes.
        /// </summary>
        private Coroutine resistRoutine;

        /// <summary>
        /// Hides every part of the UI so nothing shows until StartGame turns the panel on.
        /// </summary>
        private void Awake()
        {
            leftArrowIndicator.SetActive(false);
            rightArrowIndicator.SetActive(false);
            treasurePrompt.SetActive(false);
            stressWarningIcon.SetActive(false);
            ui.SetActive(false);
        }

        /// <summary>
        /// Resets all per-game state and starts audio and the two visual coroutines; Update does
        /// nothing until gameActive is set here.
        /// </summary>
        public void StartGame(Fish fish, FishingRod rod)
        {
            _avatar = GetComponent<InputReceiver>().avatar;
            _avatar.hud.SetActive(false);
            _avatar.animator.SetBool("fishing_reeling", false);

            _rewiredPlayer = _avatar.rewiredPlayer;

            progress = 0;
            stress = 0;
            timeSinceResist = 0;
            fishIcon.anchoredPosition = Vector2.zero;
            ui.SetActive(true);
            caughtFish = fish;
            this.rod = rod;
            // A player whose "fish_caught" stat is still 0 gets tutorialGameStats instead of the
            // fish's own stats.
            _gameStats = GameStats.GetStat("fish_caught").value == 0 ? tutorialGameStats : caughtFish.fish.gameStats;

            gameTime = 0;
            treasurePopup.SetActive(false);
            shownTreasure = false;
            // Random.Range on floats returns a value in [0, 1], so a chanceOfTreasure of 0.3 gives
            // about a 30% treasure game.
            treasureGame = Random.Range(0, 1f) <= _gameStats.chanceOfTreasure;
            if (treasureGame) treasureTime = Random.Range(_gameStats.treasureAppearTimeRange.x, _gameStats.treasureAppearTimeRange.y);

            // Progress actually starts at the rod's startProgress, so starting below 1 and above 0
            // avoids an instant win or loss.
            progress = this.rod.startProgress;
            nextResistAfterSeconds = Random.Range(_gameStats.resistIntervalRange.x, _gameStats.resistIntervalRange.y);
            nextResistDuration = Random.Range(_gameStats.resistDurationRange.x, _gameStats.resistDurationRange.y);
            gameActive = true;
            
            // Indicators are reset to the low colour because the material tint may carry over from
            // an earlier game.
            foreach (var indicator in rodStressIndicators)
            {
                indicator.material.SetColor("_Tint", stressLowColor);
            }

            // The stress loop plays for the whole game; Update feeds it the current stress and End
            // stops it.
            stressEvent = Globals.audioManager.PlayAudioAtLocation(stressAudioEvent, rod.transform.position);
            stressEvent.setParameterByName("Fishing_Line_Stress_Amount", 0f);
            
            Globals.audioManager.PlayAudioAtLocation(transitionAudioEvent, _avatar.transform.position);
            fishFlapEvent = Globals.audioManager.PlayAudioAtLocation(fishFlapAudioEvent, fish.transform.position);

            // StressShaker exits once gameActive goes false, while FlashArrows loops until Destroy
            // removes this object.
            StartCoroutine(StressShaker());
            StartCoroutine(FlashArrows());
        }

        private void Update()
        {
            if (!gameActive) return;
            
            gameTime += Time.deltaTime;

            // Starts the reel sound on press only if it is not already playing, so fast repeated
            // presses do not stack instances.
            if (_rewiredPlayer.GetButtonDown("fishing reel") && !string.IsNullOrEmpty(reelingAudioEvent) && !Globals.audioManager.IsPlaying(reelingEvent)) 
                reelingEvent = Globals.audioManager.PlayAudioAtLocation(reelingAudioEvent, rod.transform.position);
            if (_rewiredPlayer.GetButtonUp("fishing reel") && Globals.audioManager.IsPlaying(reelingEvent))
            {
                reelingEvent.stop(STOP_MODE.ALLOWFADEOUT);
                reelingEvent.release();
            }

            var pulling = _rewiredPlayer.GetButton("fishing reel");
            var axis = _rewiredPlayer.GetAxis("fishing horizontal");
            var resisting = resistDirection != 0;

            // Progress drains at full rate only when the player neither reels nor faces a resist.
            // During a resist it drains at the rod's resist multiplier unless the axis points
            // against the fish; reeling with no resist leaves the multiplier at 0.
            float decreaseProgressMultiplier = 0f;
            if (!pulling && !resisting) decreaseProgressMultiplier = 1;
            if ((resistDirection < 0 && axis <= 0) || (resistDirection > 0 && axis >= 0)) decreaseProgressMultiplier = rod.progressDecreaseResistMulitplier;
            
            // With progressDecreaseRate 0.2, multiplier 1 and a 0.02 s frame, progress drops by
            // 0.004 that frame.
            progress = Mathf.Clamp01(progress - rod.progressDecreaseRate * Time.deltaTime * decreaseProgressMultiplier);
            
            // Letting go of the reel button is the only way stress drains.
            if (!pulling)
            {
                stress = Mathf.Clamp01(stress - rod.stressDecreaseRate * Time.deltaTime);
                _avatar.animator.SetBool("fishing_reeling", false);
            }
            
            if (pulling)
            {
                _avatar.animator.SetBool("fishing_reeling", true);
            
                // During a resist, stress climbs by (1 - rodStrength) * fishStressMultiplier *
                // resistStrength per second, so rodStrength 0.6, multiplier 2 and full strength
                // fills stress in 1.25 s. Progress only gains if the axis counters the fish.
                if (resisting)
                {
                    stress = Mathf.Clamp01(stress + (1.0f - rod.rodStrength) * Time.deltaTime * _gameStats.fishStressMultiplier * resistStrength);
                    if (resistDirection > 0 && axis < 0 || resistDirection < 0 && axis > 0) progress = Mathf.Clamp01(progress + rod.reelPower * Time.deltaTime * rod.resistPullPowerMultiplier);
                }
                else
                {
                    // Plain reeling with no resist: stress rises by 1 - rodStrength and progress
                    // by reelPower, per second.
                    stress = Mathf.Clamp01(stress + (1.0f - rod.rodStrength) * Time.deltaTime);
                    progress = Mathf.Clamp01(progress + rod.reelPower * Time.deltaTime);
                }
            }
            else if (resistDirection > 0 && axis < 0|| resistDirection < 0 && axis > 0)
            {
                progress = Mathf.Clamp01(progress + rod.reelPower * Time.deltaTime * rod.resistDirectionPowerMultiplier);
            }

            // The countdown to the next resist only runs while the fish is calm; ResistRoutine
            // zeroes it when it starts.
            if (!resisting)
            {
                timeSinceResist += Time.deltaTime;
                if (timeSinceResist >= nextResistAfterSeconds)
                {
                    // Values of 50 and up give -1, so each direction comes up about half the time.
                    int direction = Random.Range(0f, 100f) >= 50f ? -1 : 1;
                    resistDirection = direction;
                    // resistDirection is set before the routine starts, so the next Update already
                    // treats the fish as resisting.
                    resistRoutine = StartCoroutine(ResistRoutine());
                }
            }

            timeSinceWarningSignal += Time.deltaTime;
            progressBar.fillAmount = progress;
            // While stress stays high the warning sound repeats at most once every
            // warningSignalCooldown seconds.
            if (stress >= stressWarningIntervals.z && timeSinceWarningSignal > warningSignalCooldown)
            {
                Globals.audioManager.PlaySound(warningUIAudioEvent, _avatar.transform.position, false);
                timeSinceWarningSignal = 0f;
            }

            stressWarningIcon.SetActive(stress >= stressWarningIntervals.z);
            stressEvent.setParameterByName("Fishing_Line_Stress_Amount", Mathf.Clamp01(stress));

            foreach (var indicator in rodStressIndicators)
            {
                // With intervals (0.4, 0.7, 0.85), stress 0.5 tints medium, 0.75 tints high, and
                // 0.9 also shows the warning icon.
                indicator.material.SetColor("_Tint", stress >= stressWarningIntervals.y ? stressHighColor : stress >= stressWarningIntervals.x ? stressMediumColor : stressLowColor);
            }
            
            // The treasure window opens once, the first frame gameTime passes the rolled
            // treasureTime.
            if (treasureGame && !shownTreasure && gameTime >= treasureTime)
            {
                shownTreasure = true;
                StartCoroutine(ShowTreasure());
            }
            
            // Winning needs progress to reach 1; losing comes from stress saturating or progress
            // draining to exactly 0, which Clamp01 allows.
            if (progress >= 1) WinGame();
            if (stress >= 1 || progress == 0) LoseGame();
        }

        /// <summary>
        /// Three phases: a 0.5 s ramp of the fish icon out to the edge, a hold of
        /// nextResistDuration where the player drags it back, and a 0.3 s return to centre.
        /// </summary>
        private IEnumerator ResistRoutine()
        {
            resistStrength = 0;
            timeSinceResist = 0;
            // The arrow opposite the fish's direction lights up, showing which way to push.
            leftArrowIndicator.SetActive(resistDirection > 0);
            rightArrowIndicator.SetActive(resistDirection < 0);
            
            if (!Globals.audioManager.IsPlaying(resistEvent)) 
                resistEvent = Globals.audioManager.PlayAudioAtLocation(pullAudioEvent, rod.transform.position);
            var resistAudioPlaying = true;

            fishIcon.GetComponent<Image>().sprite = resistDirection < 0 ? fishSpriteLeft : fishSpriteRight;
            // Half the container width, so the icon moves from the centre to one edge.
            var fishContainerWidth = fishIconContainer.sizeDelta.x / 2;
            
            var wait = new WaitForEndOfFrame();
            float t = 0;
            // Each frame places the icon using last frame's strength before updating it, so
            // strength follows t / 0.5 from 0 to 1.
            while (t < 0.5f)
            {
                fishIcon.anchoredPosition = new Vector2(fishContainerWidth * resistStrength * resistDirection, 0);
                resistStrength = t / 0.5f;
                t += Time.deltaTime;
                yield return wait;
            }
            // Snaps to full strength and the edge, since the loop ends on a frame whose t may be
            // anywhere past 0.5.
            resistStrength = 1;
            fishIcon.anchoredPosition = new Vector2(fishContainerWidth * resistDirection, 0);
            
            t = 0;
            // pullingProgress (0..1) tracks how far the player has dragged the icon back.
            // Countering adds |axis| scaled by t / nextResistDuration, so it works weakly early in
            // the hold and more strongly near its end; not countering drains it at
            // pullingProgressSpeed.
            float pullingProgress = 0f;
            while (t < nextResistDuration)
            {
                var axis = _rewiredPlayer.GetAxis("fishing horizontal");
                if (resistDirection > 0 && axis < 0 || resistDirection < 0 && axis > 0) pullingProgress = Mathf.Clamp01(pullingProgress + Mathf.Abs(axis) * Time.deltaTime * rod.pullingProgressSpeed * t / nextResistDuration);
                else pullingProgress = Mathf.Max(0, pullingProgress - Time.deltaTime * rod.pullingProgressSpeed);

                // This reduces to width * direction * (1 - pullingProgress): with width 100,
                // direction 1 and pullingProgress 0.25, the icon sits at x = 75.
                fishIcon.anchoredPosition = new Vector2(fishContainerWidth * resistDirection - fishContainerWidth * -(pullingProgress * -resistDirection), 0);

                // The pull sound stops once the icon is fully dragged back and starts again if it
                // slips off full.
                if (pullingProgress < 1 && !resistAudioPlaying)
                {
                    if (!Globals.audioManager.IsPlaying(resistEvent)) resistEvent = Globals.audioManager.PlayAudioAtLocation(pullAudioEvent, rod.transform.position);
                    resistAudioPlaying = true;
                }

                if (pullingProgress >= 1)
                {
                    resistEvent.stop(STOP_MODE.ALLOWFADEOUT);
                    resistEvent.release();
                    resistAudioPlaying = false;
                }
                
                t += Time.deltaTime;
                yield return wait;
            }
            resistEvent.stop(STOP_MODE.ALLOWFADEOUT);
            resistEvent.release();
            resistAudioPlaying = false;
            _avatar.GetComponent<FaceAnimation>().SetEmotion("normal");
            
            // Next interval and duration are rolled here, so every resist can differ in spacing
            // and length.
            nextResistAfterSeconds = Random.Range(_gameStats.resistIntervalRange.x, _gameStats.resistIntervalRange.y);
            nextResistDuration = Random.Range(_gameStats.resistDurationRange.x, _gameStats.resistDurationRange.y);
            leftArrowIndicator.SetActive(false);
            rightArrowIndicator.SetActive(false);

            // Clearing resistDirection lets Update count toward the next resist while the icon is
            // still sliding home.
            resistDirection = 0;
            timeSinceResist = 0f;
            resistStrength = 0;
            var lastAnchored = fishIcon.anchoredPosition.x;
            t = 0;
            while (t < 0.3f)
            {
                fishIcon.anchoredPosition = new Vector2(Mathf.Lerp(lastAnchored, 0, t / 0.3f), 0);
                t += Time.deltaTime;
                yield return wait;
            }
            fishIcon.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Opens the treasure popup for treasureVisibleTime seconds, with its timer fill running
        /// from 1 down to 0; pressing the treasure button picks a prize and closes the popup at
        /// once.
        /// </summary>
        private IEnumerator ShowTreasure()
        {
            treasurePopup.SetActive(true);
            treasurePrompt.SetActive(true);
            
            var wait = new WaitForEndOfFrame();
            float t = 0;
            while (t < _gameStats.treasureVisibleTime)
            {
                treasureTimer.fillAmount = 1 - t / _gameStats.treasureVisibleTime;
                if (_rewiredPlayer.GetButtonDown("fishing treasure"))
                {
                    ConfigurePrize();
                    break;
                }
                
                t += Time.deltaTime;
                yield return wait;
            }
            
            treasurePopup.SetActive(false);
            treasurePrompt.SetActive(false);
        }

        /// <summary>
        /// Weighted pick: pick is drawn over the summed weights and walked through the shuffled
        /// list, subtracting each weight it passes. With weights 0.5 each and order bait, cash,
        /// prize, a pick of 0.7 passes bait and lands on cash.
        /// </summary>
        public void ConfigurePrize()
        {
            float prizeChanceTotal = cashChance + baitChance + prizeChance;
            float pick = Random.Range(0, prizeChanceTotal);
            var prizeChances = new List<StringFloat>
            {
                new StringFloat("cash", cashChance),
                new StringFloat("bait", baitChance),
                new StringFloat("prize", prizeChance)
            };
            prizeChances.Shuffle();
            for (int i = 0; i < prizeChances.Count; i++)
            {
                if (pick < prizeChances[i].value)
                {
                    prizeObtained = prizeChances[i].key;
                    break;
                }
                pick -= prizeChances[i].value;
            }

            // A bait result needs equipped bait to copy; with none equipped it becomes cash.
            if (prizeObtained == "bait")
            {
                if (rod.equippedBait) {
                    prize = rod.equippedBait.gameObject;
                }
                else {
                    prizeObtained = "cash";
                }
            }
            if (prizeObtained == "prize")
            {
                prize = prizes.GetRandom();
            }
        }
        /// <summary>
        /// Records the catch stat and the fish's guid, spawns a crate holding any claimed treasure
        /// near the avatar, then catches the fish and ends the game.
        /// </summary>
        private void WinGame()
        {
            GameStats.IncrementStat(fishingStat.value, 1);
            progressTracker.Set(caughtFish.fish.GetComponent<Item>().guid, "true");
            _avatar.TriggerReaction(Emotion.impressed);

            if(prizeObtained != "")
            {
                ObjectAmount oa = null;
                switch (prizeObtained)
                {
                    case "cash":
                        oa = new ObjectAmount(moneyBagPrize, 1);
                        break;
                    case "bait":
                        oa = new ObjectAmount(prize, prizeBaitAmount);
                        break;
                    case "prize":
                        oa = new ObjectAmount(prize, 1);
                        break;
                }

                if (oa != null)
                {
                    var containerBox = Instantiate(containerBoxPrefab).GetComponent<ContainerBox>();
                    containerBox.Init(oa);
                    
                    // Up to 20 tries at an offset of 1 or 2 units on x and z, since the int
                    // overload of Random.Range excludes its maximum. Each try is snapped to the
                    // NavMesh within 2 units and kept once the snapped point is more than 1 unit
                    // from the avatar; if every try fails, the crate uses the unsnapped offset
                    // rolled by the final increment.
                    var cratePosition = _avatar.transform.position + new Vector3(Random.Range(1, 3), 0, Random.Range(1, 3));
                    for (int i = 0; i < 20; i++, cratePosition = _avatar.transform.position + new Vector3(Random.Range(1, 3), 0, Random.Range(1, 3)))
                    {
                        if (NavMesh.SamplePosition(cratePosition, out var hit, 2f, NavMesh.AllAreas))
                        {
                            cratePosition = hit.position;
                            if (Vector3.Distance(cratePosition, _avatar.transform.position) > 1) break;
                        }
                    }
                    
                    containerBox.transform.position = cratePosition;
                }
            }

            caughtFish.Catch(true);
            End(true);
            gameActive = false;
        }

        /// <summary>
        /// gameActive is cleared first so no further Update or shaker frame acts on a finished
        /// game; snapped is false only for a cancel, which skips the snap sound.
        /// </summary>
        private void LoseGame(bool snapped = true)
        {
            gameActive = false;
            caughtFish.Catch(false);
            if (snapped)
            {
                Globals.audioManager.PlaySound(snapAudioEvent, rod.transform.position, false);
            }
            End(false);
            rod.Pull();
            rod.Fail();
        }
        

        /// <summary>
        /// Stops any running resist and every audio instance, plays the transition sound and hides
        /// the UI. Only on a loss are the camera, HUD and interaction handed back to the avatar
        /// here. The 0.1 s delayed Destroy also ends FlashArrows.
        /// </summary>
        private void End(bool win)
        {
            if (resistRoutine != null) StopCoroutine(resistRoutine);
            
            reelingEvent.stop(STOP_MODE.ALLOWFADEOUT);
            reelingEvent.release();
            
            resistEvent.stop(STOP_MODE.ALLOWFADEOUT);
            resistEvent.release();
            
            stressEvent.stop(STOP_MODE.ALLOWFADEOUT);
            stressEvent.release();
            
            fishFlapEvent.stop(STOP_MODE.ALLOWFADEOUT);
            fishFlapEvent.release();
            
            Globals.audioManager.PlayAudioAtLocation(transitionAudioEvent, _avatar.transform.position);
            ui.SetActive(false);
            GameCameraFollow gameCameraFollow = FindObjectOfType<GameCameraFollow>();
            if (!win) {
                gameCameraFollow.followTransform = _avatar.transform;
                gameCameraFollow.ReturnCamera(1f);
                _avatar.hud.SetActive(true);
                _avatar.StopInteraction(gameObject);
                FindObjectOfType<GameHUD>().SetActive(true);
            }
            rod.GameFinished();
            _avatar.GetComponent<FaceAnimation>().SetEmotion("normal");
            Destroy(gameObject, 0.1f);
        }

        /// <summary>
        /// Cancelling counts as a loss without the snap sound.
        /// </summary>
        public void CancelPressed()
        {
            LoseGame(false);
        }

        /// <summary>
        /// Shakes the main panel with an intensity read from stress; both axes use the same
        /// multiplier and differ only through their own offset curves. t walks along the curves at
        /// stressShakeSpeed and is set back to 0 when it comes within 0.05 of 1.
        /// </summary>
        private IEnumerator StressShaker()
        {
            var startPos = mainPanel.anchoredPosition;
            var pos = startPos;
            var wait = new WaitForEndOfFrame();
            float t = 0;

            while (gameActive)
            {
                var multiplierX = stressShakeIntensityCurve.Evaluate(stress);
                var multiplierY = stressShakeIntensityCurve.Evaluate(stress);

                if (multiplierX > 0 || multiplierY > 0)
                {
                    var offset = new Vector3(stressShakeCurveX.Evaluate(t) * multiplierX * stressShakeOffsetAmount, stressShakeCurveY.Evaluate(t) * multiplierY * stressShakeOffsetAmount);
                    pos = startPos + new Vector2(offset.x, offset.y);
                    mainPanel.anchoredPosition = pos;
                }
                else
                {
                    mainPanel.anchoredPosition = startPos;
                }
                
                t += Time.deltaTime * stressShakeSpeed;
                if (Math.Abs(t - 1f) < 0.05f) t = 0;
                yield return wait;
            }
        }
        
        /// <summary>
        /// The arrows' alpha follows a sine of period 2π / arrowFlashSpeed, and for half of each
        /// period the sine is negative; the arrows only show while ResistRoutine has them active.
        /// </summary>
        private IEnumerator FlashArrows()
        {
            var leftImage = leftArrowIndicator.GetComponent<Image>();
            var rightImage = rightArrowIndicator.GetComponent<Image>();
            var color = leftImage.color;
            var wait = new WaitForEndOfFrame();
            while (true)
            {
                color.a = Mathf.Sin(Time.time * arrowFlashSpeed);
                leftImage.color = color;
                rightImage.color = color;
                yield return wait;
            }
        }
    }
}
