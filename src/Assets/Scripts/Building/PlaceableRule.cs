/*
 * Holds four placement flags as an editor-created asset; PlaceableRuleList picks one per object.
 */
using UnityEngine;

namespace Dallalor.Building
{
    [CreateAssetMenu(fileName = "PlaceableRule", menuName = "Wonderville/Items/Placeable Rule")]
    public class PlaceableRule : ScriptableObject
    {
        public bool ontopOfObjects;
        public bool underObjects;
        public bool floorOnly;
        public bool nothingUnder;
    }
}
