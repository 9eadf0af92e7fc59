using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Used to check for a villager whose moving status is 'DecorationReady'.
    /// </summary>
    public class DialogConditionVillagerJustMoved : DialogCondition
    {
        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            // Only DecorationReady matches. Villagers still Pending or already Done do not count
            // as just moved.
            bool justMoved = villager.villagerData.status.saveData.movingStatus ==
                             VillagerSaveData.MovingStatus.DecorationReady;

            if (!invert)
                return justMoved;
            return !justMoved;
        }
    }
}
