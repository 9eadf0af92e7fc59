using System.Collections;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Returns the character to their normal moods.
    /// </summary>
    public class DialogActionStopMood : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // Acts on the dialog's main villager; result is left unset.
            dialog.villager.StopMood();
            yield break;
        }
    }
}
