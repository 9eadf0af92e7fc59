/*
 * Base for plantable objects: holds the area type and an empty, overridable Plant hook.
 */
using UnityEngine;

namespace Dallalor.Gardening
{
    public class Plantable : MonoBehaviour
    {
        public PlantingArea.Type plantedIn;

        public virtual void Plant(int startingAge = 0, bool isPicked = false)
        {
        }
    }
}
