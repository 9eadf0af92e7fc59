/*
 * Describes wearable items by body location, with flags and tuning values for tilting, hiding or
 * reshaping hair and head parts. PlayerWearableHair copies every child mesh's vertices in Awake so
 * that RestoreVertices can undo later vertex edits. The hat and mesh-based subclasses only carry
 * data.
 */
using UnityEngine;
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Core.DataObjects;


namespace Dallalor.Player
{
    public class PlayerWearable : ItemBase
    {
        public enum Location
        {
            Hair,
            Head,
            Upper,
            Lower,
            Shoes,
            Hat,
        }

        public Location location;

        [Header("Hair Mesh Modify")]
        public bool modifyHairMesh; 
        
        [Range(0, 1)]
        public float hairTiltOffsetBack;
        [Range(0, 1)]
        public float hairTiltOffsetLeft;
        public bool hideHairCompletely;

        [Header("Head and Attachments")]
        public bool hideHeadCompletely;
        public bool hideHeadAttachments;

        public float hairModYPosFull = 0.347f;
        public float hairModYStart = 0.1f;
        public float hatRadiusX = 0.3f;
        public float hatRadiusZ = 0.4f;
    }

    public class PlayerWearableHair : PlayerWearable
    {
        /// <summary>
        /// Filled once in Awake, so MeshFilters added afterwards are not tracked or restored.
        /// </summary>
        public Dictionary<MeshFilter, List<Vector3>> originalVertexLayouts;


        private void Awake()
        {
            originalVertexLayouts = new Dictionary<MeshFilter, List<Vector3>>();
            MeshFilter[] allMeshes = GetComponentsInChildren<MeshFilter>();
            foreach (MeshFilter filter in allMeshes)
            {
                // Reading filter.mesh gives this filter its own mesh instance, so the snapshot
                // matches the mesh that later edits change.
                originalVertexLayouts.Add(filter, new List<Vector3>(filter.mesh.vertices));
            }
        }

        public void RestoreVertices()
        {
            foreach(KeyValuePair<MeshFilter, List<Vector3>> kvp in originalVertexLayouts)
            {
                // Writes each saved layout back over the current vertices; the vertex count must
                // still match the mesh's other arrays.
                kvp.Key.mesh.vertices = kvp.Value.ToArray();
            }
        }
    }

    public class PlayerWearableHat : PlayerWearable
    { 
    }

    public class PlayerWearableFromMesh : PlayerWearable
    {
        public PlayerWearableMesh meshObject;
        public Material[] materials;
        public int clothingMaterialIndex;
        public bool useCloth;
    }
}
