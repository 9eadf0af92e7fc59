using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Used to check whether a villager is only visiting and not a resident.
    /// </summary>
    public class DialogConditionVillagerVisiting : DialogCondition
    {
        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            // Only NonResident counts as visiting. Pending, DecorationReady and Done do not.
            bool visiting = villager.villagerData.status.saveData.movingStatus ==
                            VillagerSaveData.MovingStatus.NonResident;

            if (invert)
                return !visiting;
            return visiting;
        }
    }
}
