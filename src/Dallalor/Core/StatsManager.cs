using System.Collections.Generic;
using UnityEngine;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Dallalor;
using System.Linq;
using Dallalor.Core.DataObjects;
using Steamworks;
using LootLocker.Requests;

namespace Dallalor.Core
{
	
	/// <summary>
	/// Stats and sum achievements are copied from the serialized lists into _lookup by id, so
	/// runtime changes never touch the asset's own values.
	/// </summary>
	[CreateAssetMenu(fileName ="StatsManager", menuName ="Lansanor/One-Time/Stats Manager")]
	public class StatsManager : SaveObject
	{
		[SerializeField] private List<GameStat> gameStats;
		[SerializeField] private List<GameSumAchievement> gameSumAchievements;
		[SerializeField] private List<GameAchievement> standardAchievements;
		private Dictionary<string, TrackedStatistic> _lookup;
		
		private CGameID steamGameID;
		protected Callback<UserStatsReceived_t> steamStatsReceived;
		protected Callback<UserStatsStored_t> steamStatStored;
		protected Callback<UserAchievementStored_t> steamAchievementStored = null;

		public override void Load()
		{
			_lookup = new Dictionary<string, TrackedStatistic>();

			foreach (GameStat s in gameStats)
			{
				// Ids must be unique across both lists; a duplicate makes Add throw and stops
				// Load.
				_lookup.Add(s.id, new GameStat(s));
			}
			foreach (GameSumAchievement a in gameSumAchievements)
			{
				_lookup.Add(a.id, new GameSumAchievement(a));
			}
			
			// Started before the file is read; SetupSteam waits for loaded itself.
			FindObjectOfType<GameManager>().StartCoroutine(SetupSteam());

			SaveManager.CompressionActionStatus decompressionStatus = Globals.saveManager.DecompressFile(filePath);
			// Compressed saves are XML, while a plain file with no compressed copy is read as the
			// binary SaveObjectData form.
			if (File.Exists(filePath) || decompressionStatus != SaveManager.CompressionActionStatus.NoFile)
			{
				bool loadingCompressed = decompressionStatus == SaveManager.CompressionActionStatus.Succeeded;
				serializer = new XmlSerializer(typeof(List<TrackedStatistic>));
				FileStream file = null;
				List<TrackedStatistic> loadedStats = new List<TrackedStatistic>();
				try
				{
					file = File.Open(filePath, FileMode.Open);
					if (loadingCompressed)
                    {
						loadedStats = serializer.Deserialize(file) as List<TrackedStatistic>;
					}
					else
                    {
						BinaryFormatter bf = new BinaryFormatter();
						bf.Binder = new StatsBinder();
						SaveManager.SaveObjectData wrapper = (SaveManager.SaveObjectData)bf.Deserialize(file);
						loadedStats = (List<TrackedStatistic>)wrapper.data;
					}
				}
				catch (System.Exception e)
				{
					System.Console.WriteLine(e);
				}
				finally
				{
					if (file != null)
					{
						file.Close();
						file.Dispose();
					}
				}
				foreach (TrackedStatistic s in loadedStats)
				{
					// Saved ids with no current definition are skipped, so removed stats don't
					// block loading.
					if (!_lookup.ContainsKey(s.id))
					{
						WSDebug.LogWarning($"Loading Stat with id: {s.id} failed, coulnd't find matching statistic");
						continue;
					}
					_lookup[s.id].LoadFrom(s);
				}
			}
		}
		
		/// <summary>
		/// Allows only primitives, enums, strings, arrays and List&lt;&gt; of allowed types, and
		/// types from TrackedStatistic's assembly; any other type throws SerializationException,
		/// which Load catches.
		/// </summary>
		private sealed class StatsBinder : System.Runtime.Serialization.SerializationBinder
		{
			public override System.Type BindToType(string assemblyName, string typeName)
			{
				System.Type type = System.Type.GetType(typeName + ", " + assemblyName);
				if (type != null && IsAllowed(type))
				{
					return type;
				}
				throw new System.Runtime.Serialization.SerializationException("Unexpected type in save file: " + typeName);
			}

			private static bool IsAllowed(System.Type type)
			{
				if (type.IsArray)
				{
					return IsAllowed(type.GetElementType());
				}
				if (type.IsGenericType)
				{
					return type.GetGenericTypeDefinition() == typeof(List<>) && IsAllowed(type.GetGenericArguments()[0]);
				}
				return type.IsPrimitive || type.IsEnum || type == typeof(string) || type.Assembly == typeof(TrackedStatistic).Assembly;
			}
		}

		/// <summary>
		/// Always writes XML, then queues the file for compression so the next Load takes the XML
		/// path.
		/// </summary>
		public override void Save()
		{
			if (!Directory.Exists(Path.GetDirectoryName(filePath)))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(filePath));
			}
			if (serializer == null)
			{
				serializer = new XmlSerializer(typeof(List<TrackedStatistic>));
			}
			try
			{
				FileStream file = new FileStream(filePath, FileMode.Create);
				serializer.Serialize(file, new List<TrackedStatistic>(_lookup.Values));
				file.Close();
				file.Dispose();
			} 
			catch (System.Exception e)
			{
				Debug.LogError("Failed to save location: " + filePath);
				Debug.Log(e.Message);
			}
			// Runs whether or not the write succeeded.
			Globals.saveManager.RegisterFileForCompression(filePath);
		}

        /// <summary>
        /// Returns the live dictionary, not a copy.
        /// </summary>
        public Dictionary<string, TrackedStatistic> GetStats()
		{
			return _lookup;
		}

		public TrackedStatistic Get(string id)
		{
			if (!_lookup.ContainsKey(id))
			{
				WSDebug.LogWarning("ID not found when getting stat: " + id);
				return null;
			}
			return _lookup[id];
		}

		/// <summary>
		/// Only GameStat entries can be incremented. Each call restarts the delayed achievement
		/// check.
		/// </summary>
		public void IncrementStat(string id, int byAmount = 1)
		{
			if (!_lookup.ContainsKey(id))
			{
				Debug.LogError("Couldn't find stat with id: " + id + " to increment");
				return;
			}
			GameStat stat = _lookup[id] as GameStat;
			if (stat == null)
			{
				WSDebug.LogWarning("Trying to increment stat with id: " + id + " but it's an achievement!");
				return;
			}
			stat.value += byAmount;
			UpdateSumAchievements();
		}

		private float achievementUpdateTimer = 0;
		private Coroutine checkForAchievementUnlocksRoutine;
		/// <summary>
		/// Resetting the timer postpones the check, and only one check coroutine runs at a time. It
		/// runs on player0 because a ScriptableObject cannot run coroutines.
		/// </summary>
		private void UpdateSumAchievements()
		{
			achievementUpdateTimer = 0;
			if (checkForAchievementUnlocksRoutine == null)
				checkForAchievementUnlocksRoutine = Dallalor.Player.Avatar.player0.StartCoroutine(WaitForAchievementUnlockCheck());
		}
		
		/// <summary>
		/// Waits until two seconds pass with no further increment. Example: increments at 0s and
		/// 1.5s give a check at about 3.5s.
		/// </summary>
		private System.Collections.IEnumerator WaitForAchievementUnlockCheck()
		{
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			while (achievementUpdateTimer < 2)
			{
				achievementUpdateTimer += Time.deltaTime;
				yield return wait;
			}
			
			
			List<GameSumAchievement> needsUnlock = new List<GameSumAchievement>();

			foreach (GameSumAchievement achievement in gameSumAchievements)
			{
				// Set when any condition is unmet or names a missing stat; only achievements with
				// every condition met unlock. An achievement with no conditions unlocks on the
				// first check.
				bool isAchieved = false;
				foreach (Core.DataObjects.StringInt stringInt in achievement.unlockConditions)
				{
					if (!_lookup.ContainsKey(stringInt.key))
					{
						WSDebug.LogWarning($"Achievement: {achievement.id} is counting a missing stat: {stringInt.key}");
						isAchieved = true;
						break;
					}
					GameStat stat = _lookup[stringInt.key] as GameStat;
					if (stat.value < stringInt.value)
					{
						isAchieved = true;
						break;
					}
				}
				if (!isAchieved)
				{
					needsUnlock.Add(achievement);
				}
			}
			
			// Unlocks locally even without Steam; Steam is told only when initialised and outside
			// web builds. Already unlocked achievements are set again.
			foreach (GameSumAchievement achievement in needsUnlock)
			{
				(_lookup[achievement.id] as GameAchievement).unlocked = true;
				
				if (SteamManager.Initialized && Globals.BuildType != BuildInfo.BuildType.WEB) SteamUserStats.SetAchievement(achievement.GetSteamID());
			}

			// Cleared last so the next increment starts a new check.
			checkForAchievementUnlocksRoutine = null;
		}
		
		/// <summary>
		/// Skipped on web builds; waits for both the save data and Steam before registering
		/// callbacks. The fields keep the callbacks referenced.
		/// </summary>
		private System.Collections.IEnumerator SetupSteam()
		{
			if (Globals.BuildType == BuildInfo.BuildType.WEB)
			{
				yield break;
			}
			while (!loaded)
			{
				yield return null;
			}
			while (!SteamManager.Initialized)
			{
				yield return null;
			}

			steamGameID = new CGameID(SteamUtils.GetAppID());
			steamStatsReceived = Callback<UserStatsReceived_t>.Create(SteamStatsReceived);
			steamStatStored = Callback<UserStatsStored_t>.Create(SteamStatStored);
			steamAchievementStored = Callback<UserAchievementStored_t>.Create(SteamAchievementStored);
		}

        #region Steam Callbacks
		private System.Collections.IEnumerator RefreshFromSteam()
        {
			bool statsReceived = false;
			WaitForSeconds wait = new WaitForSeconds(1f);
			while (!statsReceived)
			{
				statsReceived = SteamUserStats.RequestCurrentStats();
				yield return wait;
			}
		}

        private void SteamStatsReceived(UserStatsReceived_t pCallback)
        {
        }

		private void SteamStatStored(UserStatsStored_t pCallback)
        {
		}

		private void SteamAchievementStored(UserAchievementStored_t pCallback)
        {
			if (pCallback.m_nGameID == (ulong)steamGameID)
            {
			}
		}
        #endregion

        #region Utilities
        /// <summary>
        /// id must name an achievement entry in _lookup.
        /// </summary>
        public bool Achieved(string id)
		{
			if (!_lookup.ContainsKey(id))
			{
				Debug.LogError("Cannot find achievement with id: " + id);
				return false;
			}
			return (_lookup[id] as GameAchievement).unlocked;
		}

		/// <summary>
		/// Checks room for all rewards before adding any, so a full inventory grants nothing. id
		/// must match an entry in gameSumAchievements; the first match supplies the rewards.
		/// </summary>
		public bool Reward(string id)
		{
			if (!_lookup.ContainsKey(id))
			{
				Debug.LogError("Cannot find achievement to reward with id:" + id);
				return false;
			}
			List <GameSumAchievement> achievements = gameSumAchievements.Where(a => a.id == id).ToList();
			
			Dallalor.Player.Avatar player = Dallalor.Player.Avatar.player0;
			if (!player.inventory.HasSpace(achievements[0].rewards))
			{
				return false;
			}
			foreach (ObjectAmount reward in achievements[0].rewards)
			{
				player.inventory.AddWithPrompt(new ObjectAmount(reward.item, reward.amount), player);
			}
			(_lookup[id] as GameAchievement).rewarded = true;
			return true;
		}

		public bool Rewarded(string id)
		{
			if (!_lookup.ContainsKey(id))
			{
				Debug.LogError("Cannot find achievement to get reward for with id:" + id);
				return false;
			}
			return (_lookup[id] as GameSumAchievement).rewarded;
		}
        #endregion
    }
}
