/*
 * Gives an object a public flow direction vector that is set in the inspector.
 */
using UnityEngine;

namespace Dallalor.World
{
    public class WaterFlow : MonoBehaviour
    {
        public Vector3 direction;
    }
}
