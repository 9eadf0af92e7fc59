/*
 * Dialog condition that maps the current world hour to a named part of the day and passes when the
 * hour falls in the chosen part.
 */
using Dallalor.Core;

namespace Dallalor.Dialog
{
    public class DialogConditionTime : DialogCondition
    {
        private Time time;
        public enum Time
        {
            morning, lunch, afternoon, evening, night
        }
		
        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
        {
            var hour = point.manager.worldTime.GetHour();

            switch (time)
            {
            case Time.morning:
                // Each range includes its start hour and excludes its end hour; for example, hour
                // 11 is lunch, not morning.
                return invert != (hour >= 6 && hour < 11);
            case Time.lunch:
                return invert != (hour >= 11 && hour < 14);
            case Time.afternoon:
                return invert != (hour >= 14 && hour < 17);
            case Time.evening:
                return invert != (hour >= 17 && hour < 20);
            case Time.night:
                // Night wraps past midnight, covering hours 20 to 23 and 0 to 5.
                return invert != (hour >= 20 || hour < 6);
			default:
				return false;
			}
        }

        public DialogConditionTime(string time)
		{
			try
			{
				this.time = (Time)System.Enum.Parse(typeof(Time), time, true);
			}
			catch
			{
				// Only a warning is logged, so time keeps its default value, morning.
				WSDebug.LogWarning("Couldn't parse time: " + time);
			}

		}
    }
}
