/*
 * Checks online state; the only setting it knows is "town_registered". That setting counts as
 * registered when Globals.townID is not the empty string, and invert flips it.
 */
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;

namespace Dallalor.Dialog
{
    public class DialogConditionOnline : DialogCondition
    {
        private string setting;
        public DialogConditionOnline(string setting)
        {
            this.setting = setting;
        }
        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            switch(setting)
            {
                case "town_registered":
                    if (!invert)
                        return Globals.townID != "";
                    return Globals.townID == "";
            }
            // An unknown setting returns false whether or not invert is set.
            return false;
        }
    }
}
