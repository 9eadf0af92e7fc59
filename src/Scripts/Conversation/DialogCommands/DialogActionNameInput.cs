using System.Collections;
using UnityEngine;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Used during the intro to prompt the player to enter their name on the showcase machine.
    /// </summary>
    public class DialogActionNameInput : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            NameInputDialog nameInput = Object.FindObjectOfType<NameInputDialog>();
            nameInput.Show();
            // Polls once per frame until the dialog reports complete. The conversation waits here
            // with no timeout.
            while (!nameInput.complete)
            {
                yield return null;
            }
            result = Result.succeeded;
            yield break;
        }
    }
}
