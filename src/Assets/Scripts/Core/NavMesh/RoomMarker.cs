/*
 * Exposes a scene object's local scale as a room's extents.
 */
using UnityEngine;

namespace Dallalor.Core {
    public class RoomMarker: MonoBehaviour {
        public Vector3 extents => transform.localScale;
    }
}
