/*
 * Records when a building's construction started by storing the current playtime game day in an
 * instance setting.
 */
using System.Collections;
using System.Globalization;
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Starts a building's construction by recording today's game day as its build start.
    /// </summary>
    public class DialogActionUnlockBuilding : DialogAction
    {
        private string buildingID;
        
        public DialogActionUnlockBuilding(string buildingID)
        {
            this.buildingID = buildingID;
        }

        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // The key is the building ID followed by "_build_start", so "bakery" is stored as
            // "bakery_build_start". The day number is formatted with the invariant culture, so it
            // is written the same way in every locale.
            Object.FindObjectOfType<GameManager>().instanceSettings.Set(buildingID + "_build_start",
                dialog.worldTime.GetPlaytimeGameDays().ToString(CultureInfo.InvariantCulture));
            result = Result.succeeded;
            yield break;
        }
    }
}
