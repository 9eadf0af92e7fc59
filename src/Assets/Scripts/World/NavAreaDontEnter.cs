/*
 * Marks a rectangular area that placement, scatter or villagers should avoid. Start stores its x
 * and z bounds once, as (minX, maxX, minZ, maxZ), from position and scale; for example, x 10 and
 * scale 4 give 8 to 12.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Dallalor.World
{
    public class NavAreaDontEnter : MonoBehaviour
    {
        [HideInInspector] public Vector4 extents;
        public bool blockPlacement;
        public bool blockOnlyHouses;
        public bool blockScatter;
        public bool blockVillagers = true;

        private void Start()
        {
            extents = new Vector4(transform.position.x - (transform.localScale.x / 2.0f),
                transform.position.x + (transform.localScale.x / 2.0f),
                transform.position.z - (transform.localScale.z / 2.0f),
                transform.position.z + (transform.localScale.z / 2.0f));
        }
    }
}
