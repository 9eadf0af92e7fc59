using System.Collections;
using UnityEngine;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Hides the quest marker above the villager's head.
    /// </summary>
    public class DialogActionRemoveQuestMarker : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // This only hides the marker. No quest state changes, and result is left unset.
            dialog.villager.SetQuestMarkerVisible(false);
            yield break;
        }
    }
}
