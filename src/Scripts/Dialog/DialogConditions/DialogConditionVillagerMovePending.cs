/*
 * True when the talking villager's saved moving status is Pending, which is the status the move-in
 * action sets. Invert flips the answer.
 */
using Dallalor.Character;
using Dallalor.Player;

namespace Dallalor.Dialog
{
    public class DialogConditionVillagerMovePending : DialogCondition
    {
        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            bool pending = villager.villagerData.status.saveData.movingStatus ==
                           VillagerSaveData.MovingStatus.Pending;
            if (invert)
                return !pending;
            return pending;
        }
    }
}
