/*
 * Keeps a per-material index of a creation's pieces and merges their meshes into one mesh with a
 * submesh per material. Init sets the creation root and empty lookups. PieceUpdated must run
 * whenever a piece is added, moved or repainted, because it recomputes that piece's cached
 * vertices relative to the creation's position and moves the piece to its current material's list.
 * PieceRemoved drops a piece, and CleanUp empties both lookups. BuildMesh builds a Unity Mesh at
 * once, while the BuildWSMesh coroutine builds a WOBJMesh over several frames and reports
 * progress.
 */
using Dallalor.Core.DataObjects;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dallalor.Maker
{
    public class MeshBuilder
    {
        /// <summary>
        /// Maps a material name, with " (Instance)" stripped, to the pieces drawn with it; the key
        /// order fixes the submesh order in both build methods.
        /// </summary>
        private Dictionary<string, List<GameObject>> materialObjectLookup;
        /// <summary>
        /// Cached mesh data per piece; every piece listed in materialObjectLookup needs an entry
        /// here, since both build methods index it directly.
        /// </summary>
        private Dictionary<GameObject, MeshObjectData> objectDataLookup;
        private GameObject makerCreation;
        /// <summary>
        /// Runs from 0 to 1 while BuildWSMesh works, for a caller to poll.
        /// </summary>
        public float buildProgress;

        public void Init(GameObject makerCreation)
        {
            this.makerCreation = makerCreation;
            this.materialObjectLookup = new Dictionary<string, List<GameObject>>();
            this.objectDataLookup = new Dictionary<GameObject, MeshObjectData>();
        }

        public void PieceUpdated(GameObject piece)
        {
            // The first update of a piece creates its cache entry.
            if (!this.objectDataLookup.ContainsKey(piece))
            {
                this.objectDataLookup.Add(piece, new MeshObjectData(piece));
            }
            MeshObjectData meshObjectData = this.objectDataLookup[piece];
            // Vertices are baked here, so a piece moved without a new call keeps its old positions
            // in both built meshes.
            meshObjectData.RefreshMeshVertexData(this.makerCreation.transform.position);
            // Unity appends " (Instance)" to the names of instantiated materials; stripping it
            // lets pieces that share a source material share one key.
            string name = meshObjectData.renderer.material.name.Replace(" (Instance)", "");
            // A repainted piece leaves its old material's list; that list stays in the lookup even
            // when empty, so it still becomes a submesh with no triangles.
            if (meshObjectData.material != name)
            {
                if (this.materialObjectLookup.ContainsKey(meshObjectData.material))
                {
                    this.materialObjectLookup[meshObjectData.material].Remove(piece);
                }
                meshObjectData.material = name;
            }
            if (!this.materialObjectLookup.ContainsKey(name))
            {
                this.materialObjectLookup.Add(name, new List<GameObject>());
            }
            // The Contains check keeps repeated updates from listing a piece twice.
            if (!this.materialObjectLookup[name].Contains(piece))
            {
                this.materialObjectLookup[name].Add(piece);
            }
        }

        public void PieceRemoved(GameObject piece)
        {
            // Unknown pieces are ignored.
            if (!this.objectDataLookup.ContainsKey(piece))
            {
                return;
            }
            string material = this.objectDataLookup[piece].material;
            if (this.materialObjectLookup.ContainsKey(material) && this.materialObjectLookup[material].Contains(piece))
            {
                this.materialObjectLookup[material].Remove(piece);
            }
            this.objectDataLookup.Remove(piece);
        }

        /// <summary>
        /// Builds Unity mesh to preview what the creation will look like
        /// </summary>
        public MeshInfo BuildMesh()
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            // One triangle list per material key, filled in the dictionary's enumeration order, so
            // list i lines up with the i-th key in materialList.
            List<List<int>> submeshTriangles = new List<List<int>>();
            int vertexOffset = 0;
            int i = 0;
            foreach (KeyValuePair<string, List<GameObject>> keyValuePair in this.materialObjectLookup)
            {
                submeshTriangles.Add(new List<int>());
                foreach (GameObject gameObject in keyValuePair.Value)
                {
                    // Destroyed pieces still in a list are skipped and add no vertices.
                    if (!gameObject)
                    {
                        continue;
                    }
                    // Pieces' vertices are appended end to end, so each piece's local triangle
                    // indices are shifted by the count already added; after a first piece of 24
                    // vertices, index 0 of the second piece becomes 24.
                    vertexOffset = vertices.Count;
                    MeshObjectData meshObjectData = this.objectDataLookup[gameObject];
                    vertices.AddRange(meshObjectData.transformedVertices);
                    foreach (int item in meshObjectData.mesh.triangles)
                    {
                        submeshTriangles[i].Add(vertexOffset + item);
                    }
                    uvs.AddRange(meshObjectData.mesh.uv);
                    foreach (Vector3 vector in meshObjectData.mesh.normals)
                    {
                        // Normals come from the shared mesh and are rotated by the piece's current
                        // transform, while vertices come from the last refresh.
                        normals.Add(gameObject.transform.TransformDirection(vector));
                    }
                }
                i++;
            }
            MeshInfo meshInfo = new MeshInfo();
            meshInfo.mesh = new Mesh();
            // 32-bit indices let the merged mesh exceed 65,535 vertices.
            meshInfo.mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            meshInfo.mesh.vertices = vertices.ToArray();
            meshInfo.mesh.uv = uvs.ToArray();
            meshInfo.mesh.normals = normals.ToArray();
            meshInfo.mesh.subMeshCount = this.materialObjectLookup.Keys.Count;
            for (int j = 0; j < submeshTriangles.Count; j++)
            {
                meshInfo.mesh.SetTriangles(submeshTriangles[j].ToArray(), j);
            }
            // Keys enumerate in the same order as the loop above, so materialList[j] names submesh
            // j.
            meshInfo.materialList = this.materialObjectLookup.Keys.ToList<string>();
            return meshInfo;
        }

        /// <summary>
        /// Builds the creation's mesh data with one submesh per material, reporting progress in buildProgress
        /// </summary>
        public IEnumerator BuildWSMesh(Action<WOBJMesh> callback)
        {
            // Runs as a coroutine that yields once per piece and once per material to spread the
            // work over frames. PieceUpdated, PieceRemoved and CleanUp must wait until it
            // finishes, because changing the dictionary or a list under a running foreach throws
            // InvalidOperationException.
            this.buildProgress = 0f;
            List<List<int>> triGroups = new List<List<int>>();
            int stripIndex = 0;
            WOBJMesh outMesh = new WOBJMesh();
            List<float3> fVerts = new List<float3>();
            List<float3> fNorms = new List<float3>();
            List<float2> fUvs = new List<float2>();
            // Each material gets an equal share of progress; with four materials the share is
            // 0.25.
            float buildProgressSlice = 1f / this.materialObjectLookup.Keys.Count;
            foreach (KeyValuePair<string, List<GameObject>> keyValuePair in this.materialObjectLookup)
            {
                triGroups.Add(new List<int>());
                int meshCount = keyValuePair.Value.Count;
                foreach (GameObject gameObject in keyValuePair.Value)
                {
                    if (!gameObject)
                    {
                        continue;
                    }
                    int vertStartIndex = fVerts.Count;
                    MeshObjectData meshObjectData = this.objectDataLookup[gameObject];
                    // Vertices come from wsMeshData, which RefreshMeshVertexData keeps equal to
                    // the creation-relative positions.
                    fVerts.AddRange(meshObjectData.wsMeshData.vertices);
                    foreach (int index in meshObjectData.mesh.triangles)
                    {
                        triGroups[stripIndex].Add(vertStartIndex + index);
                    }
                    fUvs.AddRange(meshObjectData.wsMeshData.uvs);
                    foreach (float3 n in meshObjectData.wsMeshData.normals)
                    {
                        fNorms.Add(new float3(gameObject.transform.TransformDirection(n.ToV3())));
                    }

                    // Progress is the finished materials' shares plus the fraction of this
                    // material's pieces reached, scaled to 0 to 0.8. With a share of 0.25, the
                    // second material (stripIndex 1) and the piece at index 2 of 4, this gives
                    // 0.25 + 0.125 = 0.375, reported as 0.3.
                    var currentProg = buildProgressSlice * stripIndex + buildProgressSlice * ((float)keyValuePair.Value.IndexOf(gameObject) / meshCount);
                    this.buildProgress = currentProg * 0.8f;
                    yield return null;
                }
                // After a material's pieces, progress is set to the start of its own share, before
                // stripIndex moves on.
                var progress = buildProgressSlice * stripIndex;
                this.buildProgress = progress * 0.8f;

                stripIndex++;
                yield return null;
            }

            yield return null;
            List<WOBJSubmesh> faceSets = new List<WOBJSubmesh>();
            for (int i = 0; i < triGroups.Count; i++)
            {
                WOBJSubmesh sub = new WOBJSubmesh();
                // Keys are read in the same enumeration order used to fill triGroups, so each
                // submesh gets the material its triangles were collected under.
                sub.materialName = this.materialObjectLookup.Keys.ToArray()[i];
                sub.triangles = triGroups[i].ToArray();
                faceSets.Add(sub);

                yield return null;
            }

            // The last two steps, 0.9 and 1, cover packing the arrays into outMesh and handing it
            // to the callback.
            this.buildProgress = 0.9f;
            yield return null;
            outMesh.subMeshes = faceSets.ToArray();
            outMesh.vertices = fVerts.ToArray();
            outMesh.uvs = fUvs.ToArray();
            outMesh.normals = fNorms.ToArray();
            this.buildProgress = 1;
            // The result is delivered only through the callback; with a null callback it is
            // dropped.
            callback?.Invoke(outMesh);
        }

        public void CleanUp()
        {
            this.materialObjectLookup.Clear();
            this.objectDataLookup.Clear();
        }

        /// <summary>
        /// Caches a piece's Unity Mesh, renderer and material name for faster mesh building
        /// </summary>
        private class MeshObjectData
        {
            public GameObject gameObject;
            public MeshRenderer renderer;
            public string material;
            public UnityEngine.Mesh mesh;
            public WOBJMesh wsMeshData;
            public Vector3[] transformedVertices;

            public MeshObjectData(GameObject fromObject)
            {
                this.gameObject = fromObject;
                // The mesh filter and renderer are taken from the piece itself or, if it has none,
                // from a child.
                MeshFilter meshFilter = fromObject.GetComponent<MeshFilter>();
                if (!meshFilter)
                {
                    meshFilter = fromObject.GetComponentInChildren<MeshFilter>();
                }
                // Reading sharedMesh uses the asset mesh without the copy that reading .mesh would
                // create.
                this.mesh = meshFilter.sharedMesh;
                this.renderer = fromObject.GetComponent<MeshRenderer>();
                if (!this.renderer)
                {
                    this.renderer = fromObject.GetComponentInChildren<MeshRenderer>();
                }
                // Initial material key, stripped as in PieceUpdated; it already matches on the
                // first update, so a new piece is simply added to that list.
                this.material = this.renderer.material.name.Replace(" (Instance)", "");
                this.wsMeshData = new WOBJMesh(this.mesh);
                // Sized to the mesh's vertex count but left at zero until RefreshMeshVertexData
                // fills it.
                this.transformedVertices = new Vector3[this.mesh.vertices.Length];
            }

            public void RefreshMeshVertexData(Vector3 creationOffset)
            {
                for (int i = 0; i < this.transformedVertices.Length; i++)
                {
                    // Each vertex is taken to world space and then shifted by the creation's
                    // position, so it is relative to the creation's origin but not its rotation; a
                    // world vertex at (5,2,0) with the creation at (4,0,0) becomes (1,2,0).
                    this.transformedVertices[i] = this.gameObject.transform.TransformPoint(this.mesh.vertices[i]);
                    this.transformedVertices[i].x -= creationOffset.x;
                    this.transformedVertices[i].y -= creationOffset.y;
                    this.transformedVertices[i].z -= creationOffset.z;
                    // The WOBJ copy is written in the same pass, so BuildMesh and BuildWSMesh see
                    // the same positions.
                    wsMeshData.vertices[i].x = transformedVertices[i].x;
                    wsMeshData.vertices[i].y = transformedVertices[i].y;
                    wsMeshData.vertices[i].z = transformedVertices[i].z;
                }
            }
        }
    }
}
