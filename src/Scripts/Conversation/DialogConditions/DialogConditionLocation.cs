/*
 * Checks whether the current location's type matches a configured string, and invert flips the
 * answer.
 */
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Dialog
{
    public class DialogConditionLocation : DialogCondition
    {
        private string location;
        public DialogConditionLocation(string location)
        {
            this.location = location;
        }

        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            // The type's enum name is lowercased and compared exactly, so the configured string
            // only matches if it is written all in lowercase.
            bool here = Object.FindObjectOfType<GameLocation>().locationData.locationType.ToString().ToLowerInvariant() == location;
            if (invert)
                return !here;
            return here;
        }
    }
}
