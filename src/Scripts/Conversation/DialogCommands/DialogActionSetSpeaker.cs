using System.Collections;
using UnityEngine;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Used in conversations to make additional villagers active and pop into dialog mode alongside the main villager.
    /// </summary>
    public class DialogActionSetSpeaker : DialogAction
    {
        private string characterName;

        public DialogActionSetSpeaker(string characterName)
        {
            this.characterName = characterName;
        }
        
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // SetSpeaker's boolean maps straight onto the result. The name is passed through as
            // given, with no case folding.
            result = dialog.SetSpeaker(characterName) ? Result.succeeded : Result.failed;
            yield break;
        }
    }
}
