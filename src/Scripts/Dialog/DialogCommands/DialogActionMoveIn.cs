using System.Collections;
using System.Globalization;
using Dallalor.Character;
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Dialog
{
    /// <summary>
    /// When a villager moves in, their home is set with today's game day and their moving status becomes pending.
    /// </summary>
    public class DialogActionMoveIn : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // The game day is stored as invariant-culture text, so the saved value does not depend
            // on the player's locale.
            dialog.villager.villagerData.SetHome(dialog.worldTime.GetPlaytimeGameDays().ToString(CultureInfo.InvariantCulture));
            dialog.villager.villagerData.status.saveData.movingStatus = VillagerSaveData.MovingStatus.Pending;
            result = Result.succeeded;
            yield break;
        }
    }
}
