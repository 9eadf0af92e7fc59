/*
 * Sets the talking villager's saved moving status to Done. It sets no result and finishes at once.
 */
using System.Collections;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;
using UnityEngine;

namespace Dallalor.Dialog
{
    public class DialogActionFinishVillagerMove : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            dialog.villager.villagerData.status.saveData.movingStatus = VillagerSaveData.MovingStatus.Done;
            yield break;
        }
    }
}
