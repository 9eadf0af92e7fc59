using Dallalor.Character;
using Dallalor.Player;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Base class for dialog conditions.
    /// If a check is invert, subclasses flip their result.
    /// </summary>
    public class DialogCondition
    {
        /// <summary>
        /// Each subclass applies invert itself, and the base class never reads it.
        /// </summary>
        public bool invert = false;
        
        /// <summary>
        /// Returns false unless a subclass overrides it.
        /// </summary>
        public virtual bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            return false;
        }
    }
}
