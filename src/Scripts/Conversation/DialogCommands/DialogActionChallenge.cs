/*
 * Dialog actions that forward a collection challenge step to the collection save, one class per
 * step: assign a random challenge, accept, commence, retry and complete. Each one stores the item
 * type it was built with and passes it to collectionSave from the dialog point's manager. Each
 * step runs at once, without waiting a frame. Each step reports success whatever the save does
 * with the call.
 */
using System.Collections;
using Dallalor.Core.DataObjects;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Used during conversations to manage "collection challenges".
    /// </summary>
    public class DialogActionAssignChallenge : DialogAction
    {
        /// <summary>
        /// The item type whose challenge is assigned, such as fish or bugs, fixed when the action
        /// is built.
        /// </summary>
        private Item.Type type;
        
        public DialogActionAssignChallenge(Item.Type type)
        {
            this.type = type;
        }

        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // No avatar is passed here, unlike the accept, retry and complete steps.
            point.manager.collectionSave.AssignRandomChallenge(type);
            result = Result.succeeded;
            yield break;
        }
    }
    
    public class DialogActionAcceptChallenge : DialogAction
    {
        private Item.Type type;
        
        public DialogActionAcceptChallenge(Item.Type type)
        {
            this.type = type;
        }

        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // The avatar is passed so the save can act on the player who is taking part in the
            // dialog.
            point.manager.collectionSave.AcceptChallenge(type, dialog.avatar);
            result = Result.succeeded;
            yield break;
        }
    }
    
    public class DialogActionCommenceChallenge : DialogAction
    {
        private Item.Type type;
        
        public DialogActionCommenceChallenge(Item.Type type)
        {
            this.type = type;
        }

        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // Like assigning, this step needs only the item type and no avatar.
            point.manager.collectionSave.CommenceChallenge(type);
            result = Result.succeeded;
            yield break;
        }
    }
    
    public class DialogActionRetryChallenge : DialogAction
    {
        private Item.Type type;
        
        public DialogActionRetryChallenge(Item.Type type)
        {
            this.type = type;
        }

        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            point.manager.collectionSave.RetryChallenge(type, dialog.avatar);
            result = Result.succeeded;
            yield break;
        }
    }
    
    public class DialogActionCompleteChallenge : DialogAction
    {
        private Item.Type type;
        
        public DialogActionCompleteChallenge(Item.Type type)
        {
            this.type = type;
        }

        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            point.manager.collectionSave.CompleteChallenge(type, dialog.avatar);
            result = Result.succeeded;
            yield break;
        }
    }
}
