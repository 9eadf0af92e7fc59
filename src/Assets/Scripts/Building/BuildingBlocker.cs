/*
 * Has no behaviour of its own; it only carries the onlyBuildings flag for other components to
 * read.
 */
using UnityEngine;

namespace Dallalor.Building
{
    public class BuildingBlocker : MonoBehaviour
    {
        [Tooltip("Only houses may not be placed here, other items may")]
        public bool onlyBuildings;
    }
}
