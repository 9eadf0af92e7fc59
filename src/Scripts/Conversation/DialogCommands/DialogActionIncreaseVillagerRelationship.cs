/*
 * Raises the talking villager's relationship score for the fixed key "player". It sets no result.
 */
using System.Collections;
using Dallalor.Character;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dallalor.Dialog
{
    public class DialogActionIncreaseVillagerRelationship : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            dialog.villager.villagerData.IncreaseRelationship("player");
            yield break;
        }
    }
}
