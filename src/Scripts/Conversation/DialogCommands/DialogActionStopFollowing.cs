using System.Collections;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Makes the villager stop following the player.
    /// </summary>
    public class DialogActionStopFollowing : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // Acts on the dialog's main villager; result is left unset.
            dialog.villager.StopFollow();
            yield break;
        }
    }
}
