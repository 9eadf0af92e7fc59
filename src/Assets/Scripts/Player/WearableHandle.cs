/*
 * Data components: PlayerWearableMesh holds one wearable's slot, renderers, paint mesh, shop
 * preview and tool rotation, and PlayerWearableMeshPreview holds a preview's renderers.
 */
using UnityEngine;
using PaintIn3D;
using Dallalor.Character;

namespace Dallalor.Player
{
    public class PlayerWearableMesh : MonoBehaviour
    {
        public PlayerWearable.Location location;
        public SkinnedMeshRenderer skinnedMeshRenderer;

        // Optional mesh to paint on if the skinned mesh is rigged
        public Mesh painterAlternativeMesh;
        public MeshRenderer meshRenderer;
        public GameObject shopPreviewPrefab;
        public Vector3 paintingToolRotation;
    }

    public class PlayerWearableMeshPreview : MonoBehaviour
    {
        public MeshRenderer meshRenderer;
        public SkinnedMeshRenderer skinnedMeshRenderer;
    }
}
