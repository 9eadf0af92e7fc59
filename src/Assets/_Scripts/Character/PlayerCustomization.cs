/*
 * Drives a character's look: which wearables are spawned on the body, the skin, eye, hair and
 * hair-root colors pushed into materials, and the face toggles, all mirrored into the
 * PlayerCustomizationSave asset. Init either restores a saved look by resolving each stored GUID
 * through ContentManager and calling Wear, or falls back to SetDefault when nothing was loaded.
 * Wear(PlayerWearable) first asks RemoveItem to clear the slot, then spawns and attaches the new
 * object, lets WearHatItem reshape or hide hair and head objects, and records the result in
 * wornItems and spawnedItems. Wear(Pattern) reuses that path, then swaps materials for the pattern
 * material and remembers the pattern's guid in customDesigns. Calls made with their save flag set
 * end in UpdateData, which rebuilds the saved item list and colors from this in-memory state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using System.Linq;

namespace Dallalor.Player
{
    public class PlayerCustomization : MonoBehaviour
    {
        // ------------------ Color

        [Header("Colors")]
        private Color eyeColor;
        private Color skinColor;
        private Color hairColor;
        private Color hairRootsColor;

        [SerializeField]
        private Material[] skinMaterials;
        [SerializeField]
        private Material eyeMaterial;
        [SerializeField]
        private Material faceMaterial;

        // ------------------ Face

        private bool freckles;
        private bool cheeks;

        // ------------------ Equipment
        [Header("Default Meshes")]
        // Default items
        [SerializeField]
        private PlayerWearable defaultUpperMesh;
        [SerializeField]
        private PlayerWearable defaultLowerMesh;
        [SerializeField]
        private PlayerWearable defaultShoesMesh;
        [SerializeField]
        private GameObject defaultHair;
        /// <summary>
        /// Points at the spawned hair object once hair is worn; SetColor tints every MeshRenderer
        /// on it and its children, and hats with hideHeadCompletely hide it.
        /// </summary>
        [SerializeField]
        private GameObject hairMesh;

        [Header("Default Colors")]

        [SerializeField]
        private Color defaultSkinColor;
        [SerializeField]
        private Color defaultEyeColor;
        [SerializeField]
        private Color defaultHairColor;
        [SerializeField]
        private Color defaultHairRootsColor;

        // ------------------ Cloth and Attachment

        [Header("Attach Points")]
        [SerializeField]
        private Transform headAttach;
        /// <summary>
        /// The wearable component per slot; a missing key means the slot is empty. Its key set
        /// drives the item list that UpdateData saves.
        /// </summary>
        private Dictionary<PlayerWearable.Location, PlayerWearable> wornItems;
        /// <summary>
        /// The instantiated scene object per slot. Awake adds all six slots with null, so the
        /// indexer reads in this class don't throw for those locations before anything is worn.
        /// </summary>
        private Dictionary<PlayerWearable.Location, GameObject> spawnedItems;

        /// <summary>
        /// Pattern guid per slot when that slot holds a custom design instead of a plain wearable.
        /// It is created lazily by Wear(Pattern), so every reader checks it for null first.
        /// </summary>
        private Dictionary<PlayerWearable.Location, string> customDesigns;

        [Header("Cloth collision")]
        [SerializeField]
        private Transform lowerBodyAttachTransform;
        [SerializeField]
        private List<CapsuleCollider> lowerBodyClothColliders;

        private Avatar avatar;

        // ------------------ Data
        public PlayerCustomizationSave customizationData;

        [SerializeField]
        private GameObject changeFXPrefab;

        // ------------------ Default character model
        [SerializeField]
        private SkinnedMeshRenderer avatarBaseMesh;

        [SerializeField]
        private GameObject headObject;

        [SerializeField]
        private PlayerWearableFromMesh customTShirtMesh;

        /// <summary>
        /// Set only at the end of a full restore in Init, so a second Init after a successful
        /// restore returns at once; the SetDefault path returns before setting it.
        /// </summary>
        private bool loaded;

        private void Awake()
        {
            wornItems = new Dictionary<PlayerWearable.Location, PlayerWearable>();
            spawnedItems = new Dictionary<PlayerWearable.Location, GameObject>();
            // Pre-seeding with null lets the truthiness checks such as spawnedItems[location] in
            // Wear, WearHatItem and SetHeadItemsVisibility run safely on an empty slot.
            spawnedItems.Add(PlayerWearable.Location.Hair, null);
            spawnedItems.Add(PlayerWearable.Location.Head, null);
            spawnedItems.Add(PlayerWearable.Location.Hat, null);
            spawnedItems.Add(PlayerWearable.Location.Lower, null);
            spawnedItems.Add(PlayerWearable.Location.Upper, null);
            spawnedItems.Add(PlayerWearable.Location.Shoes, null);

            avatar = GetComponent<Avatar>();
        }

        // Putting on a custom pattern design.
        public bool Wear(Pattern pattern, bool updateSettings = true)
        {
            GameObject newObj = null;

            // A pattern with no wearableMesh of its own falls back to the custom T-shirt mesh. The
            // chosen wearable's location decides which slot the design is stored under.
            PlayerWearableFromMesh wearable = customTShirtMesh;
            if (pattern.wearableMesh)
            {
                wearable = pattern.wearableMesh.GetComponent<PlayerWearableFromMesh>();
            }

            // Passing false keeps the inner Wear from saving, so data is written once below, after
            // customDesigns holds the pattern guid.
            newObj = Wear(wearable, false);
            // Null means the old item in that slot could not be taken off (for example the
            // inventory was full), so the pattern is not applied and nothing is recorded.
            if (newObj == null)
            {
                return false;
            }
            if(newObj != null)
            {
                var meshRenderer = newObj.GetComponent<PlayerWearableMesh>().skinnedMeshRenderer;

                Material[] mats = null;
                if (meshRenderer)
                { 
                    // Renderer.materials hands back per-renderer material instances, so editing
                    // this array and assigning it back below changes only this spawned object.
                    mats = meshRenderer.materials;
                }
                else {
                    mats = newObj.GetComponent<PlayerWearableMesh>().meshRenderer.materials;
                }

                // A mesh with no material slots gets the pattern as its only material; otherwise
                // each slot whose material name contains "Skin" is kept and every other slot
                // becomes the pattern.
                if (mats.Length == 0)
                {
                    mats = new Material[] { pattern.patternMaterial };
                }
                else
                {
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (!mats[i].name.Contains("Skin"))
                        {
                            mats[i] = pattern.patternMaterial;
                        }
                    }
                }

                if (meshRenderer)
                {
                    meshRenderer.materials = mats;
                }
                else
                {
                    newObj.GetComponent<PlayerWearableMesh>().meshRenderer.materials = mats;
                }
            }
            

            if (customDesigns == null)
            {
                customDesigns = new Dictionary<PlayerWearable.Location, string>();
            }

            if (!customDesigns.ContainsKey(wearable.location))
            {
                customDesigns.Add(wearable.location, "");
            }
            // UpdateData later swaps the wearable's guid in the saved item list for this pattern
            // guid, which is how a design survives a reload.
            customDesigns[wearable.location] = pattern.guid;

            if (updateSettings)
            {
                UpdateData();
                // The location name is lowercased here, while the plain Wear below records it with
                // ToString unchanged.
                avatar.actionHistory.NewAction(PlayerAction.ActionType.Appearance, wearable.location.ToString().ToLowerInvariant(), pattern.variant);
            }
            return true;
        }

        // Put on a wearable
        public GameObject Wear(PlayerWearable item, bool updateSettings = true)
        {
            // With addToInventory true this tries to move the current item back to the inventory;
            // for Hair RemoveItem returns at once, so hair is only replaced by the Destroy further
            // down.
            RemoveItem(item.location, true);

            // The old item could not be taken off (e.g. inventory full), so keep it on.
            if (item.location != PlayerWearable.Location.Hair && wornItems.ContainsKey(item.location) && wornItems[item.location])
            {
                return null;
            }

            // The as cast gives null for a plain PlayerWearable, which selects the branch that
            // instantiates the item's own GameObject.
            var wearableMesh = item as PlayerWearableFromMesh;

            GameObject newObj = null;
            Transform attachPoint = null;
            if (wearableMesh)
            {
                newObj = Instantiate(wearableMesh.meshObject.gameObject);

                var meshRenderer = newObj.GetComponent<PlayerWearableMesh>().skinnedMeshRenderer;
                
                // Sets the new material
                if (meshRenderer)
                {
                    // sharedMaterials assigns the wearable's material assets directly, with no
                    // per-object copies, unlike the pattern path above.
                    meshRenderer.sharedMaterials = wearableMesh.materials;
                }
                else
                {
                    newObj.GetComponent<PlayerWearableMesh>().meshRenderer.sharedMaterials = wearableMesh.materials;
                }

                // Skinned meshes that are not cloth are rebound to the avatar's skeleton; cloth
                // meshes are instead parented to an attach transform below and left to the Cloth
                // simulation.
                if (meshRenderer && !wearableMesh.useCloth)
                {
                    // We create a new mesh that follows the player's skeleton here
                    SwitchSkinnedMesh(newObj);
                }

                // Cloth data
                if (wearableMesh.useCloth) {
                    // Cloth stays disabled while the object is moved, reparented and given
                    // colliders, and EnableCloth turns it back on after the frame ends.
                    newObj.GetComponent<Cloth>().enabled = false;
                    // Only the Lower slot has a cloth attach transform and collider list in this
                    // class.
                    attachPoint = item.location == PlayerWearable.Location.Lower ? lowerBodyAttachTransform : null;

                    newObj.transform.position = attachPoint.transform.position;
                    newObj.transform.rotation = attachPoint.transform.rotation;
                    newObj.transform.SetParent(attachPoint, true);
                    newObj.transform.localScale = new Vector3(1.0f,1.0f,1.0f);

                    List<CapsuleCollider> colliders = item.location == PlayerWearable.Location.Lower ? lowerBodyClothColliders : null;
                    newObj.GetComponent<Cloth>().capsuleColliders = colliders.ToArray();

                    StartCoroutine(EnableCloth(newObj));
                }
            }
            else
            {
                newObj = Instantiate(item.gameObject);
            }
         
            // Get the correct attach point
            switch (item.location)
            {
                case PlayerWearable.Location.Hair:
                    attachPoint = headAttach;
                    break;
                case PlayerWearable.Location.Head:
                    attachPoint = headAttach;
                    break;
                case PlayerWearable.Location.Hat:
                    attachPoint = headAttach;
                    break;
                default:
                    attachPoint = null;
                    break;
            }

            // Set the right position
            if (attachPoint != null)
            {
                newObj.transform.position = attachPoint.transform.position;
                newObj.transform.rotation = attachPoint.transform.rotation;
                newObj.transform.SetParent(headAttach, true);
                // Scale is forced to one after parenting, so the head attach transform's scale
                // doesn't distort the spawned item.
                newObj.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
            }
            
            // Wear the item and modify objects. Hair etc.
            WearHatItem(item);

            // Destroys whatever was spawned in this slot before; for Hair this is the only
            // removal, since RemoveItem skips that slot.
            if (spawnedItems[item.location])
            {
                Destroy(spawnedItems[item.location]);
            }

            spawnedItems[item.location] = newObj;
            wornItems[item.location] = item;

            // Special case for hair since that object is always present, the same mesh for every character.
            if (item.location == PlayerWearable.Location.Hair)
            {
                // hairMesh must point at the new object before SetColor runs, because SetColor
                // tints hairMesh. The colors come from the saved data, not from the color fields.
                hairMesh = newObj;
                SetColor("hair", customizationData.data.hairColor.ToColor(), updateSettings);
                SetColor("hair_roots", customizationData.data.hairRootsColor.ToColor(), updateSettings);
            }

            if (updateSettings) {

                UpdateData();
                // History is written only for an avatar that has an action history and is not the
                // menu avatar.
                if (avatar && avatar.actionHistory && !avatar.menuAvatar) {
                    avatar.actionHistory.NewAction(PlayerAction.ActionType.Appearance, item.location.ToString(), item.variant);
                }
            }

            // Set to player layer
            Globals.SetLayerRecursively(newObj, LayerMask.NameToLayer("Player"));

            // If the worn hat hides the head items, keep the new head item hidden.
            if (item.location == PlayerWearable.Location.Head && wornItems.ContainsKey(PlayerWearable.Location.Hat))
            {
                if (wornItems[PlayerWearable.Location.Hat].hideHeadCompletely || wornItems[PlayerWearable.Location.Hat].hideHeadAttachments) {
                    newObj.SetActive(false);
                }
            }

            // Return reference to the new object
            return newObj;
        }

         // This is the function that makes hats fit by cutting off and modifying the hair mesh based on the position.
         // Manages hair visibility,
        private void WearHatItem(PlayerWearable item)
        {
            // Bends every hair vertex at or above hairModYStart toward a cylinder of radius
            // hatRadiusZ around the local y axis and caps its height, so hair ends under the hat
            // brim.
            if (item.modifyHairMesh)
            {
                var hairMesh = spawnedItems[PlayerWearable.Location.Hair];
                var allFilters = hairMesh.GetComponents<MeshFilter>().ToList();
                allFilters.AddRange(hairMesh.GetComponentsInChildren<MeshFilter>());

                for (int f = 0; f < allFilters.Count; f++) {
                    var v = allFilters[f].mesh.vertices;

                    for (int i = 0; i < v.Length; i++)
                    {
                        float yScale = 0.0f;

                        if (v[i].y >= item.hairModYStart)
                        {
                            // yScale lowers the cap height toward the back: z remapped from
                            // [-hatRadiusZ, hatRadiusZ] to [1, 0] gives the full
                            // hairTiltOffsetBack at z = -hatRadiusZ, and the next line adds up to
                            // hairTiltOffsetLeft toward +x.
                            yScale = Mathf.Lerp(0.0f, item.hairTiltOffsetBack, Mathf.Clamp01(v[i].z.Remap(-item.hatRadiusZ, item.hatRadiusZ, 1.0f, 0.0f)));
                            yScale = Mathf.Lerp(yScale, yScale + item.hairTiltOffsetLeft, Mathf.Clamp01(v[i].x.Remap(-item.hatRadiusX, item.hatRadiusX, 0.0f, 1.0f)));


                            float oldY = v[i].y;
                            // Progress from the start line to the lowered top. Example:
                            // hairModYStart 1.0, hairModYPosFull 1.5, yScale 0.1 and a vertex at y
                            // 1.2 gives 0.2 / 0.4 = 0.5.
                            float z = (v[i].y - item.hairModYStart) / (item.hairModYPosFull - yScale - item.hairModYStart);

                            Vector3 yAxis = new Vector3(0.0f, v[i].y, 0.0f);
                            Vector3 horiz = v[i] - yAxis;
                            // The inverse of the vertex's horizontal distance from the y axis, so
                            // horiz * hatRadiusZ * length puts the vertex on a circle of radius
                            // hatRadiusZ at its own height.
                            float length = 1.0f / Vector2.Distance(Vector2.zero, new Vector2(v[i].x, v[i].z));
                            Vector3 newPos = Vector3.Lerp(v[i], yAxis + (horiz * item.hatRadiusZ * length), Mathf.Clamp01(z));

                            // A vertex already within hatRadiusZ in depth keeps its z, so only
                            // hair sticking out past the hat is pulled in.
                            if (Mathf.Abs(v[i].z) <= item.hatRadiusZ)
                            {
                                newPos.z = v[i].z;
                            }

                            Vector3 futurePos = Vector3.Lerp(v[i], yAxis + (horiz * item.hatRadiusZ * length), 1.0f);
                            // futurePos is the fully projected point. |z| / hatRadiusZ is 0 at the
                            // sides and 1 at front and back, so x is scaled by hatRadiusX /
                            // hatRadiusZ at the sides and by 1 at front and back; for example 0.10
                            // / 0.12 gives about 0.83.
                            float scaleX = Mathf.Lerp(item.hatRadiusX / item.hatRadiusZ, 1.0f, Mathf.Abs(futurePos.z) / item.hatRadiusZ);
                            newPos.x = Mathf.Lerp(newPos.x, newPos.x * scaleX, z);

                            // A vertex already within hatRadiusX in width keeps its x.
                            if (Mathf.Abs(v[i].x) <= item.hatRadiusX)
                            {
                                newPos.x = v[i].x;
                            }

                            v[i] = newPos;
                            // Height is clamped between 0 and the lowered top, flattening any hair
                            // above the hat line.
                            v[i].y = Mathf.Clamp(oldY, 0.0f, item.hairModYPosFull - yScale);
                        }
                        
                    }

                    // Writing to MeshFilter.mesh changes this object's own mesh instance.
                    // RemoveItem and SetHeadItemsVisibility undo the changes with RestoreVertices.
                    allFilters[f].mesh.vertices = v;
                }
                
            }

            if (item.hideHairCompletely) {
                spawnedItems[PlayerWearable.Location.Hair].SetActive(false);
            }

            if (item.hideHeadCompletely)
            {
                if (spawnedItems[PlayerWearable.Location.Head])
                {
                    spawnedItems[PlayerWearable.Location.Head].SetActive(false);
                }
                
                // A hat that hides the head completely also hides the base head object and the
                // hair mesh; RemoveItem turns them back on.
                headObject.SetActive(false);
                hairMesh.SetActive(false);
            }

            if (item.hideHeadAttachments && spawnedItems[PlayerWearable.Location.Head])
            {
                 spawnedItems[PlayerWearable.Location.Head].SetActive(false);
            }
        }

         //Have to wait for end of frame due to the cloth weirdness.
        private IEnumerator EnableCloth(GameObject fromMesh)
        {
            // Cloth is enabled only after the object has been moved and reparented in Wear.
            yield return new WaitForEndOfFrame();
            fromMesh.GetComponent<Cloth>().enabled = true;
        }

        // Removes existing item from body (i.e move to inventory)
        private void RemoveExisting(PlayerWearable.Location location)
        {
            // Gives a worn item back to the inventory: a custom design goes back by its pattern
            // guid and the method stops; otherwise the wearable's GameObject is added.
            if (wornItems.ContainsKey(location) && location != PlayerWearable.Location.Hair)
            {
                if (customDesigns != null && customDesigns.ContainsKey(location))
                {
                    avatar.inventory.Add(customDesigns[location], 1);
                    customDesigns.Remove(location);
                    return;
                }

                if (wornItems.ContainsKey(location))
                {
                    avatar.inventory.Add(wornItems[location].gameObject, 1, false);
                }  
            }
        }

        /// <summary>
        /// Rebuilds the saved item list from scratch: one guid per worn slot, then for each slot
        /// with a custom design the wearable's guid is replaced in place. Example: Upper worn with
        /// the T-shirt guid and design guid P ends with P in that position, so Init reloads it as a
        /// Pattern.
        /// </summary>
        private void UpdateData()
        {
            List<string> items = new List<string>();

            foreach(KeyValuePair<PlayerWearable.Location, PlayerWearable> wornItem in wornItems)
            {
                items.Add(wornItem.Value.guid);
            }

            if (customDesigns != null)
            {
                string guidKey = "";
                foreach(KeyValuePair<PlayerWearable.Location, string> design in customDesigns)
                {
                    switch (design.Key)
                    {
                        case PlayerWearable.Location.Upper:
                            guidKey = wornItems[PlayerWearable.Location.Upper].guid;
                            items[items.IndexOf(guidKey)] = design.Value;

                            break;
                        case PlayerWearable.Location.Lower:
                            guidKey = wornItems[PlayerWearable.Location.Lower].guid;
                            items[items.IndexOf(guidKey)] = design.Value;

                            break;
                        case PlayerWearable.Location.Shoes:
                            guidKey = wornItems[PlayerWearable.Location.Shoes].guid;
                            items[items.IndexOf(guidKey)] = design.Value;
                            break;
                        case PlayerWearable.Location.Hat:
                            guidKey = wornItems[PlayerWearable.Location.Hat].guid;
                            items[items.IndexOf(guidKey)] = design.Value;
                            break;

                    }
                }
            }

            customizationData.data.items = items.ToArray();

            // Only rgb is stored; Init rebuilds the colors with alpha 1.
            customizationData.data.skinColor = new float3(skinColor.r, skinColor.g, skinColor.b);
            customizationData.data.hairColor = new float3(hairColor.r, hairColor.g, hairColor.b);
            customizationData.data.hairRootsColor = new float3(hairRootsColor.r, hairRootsColor.g, hairRootsColor.b);
            customizationData.data.eyeColor = new float3(eyeColor.r, eyeColor.g, eyeColor.b);
            customizationData.data.freckles = freckles;
            customizationData.data.cheeks = cheeks;
        }

        /// <summary>
        /// Parenting beside the base mesh with worldPositionStays false keeps the prefab's local
        /// transform under the character.
        /// </summary>
        private void SwitchSkinnedMesh(GameObject newObj)
        {
            newObj.transform.SetParent(avatarBaseMesh.transform.parent, false);

            var renderer = newObj.GetComponent<PlayerWearableMesh>().skinnedMeshRenderer;

            // Map bone names to bones in target skeleton
            Dictionary<string, Transform> boneMap = new Dictionary<string, Transform>();
            // Bones are matched by GameObject name, so the wearable's rig has to use the same bone
            // names as the base mesh.
            foreach (var bone in avatarBaseMesh.bones)
            {
                boneMap[bone.gameObject.name] = bone;
            }

            Transform[] boneTransforms = new Transform[renderer.bones.Length];

            for (var i = 0; i < renderer.bones.Length; ++i)
            {
                var bone = renderer.bones[i].gameObject;
                if (!boneMap.TryGetValue(bone.name, out boneTransforms[i]))
                {
                    WSDebug.LogWarning("Unable to map bone \"" + bone.name + "\" to target skeleton.");
                    // Logs the first bone name that has no match and stops the loop; the array is
                    // still assigned below.
                    break;
                }
            }

            renderer.bones = boneTransforms;
            renderer.rootBone = avatarBaseMesh.rootBone;
        }

        public void Init()
        {
            if (loaded) return;

            // No saved appearance: SetDefault wears the defaults with saving on, which fills
            // customizationData. loaded stays false.
            if (!customizationData.data.loaded) {
                if (!avatar)
                {
                    avatar = GetComponent<Avatar>();
                }
                SetDefault();
                return;
            }

            // Get colors
            skinColor = new Color(customizationData.data.skinColor.x, customizationData.data.skinColor.y, customizationData.data.skinColor.z, 1.0f);
            eyeColor = new Color(customizationData.data.eyeColor.x, customizationData.data.eyeColor.y, customizationData.data.eyeColor.z, 1.0f);
            hairColor = new Color(customizationData.data.hairColor.x, customizationData.data.hairColor.y, customizationData.data.hairColor.z, 1.0f);
            hairRootsColor = new Color(customizationData.data.hairRootsColor.x, customizationData.data.hairRootsColor.y, customizationData.data.hairRootsColor.z, 1.0f);

            // Set skin
            foreach (Material m in skinMaterials)
            {
                // These Material references are changed directly, so every renderer that uses them
                // picks up the skin tint.
                m.SetColor("_Tint", skinColor);
            }

            // Set eyes
            eyeMaterial.SetColor("_EyeColor", eyeColor);

            // Wear the items
            PlayerWearableHat toChange = null;
            ContentManager manager = FindObjectOfType<ContentManager>();
            if (customizationData.data.items != null)
            {
                foreach (string itemGUID in customizationData.data.items)
                {
                    GameObject lookup = manager.Search(itemGUID);
                   
                    if (lookup != null)
                    {
                        // Hats are held back: the last hat found in the list is worn after
                        // everything else, because WearHatItem reshapes the hair object, which has
                        // to be spawned first.
                        var possibleHat = lookup.GetComponent<PlayerWearableHat>();
                        if (possibleHat)
                        {
                            toChange = possibleHat;
                        }
                        else
                        {
                            var pattern = lookup.GetComponent<Pattern>();
                            if (pattern)
                            {
                                // Saving is off during the restore so Init doesn't rewrite the
                                // data it is reading.
                                Wear(pattern, false);
                            }
                            else
                            {
                                Wear(lookup.GetComponent<PlayerWearable>(), false);
                            }
                        }
                        
                    }
                    else
                    {
                        // A guid that ContentManager can't resolve is skipped with a warning, and
                        // the other items still load.
                        WSDebug.LogWarning("Could not find wearable (" + itemGUID + ") NEED TO REFRESH LOOKUP?");
                    }
                }

                // Need to call this last because we need to stuff the hair parts.
                if (toChange != null)
                {
                    Wear(toChange, false);
                }
            }

            freckles = customizationData.data.freckles;
            cheeks = customizationData.data.cheeks;
            // save false again: these only push the loaded face flags into the face material.
            SetFreckles(freckles, false);
            SetCheeks(cheeks, false);

            loaded = true;
        }

        // Set the player's default appearance
        private void SetDefault()
        {
            // Hair is worn first so hairMesh points at it before the SetColor calls below tint it.
            Wear(defaultHair.GetComponent<PlayerWearable>());
            Wear(defaultUpperMesh);
            Wear(defaultLowerMesh);
            Wear(defaultShoesMesh);

            SetColor("skin", defaultSkinColor);
            SetColor("eye", defaultEyeColor);
            SetColor("hair", defaultHairColor);
            SetColor("hair_roots", defaultHairRootsColor);
            SetFreckles(true);
            SetCheeks(false);
        }

        // Sets color on either skin, hair or eyes.
        public void SetColor(string mode, Color color, bool save = true)
        {

            // An unrecognised mode changes no stored color, but the block below still applies all
            // four current colors.
            switch (mode)
            {
                case "eye":
                    eyeColor = color;
                   break;
               case "skin":
                   skinColor = color;
                   break;
               case "hair":
                   hairColor = color;
                   break;

               case "hair_roots":
                   hairRootsColor = color;
                   break;

            }

            // Set skin
            foreach (Material m in skinMaterials)
            {
                m.SetColor("_Tint", skinColor);
            }

            // Set eyes
            eyeMaterial.SetColor("_EyeColor", eyeColor);

            List<MeshRenderer> allMeshRenderers = new List<MeshRenderer>();
            // Hair materials are reached through renderer.materials, so each hair renderer gets
            // its own tinted instances; skin tint is also passed in as _SkinTint.
            allMeshRenderers.Add(hairMesh.GetComponent<MeshRenderer>());
            allMeshRenderers.AddRange(hairMesh.GetComponentsInChildren<MeshRenderer>());

            // Set hair color
            foreach (MeshRenderer rend in allMeshRenderers)
            {
                foreach (Material mat in rend.materials)
                {
                    mat.SetColor("_Tint", hairColor);
                    mat.SetColor("_TintRoot", hairRootsColor);
                    mat.SetColor("_SkinTint", skinColor);
                }
            }

            // The face material takes the hair-root color as its _HairColor.
            faceMaterial.SetColor("_HairColor", hairRootsColor);

            if (save) {
                UpdateData();
            }
        }

        public PlayerWearable GetWornItemFor(PlayerWearable.Location location)
        {
            if (wornItems.ContainsKey(location))
            {
                return wornItems[location];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves the stored pattern guid through the ContentManager.manager instance; gives null
        /// when no design is recorded for the slot.
        /// </summary>
        public GameObject GetCustomPatternFor(PlayerWearable.Location location)
        {
            if (customDesigns == null) return null;

            if (customDesigns.ContainsKey(location))
            {
                return ContentManager.manager.Search(customDesigns[location]);
            }
            else
            {
                return null;
            }
        }

        public GameObject GetSpawnedItemFor(PlayerWearable.Location location)
        {
            if (spawnedItems.ContainsKey(location))
            {
                return spawnedItems[location];
            }
            else
            {
                return null;
            }
        }

        // Removes an item
        public void RemoveItem(PlayerWearable.Location location, bool addToInventory = true)
        {
            // Hair is never taken off here; a new hair only replaces the old one inside Wear.
            if (location == PlayerWearable.Location.Hair)
            {
                return;
            }

            if (wornItems.ContainsKey(location) && wornItems[location])
            {
                bool isCustomPattern = false;
                if (customDesigns != null && customDesigns.ContainsKey(location))
                {
                    isCustomPattern = true;
                }

                // With a full inventory this shows a message and leaves the item on; Wear sees the
                // slot still filled and returns null.
                if (!avatar.inventory.HasSpace(wornItems[location].guid) && addToInventory) {
                    avatar.hud.ShowMessage(Loc.Translate("inventory_full"));
                    return;
                }

                // Taking off a hat shows the hair again and restores its original vertices,
                // undoing WearHatItem's warp.
                if(location == PlayerWearable.Location.Hat)
                {
                    spawnedItems[PlayerWearable.Location.Hair].SetActive(true);
                    spawnedItems[PlayerWearable.Location.Hair].GetComponent<PlayerWearableHair>().RestoreVertices();
                }

                // Set active again.
                if (wornItems[location].hideHeadCompletely || wornItems[location].hideHeadAttachments)
                {
                    if (spawnedItems[PlayerWearable.Location.Head]) {
                        spawnedItems[PlayerWearable.Location.Head].SetActive(true);
                    }

                    headObject.SetActive(true);
                    hairMesh.SetActive(true);
                }

                if (addToInventory)
                {
                    if (isCustomPattern)
                    {
                        avatar.inventory.Add(customDesigns[location], 1);
                    }
                    else
                    {
                        avatar.inventory.Add(wornItems[location].gameObject, 1, false);
                    }
                   
                }

                if (isCustomPattern)
                {
                    // Clear the custom design
                    customDesigns.Remove(location);
                }

                // Removal is saved right away. The change effect plays only when the item really
                // went back to the inventory.
                Destroy(spawnedItems[location]);
                wornItems.Remove(location);
                UpdateData();

                if (addToInventory)
                {
                    StartCoroutine(PlayFX(0.1f));
                }

            }
        }

        
        /// <summary>
        /// Checks the saved item list rather than wornItems, so it reflects the last UpdateData; a
        /// pattern is matched by its own guid.
        /// </summary>
        public bool IsWearing(GameObject item)
        {
            string guid = item.GetComponent<ItemBase>().guid;
            foreach(string thisguid in customizationData.data.items)
            {
                if(thisguid == guid)
                {
                    return true;
                }
            }

            return false;
            
        }

        // Yeah it's FX"
        public IEnumerator PlayFX(float delay)
        {
            // Any carried tool is put away first so the ChangeClothes animation plays without it.
            if (avatar.carriedEquipment)
            {
                avatar.PutAwayTool(true);
            }

            yield return new WaitForSeconds(delay);

            avatar.animator.Play("ChangeClothes");
            // The effect object is destroyed one second after it spawns.
            Destroy(Instantiate(changeFXPrefab, avatar.transform.position, Quaternion.identity), 1.0f);

            yield return new WaitForSeconds(0.7f);
            
        }

        /// <summary>
        /// Hiding shows the base head and hides the hat and head items. Showing restores the hair
        /// vertices, then calls WearHatItem again so the hat's warp and hide flags are applied once
        /// more.
        /// </summary>
        public void SetHeadItemsVisibility(bool visible)
        {
            if (visible == false)
            {
                headObject.SetActive(true);
                if (spawnedItems[PlayerWearable.Location.Hat])
                {
                    spawnedItems[PlayerWearable.Location.Hat].SetActive(false);
                }

                if (spawnedItems[PlayerWearable.Location.Head])
                {
                    spawnedItems[PlayerWearable.Location.Head].SetActive(false);
                }
            }
            else {

                spawnedItems[PlayerWearable.Location.Hair].GetComponent<PlayerWearableHair>().RestoreVertices();

                if (spawnedItems[PlayerWearable.Location.Head])
                {
                    spawnedItems[PlayerWearable.Location.Head].SetActive(true);
                }

                if (spawnedItems[PlayerWearable.Location.Hat])
                {
                    spawnedItems[PlayerWearable.Location.Hat].SetActive(true);
                    WearHatItem(wornItems[PlayerWearable.Location.Hat]);
                }
            }
           
        }

        public void SetFreckles(bool visible, bool save = true)
        {
            // The shader reads _Freckles as 1 for visible and 0 for hidden; SetCheeks uses _Cheeks
            // the same way.
            faceMaterial.SetFloat("_Freckles", visible ? 1 : 0);
            freckles = visible;

            if (save) {
                UpdateData();
            }
        }

        public void SetCheeks(bool visible, bool save = true)
        {
            faceMaterial.SetFloat("_Cheeks", visible ? 1 : 0);

            cheeks = visible;

            if (save)
            {
                UpdateData();
            }
        }

    }
}
