/*
 * Moves an object that sits in an invalid spot. Test calls TestPosition, which requires the point
 * to be within 0.2 units of the navmesh. A downward ray from 20 units up must then find building
 * collision without a scatter-blocking NavAreaDontEnter or, when no building is hit, no furniture.
 * On failure, GetNewPosition snaps to the nearest navmesh point within 20 units and drops the
 * object from there.
 */
using Dallalor.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Dallalor.World
{
    public class PlacementFixer : MonoBehaviour
    {
        public void Test()
        {
            if (!TestPosition(transform.position))
            {
                GetNewPosition();
            }
        }

        private bool TestPosition(Vector3 position)
        {
            if (!NavMesh.SamplePosition(position, out var _, 0.2f, NavMesh.AllAreas))
            {
                return false;
            }

            var raycastOffset = new Vector3(0.0f, 20.0f, 0.0f);
            var adjustedRaycast = position + raycastOffset;
            var ray = new Ray(adjustedRaycast, -Vector3.up);

            // The 21-unit ray starts 20 units above the point, so it reaches 1 unit below the
            // tested point.
            if (Physics.Raycast(ray, out var hit2, 21.0f, Globals.GetLayerMaskInt("BuildingCollision")))
            {
                var dontEnter = hit2.collider.gameObject.GetComponent<NavAreaDontEnter>();

                if (dontEnter && dontEnter.blockScatter)
                {
                    return false;
                }
            }
            else
            {
                var allHits = Physics.RaycastAll(adjustedRaycast, -Vector3.up, 21.0f,
                    Globals.GetLayerMaskInt("Furniture"));

                // Furniture is checked only when no building collider lies under the point.
                if (allHits.Length > 0)
                {
                    return false;
                }
            }

            return true;
        }

        private void GetNewPosition()
        {
            var basePos = transform.position;
            if (NavMesh.SamplePosition(transform.position, out var hit, 20.0f, NavMesh.AllAreas))
            {
                // When no navmesh point is found, basePos stays the current position and the drop
                // below still runs.
                transform.position = basePos = hit.position;
            }
            else
            {
                Debug.LogWarning("Tried to move " + name + ", but couldn't find close navmesh position");
            }

            transform.position = Globals.GetDropOnNavMeshPos(basePos);
        }
    }
}
