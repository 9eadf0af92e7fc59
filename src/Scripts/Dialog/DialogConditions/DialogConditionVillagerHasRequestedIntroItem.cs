/*
 * Reads whether the talking villager has already requested its intro item, and invert flips the
 * answer.
 */
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;

namespace Dallalor.Dialog
{
    public class DialogConditionVillagerHasRequestedIntroItem : DialogCondition
    {
        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            bool requested = villager.villagerData.status.saveData.hasRequestedIntroItem;
            
            if (!invert)
                return requested;
            return !requested;
        }
    }
}
