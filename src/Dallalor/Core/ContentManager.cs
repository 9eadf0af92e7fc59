/*
 * Resolves content ids to prefabs, patterns, materials and thumbnails, and builds runtime
 * GameObjects for player-made designs. Awake publishes one instance through the static field,
 * fills the beta material dictionary and initialises the custom content lookup; every lookup below
 * depends on that having run. Search tries the built-in lookup first, then custom templates, then
 * the blueprint list. CreateCustomObject uses Search to place recipe pieces and FindMaterials to
 * fill renderer slots. It then finishes the object as a plain item, a template clone or a
 * placeable item, depending on the blueprint. The thumbnail overloads call each other, and a flag
 * stops the string and GameObject overloads from looping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dallalor.Core.DataObjects;
using Dallalor.Maker;
using Dallalor.World;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;

namespace Dallalor.Core {
    /// <summary>
    /// Lives across scene loads, so the other scripts reach it through the static field rather than
    /// a scene reference.
    /// </summary>
    public class ContentManager : MonoBehaviour {
        /// <summary>
        /// Assigned in Awake and stays null until an instance has awakened.
        /// </summary>
        public static ContentManager
            manager; // used for referencing between scripts (i.e) list of all furniture objects

        /// <summary>
        /// FormerlySerializedAs keeps inspector values that were saved under the old field name
        /// "lookup".
        /// </summary>
        [FormerlySerializedAs("lookup")]
        public ContentLookup taldelinContentlookup;

        /// <summary>
        /// Thumbnails keyed by item guid; GetThumbnail(GameObject) checks it before it falls back
        /// to pattern textures or Resources.
        /// </summary>
        [SerializeField]
        private DictionaryTex2D texLookup;

        /// <summary>
        /// Must be initialised in Awake before Find, FetchTemplate or FindUserPatternMaterial are
        /// used.
        /// </summary>
        public CustomContentLookup customContentLookup;

        // Key = Exterior pattern id, value = texture
        private Dictionary<string, Texture2D> exteriorThumbnailLookup;

        // Keep this extension!
        [HideInInspector]
        public string customObjectExtension = ".wob";

        [HideInInspector]
        public string customObjectThumbExtension = ".wobt";

        [HideInInspector]
        public string customPatternExtension = ".wpt";

        /// <summary>
        /// Serialized pairs that map a material name to a replacement name; they are copied into
        /// betaMaterialListLookup in Awake.
        /// </summary>
        [SerializeField]
        private List<StringString> betaMaterialList;

        /// <summary>
        /// Used by FindMaterials as the second attempt after an exact-name match fails.
        /// </summary>
        private Dictionary<string, string> betaMaterialListLookup;
        /// <summary>
        /// Built on each access by plain string concatenation, so Globals.savePath must already end
        /// with a separator; "Saves/" gives "Saves/CustomDesigns/".
        /// </summary>
        public string playerContentPath => Globals.savePath + "CustomDesigns/";
        /// <summary>
        /// Also built on each access, below the Unity data folder.
        /// </summary>
        public string bundledContentPath => Application.dataPath + "/ContentBase/BundledItems/";

        /// <summary>
        /// Last resort for Search, matched on MakerBlueprint.id, so every entry needs a
        /// MakerBlueprint component.
        /// </summary>
        [SerializeField]
        private ItemList blueprints;

        private void Awake() {
            // FindObjectsOfType include inactive objects, so can't disable this object without issues.
            if (FindObjectsOfType<ContentManager>().Length > 1) {
                // Destroy is deferred to the end of the frame, so without the return this
                // duplicate would go on to overwrite the static manager and add the beta entries
                // again.
                Destroy(gameObject);
                return;
            }

            // Keeps this object through scene loads so the static reference stays valid.
            DontDestroyOnLoad(gameObject);
            manager = this;

            betaMaterialListLookup = new Dictionary<string, string>();
            foreach (var item in betaMaterialList) {
                // Dictionary.Add throws on a repeated key, which would end Awake before
                // customContentLookup.Init runs.
                betaMaterialListLookup.Add(item.key, item.value);
            }

            customContentLookup.Init();
        }

        #region Customs

        /// <summary>
        /// Spawns an instance of a custom object from a wob id. (id is inside .wob file)
        /// </summary>
        /// <param name="id">The id of the wob file to load</param>
        /// <returns></returns>
        public GameObject SpawnCustomObject(string id) {
            // The id is the one stored inside the .wob data; a miss logs an error and returns
            // null, so callers must check for null.
            var wObj = customContentLookup.Find(id);

            if (wObj == null) {
                Debug.LogError("Could not spawn custom object with id: " + id);
                return null;
            }

            return CreateCustomObject(wObj);
        }

        /// <summary>
        ///  Takes a wob and returns a custom item gameObject ready for interaction
        /// </summary>
        /// <param name="wObject"></param>
        public GameObject CreateCustomObject(WUserCreatedObject wObject, bool createMesh = true) {
            // The blueprint id stored in the design is resolved against built-in content only, and
            // it may be missing; the Unity bool checks below treat a missing blueprint as false.
            var blueprint = taldelinContentlookup.Find(wObject.data.blueprint);
            GameObject obj;
            // A template blueprint is cloned so its components carry over; otherwise the design
            // starts from an empty GameObject.
            if (blueprint && blueprint.GetComponent<MakerBlueprint>().useAsTemplate) {
                obj = Instantiate(blueprint);
            } else {
                obj = new GameObject();
            }

            // The transform is reset to the origin at unit scale so the world-space renderer
            // bounds used for the box collider match local space.
            obj.transform.localScale = new Vector3(1, 1, 1);
            obj.transform.position = Vector3.zero;
            obj.transform.rotation = Quaternion.identity;
            obj.name = wObject.guid;
            obj.layer = Globals.GetLayerMaskInt("Furniture");

            // When createMesh is false no mesh, colliders or pieces are built, the object is
            // tagged Template, and templateObject is set true further down.
            if (createMesh) {
                var objLoader = obj.AddComponent<ObjectLoader>();
                objLoader.LoadFromWOBJMesh(wObject.data.mesh);
                var meshRenderer = obj.GetComponent<MeshRenderer>();
                // FindMaterials returns one entry per name, in the same order, so each resolved
                // material lands in the slot the loader expects; unresolved names leave null
                // slots.
                var mats = FindMaterials(objLoader.GetMaterials()).ToArray();
                meshRenderer.materials = mats;

                if (blueprint &&
                    blueprint.GetComponent<MakerBlueprint>()
                        .meshCollision) // add optional mesh collider to match a non-conforming shape
                {
                    // The MeshCollider is added before the clone, so the clone inherits it and can
                    // be stripped down to a collision-only child.
                    obj.AddComponent<MeshCollider>();

                    var col = Instantiate(obj);
                    col.transform.SetParent(obj.transform);
                    // Every component on the clone except Transform and MeshCollider is removed,
                    // and its children are destroyed below; since Destroy is deferred, enumerating
                    // while destroying is fine.
                    foreach (var comp in col.GetComponents(typeof(Component))) {
                        if (comp.GetType() != typeof(Transform) && comp.GetType() != typeof(MeshCollider)) {
                            Destroy(comp);
                        }
                    }

                    foreach (Transform child in col.transform) {
                        Destroy(child.gameObject);
                    }

                    // Ground blueprints put the collider child on the Ground layer while the
                    // parent stays on Furniture.
                    if (blueprint.GetComponent<MakerBlueprint>().groundObject) {
                        col.layer = LayerMask.NameToLayer("Ground");
                    }
                    // The tag lets the template cleanup loop further down keep this child.
                    col.tag = "RequiredComponent";

                    // Set up nav block
                    var navBlocker =
                        obj.GetComponent<CustomNavigationObject>(); // need to remove old colliders, only want planar collider!
                    if (navBlocker) {
                        // Gives the navigation component the child's mesh collider, when the
                        // blueprint carries one.
                        navBlocker.childMeshCollider = col.GetComponent<MeshCollider>();
                    }
                }

                // A box collider is always added when the mesh is built, whether or not a mesh
                // collider was made above.
                var localBoxCollider = obj.AddComponent<BoxCollider>();

                if (blueprint && blueprint.GetComponent<MakerBlueprint>().overrideBoxColliderSize) {
                    localBoxCollider.size = blueprint.GetComponent<MakerBlueprint>().boxColliderSize;
                    // The center is raised by half the height so the box rests on y = 0; a size of
                    // (2, 3, 1) gives a center of (0, 1.5, 0).
                    localBoxCollider.center = new Vector3(0, localBoxCollider.size.y / 2, 0);
                } else {
                    // Both values come from world-space bounds, which equal local ones because of
                    // the reset transform above.
                    localBoxCollider.center = meshRenderer.bounds.center;
                    localBoxCollider.size = meshRenderer.bounds.size;
                }

                // NavMesh blocker
                if (blueprint == null || blueprint.GetComponent<MakerBlueprint>().createNavBlocker) {
                    var navBlocker =
                        obj.AddComponent<NavMeshObstacle>(); // need to remove old colliders, only want planar collider!
                    var bp = blueprint ? blueprint.GetComponent<MakerBlueprint>() : null;
                    if (bp) {
                        var sizeOverrides = navBlocker.size;
                        // Each size axis is replaced only when its override is positive; overrides
                        // (0, 2, 0) on a default size (1, 1, 1) give (1, 2, 1).
                        if (bp.navMeshObstacleSizeOverrides.x > 0) {
                            sizeOverrides.x = bp.navMeshObstacleSizeOverrides.x;
                        }

                        if (bp.navMeshObstacleSizeOverrides.y > 0) {
                            sizeOverrides.y = bp.navMeshObstacleSizeOverrides.y;
                        }

                        if (bp.navMeshObstacleSizeOverrides.z > 0) {
                            sizeOverrides.z = bp.navMeshObstacleSizeOverrides.z;
                        }

                        navBlocker.size = sizeOverrides;

                        var centerOverride = navBlocker.center;
                        // Center axes are replaced only when non-zero, so an override cannot set
                        // an axis to exactly 0; (0, 0.5, 0) on (0, 0, 0) gives (0, 0.5, 0).
                        if (bp.navMeshObstacleCenterOverride.x != default) {
                            centerOverride.x = bp.navMeshObstacleCenterOverride.x;
                        }

                        if (bp.navMeshObstacleCenterOverride.y != default) {
                            centerOverride.y = bp.navMeshObstacleCenterOverride.y;
                        }

                        if (bp.navMeshObstacleCenterOverride.z != default) {
                            centerOverride.z = bp.navMeshObstacleCenterOverride.z;
                        }

                        navBlocker.center = centerOverride;
                    }
                }

                // add pieces, beta builds may have missing pieces
                foreach (var item in wObject.data.recipe) {
                    var sceneObject = Search(item.guid);
                    if (!sceneObject) {
                        WSDebug.LogWarning("Design contains missing piece: " + item.guid);
                        continue;
                    }

                    var piece = sceneObject.GetComponent<ItemMakerPiece>();
                    // Only lighting pieces are instantiated here; any other resolved entry adds
                    // nothing in this loop.
                    if (piece && piece.lightingPiece) {
                        // The piece is cloned under the design, and its mesh is cloned under that
                        // clone with the piece's material as the shared material.
                        var v = Instantiate(sceneObject, obj.transform);
                        var meshObj = Instantiate(piece.mesh, v.transform);
                        var meshRend = meshObj.GetComponent<MeshRenderer>();
                        meshRend.sharedMaterial = piece.material;

                        // Position, Euler rotation and scale come from the recipe and are applied
                        // in the design's local space.
                        v.transform.localPosition = item.pos.ToV3();
                        v.transform.localRotation = Quaternion.Euler(item.rot.ToV3());
                        v.transform.localScale = item.scale.ToV3();

                        var glowObject = v.GetComponent<ItemMakerPiece>().glowObject;
                        if (glowObject) {
                            glowObject.SetActive(true);
                        }

                        // to avoid subsequent getComponent<..> wipes
                        v.tag = "RequiredComponent";

                        // The maker component is removed from the copy only after its glow object
                        // has been read and activated.
                        Destroy(v.GetComponent<ItemMakerPiece>());
                    }
                }
            }

            // for pickups and other basic objects
            else {
                // Only reached when createMesh is false.
                obj.tag = "Template";
            }

            // if falling back on a template
            if (!blueprint) {
                obj.layer = Globals.GetLayerMaskInt("Furniture");
                var itemBase = obj.AddComponent<ItemBase>();
                itemBase.customName = wObject.data.customName;
                itemBase.variant = "object";
                itemBase.playerCreation = true;
                itemBase.SetGuid(wObject.guid);

                // Convert recipe to costs
                itemBase.costs = ConvertCosts(wObject.data);
                itemBase.hideCostsInMaker = true;
                itemBase.inventoryStackable = true;
                // True when no mesh was built, marking it as a template object.
                obj.GetComponent<ItemBase>().templateObject = !createMesh;

                return obj;
            }

            // initialise values and destory unneccessary components

            var bpCtrl = blueprint.GetComponent<MakerBlueprint>();
            // Template path: the clone keeps only children referenced by InteractableObject or
            // tagged RequiredComponent; the rest come from the blueprint and are destroyed.
            if (bpCtrl.useAsTemplate) {
                var interact = obj.GetComponent<InteractableObject>();
                foreach (Transform item in obj.transform) {
                    if (interact && interact.interactTransform == item.gameObject) {
                        continue;
                    }

                    if (interact && interact.startInteractTransforms.Contains(item.gameObject)) {
                        continue;
                    }

                    if (item.gameObject.CompareTag("RequiredComponent")) {
                        continue;
                    }

                    Destroy(item.gameObject);
                }

                // The cloned blueprint must carry an ItemBase; the saved name is set first so a
                // non-empty override can replace it.
                var itembase = obj.GetComponent<ItemBase>();
                itembase.customName = wObject.data.customName;

                if (!string.IsNullOrEmpty(bpCtrl.customNameOverride)) {
                    if (bpCtrl.translateCustomName) {
                        itembase.customName = Loc.Translate(bpCtrl.customNameOverride);
                    }
                    else {
                        itembase.customName = bpCtrl.customNameOverride;
                    }
                }

                // The guid is set from the design, and the costs are rebuilt from its recipe.
                itembase.SetGuid(wObject.guid);

                // Recalculate costs
                itembase.costs = ConvertCosts(wObject.data);
                itembase.hideCostsInMaker = true;
                itembase.playerCreation = true;
                // Cleared so GetThumbnail skips the stored image and goes on to the texLookup,
                // pattern and Resources fallbacks.
                itembase.thumbnail = null;
                itembase.blueprintID = bpCtrl.id;
                itembase.inventoryStackable = true;

                // Recalculate dimensions
                var pItem = obj.GetComponent<PlaceableItem>();
                if (pItem && pItem.pivot) {
                    // The offset is read from the pivot child of the clone, which survives the
                    // cleanup only when it is referenced or tagged as required.
                    pItem.pivotOffset = pItem.pivot.localPosition;
                }

                if (bpCtrl.rules != null) {
                    // Only rules whose exact type is BlueprintRuleSize and whose mode is SizeLimit
                    // count; null entries are skipped.
                    var limitRules = bpCtrl.rules.Where(r =>
                        r != null && r.GetType() == typeof(BlueprintRuleSize) &&
                        ((BlueprintRuleSize)r).mode == BlueprintRuleSize.Mode.SizeLimit);

                    if (limitRules.Any()) {
                        var first = limitRules.ToList()[0];
                        var ruleSize = first as BlueprintRuleSize;

                        // The first such rule sets the footprint from its x and z limits;
                        // scaleLimits (2, 3, 4) gives dimensions (2, 4). This step expects a
                        // PlaceableItem on the clone.
                        pItem.dimensions = new Vector2(ruleSize.scaleLimits.x, ruleSize.scaleLimits.z);
                    }
                }

                // The blueprint controller is only needed while building, so it is removed from
                // the finished item.
                Destroy(obj.GetComponent<MakerBlueprint>());
                obj.GetComponent<ItemBase>().templateObject = !createMesh;

                return obj;
            }

            // treat as placeable item since it's not a template

            if (blueprint.GetComponent<PlaceableItem>()) {
                obj.layer = Globals.GetLayerMaskInt("Furniture");
                var pItem = obj.AddComponent<PlaceableItem>();
                pItem.customName = wObject.data.customName;

                var template = blueprint.GetComponent<ItemBase>();
                pItem.type = template.type;
                pItem.variant = template.variant;
                pItem.makerCategory = template.makerCategory;
                pItem.SetGuid(wObject.guid);
                pItem.costs = ConvertCosts(wObject.data);
                pItem.hideCostsInMaker = true;
                pItem.playerCreation = true;
                pItem.blueprintID = bpCtrl.id;
                pItem.inventoryStackable = true;

                var origItem = blueprint.GetComponent<PlaceableItem>();
                if (origItem.pivot) {
                    pItem.pivotOffset = origItem.pivot.localPosition;
                }

                // Dimensions
                var limitRules = bpCtrl.rules.Where(r =>
                    r.GetType() == typeof(BlueprintRuleSize) &&
                    ((BlueprintRuleSize)r).mode == BlueprintRuleSize.Mode.SizeLimit);

                if (limitRules.Any()) {
                    var first = limitRules.ToList()[0];
                    var ruleSize = first as BlueprintRuleSize;

                    pItem.dimensions = new Vector2(ruleSize.scaleLimits.x, ruleSize.scaleLimits.z);
                }

                obj.GetComponent<ItemBase>().templateObject = !createMesh;
                return obj;
            }

            // A blueprint that is neither a template nor placeable returns the object without any
            // item component.
            return obj;
        }

        /// <summary>
        /// Each key and value from GetCosts becomes one ObjectAmount, in the order the data
        /// enumerates them; empty data gives an empty list.
        /// </summary>
        private List<ObjectAmount> ConvertCosts(WObjectData fromData) {
            var costs = new List<ObjectAmount>();

            foreach (var item in fromData.GetCosts()) {
                costs.Add(new ObjectAmount(item.Key, item.Value));
            }

            return costs;
        }

        /// <summary>
        /// Resolves each name in three stages: exact name, then the beta rename table, then user
        /// pattern materials; a miss adds null so the list stays the same length as the input.
        /// </summary>
        public List<Material> FindMaterials(List<string> names) {
            var mats = new List<Material>();

            foreach (var name in names) {
                var foundMat = taldelinContentlookup.FindMaterial(name);

                // first, look for exact match

                if (foundMat != null) {
                    mats.Add(foundMat);

                    // second, look for best match, and replace it with that (should only happen during beta files which have pattern and object material separate)
                }
                else {
                    foundMat = betaMaterialListLookup.ContainsKey(name)
                        ? taldelinContentlookup.FindMaterial(betaMaterialListLookup[name])
                        : null;
                    if (foundMat) {
                        mats.Add(foundMat);

                        // look for it in the user content area
                    }
                    else if (customContentLookup.FindUserPatternMaterial(name)) {
                        mats.Add(customContentLookup.FindUserPatternMaterial(name));
                    }
                    else {
                        mats.Add(null);

                        // could not find, ignore
                        WSDebug.Log("Couldn't lookup material: " + name +
                                    ", make sure to add the MakerMaterial tag to the Material in Unity");
                    }
                }
            }

            return mats;
        }
        #endregion


        #region World

        /// <summary>
        /// Resolves through the instance's ItemBase guid; an object without ItemBase gives null,
        /// and fromInstance itself must not be null.
        /// </summary>
        public GameObject Search(GameObject fromInstance) {
            var item = fromInstance.GetComponent<ItemBase>();
            if (!item) {
                return null;
            }

            return Search(item.guid);
        }

        public GameObject Search(string id) {
            // Both cash resource ids always resolve to null, before any lookup.
            if (id == "ResourceCash" || id == "ResourceCashSpecial") {
                return null;
            }

            // if for some reason we can reference it from the manager object, we can find it with ease
            if (taldelinContentlookup == null) {
                WSDebug.LogWarning("Error with prefab lookup, do you have it enabled in-level?");
                return null;
            }

            // The first hit wins, in this order: built-in prefab, custom template, blueprint list,
            // so a built-in id hides a custom one with the same id.
            var prefab = taldelinContentlookup.Find(id);
            if (prefab != null) {
                return prefab;
            }

            var customTemplate = customContentLookup.FetchTemplate(id);
            if (customTemplate != null) {
                return customTemplate;
            }

            var somethingOfInterest = blueprints.items.Where(bp => bp.GetComponent<MakerBlueprint>().id == id);

            if (somethingOfInterest.Any()) {
                return somethingOfInterest.ToList()[0];
            }

            return null;
        }

        public Pattern SearchPattern(string id) {
            // for convenience we can strip some common endings
            id = id.Replace("(Instance)", string.Empty).Replace(" ", string.Empty);

            // if for some reason we can reference it from the manager object, we can find it with ease
            if (taldelinContentlookup == null) {
                WSDebug.LogWarning("Error with prefab lookup, do you have it enabled in-level?");
                return null;
            }

            return taldelinContentlookup.FindPattern(id);
        }

        /// <summary>
        /// Tries, in order, the item's own thumbnail, texLookup by guid, the pattern's texture, and
        /// then the Resources thumbnail; without texLookup only the pattern texture is tried after
        /// the item's own thumbnail.
        /// </summary>
        public Texture2D GetThumbnail(GameObject forObject) {
            if (!forObject) {
                return null;
            }

            var item = forObject.GetComponent<ItemBase>();
            if (!item) {
                return null;
            }

            var customThumb = item.thumbnail;
            if (customThumb) {
                return customThumb;
            }

            var pcPat = forObject.GetComponent<Pattern>();

            if (texLookup != null) {
                var foundTex = texLookup.Fetch(item.guid);
                if (foundTex) {
                    return foundTex;
                }

                // For player custom designs, return whatver is in the material
                if (pcPat) {
                    return GetPatternTex(pcPat);
                }

                // forceThumbSearch is passed as true so the string overload goes straight to
                // Resources instead of calling back into this method.
                var tex = GetThumbnail(item.guid, true);
                if (tex) {
                    return tex;
                }
            }
            else if (pcPat) {
                return GetPatternTex(pcPat);
            }

            return null;
        }

        /// <summary>
        /// Exterior roof and wall patterns use their stored thumbnail, and any other pattern uses
        /// its material's _MainTex when that is a Texture2D.
        /// </summary>
        private Texture2D GetPatternTex(Pattern pat) {
            // exterior patterns - use thumb from file
            if (pat.area == PatternType.Exterior_Roof || pat.area == PatternType.Exterior_Wall) {
                return pat.thumbnail;
            }

            if (pat.patternMaterial) {
                var matMainTex = pat.patternMaterial.GetTexture("_MainTex") as Texture2D;
                if (matMainTex) {
                    return matMainTex;
                }
            }

            return null;
        }

        /// <summary>
        /// Flowers pick their image by growth state: with a growTime of 5 and an age of 3 the
        /// infant thumbnail is used; once grown, the picked thumbnail or the item thumbnail. The
        /// found object must carry a FlowerBase.
        /// </summary>
        public Texture2D GetThumbnail(InventoryItem item) {
            if (item.itemData is InventoryItemDataFlower) {
                // if it's a flower, give it special treatment
                var obj = Search(item.id);
                if (!obj) {
                    return null;
                }

                var flower = obj.GetComponent<FlowerBase>();
                var itemData = (InventoryItemDataFlower)item.itemData;

                if (itemData.age < flower.growTime) {
                    return flower.infantThumb;
                }

                return itemData.isPicked ? flower.pickedThumb : obj.GetComponent<ItemBase>().thumbnail;
            }

            return GetThumbnail(item.id);
        }

        /// <summary>
        /// When the id resolves and the search is not forced, the GameObject overload decides, and
        /// no Resources fallback follows even if it returns null; otherwise "Thumbnails/" plus the
        /// id is loaded, so "Chair" loads "Thumbnails/Chair".
        /// </summary>
        public Texture2D GetThumbnail(string id,
            bool forceThumbSearch = false) // Sometimes we might want the git case over reading from the object
        {
            var item = Search(id);

            if (item && !forceThumbSearch) {
                return GetThumbnail(item);

                // for special buid-in objects
            }

            var builtinLookup = Resources.Load("Thumbnails/" + id) as Texture2D;
            if (builtinLookup) {
                return builtinLookup;
            }

            // we were unable to find anything whatsoever
            return null;
        }

        #endregion

        /// <summary>
        /// Both entries below pass straight through to the custom content lookup.
        /// </summary>
        public void RemoveCustomObject(string id) {
            customContentLookup.Remove(id);
        }

        public void Wipe() {
            customContentLookup.Wipe();
        }
    }
}
