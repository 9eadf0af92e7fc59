/*
 * Dialog condition that passes once the playtime in game days reaches the day number stored in
 * instance settings under day_after_first_house_placed.
 */
using System;
using Dallalor.Core;

namespace Dallalor.Dialog
{

    public class DialogConditionDayAfterFirstHouse : DialogCondition
    {
        public override bool Check(DialogPoint point, Character.Villager villager, Player.Avatar avatar)
        {
            var result = Int32.TryParse(Globals.instanceSettings.Get("day_after_first_house_placed"), out var dayAfterInt);
            // If the setting is missing or not an integer, the result is false even when inverted.
            if (result)
            {
                var complete = UnityEngine.Object.FindObjectOfType<GameManager>().worldTime.GetPlaytimeGameDays() >= dayAfterInt;
                return invert ? !complete : complete;
            }
            return false;
        }
    }
}
