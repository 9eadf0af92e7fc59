/*
 * Dialog condition that compares the villager's current mood with an Emotion parsed from the
 * constructor string.
 */
using Dallalor.Character;
using Dallalor.Player;
using Dallalor.Core;

namespace Dallalor.Dialog
{
    // <summary>
    /// Just checks if the mood is a certain value
    /// </summary>
    public class DialogConditionMoodCheck : DialogCondition
    {
        readonly Emotion mood;
        public DialogConditionMoodCheck(string mood)
        {
            // This parse is case-sensitive. On failure TryParse leaves the default Emotion value,
            // which the check then matches against.
            System.Enum.TryParse(mood, out this.mood);
        }
        
        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Avatar avatar)
        {
            var moodCheck = villager.mood == mood;
            return invert ? !moodCheck : moodCheck;
        }
    }
}
