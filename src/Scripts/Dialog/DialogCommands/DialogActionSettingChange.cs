/*
 * Writes one instance setting on the scene's GameManager from a dialog. Three keywords are
 * replaced before writing: "today" becomes the current playtime game day, "myself" the villager's
 * lowercased name, and "my_type" its lowercased dialog style.
 */
using System.Collections;
using System.Globalization;
using Dallalor.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.Dialog
{
    public class DialogActionSettingChange : DialogAction
    {
        private string setting;
        private string value;

        public DialogActionSettingChange(string setting, string value)
        {
            this.setting = setting;
            this.value = value;
        }
        
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            GameManager gameManager = Object.FindObjectOfType<GameManager>();
            // The keyword checks run in order on the same value field, and each one replaces it.
            if (value == "today")
                value = dialog.worldTime.GetPlaytimeGameDays().ToString(CultureInfo.InvariantCulture);
            if (value == "myself")
                value = dialog.villager.villagerData.name.ToLowerInvariant();
            if (value == "my_type")
                value = dialog.villager.villagerData.dialogStyle.ToString(CultureInfo.InvariantCulture).ToLowerInvariant();
            
            // Any value that is not a keyword is written exactly as given.
            gameManager.instanceSettings.Set(setting, value);
            yield break;
        }
    }
}
