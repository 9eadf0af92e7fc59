/*
 * Asks the avatar's HUD to flash the backpack. It does not wait and sets no result.
 */
using System.Collections;
using Dallalor.Character;
using UnityEngine;

namespace Dallalor.Dialog
{
    public class DialogActionFlashBackpack : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            dialog.avatar.hud.FlashBackpack();
            yield break;
        }
    }
}
