/*
 * Dialog condition that passes when the villager's saved data marks it as a starting villager, or
 * the reverse when inverted.
 */
using Dallalor.Character;
using Dallalor.Player;

namespace Dallalor.Dialog
{
	public class DialogConditionVillagerStarting : DialogCondition
	{
		public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Avatar avatar)
		{
			var check = villager.villagerData.status.saveData.startingVillager;
			return invert ? !check : check;
		}
	}
}
