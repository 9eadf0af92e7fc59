/*
 * Describes one calendar event as an editor asset: its season day, start and end hours, required
 * settings and letter texts. StartEvent spawns the event's prefab and keeps its controller so that
 * Save can pass on to it.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Character;
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.Script.Seasonal
{
	[CreateAssetMenu(fileName = "CalendarEvent", menuName = "Lansanor/Events/Calendar Event", order = 0)]
	public class CalendarEvent : ScriptableObject
	{
		public List<SettingCheck> requiredSettings;

		public string eventID;
		public int day;
		public int startTime;
		public int endTime;
		public Season season;
		public bool allSeasons = false;
		/// <summary>
		/// True only when every required setting passes; an empty list counts as unlocked.
		/// </summary>
		public bool isUnlocked
		{
			get
			{
				foreach (SettingCheck req in requiredSettings)
				{
					if (!Globals.instanceSettings.Check(req))
					{
						return false;
					}
				}
				return true;
			}
		}

		public bool fishingEvent;

		public GameObject managerPrefab;

		[Header("Letters")]
		public VillagerData letterSender;
		public string letterContentAdvanced;
		public string letterContentSameDay;
		private CalendarEventController eventController;


		public CalendarEventController StartEvent()
		{
			eventController = Instantiate(managerPrefab).GetComponent<CalendarEventController>();
			return eventController;
		}

		public void Save()
		{
			if (eventController) eventController.Save();
		}

		/// <summary>
		/// Returns an absolute playtime day, treating dayOfSeason as zero-based and each season as
		/// 30 days. If today is day 5 and the event is day 10, the result is today+5. If today is
		/// day 20, it is today+10+10. If the event is on today's own day, it gives today+30.
		/// </summary>
		public int GetNextDateForEvent(WorldInfo worldInfo)
		{
			int nextDateDays = 0;
			if (worldInfo.dayOfSeason + 1 < day)
			{
				nextDateDays = worldInfo.worldTime.GetPlaytimeGameDays() + (day - (worldInfo.dayOfSeason + 1));
			}
			else
			{
				int daysTillNextMonth = 30 - (worldInfo.dayOfSeason + 1);
				nextDateDays = worldInfo.worldTime.GetPlaytimeGameDays() + daysTillNextMonth + day;
			}

			return nextDateDays;
		}
	}
}
