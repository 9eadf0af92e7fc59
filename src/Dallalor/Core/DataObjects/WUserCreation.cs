/*
 * Captures a player-built object as data: its mesh flattened into plain float arrays with
 * per-submesh triangles and material names, and a recipe listing each component piece's guid,
 * local transform and pattern. WUserCreatedObject fills that data from a built GameObject through
 * SetMesh and ConfigureRecipe, saves it as one binary file named by its GUID, and loads it back,
 * accepting either a wrapped or a bare record. The recipe also drives pricing: GetCosts counts
 * resource objects, and CalculateCost sums resource sale prices with a markup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.Serialization.Formatters.Binary;
using Dallalor.Maker;
using UnityEngine;

namespace Dallalor.Core.DataObjects
{
    [System.Serializable]
    public class WOBJMesh
    {
        public float3[] vertices;
        public float3[] normals;
        public float2[] uvs;
        public float3[] colors;
        public WOBJSubmesh[] subMeshes;

        /// <summary>
        /// Returns one material name per submesh in submesh order, so index i names the material
        /// for subMeshes[i].
        /// </summary>
        public string[] GetMaterials()
        {
            string[] materials = new string[subMeshes.Length];
            for (int i = 0; i < subMeshes.Length; i++)
            {
                materials[i] = subMeshes[i].materialName;
            }

            return materials;
        }

        public WOBJMesh() { }

        /// <summary>
        /// Copies vertices, normals, UVs and colours but leaves subMeshes null; ConvertToWOBJMesh
        /// fills the submeshes as well. Only the red, green and blue of each colour are kept.
        /// </summary>
        public WOBJMesh(Mesh mesh)
        {
            vertices = new float3[mesh.vertices.Length];
            normals = new float3[mesh.normals.Length];
            uvs = new float2[mesh.uv.Length];
            colors = new float3[mesh.colors.Length];

            for (int i = 0; i < mesh.vertices.Length; i++)
            {
                vertices[i] = new float3(mesh.vertices[i]);
            }

            for (int i = 0; i < mesh.normals.Length; i++)
            {
                normals[i] = new float3(mesh.normals[i]);
            }

            for (int i = 0; i < mesh.uv.Length; i++)
            {
                uvs[i] = new float2(mesh.uv[i].x, mesh.uv[i].y);
            }

            for (int i = 0; i < mesh.colors.Length; i++)
            {
                colors[i] = new float3(mesh.colors[i].r, mesh.colors[i].g, mesh.colors[i].b);
            }
        }
    }

    [System.Serializable]
    public class WOBJSubmesh
    {
        public string materialName;
        /// <summary>
        /// Vertex indices into the parent mesh's arrays, three per triangle, as returned by
        /// Mesh.GetTriangles.
        /// </summary>
        public int[] triangles;
        public WOBJSubmesh() { }
    }

    [System.Serializable]
    public class WObjectData : WUserCreation
    {
        public WOBJMesh mesh;
        public string path;
        public float3 cardColor;
        public string blueprint;
        public WObjectIngredientData[] recipe;
        public float timeSpent;
        public bool downloadedItem;
        public bool snappingOff;

        /// <summary>
        /// Adds one unit of each ingredient's resource object per ingredient, while a pattern is
        /// counted once however many ingredients use it. For example, three ingredients costing
        /// wood, one costing metal and two sharing pattern P give {wood:3, metal:1, P:1}.
        /// Ingredients whose piece or resource can't be found are logged and skipped.
        /// </summary>
        public Dictionary<GameObject, int> GetCosts()
        {
            Dictionary<GameObject, int> costs = new Dictionary<GameObject, int>();
            // Looks up the ContentManager with FindObjectOfType on each call, which scans the
            // loaded objects.
            ContentManager contentManager = UnityEngine.Object.FindObjectOfType<ContentManager>();
            foreach (WObjectIngredientData ingredient in recipe)
            {
                GameObject piece = contentManager.Search(ingredient.guid);
                if (!piece)
                {
                    WSDebug.LogWarning("Couldn't find piece when getting crafting info: " + ingredient.guid);
                    continue;
                }
                ItemBase itemBase = piece.GetComponent<ItemBase>();
                GameObject resource = itemBase.GetResourceCost();
                if (!resource)
                {
                    Debug.LogError("Couldn't get resource cost for: " + itemBase.name);
                    continue;
                }
                if (!costs.ContainsKey(resource))
                {
                    costs.Add(resource, 0);
                }
                costs[resource]++;

                if (ingredient.pattern != null && ingredient.pattern != "")
                {
                    GameObject pattern = contentManager.Search(ingredient.pattern);
                    if (pattern)
                    {
                        if (!costs.ContainsKey(pattern))
                        {
                            costs.Add(pattern, 1);
                        }
                    }
                }
            }

            return costs;
        }

        public WObjectData()
        {
        }

        /// <summary>
        /// Starts with an empty mesh and shares the recipe array with the source. guid, creator,
        /// creatorHistory and customName keep their defaults, while originalCreator and isOriginal
        /// carry over.
        /// </summary>
        public WObjectData(WObjectData copyFrom)
        {
            mesh = new WOBJMesh();
            path = copyFrom.path;
            cardColor = copyFrom.cardColor;
            blueprint = copyFrom.blueprint;
            recipe = copyFrom.recipe;
            timeSpent = copyFrom.timeSpent;
            downloadedItem = copyFrom.downloadedItem;
            snappingOff = copyFrom.snappingOff;
            originalCreator = copyFrom.originalCreator;
            isOriginal = copyFrom.isOriginal;
        }
    }

    [System.Serializable]
    public class WObjectIngredientData
    {
        public string guid;
        public float3 pos;
        public float3 rot;
        public float3 scale;
        /// <summary>
        /// Guid of the pattern item applied to this piece; it is null or empty when no pattern was
        /// found.
        /// </summary>
        public string pattern;

        public WObjectIngredientData() { }
    }

    [System.Serializable]
    public class WUserCreatedObject : WUserCreationBase
    {
        public WObjectData data;
        public bool taldelinContent;

        public string guid
        {
            get
            {
                return data.guid;
            }
            set
            {
                data.guid = value;
            }
        }

        /// <summary>
        /// A new object gets a fresh random GUID before any data is set.
        /// </summary>
        public WUserCreatedObject()
        {
            data = new WObjectData();
            guid = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// The fresh GUID and the given path hold only until Load succeeds, which replaces data
        /// with the file's contents. When downloadedObject is set and the file is not already
        /// marked downloaded, the item is flagged as downloaded and "_o" is appended to its GUID,
        /// so "abc" becomes "abc_o" and a later save writes a separate file.
        /// </summary>
        public WUserCreatedObject(string filePath, bool downloadedObject = false, bool loadImmediately = true)
        {
            data = new WObjectData();
            guid = Guid.NewGuid().ToString();
            data.path = filePath;
            if (loadImmediately)
            {
                Load();
            }
            if (!data.downloadedItem & downloadedObject)
            {
                data.downloadedItem = true;
                data.guid += "_o";
            }
        }

        public void SetMesh(Mesh mesh, string[] materials)
        {
            data.mesh = ConvertToWOBJMesh(mesh, materials);
        }

        public void SetMesh(WOBJMesh mesh)
        {
            data.mesh = mesh;
        }

        public void SetTimeTaken(GameObject inObj)
        {
            data.timeSpent = inObj.GetComponent<MakerCreation>().timeSpent;
        }

        /// <summary>
        /// Chooses the player or the bundled content folder and points data.path at guid +
        /// customObjectExtension there before serializing, so the saved record carries its own
        /// location. It creates the folder if needed, overwrites any existing file and returns the
        /// path written.
        /// </summary>
        public string SaveToFile(bool saveToBundledContent = false)
        {
            if (!saveToBundledContent)
            {
                data.path = ContentManager.manager.playerContentPath + guid + ContentManager.manager.customObjectExtension;
            }
            else
            {
                data.path = ContentManager.manager.bundledContentPath + guid + ContentManager.manager.customObjectExtension;
            }
            string directory = Path.GetDirectoryName(data.path);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            BinaryFormatter bf = new BinaryFormatter();
            FileStream fs = File.Create(data.path);
            bf.Serialize(fs, new SaveManager.SaveObjectData(data));
            fs.Close();
            fs.Dispose();

            if (saveToBundledContent)
            {
                Debug.Log("Design with name: " + data.customName + " - saved to file: " + data.path);
            }

            return data.path;
        }

        /// <summary>
        /// Returns false when the file is missing or when anything fails during reading or casting;
        /// data then keeps its earlier value. A file may hold the record wrapped in SaveObjectData
        /// or as a bare WObjectData, and both are accepted.
        /// </summary>
        public bool Load()
        {
            if (!File.Exists(data.path))
            {
                WSDebug.LogWarning("Trying to load WFurniture file but it's missing: " + data.path);
                return false;
            }
            FileStream file = null;
            try
            {
                BinaryFormatter bf = new BinaryFormatter { Binder = new SaveManager.SaveDataBinder() };
                file = File.Open(data.path, FileMode.Open);
                object loaded = bf.Deserialize(file);
                if (loaded.GetType() == typeof(SaveManager.SaveObjectData))
                {
                    SaveManager.SaveObjectData saveData = (SaveManager.SaveObjectData)loaded;
                    data = (WObjectData)saveData.data;
                }
                else
                {
                    data = (WObjectData)loaded;
                }
            }
            catch (Exception e)
            {
                Debug.Log(e.Message);
                return false;
            }
            finally
            {
                // Closes the stream on success and on failure alike; file stays null when
                // File.Open itself throws.
                if (file != null)
                {
                    file.Close();
                    file.Dispose();
                }
            }
            guid = data.guid;
            return true;
        }

        /// <summary>
        /// Expects materials to have at least subMeshCount entries, the i-th naming the material of
        /// submesh i. Colour alpha is dropped, as in the WOBJMesh constructor.
        /// </summary>
        public static WOBJMesh ConvertToWOBJMesh(Mesh m, string[] materials)
        {
            WOBJMesh mesh = new WOBJMesh();
            mesh.vertices = new float3[m.vertices.Length];
            mesh.normals = new float3[m.normals.Length];
            mesh.uvs = new float2[m.uv.Length];
            mesh.colors = new float3[m.colors.Length];
            for (int i = 0; i < m.vertices.Length; i++)
            {
                mesh.vertices[i] = new float3(m.vertices[i]);
            }

            for (int i = 0; i < m.normals.Length; i++)
            {
                mesh.normals[i] = new float3(m.normals[i]);
            }

            for (int i = 0; i < m.uv.Length; i++)
            {
                mesh.uvs[i] = new float2(m.uv[i].x, m.uv[i].y);
            }

            for (int i = 0; i < m.colors.Length; i++)
            {
                mesh.colors[i] = new float3(m.colors[i].r, m.colors[i].g, m.colors[i].b);
            }

            List<WOBJSubmesh> subMeshes = new List<WOBJSubmesh>();
            for (int i = 0; i < m.subMeshCount; i++)
            {
                WOBJSubmesh subMesh = new WOBJSubmesh();
                subMesh.materialName = materials[i];
                subMesh.triangles = m.GetTriangles(i);
                subMeshes.Add(subMesh);
            }

            mesh.subMeshes = subMeshes.ToArray();

            return mesh;
        }

        /// <summary>
        /// Rebuilds the recipe from scratch, one ingredient for each ItemBase that
        /// Globals.FindItemsInTransform returns, recording its guid and its local position, Euler
        /// rotation and scale. The pattern is found from the name of the renderer's material, taken
        /// from the piece itself or else from a child renderer; no match leaves pattern null.
        /// </summary>
        public void ConfigureRecipe(GameObject inObj)
        {
            List<WObjectIngredientData> newIngredients = new List<WObjectIngredientData>();
            ContentManager cm = UnityEngine.Object.FindObjectOfType<ContentManager>();

            foreach (ItemBase componentItemBase in Globals.FindItemsInTransform(inObj.transform, 0))
            {
                if (componentItemBase)
                {
                    WObjectIngredientData ingredient = new WObjectIngredientData();
                    ingredient.guid = componentItemBase.guid;
                    ingredient.pos = new float3(componentItemBase.transform.localPosition);
                    ingredient.rot = new float3(componentItemBase.transform.localEulerAngles);
                    ingredient.scale = new float3(componentItemBase.transform.localScale);
                    MeshRenderer renderer = componentItemBase.GetComponent<MeshRenderer>();
                    if (!renderer)
                    {
                        renderer = componentItemBase.GetComponentInChildren<MeshRenderer>();
                    }
                    Material mat = renderer.material;
                    Pattern pat = cm.SearchPattern(mat.name);
                    if (pat != null)
                    {
                        ingredient.pattern = pat.GetComponent<ItemBase>().guid;
                    }
                    newIngredients.Add(ingredient);
                }
            }

            data.recipe = newIngredients.ToArray();
        }

        /// <summary>
        /// Collects pieces depth first with children before the parent, so for a root R with child
        /// C the list is C's pieces followed by R.
        /// </summary>
        private List<ItemMakerPiece> FindMakerPieces(Transform t)
        {
            List<ItemMakerPiece> pieces = new List<ItemMakerPiece>();
            foreach (Transform child in t)
            {
                pieces.AddRange(FindMakerPieces(child));
            }
            ItemMakerPiece mP = t.gameObject.GetComponent<ItemMakerPiece>();
            if (mP)
            {
                pieces.Add(mP);
            }
            return pieces;
        }

        /// <summary>
        /// Downloaded items cost nothing. Otherwise each recipe entry adds its resource's sale
        /// price, looked up once per guid and cached, with failed lookups priced at 0; the sum gets
        /// a 25% markup rounded up.
        /// </summary>
        public int CalculateCost()
        {
            if (data.downloadedItem)
            {
                return 0;
            }
            else
            {
                ContentManager cM = UnityEngine.Object.FindObjectOfType<ContentManager>();
                int price = 0;

                Dictionary<string, int> ingredientPrices = new Dictionary<string, int>();

                foreach (var obj in data.recipe)
                {
                    if (!ingredientPrices.ContainsKey(obj.guid))
                    {
                        GameObject ing = cM.Search(obj.guid);
                        if (ing)
                        {
                            try
                            {
                                // Follows the chain from ingredient piece to its resource cost
                                // object to that object's sale price; any exception along the
                                // chain is caught below and the ingredient is priced at 0.
                                ingredientPrices.Add(obj.guid, ing.GetComponent<ItemBase>().GetResourceCost().GetComponent<ItemBase>().GetSalePrice());
                            }
                            catch
                            {
                                WSDebug.LogWarning("Failed looking up price for ingredient with ID: " + obj.guid);
                                ingredientPrices.Add(obj.guid, 0);
                            }
                        }
                        else
                        {
                            WSDebug.LogWarning("Failed looking up price for ingredient with ID: " + obj.guid);
                            ingredientPrices.Add(obj.guid, 0);
                        }
                    }

                    price += ingredientPrices[obj.guid];
                }

                // For example, three pieces at 10 and one at 7 give 37, and 1.25 × 37 = 46.25
                // rounds up to 47.
                return Mathf.CeilToInt(1.25f * price);
            }
        }
    }
}
