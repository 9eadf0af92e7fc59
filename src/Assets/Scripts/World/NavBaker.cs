/*
 * Builds or removes the navmesh of the NavMeshSurface on the same object, setting baked after a
 * build.
 */
using UnityEngine;

namespace Dallalor.World
{
    public class NavBaker : MonoBehaviour
    {
        public bool baked;

        public void Bake()
        {
            GetComponent<UnityEngine.AI.NavMeshSurface>().BuildNavMesh();
            baked = true;
        }

        public void Clear()
        {
            GetComponent<UnityEngine.AI.NavMeshSurface>().RemoveData();
        }
    }
}
