/*
 * Runs a rhythm-based reeling minigame for a hooked fish. StartGame picks the fish's
 * FishGameStats, or the debug override, derives the beat length from its bpm and builds a looping
 * sheet of Up, Left and Right beats. Update then moves one sheet entry per beat and, each frame,
 * raises progress while only the button matching the shown direction is held, and raises stress
 * while any fishing button is held. Progress reaching 1 leads to Win and stress reaching 1 to
 * Lose; both, like Cancel, pass through End, which stops the looped FMOD events, hands control
 * back to the avatar and rod and destroys this object. InteractStart must run before StartGame,
 * since StartGame and End use the avatar it stores.
 */
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using FMOD.Studio;

namespace Dallalor.Fishing
{
	public class FishingGameNew : MonoBehaviour
	{
		public enum Direction { Up, Left, Right }
		private Rewired.Player _rewiredPlayer;
		private Dallalor.Player.Avatar _avatar;
		
		/// <summary>
		/// Built in StartGame; Update reads one entry per beat and wraps to the start when it runs
		/// out.
		/// </summary>
		List<Direction> gameSheet = new List<Direction>();
		
		[Header("Stats")]
		[SerializeField] SettingsList progressTracker;
		[SerializeField] StringValue fishingStat;

		[Header("UI")]
		[SerializeField] GameObject ui;
		[SerializeField] GameObject gameplayUI;
		[SerializeField] RectTransform mainPanel;
		[SerializeField] Image leftIcon;
		[SerializeField] Image rightIcon;
		[SerializeField] Image upIcon;
		[SerializeField] Color iconActiveColor;
		/// <summary>
		/// Captured from the left icon in Awake and used as the idle tint for all three direction
		/// icons.
		/// </summary>
		Color iconDefaultColor;
		[SerializeField] GameObject winObject;
		[SerializeField] Image progressBar;
		[SerializeField] RectTransform fishIcon;
		/// <summary>
		/// Width of the fish icon's parent; at full progress the icon sits this far left of its
		/// start.
		/// </summary>
		float fishIconDistance;
		[SerializeField] GameObject treasureIcon;
		[SerializeField] Image stressBar;
		[SerializeField] Color stressBarLowColor;
		[SerializeField] Color stressBarMediumColor;
		[SerializeField] Color stressBarHighColor;
		[SerializeField] GameObject warningIcon;
		[SerializeField] RawImage fishImage;
		[SerializeField] AnimationCurve stressShakeIntensityCurve;
		[SerializeField] AnimationCurve stressShakeCurveX;
		[SerializeField] AnimationCurve stressShakeCurveY;
		[SerializeField] float stressShakeSpeed;
		[SerializeField] float stressShakeOffsetAmount;
		[SerializeField] AnimationCurve barPulseCurve;

		/// <summary>
		/// Holds the one tracked BarPulse, shared by all three icons; a new pulse is started only
		/// while this is null.
		/// </summary>
		Coroutine pulseRoutine;

		//The UI that shows when you lose
		[SerializeField] GameObject loseUI;

		//The stats of the game including the stats of the current fish
		float interval;
		/// <summary>
		/// Seconds since the last beat, compared against interval (60 / bpm seconds, so 120 bpm
		/// gives 0.5 s).
		/// </summary>
		float count;
		float progress; //0 to 1 where 1 is 100% - fishing rod is done
		float stress; //0 to 1 where 1 is 100% - fishing rod breaks
		bool gameStarted;
		/// <summary>
		/// Next gameSheet entry to show; reset to 0 after the last one, so the sheet loops and its
		/// opening Up beats come round again.
		/// </summary>
		int sheetIndex;
		Direction currentDirection;
		/// <summary>
		/// Beats elapsed since StartGame; during the first two, icons stay hidden and no progress
		/// or stress is computed.
		/// </summary>
		int currentBeat;
		FishGameStats gameSettings;

		//The fish we caught
		Fish caughtFish;

		//The Rod we're using
		FishingRod rod;
		bool treasure;

		[Header("Prizes")]
		[SerializeField] ItemListWeighted prizes;
		[SerializeField] int prizeItemAmount = 20;
		[SerializeField] float cashChance = 0.5f;
		[SerializeField] GameObject containerBoxPrefab;
		[SerializeField] GameObject moneyBagPrize;
		[SerializeField] int prizeBaitAmount = 10;
		[SerializeField] float baitChance = 0.5f;
		[SerializeField] float prizeChance = 0.5f;
		GameObject prize;
		string prizeObtained = "";

		[Header("Audio")]
		[SerializeField, EventRef] string reelingAudioEvent;
		[SerializeField, EventRef] string stressAudioEvent;
		[SerializeField, EventRef] string snapAudioEvent;
		[SerializeField, EventRef] string transitionAudioEvent;
		[SerializeField, EventRef] string fishFlapAudioEvent;
		[SerializeField, EventRef] string warningAudioEvent;
		
		EventInstance reelingEvent;
		EventInstance stressEvent;
		EventInstance fishFlapEvent;
		EventInstance warningEvent;
		/// <summary>
		/// With warningAudioPlaying, keeps the warning sound from restarting within one second or
		/// while it is still flagged as playing.
		/// </summary>
		float lastTimeWarningTriggered = 0;
		bool warningAudioPlaying;
		bool reelingAudioPlaying;

		[Header("Debug")]
		[SerializeField] FishGameStats overrideSettings;

		private void Awake()
		{
			winObject.SetActive(false);
			ui.SetActive(false);
			loseUI.SetActive(false);
			iconDefaultColor = leftIcon.GetComponent<Image>().color;
			warningIcon.SetActive(false);

			fishIconDistance = fishIcon.parent.GetComponent<RectTransform>().sizeDelta.x;
		}

		private void Start()
		{
			leftIcon.gameObject.SetActive(false);
			rightIcon.gameObject.SetActive(false);
			upIcon.gameObject.SetActive(false);

			mainPanel.GetComponent<Animation>().Play();
		}

		void Update()
		{
			if(!gameStarted)
				return;
			
			count += Time.deltaTime;
			// count restarts at zero instead of keeping the overshoot, so each beat lasts at least
			// one interval plus the rest of the frame that crossed it.
			if(count >= interval)
			{
				count = 0;
				currentBeat++;
				
				//If the intro isn't done, don't update the icons
				if(currentBeat < 2)
					return;

				//If the icon is changing to reel, but the pulse routine is still running, stop it.  This is to keep the UI pretty if the player is still holding input button when the icon changes.
				if(currentDirection != gameSheet[sheetIndex] && pulseRoutine != null)
				{
					StopCoroutine(pulseRoutine);
					pulseRoutine = null;
				}

				currentDirection = gameSheet[sheetIndex];
				leftIcon.gameObject.SetActive(currentDirection == Direction.Left);
				rightIcon.gameObject.SetActive(currentDirection == Direction.Right);
				upIcon.gameObject.SetActive(currentDirection == Direction.Up);

				sheetIndex++;
				if(sheetIndex == gameSheet.Count)
					sheetIndex = 0;
			}

			// Repeated outside the beat block so frames between beat boundaries during the lead-in
			// also skip input, progress and stress.
			if(currentBeat < 2)
				return;

			// progressIncrease becomes 1 only when the held button matches the current direction
			// and no other fishing button is held; pressing two buttons together counts as wrong
			// input.
			float progressIncrease = 0;
			bool reelingOrPulling = false;

			//Reel cycle
			if(currentDirection == Direction.Up && _rewiredPlayer.GetButton("fishing reel") && !_rewiredPlayer.GetButton("fishing left") && !_rewiredPlayer.GetButton("fishing right"))
			{
				upIcon.color = iconActiveColor;
				progressIncrease = 1;
				if(pulseRoutine == null)
					pulseRoutine = StartCoroutine(BarPulse(upIcon.gameObject));

				if(!reelingAudioPlaying)
				{
					reelingEvent = Globals.audioManager.PlayAudioAtLocation(reelingAudioEvent, rod.transform.position);
					reelingAudioPlaying = true;
				}

				reelingOrPulling = true;
			}
			else
			{
				upIcon.color = iconDefaultColor;
				if(pulseRoutine != null)
				{
					StopCoroutine(pulseRoutine);
					pulseRoutine = null;
				}
			}

			//Left/Right cycle
			if(currentDirection == Direction.Left && _rewiredPlayer.GetButton("fishing left") && !_rewiredPlayer.GetButton("fishing reel") && !_rewiredPlayer.GetButton("fishing right"))
			{
				leftIcon.color = iconActiveColor;
				progressIncrease = 1;
				if(pulseRoutine == null)
					pulseRoutine = StartCoroutine(BarPulse(leftIcon.gameObject));

				if(!reelingAudioPlaying)
				{
					reelingEvent = Globals.audioManager.PlayAudioAtLocation(reelingAudioEvent, rod.transform.position);
					reelingAudioPlaying = true;
				}

				reelingOrPulling = true;
			}
			else
			{
				leftIcon.color = iconDefaultColor;
				if(pulseRoutine != null)
				{
					StopCoroutine(pulseRoutine);
					pulseRoutine = null;
				}
			}
			if(currentDirection == Direction.Right && _rewiredPlayer.GetButton("fishing right") && !_rewiredPlayer.GetButton("fishing left") && !_rewiredPlayer.GetButton("fishing reel"))
			{
				rightIcon.color = iconActiveColor;
				progressIncrease = 1;
				if(pulseRoutine == null)
					pulseRoutine = StartCoroutine(BarPulse(rightIcon.gameObject));

				if(!reelingAudioPlaying)
				{
					reelingEvent = Globals.audioManager.PlayAudioAtLocation(reelingAudioEvent, rod.transform.position);
					reelingAudioPlaying = true;
				}

				reelingOrPulling = true;
			}
			else
			{
				rightIcon.color = iconDefaultColor;
				if(pulseRoutine != null)
				{
					StopCoroutine(pulseRoutine);
					pulseRoutine = null;
				}
			}

			// Stops the reeling loop on the first frame without correct input; the checks above
			// start a new instance when correct input resumes.
			if(reelingAudioPlaying)
			{
				if(!reelingOrPulling)
				{
					reelingEvent.stop(STOP_MODE.ALLOWFADEOUT);
					reelingEvent.release();
					reelingAudioPlaying = false;
				}
			}

			// Progress grows at progressIncreaseSpeed per second of correct input and only the
			// decay branch clamps it. Example: a speed of 0.25 fills the bar from 0 in four
			// seconds of correct holding.
			progress += progressIncrease * gameSettings.progressIncreaseSpeed * Time.deltaTime;
			if(progressIncrease == 0)
				progress = Mathf.Clamp01(progress - gameSettings.progressDecreaseSpeed * Time.deltaTime);

			// Stress rises while any fishing button is held, correct or not, so the player must
			// release between holds to let it cool at stressCoolSpeed.
			if(_rewiredPlayer.GetButton("fishing right") || _rewiredPlayer.GetButton("fishing left") || _rewiredPlayer.GetButton("fishing reel"))
				stress += gameSettings.stressIncreaseSpeed * Time.deltaTime;
			else
				stress -= gameSettings.stressCoolSpeed * Time.deltaTime;
			
			stress = Mathf.Clamp01(stress);

			stressEvent.setParameterByName("Fishing_Line_Stress_Amount", Mathf.Clamp01(stress));

			progressBar.fillAmount = Mathf.Clamp01(progress);

			// Moves the fish icon left in proportion to progress: with a 400-unit-wide parent,
			// progress 0.5 puts it at x = -200.
			fishIcon.anchoredPosition = new Vector2(Mathf.Clamp01(progress) * -fishIconDistance, 0);

			stressBar.fillAmount = Mathf.Clamp01(stress);
			stressBar.color = stress < 0.5f ? stressBarLowColor : stressBarMediumColor;

			if(stress > 0.8f)
			{
				stressBar.color = stressBarHighColor;
				warningIcon.SetActive(true);

				// The flag clears only once stress drops to 0.8 or below, so the warning sounds
				// once per high-stress spell.
				if(Time.time - lastTimeWarningTriggered > 1 && !warningAudioPlaying)
				{
					warningEvent.stop(STOP_MODE.ALLOWFADEOUT);
					warningEvent = Globals.audioManager.PlayAudioAtLocation(warningAudioEvent, rod.transform.position);
					lastTimeWarningTriggered = Time.time;
					warningAudioPlaying = true;
				}
			}
			else
			{
				warningIcon.SetActive(false);
				warningEvent.stop(STOP_MODE.ALLOWFADEOUT);
				warningEvent.release();
				warningAudioPlaying = false;
			}

			if(progress >= 1)
				Win();

			if(stress >= 1)
				Lose();
		}

		 /// <summary>
		 /// Takes the avatar from this object's InputReceiver, hides its HUD and keeps its Rewired
		 /// player for Update's button reads.
		 /// </summary>
		 public void InteractStart()
        {
			_avatar = gameObject.GetComponent<InputReceiver>().avatar;
			_avatar.hud.SetActive(false, true);
			_rewiredPlayer = _avatar.rewiredPlayer;
		}

		public void StartGame(Fish caughtFish, FishingRod rod, bool treasure)
		{
			this.caughtFish = caughtFish;
			this.rod = rod;
			fishImage.texture = this.caughtFish.fish.GetComponent<ItemBase>().thumbnail;
			this.treasure = treasure;
			treasureIcon.SetActive(this.treasure);

			// When overrideSettings is assigned, it replaces the fish's own stats in every game.
			gameSettings = overrideSettings != null ? overrideSettings : caughtFish.fish.gameStats;
			interval = 1f / (gameSettings.bpm / 60f);
			progressBar.fillAmount = 0;
			stressBar.fillAmount = 0;

			//Create game sheet based on BPM
			for(int i = 0; i < gameSettings.bpm;) //60 is for 1 full minute of beats
			{
				// Entries while i <= introBeats are all Up, so an introBeats of 2 yields three
				// opening Up beats (i = 0, 1, 2); after that each pass adds a Left or Right hold
				// followed by an Up gap.
				if(i <= gameSettings.introBeats)
				{
					gameSheet.Add(Direction.Up);
					i++;
				}
				else
				{
					// Float Random.Range with the upper bound raised by 1, then rounded up: with
					// beatHoldRange (1, 3), a draw of 2.3 gives a 3-beat hold.
					int beat = Mathf.CeilToInt(Random.Range(gameSettings.beatHoldRange.x, gameSettings.beatHoldRange.y + 1)); //this is how many beats we will hold left or right
						if(Random.Range(0f, 1f) < 0.5f) //hold left for i amount
							for(int j = 0; j < beat; j++) gameSheet.Add(Direction.Left);
						else //hold right for i amount
							for(int j = 0; j < beat; j++) gameSheet.Add(Direction.Right);
					i++;

					int space = Mathf.CeilToInt(Random.Range(gameSettings.beatIntervalRange.x, gameSettings.beatIntervalRange.y + 1));
					for(int j = 0; j < space; j++) gameSheet.Add(Direction.Up);

					// Each pass adds beat + space entries but moves i one further, so the sheet
					// length does not track bpm exactly: from i = 3, a 3-beat hold and a 2-beat
					// gap add five entries and move i to 9.
					i += beat + space;
				}
			}

			gameStarted = true;
			ui.SetActive(true);
			StartCoroutine(StressShaker());

			// The stress loop starts at zero; Update feeds the current stress into this parameter
			// every frame.
			stressEvent = Globals.audioManager.PlayAudioAtLocation(stressAudioEvent, rod.transform.position);
			stressEvent.setParameterByName("Fishing_Line_Stress_Amount", 0);
			Globals.audioManager.PlayAudioAtLocation(transitionAudioEvent, _avatar.transform.position);
			fishFlapEvent = Globals.audioManager.PlayAudioAtLocation(fishFlapAudioEvent, this.caughtFish.transform.position);
			Globals.audioManager.PlayAudioAtLocation(transitionAudioEvent, _avatar.transform.position);
		}

		/// <summary>
		/// Bumps the fishing stat, marks the fish's guid as caught in progressTracker and awards a
		/// prize only if treasure was hooked, before finishing through End(true).
		/// </summary>
		private void Win()
		{
			progressBar.fillAmount = 1;
			winObject.SetActive(true);
			gameStarted = false;
			GameStats.IncrementStat(fishingStat.value, 1);
			progressTracker.Set(caughtFish.fish.GetComponent<Item>().guid, "true");

			if(treasure)
				AwardPrize();

			_avatar.TriggerReaction(Emotion.impressed);
			
			caughtFish.Catch(true);
			End(true);
		}

		/// <summary>
		/// Shows the lose UI in place of gameplay, releases the fish and ends the game, then pulls
		/// and fails the rod to reset the cast.
		/// </summary>
		private void Lose()
		{
			progressBar.fillAmount = 0;
			gameStarted = false;
			loseUI.SetActive(true);
			gameplayUI.SetActive(false);
			caughtFish.Catch(false);
			End(false);
			rod.Pull();
			rod.Fail();
			Globals.audioManager.PlaySound(snapAudioEvent, rod.transform.position, false);
		}

		/// <summary>
		/// Stops and releases the reeling, stress and flap loop instances. On a loss it also
		/// returns the camera to the avatar and ends the interaction with this object.
		/// rod.GameFinished(false) pulls the line without stopping the interaction again.
		/// </summary>
		private void End(bool win)
		{
			reelingEvent.stop(STOP_MODE.ALLOWFADEOUT);
			reelingEvent.release();
			stressEvent.stop(STOP_MODE.ALLOWFADEOUT);
			stressEvent.release();
			fishFlapEvent.stop(STOP_MODE.ALLOWFADEOUT);
			fishFlapEvent.release();
			Globals.audioManager.PlayAudioAtLocation(transitionAudioEvent, _avatar.transform.position);

			GameCameraFollow cam = FindObjectOfType<GameCameraFollow>();
			//When we lose we stop interaction early
			if(!win)
			{
				cam.followTransform = _avatar.transform;
				cam.ReturnCamera();

				_avatar.StopInteraction(this.gameObject);
			}

			rod.GameFinished(false);
			 _avatar.GetComponent<FaceAnimation>().SetEmotion("normal");
			 
			 // A win removes the game after 0.1 s and restores the HUD at once; a loss waits 1.5 s
			 // for both, leaving the lose UI visible meanwhile.
			 if(win)
			 {
				Destroy(this.gameObject, .1f);
				RestoreHUD();
			 }
			else
			{
				Destroy(this.gameObject, 1.5f);
				Invoke("RestoreHUD", 1.5f);
			}
		}

		void RestoreHUD()
		{
			_avatar.hud.SetActive(true, true);
		}

		/// <summary>
		/// Shakes the main panel around its starting position while the game runs, scaled by
		/// stressShakeIntensityCurve at the current stress; zero intensity snaps it back. t
		/// advances at stressShakeSpeed per second and resets once within 0.05 of 1, so the X and Y
		/// curves are read repeatedly over roughly 0 to 1.
		/// </summary>
		IEnumerator StressShaker()
		{
			Vector2 startPos = mainPanel.anchoredPosition;
			Vector2 newPos = startPos;
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			float t = 0;
			while(gameStarted)
			{
				float intensity = stressShakeIntensityCurve.Evaluate(stress);
				if(intensity > 0)
				{
					newPos = startPos + new Vector2(stressShakeCurveX.Evaluate(t) * intensity * stressShakeOffsetAmount, stressShakeCurveY.Evaluate(t) * intensity * stressShakeOffsetAmount);
						mainPanel.anchoredPosition = newPos;
				}
				else
					mainPanel.anchoredPosition = startPos;

				t += Time.deltaTime * stressShakeSpeed;
				if(System.Math.Abs(t - 1) < 0.05f)
					t = 0;

				yield return wait;
			}
		}

		/// <summary>
		/// Scales the icon along barPulseCurve for 0.2 s (t / 0.2 maps elapsed time to 0..1), then
		/// resets it to unit scale.
		/// </summary>
		IEnumerator BarPulse(GameObject toPulse)
		{
			RectTransform panel = toPulse.GetComponent<RectTransform>();
			float t = 0;
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			while(t < 0.2f)
			{
				panel.localScale = Vector3.one * barPulseCurve.Evaluate(t / 0.2f);
				t += Time.deltaTime;
				yield return wait;
			}

			panel.localScale = Vector3.one;
		}

		/// <summary>
		/// Picks cash, bait or an item by weight: a random value in 0..total is walked through the
		/// shuffled weights, subtracting each one it passes. With all three at 0.5 (total 1.5), a
		/// draw of 0.7 against the order bait, cash, prize leaves 0.2 after bait and lands in cash.
		/// Shuffling changes the order, not the odds.
		/// </summary>
		void AwardPrize()
		{
			ObjectAmount toGive = null;

			float totalChance = cashChance + baitChance + prizeChance;
			float randomVal = UnityEngine.Random.Range(0, totalChance);

			List<StringFloat> chances = new List<StringFloat>()
			{
				new StringFloat("cash", cashChance),
				new StringFloat("bait", baitChance),
				new StringFloat("prize", prizeChance),
			};
			chances.Shuffle();

			for(int i = 0; i < chances.Count; i++)
			{
				if(randomVal < chances[i].value)
				{
					prizeObtained = chances[i].key;
					break;
				}
				else
				{
					randomVal -= chances[i].value;
				}
			}

			// Bait prizes need bait on the rod; without it a money bag is given instead.
			if(prizeObtained == "bait")
			{
				if(rod.equippedBait)
					toGive = new ObjectAmount(rod.equippedBait.gameObject, prizeBaitAmount);
				else
					toGive = new ObjectAmount(moneyBagPrize, 1);
			}

			if(prizeObtained == "cash")
			{
				toGive = new ObjectAmount(moneyBagPrize, 1);
			}

			if(prizeObtained == "prize")
			{
				toGive = new ObjectAmount(prizes.GetRandom(), prizeItemAmount);
			}
			
			// toGive stays null when no key matched, and then no box is spawned; otherwise the box
			// is placed at a nav-mesh point derived from the avatar's position and registered with
			// the scene's GameLocation.
			if(toGive != null)
			{
				GameObject newBox = Instantiate(containerBoxPrefab);
				ContainerBox box = newBox.GetComponent<ContainerBox>();
				
				box.Init(toGive);

				Vector3 dropSpotOnNavMesh = Globals.GetDropOnNavMeshPos(_avatar.transform.position);
				box.transform.position = dropSpotOnNavMesh;
				FindObjectOfType<GameLocation>().ItemPlaced(box.gameObject, true, false);
			}
		}

		/// <summary>
		/// Aborts the game without the lose UI or the snap sound: hides the gameplay UI, releases
		/// the fish, and ends and resets the rod.
		/// </summary>
		public void Cancel()
		{
			gameplayUI.SetActive(false);
			caughtFish.Catch(false);
			End(false);
			rod.Pull();
			rod.Fail();
			gameStarted = false;
			End(false);
		}
	}
}
