/*
 * Checks an instance setting against a value taken from dialog data. Some special string values
 * are resolved for each villager before the manager's instance settings do the comparison.
 */
using System.Globalization;
using Dallalor.Character;
using Dallalor.Core.DataObjects;
using Dallalor.Player;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Used to check instance settings to control what the player sees.
    /// </summary>
    public class DialogConditionSetting : DialogCondition
    {
        private SettingCheck check;

        public DialogConditionSetting(string id, string value)
        {
            check = new SettingCheck();
            // A value that parses as an integer, such as "3", is stored as a number and leaves
            // stringValue unset. Only other text is kept as a string or keyword.
            if (int.TryParse(value, out int result))
            {
                check.value = result;
            }
            else
            {
                check.stringValue = value;
            }
            check.setting = id;
        }

        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            // Make a copy we can scribble on
            string newValue = check.stringValue;
            // Each keyword is replaced with a live value: "myself" with the lowercased villager
            // name, "villager_index" with the villager's position in the manager's list, and
            // "my_type" with its lowercased dialog style.
            if (check.stringValue == "myself")
            {
                newValue = villager.villagerData.name.ToLowerInvariant();
            }
            if (check.stringValue == "villager_index")
            {
                newValue = point.manager.villagerManager.villagers.IndexOf(villager.villagerData).ToString(CultureInfo.InvariantCulture);
            }
            if (check.stringValue == "my_type")
            {
                newValue = villager.villagerData.dialogStyle.ToString(CultureInfo.InvariantCulture).ToLowerInvariant();
            }

            // The resolved value goes into a new SettingCheck, so the stored check keeps its
            // keyword and can resolve it again for a different villager.
            SettingCheck temp = new SettingCheck(check);
            temp.stringValue = newValue;

            if (!invert)
                return point.manager.instanceSettings.Check(temp);
            return !point.manager.instanceSettings.Check(temp);
        }
    }
}
