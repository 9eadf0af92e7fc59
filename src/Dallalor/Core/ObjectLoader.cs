/*
 * Builds a Unity mesh from a WOBJMesh and puts it on this object, adding a MeshFilter and
 * MeshRenderer when they are missing. The WOBJMesh is kept so GetMaterials can read its materials
 * later, so LoadFromWOBJMesh must run before GetMaterials.
 */
using System.Collections.Generic;
using System.Linq;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Core {
    public class ObjectLoader : MonoBehaviour {
        private WOBJMesh loadedMesh;

        public void LoadFromWOBJMesh(WOBJMesh wobjMesh) {
            loadedMesh = wobjMesh;

            var mesh = new Mesh();
            mesh.name = gameObject.name;
            // 32-bit indices let one mesh use more than the 65,535 vertices that the default
            // 16-bit format can address.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = wobjMesh.vertices.Select(v => v.ToV3()).ToArray();
            // UVs, colors and normals are taken only when there is exactly one per vertex; with
            // any other count they are skipped.
            if (wobjMesh.uvs != null && wobjMesh.uvs.Length == wobjMesh.vertices.Length) {
                mesh.uv = wobjMesh.uvs.Select(uv => uv.ToV2()).ToArray();
            }
            if (wobjMesh.colors != null && wobjMesh.colors.Length == wobjMesh.vertices.Length) {
                mesh.colors = wobjMesh.colors.Select(c => c.ToColor()).ToArray();
            }

            mesh.subMeshCount = wobjMesh.subMeshes.Length;
            for (int i = 0; i < wobjMesh.subMeshes.Length; i++) {
                mesh.SetTriangles(wobjMesh.subMeshes[i].triangles, i);
            }

            // Normals are set or recalculated after the triangles because RecalculateNormals works
            // from them.
            if (wobjMesh.normals != null && wobjMesh.normals.Length == wobjMesh.vertices.Length) {
                mesh.normals = wobjMesh.normals.Select(n => n.ToV3()).ToArray();
            } else {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();

            var meshFilter = GetComponent<MeshFilter>() ? GetComponent<MeshFilter>() : gameObject.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = mesh;
            if (!GetComponent<MeshRenderer>()) {
                gameObject.AddComponent<MeshRenderer>();
            }
        }

        public List<string> GetMaterials() {
            return loadedMesh.GetMaterials().ToList();
        }
    }
}
