/*
 * Starts at most one calendar event per day. Init walks the list in order and launches the first
 * event whose day, season and required settings all match, then records it in
 * Globals.currentEvent. The eventStarted flag blocks further starts until Reset is called.
 * OverrideStartEvent skips every check.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.Script.Seasonal
{
	[CreateAssetMenu(fileName = "CalendarEventManager", menuName = "Lansanor/One-Time/Calendar Event Manager", order = 0)]
	public class CalendarEventManager : SaveObject
	{
		public List<CalendarEvent> events;

		[SerializeField] private WorldInfo _worldInfo;

		[SerializeField] private SettingsList instanceSettings;

		private bool eventStarted;

		public void Reset()
		{
			Globals.currentEvent = null;
			eventStarted = false;
		}

		public void Init()
		{
			if (eventStarted)
			{
				return;
			}
			// No scheduled event starts while this setting names the izakaya as home.
			if (instanceSettings.Get("player_home") == "izakaya")
			{
				return;
			}
			foreach (CalendarEvent e in events)
			{
				// dayOfSeason is zero-based, while event days are one-based.
				if (e.day == _worldInfo.dayOfSeason + 1)
				{
					if (e.season == _worldInfo.season || e.allSeasons)
					{
						bool requirementsMissing = false;
						foreach (SettingCheck check in e.requiredSettings)
						{
							if (!Globals.instanceSettings.Check(check))
							{
								requirementsMissing = true;
								break;
							}
						}
						if (!requirementsMissing)
						{
							WSDebug.Log("Starting event: " + e.name, null);
							e.StartEvent();
							Globals.currentEvent = e;
							eventStarted = true;
							break;
						}
					}
				}
			}
		}

		public CalendarEventController OverrideStartEvent(CalendarEvent eventToStart)
		{
			CalendarEventController controller = eventToStart.StartEvent();
			Globals.currentEvent = eventToStart;
			eventStarted = true;
			return controller;
		}
	}
}
