/*
 * Runs one day of a fishing tournament. On creation it either restores the state saved earlier
 * that same day, or picks a target fish and rival villagers. A six-second loop then starts the
 * contest at the event's start hour, mails prizes at its end hour and tears everything down the
 * next day. While the contest runs, CaughtFish counts the player's catches and UpdateResidents
 * raises rival scores. The object survives scene loads, and the leaderboard reads its public
 * fields directly.
 */
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Fishing;
using Dallalor.Online;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using static Dallalor.Script.Seasonal.FishingTournamentController;

namespace Dallalor.Script.Seasonal
{
	public class FishingTournamentController : CalendarEventController
	{
		[SerializeField] private WorldTime _worldTime;

		[SerializeField] private WorldInfo _worldInfo;

		[SerializeField] private VillagerManager _villagerManager;

		[SerializeField] private MailInbox mailbox;

		public CalendarEvent eventDetails;

		public List<FishPrizeAmounts> tournamentFish;

		[SerializeField] private List<ObjectObjectList> trophies;
		[SerializeField] private List<SeasonObject> topScorePrizes;

		[SerializeField] private int timeBetweenPositionChanges = 600;

		/// <summary>
		/// The playtime day captured in Awake; the loop compares against it to detect the day
		/// rolling over.
		/// </summary>
		private int dayOfEvent;

		[HideInInspector]
		public FishPrizeAmounts fishToCatch;

		[HideInInspector]
		public int fishCaught;

		public Dictionary<VillagerData, FishingCompetitorScore> scores;

		private int lastPositionUpdate;

		[HideInInspector]
		public bool started;
		[HideInInspector]
		public bool ended;
		[HideInInspector]
		public bool awarded;

		private bool finishedDialogue;

		/// <summary>
		/// Awake runs before Start, so dayOfEvent is set before the loop's first check.
		/// </summary>
		private void Awake()
		{
			dayOfEvent = _worldTime.GetPlaytimeGameDays();

			DontDestroyOnLoad(gameObject);

			StartCoroutine(UpdateEvent());
		}

		private void Start()
		{
			string saveDataPath = Globals.savePath + "fst." + SaveManager.SaveExtension.hkot.ToString();

			// This setting equals today only if Save ran earlier today, so the saved tournament is
			// resumed instead of rolled again.
			if (Globals.instanceSettings.Get("fishing_tournament") == _worldTime.GetPlaytimeGameDays().ToString())
			{
				if (!File.Exists(saveDataPath))
				{
					Debug.LogError("Failed to load fishing tournament data");

					scores = new Dictionary<VillagerData, FishingCompetitorScore>();

					return;
				}
				SaveData saveData = JsonUtility.FromJson<SaveData>(File.ReadAllText(saveDataPath));

				fishCaught = saveData.fishCaught;
				// Matches the saved guid back to a tournament fish; if no entry matches, indexing
				// [0] throws.
				fishToCatch = tournamentFish.Where((FishPrizeAmounts fish) => fish.fish.GetComponent<Item>().guid == saveData.fishToCatch).ToList()[0];
				awarded = saveData.awarded;
				scores = new Dictionary<VillagerData, FishingCompetitorScore>();
				
				// Names and scores are parallel lists paired by index, and each loaded score is
				// copied into a new instance.
				for(int x = 0; x < saveData.participantNames.Count; x++)
				{
					scores.Add(_villagerManager.Find(saveData.participantNames[x]), new FishingCompetitorScore(saveData.participantScores[x]));
				}

				return;
			}

			List<FishPrizeAmounts> fishInSeason = tournamentFish.Where((FishPrizeAmounts tF) => tF.fish.GetComponent<FishVariant>().spawnCriteria.Check(_worldInfo)).ToList();

			if (!fishInSeason.Any())
			{
				Debug.LogError("Couldn't start fishing tournament, no available fish");
				
				Globals.currentEvent = null;
				Destroy(gameObject);

				return;
			}

			fishToCatch = fishInSeason[Random.Range(0, fishInSeason.Count)];
			// Rolls again while the pick is a pond fish and the grove setting is unset, but only
			// while some non-pond fish exists to land on.
			while (fishToCatch.fish.spawnCriteria.location == FishingArea.LocationType.Pond
					&& Globals.instanceSettings.Get("visited_grove") == "null"
					&& fishInSeason.Any((FishPrizeAmounts f) => f.fish.spawnCriteria.location != FishingArea.LocationType.Pond))
			{
				fishToCatch = fishInSeason[Random.Range(0, fishInSeason.Count)];
			}

			IEnumerable<VillagerData> residents = _villagerManager.villagers.Where((VillagerData v) => v.resident);

			scores = new Dictionary<VillagerData, FishingCompetitorScore>();

			if (residents.Any())
			{
				int numberOfPossibleParticipants = 7;
				List<VillagerData> participants;
				// Seven or fewer residents all take part; with more, the first five of a shuffled
				// copy are taken.
				if (residents.ToList().Count <= numberOfPossibleParticipants)
				{
					participants = new List<VillagerData>(residents.ToList());
				}
				else
				{
					List<VillagerData> residentList = new List<VillagerData>(residents.ToList());
					residentList.Shuffle();
					participants = new List<VillagerData>(residentList.GetRange(0, 5));
				}

				scores = new Dictionary<VillagerData, FishingCompetitorScore>();

				foreach (VillagerData v in participants)
				{
					// Each rival's target is the silver amount about 40% of the time and bronze
					// otherwise, then shifted by Random.Range(-4, 4), which gives -4 to 3. About
					// 30% of rivals become challengers who chase the player.
					int baseAmount = Random.Range(0f, 1f) > 0.6f
						? fishToCatch.silverAmount
						: fishToCatch.bronzeAmount;
					
					bool challenger = Random.Range(0f, 1f) > 0.7f;
					
					scores.Add(v, new FishingCompetitorScore(baseAmount + Random.Range(-4, 4), challenger));
				}
			}
		}

		/// <summary>
		/// Polls every six seconds of scaled time. A tournament whose day has passed before it
		/// started is dropped.
		/// </summary>
		private IEnumerator UpdateEvent()
		{
			WaitForSeconds wait = new WaitForSeconds(6);
			while (true)
			{
				if (_worldTime.GetPlaytimeGameDays() != dayOfEvent && !started)
				{
					Globals.currentEvent = null;

					Destroy(gameObject);
				}
				yield return wait;

				if (!started && _worldTime.GetHour() >= eventDetails.startTime)
				{
					started = true;
					
					StartCoroutine(UpdateResidents());
				}

				// At the end hour prizes are mailed once; awarded stops EndEvent from awarding a
				// second time.
				if (!ended && _worldTime.GetHour() >= eventDetails.endTime)
				{
					
					ended = true;
					
					if (!awarded)
					{
						AwardPlayer();
					}
				}

				if (dayOfEvent < _worldTime.GetPlaytimeGameDays())
				{
					EndEvent();
				}
			}
		}

		/// <summary>
		/// Each prize is a letter delivered the next playtime day, with a new guid in its id.
		/// Trophy and top prize are judged separately, so the player can get both.
		/// </summary>
		public void AwardPlayer()
		{
			if (WonTrophy())
			{
				LetterBase trophyLetter = new LetterBase();
				trophyLetter.sender = Loc.Translate("Fisher");
				trophyLetter.contents = Loc.Translate("fishing_tournament_trophy");
				trophyLetter.attachments = new[] { GetTrophy().GetComponent<Item>().guid };
				trophyLetter.id = "fish_trophy_" + System.Guid.NewGuid().ToString();
				trophyLetter.deliverDay = _worldTime.GetPlaytimeGameDays() + 1;

				mailbox.AddLetter(trophyLetter);
			}
			if (WonTopPrize())
			{
				LetterBase winnerLetter = new LetterBase();
				winnerLetter.sender = Loc.Translate("Fisher");
				winnerLetter.contents = Loc.Translate("fishing_tournament_topprize");
				winnerLetter.attachments = new[] { GetWinnerPrize().GetComponent<Item>().guid };
				winnerLetter.id = "fish_prize_" + System.Guid.NewGuid().ToString();
				winnerLetter.deliverDay = _worldTime.GetPlaytimeGameDays() + 1;

				mailbox.AddLetter(winnerLetter);
			}

			awarded = true;
		}

		/// <summary>
		/// Settings are cleared only while this event is still the current one, and the object is
		/// kept if a leaderboard exists in the scene.
		/// </summary>
		public void EndEvent()
		{
			if (!awarded)
			{
				AwardPlayer();
			}

			if (Globals.currentEvent == eventDetails)
			{
				EndTournament();
			}
			if (!FindObjectOfType<FishingTournamentLeaderboard>())
			{
				Destroy(this.gameObject);
			}
		}

		/// <summary>
		/// Counts only catches of the target fish; the start and end hours themselves both count.
		/// </summary>
		public void CaughtFish(FishVariant fish)
		{
			if (_worldTime.GetHour() < eventDetails.startTime || _worldTime.GetHour() > eventDetails.endTime)
			{
				return;
			}
			if (fish == fishToCatch.fish)
			{
				fishCaught++;
			}
		}

		/// <summary>
		/// Waits before each pass, so the first change comes timeBetweenPositionChanges seconds
		/// after the start. It keeps looping while the hour is before endTime.
		/// </summary>
		private IEnumerator UpdateResidents()
		{
			WaitForSeconds wait = new WaitForSeconds(timeBetweenPositionChanges);

			do
			{
				yield return wait;
				// The fraction of the event elapsed, clamped to 0..1. For hours 8 to 16 at hour 12
				// this is 0.5, so a target of 9 gives ceil(4.5)=5.
				float timeSinceStarted = Mathf.Clamp01((float)(_worldTime.GetHour() - eventDetails.startTime) / (eventDetails.endTime - eventDetails.startTime));
				int maxRandomChange = 4;
				foreach (KeyValuePair<VillagerData, FishingCompetitorScore> resident in scores)
				{
					int targetAmount = Mathf.CeilToInt(timeSinceStarted * resident.Value.targetScore);

					// Scores only rise; a lower time-based value never lowers them.
					if (targetAmount > resident.Value.score)
					{
						resident.Value.score = targetAmount;
					}
					// A challenger behind the player jumps to the player's count plus -4 to 3,
					// kept only if that raises its score.
					if (resident.Value.challenger && resident.Value.score < fishCaught)
					{
						int challengerAmount = fishCaught + Random.Range(-4, maxRandomChange);
						if (challengerAmount > resident.Value.score)
						{
							resident.Value.score = challengerAmount;
						}
					}
				}
			}
			while (_worldTime.GetHour() < eventDetails.endTime);
		}

		/// <summary>
		/// Tier 0, 1 or 2 means bronze, silver or gold. With silver 10 and gold 15, a catch of 12
		/// gives index 1. trophies needs an entry keyed by the target fish's object, or [0] throws.
		/// </summary>
		public GameObject GetTrophy()
		{
			int trophyTier = 0;
			if (fishCaught >= fishToCatch.silverAmount)
			{
				trophyTier = 1;
			}
			if (fishCaught >= fishToCatch.goldAmount)
			{
				trophyTier = 2;
			}

			return trophies.Where(t => t.key == fishToCatch.fish.gameObject).ToList()[0].values[trophyTier];
		}

		public GameObject GetWinnerPrize()
		{
			return topScorePrizes.Where(p => p.season == _worldInfo.season).ToList()[0].item;
		}

		[System.Serializable]
		private class SaveData
		{
			public bool awarded;
			public string fishToCatch;
			public int fishCaught;
			public List<string> participantNames;
			public List<FishingCompetitorScore> participantScores;
		}

		[System.Serializable]
		public class FishPrizeAmounts
		{
			public FishVariant fish;
			public int bronzeAmount;
			public int silverAmount;
			public int goldAmount;
		}

		[System.Serializable]
		public class FishingCompetitorScore
		{
			public int score;
			public int targetScore;
			public bool challenger;

			public FishingCompetitorScore(int targetScore, bool challenger)
			{
				this.targetScore = targetScore;
				this.challenger = challenger;
			}
			public FishingCompetitorScore(FishingCompetitorScore copyFrom)
			{
				//if this is not constructor function then it would return a reference of this object to the copyFrom object.
				//However because this is a constructor,
				//the variables defined in this object will be defined here and unlinked from the object that was copied in this function.
				this.targetScore = copyFrom.targetScore;
				this.challenger = copyFrom.challenger;
				this.score = copyFrom.score;
			}
		}

		/// <summary>
		/// Does nothing once the tournament has ended and paid out. Otherwise it writes today's day
		/// into the setting that Start compares when reloading.
		/// </summary>
		public override void Save()
		{
			if (ended && awarded)
			{
				return;
			}

			SaveData saveData = new SaveData();
			
			Globals.instanceSettings.Set("fishing_tournament", _worldTime.GetPlaytimeGameDays().ToString());
			saveData.awarded = awarded;
			saveData.fishToCatch = fishToCatch.fish.GetComponent<Item>().guid;
			saveData.fishCaught = fishCaught;
			saveData.participantNames = new List<string>();
			saveData.participantScores = new List<FishingCompetitorScore>();

			// Villagers are stored by name and restored with VillagerManager.Find.
			foreach (KeyValuePair<VillagerData, FishingCompetitorScore> resident in scores)
			{
				saveData.participantNames.Add(resident.Key.name);
				saveData.participantScores.Add(resident.Value);
			}

			string saveDataPath = Globals.savePath + "fst." + SaveManager.SaveExtension.hkot.ToString();
			if (!Directory.Exists(Path.GetDirectoryName(saveDataPath)))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(saveDataPath));
			}

			try
			{
				// Write errors are logged and not thrown.
				File.WriteAllText(saveDataPath, JsonUtility.ToJson(saveData));
			}
			catch (System.Exception exception)
			{
				Debug.LogError("Failed to save location: " + saveDataPath);
				WSDebug.Log(exception.Message, null);
			}
		}

		public bool WonTrophy()
		{
			return fishCaught >= fishToCatch.bronzeAmount;
		}

		/// <summary>
		/// The player must beat the best rival outright: a tie loses, and zero catches never win.
		/// With no rivals FirstOrDefault gives 0, so any catch wins.
		/// </summary>
		public bool WonTopPrize()
		{
			if (fishCaught == 0)
				return false;
			var orderedScores = scores.Values.ToList().OrderByDescending(s => s.score);
			return fishCaught > orderedScores.Select(s => s.score).FirstOrDefault();
		}

		public int GetTopVillagerScore()
		{
			var orderedScores = scores.Values.ToList().OrderByDescending(s => s.score);
			return orderedScores.Select(s => s.score).FirstOrDefault();
		}

		/// <summary>
		/// Removes every tournament setting, including the day marker, so a later Start cannot
		/// resume this data.
		/// </summary>
		public void EndTournament()
		{
			Globals.instanceSettings.RemoveSetting("fishing_tournament_intro_done");
			Globals.instanceSettings.RemoveSetting("fishing_tournament_awarded");
			Globals.instanceSettings.RemoveSetting("fishing_tournament");
			Globals.instanceSettings.RemoveSetting("fishing_tournament_fish");
			Globals.instanceSettings.RemoveSetting("fishing_tournament_playerscore");
			Globals.currentEvent = null;
		}
	}
}
