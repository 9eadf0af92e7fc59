/*
 * Serializable record of one player choice: its category, a subtype naming what changed, and an
 * optional variant that defaults to an empty string.
 */
namespace Dallalor.Player
{
    [System.Serializable]
    public struct PlayerAction
    {
        public enum ActionType
        {
            None,
            Appearance,
            Location,
        }
        
        public ActionType type;
        public string subType;
        public string variant;

        public PlayerAction(ActionType type, string subType, string variant = "")
        {
            this.type = type;
            this.subType = subType;
            this.variant = variant;
        }
    }
}
