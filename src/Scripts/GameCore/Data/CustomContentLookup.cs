/*
 * Keeps guid-keyed registries of custom objects and patterns loaded from the bundled and player
 * content folders, along with the GameObject templates built from them. LoadCustomObject and
 * LoadCustomPattern resolve a path by trying the bundled folder before the player folder, parse
 * the data through LoadUserObjectData or LoadPatternData, build a template, register it with
 * AddToTemplates and attach a thumbnail found next to the data file. FetchTemplate returns a
 * cached template or loads one from disk by guid. Some methods recreate their dictionaries when
 * null, but Remove, Find, FindPattern, AddToTemplates and GetItemsList need Init (or an earlier
 * lazy load) to have run first. Wipe destroys the templates and empties every registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Core
{
    /// <summary>
    ///     Class that executes management of objects from stream directory
    /// </summary>
    [CreateAssetMenu(fileName = "CustomContentLookup", menuName = "Wonderville/Custom Content/Custom Content Lookup", order = 1)]
    public class CustomContentLookup : ScriptableObject
    {
        // --- Lookup variables ---

        /// <summary>
        ///     Dictionary used to store custom objects data
        /// </summary>
        Dictionary<string, WUserCreatedObject> lookup;

        /// <summary>
        ///     Dictionary used to store custom pattern data
        /// </summary>
        Dictionary<string, WUserPattern> userPatternLookup;

        /// <summary>
        ///     Dictionary used to store custom pattern materials
        /// </summary>
        Dictionary<string, Material> userPatternMaterials;

        /// <summary>
        ///     Dictionary used to keep track of deployable GameObjects
        /// </summary>
        Dictionary<string, GameObject> templates;

        /// <summary>
        ///     Folder GameObject used to store custom content templates
        /// </summary>
        GameObject templateFolder;

        /// <summary>
        /// Created on first use by CreatePatternTemplate and appended to for each pattern template
        /// built; Wipe leaves it untouched.
        /// </summary>
        ItemList userPatternList;

        /// <summary>
        /// Its ItemBase price is the per-unit multiplier for pattern prices in
        /// CreatePatternTemplate, which reads it without a null check, so it must be assigned on
        /// the asset.
        /// </summary>
        [SerializeField]
        GameObject paintingTimeResource;

        /// <summary>
        ///     Init dictionaries used in this class, must be called at start of app
        /// </summary>
        public void Init()
        {
            // Replaces the dictionaries, discarding any existing entries; userPatternMaterials is
            // not created here but on demand in LoadPatternData.
            lookup = new Dictionary<string, WUserCreatedObject>();
            userPatternLookup = new Dictionary<string, WUserPattern>();
            templates = new Dictionary<string, GameObject>();
        }

        // --- Data interaction ---

        /// <summary>
        ///     Loads custom object from hierachy folder that holds object data
        /// </summary>
        public Tuple<WUserCreatedObject, GameObject> LoadCustomObject(string path, bool isFullPath)
        {
            // Only set true when a relative path resolves to the bundled folder; a full path
            // always leaves it false, whatever folder it points into.
            bool taldelinObject = false;
            string objectPath = "";
            if (!isFullPath)
            {
                // The bundled folder is checked first, so a bundled file shadows a player file
                // with the same name; the player path is used without checking it exists, leaving
                // that to LoadUserObjectData.
                objectPath = ContentManager.manager.bundledContentPath + path + ContentManager.manager.customObjectExtension;
                if (!File.Exists(objectPath))
                {
                    objectPath = ContentManager.manager.playerContentPath + path + ContentManager.manager.customObjectExtension;
                }
                else
                {
                    taldelinObject = true;
                }
            }
            else
            {
                objectPath = path;
            }

            // Overwrite is true, so reloading a guid already in lookup replaces its record instead
            // of being rejected.
            WUserCreatedObject objectData = LoadUserObjectData(objectPath, true);
            if (objectData == null)
            {
                // Reached when the file is missing; FetchTemplate only calls this after confirming
                // the file exists, so its use of Item2 doesn't see this null.
                return null;
            }
            objectData.taldelinContent = taldelinObject;
            GameObject customObject = ContentManager.manager.CreateCustomObject(objectData, false);
            // Overwrite is true, so any earlier template for this guid is destroyed and replaced.
            AddToTemplates(objectData.guid, customObject, true);

            // Replace swaps every occurrence of the object extension in the path for the thumbnail
            // extension, so the thumbnail is expected beside the data file with the same base
            // name.
            Texture2D objectThumbnail = LoadThumbnail(objectPath.Replace(ContentManager.manager.customObjectExtension,
                                                                         ContentManager.manager.customObjectThumbExtension));
            if (objectThumbnail)
            {
                // Assumes the object built by CreateCustomObject carries an ItemBase component.
                customObject.GetComponent<ItemBase>().thumbnail = objectThumbnail;
            }

            return new Tuple<WUserCreatedObject, GameObject>(objectData, customObject);
        }

        /// <summary>
        ///     Loads custom object data from placed object inside object hierarchy folder
        /// </summary>
        public WUserCreatedObject LoadUserObjectData(string path, bool overwrite)
        {
            // in case of app restart
            if (lookup == null)
            {
                // Also covers lookup still being null because Init has not run since the asset was
                // loaded.
                lookup = new Dictionary<string, WUserCreatedObject>();
            }

            if (!File.Exists(path))
            {
                Debug.LogWarning("Couldn't load player object from path: " + path);
                return null;
            }

            WUserCreatedObject userObject = new WUserCreatedObject(path, false, true);

            // Reject duplicated guids unless overwriting, otherwise replace the existing entry
            if (lookup.ContainsKey(userObject.guid) && !overwrite)
            {
                Debug.LogError("Duplicated guid found: " + userObject.guid);
                return null;
            }

            // Remove followed by Add amounts to replacing the old record with the new one.
            if (lookup.ContainsKey(userObject.guid) && overwrite)
            {
                lookup.Remove(userObject.guid);
            }

            lookup.Add(userObject.guid, userObject);

            return userObject;
        }

        /// <summary>
        ///     Removes preloaded custom object from dictionary
        /// </summary>
        public void Remove(string guid)
        {
            // Only drops the data record; any template for the guid stays in templates, but
            // GetItemsList walks lookup, so the object no longer appears in its lists.
            if (lookup.ContainsKey(guid))
            {
                lookup.Remove(guid);
            }
        }

        /// <summary>
        ///     Loads custom pattern from hierarchy folder that holds pattern data
        /// </summary>
        public WUserPattern LoadPatternData(string path)
        {
            if (userPatternLookup == null)
            {
                userPatternLookup = new Dictionary<string, WUserPattern>();
            }

            if (userPatternMaterials == null)
            {
                userPatternMaterials = new Dictionary<string, Material>();
            }

            // Unlike objects, a duplicate pattern guid is always replaced, and the file's
            // existence is not checked first.
            WUserPattern userPattern = new WUserPattern(path);
            if (userPatternLookup.ContainsKey(userPattern.guid))
            {
                userPatternLookup[userPattern.guid] = userPattern;
            }
            else
            {
                userPatternLookup.Add(userPattern.guid, userPattern);
            }

            // LoadImage resizes the texture to the encoded image's dimensions, so width and height
            // only matter for the raw pixel path.
            Texture2D patternTexture = new Texture2D(userPattern.width, userPattern.height, TextureFormat.ARGB32, false);

            // Encoded image bytes take precedence; the raw pixel array needs Apply to upload,
            // which LoadImage does on its own.
            if (userPattern.data.bytes != null)
            {
                patternTexture.LoadImage(userPattern.data.bytes);
            }
            else
            {
                patternTexture.SetPixels(userPattern.pixels);
                patternTexture.Apply();
            }

            // Default material for patterns that are neither wall nor floor, with a light grey
            // tint.
            Material patternMaterial = new Material(Shader.Find("Taldelin/WrapLambert"));
            patternMaterial.SetColor("_Tint", new Color(0.9f, 0.9f, 0.9f));
            patternMaterial.name = userPattern.guid;

            patternMaterial.SetTexture("_MainTex", patternTexture);
            // Wall and floor patterns switch to projection shaders; in _MainTex_ST the first two
            // values are tiling, so walls mirror horizontally at 0.4 scale while floors mirror on
            // both axes.
            if (userPattern.area == (int)PatternType.Wall)
            {
                patternMaterial.shader = Shader.Find("Taldelin/ProjectionWalls");
                patternMaterial.SetVector("_MainTex_ST", new Vector4(-0.4f, 0.4f, 0.0f, 0.0f));
                patternMaterial.SetColor("_Color", new Color(0.9f, 0.9f, 0.9f));
            }

            if (userPattern.area == (int)PatternType.Floor)
            {
                patternMaterial.shader = Shader.Find("Taldelin/ProjectionFloors");
                patternMaterial.SetVector("_MainTex_ST", new Vector4(-0.4f, -0.4f, 0.0f, 0.0f));
                patternMaterial.SetColor("_Color", new Color(0.9f, 0.9f, 0.9f));
            }

            // A reload replaces the stored material; the previous material and its texture are not
            // destroyed here.
            if (userPatternMaterials.ContainsKey(userPattern.guid))
            {
                userPatternMaterials[userPattern.guid] = patternMaterial;
            }
            else
            {
                userPatternMaterials.Add(userPattern.guid, patternMaterial);
            }

            return userPattern;
        }

        /// <summary>
        ///     Loads custom pattern from hierachy folder that holds pattern data
        /// </summary>
        public Tuple<WUserPattern, GameObject> LoadCustomPattern(string path, bool isFullPath)
        {
            string patternPath = "";
            if (!isFullPath)
            {
                // Same bundled-then-player resolution as objects, but patterns record no bundled
                // flag.
                patternPath = ContentManager.manager.bundledContentPath + path + ContentManager.manager.customPatternExtension;
                if (!File.Exists(patternPath))
                {
                    patternPath = ContentManager.manager.playerContentPath + path + ContentManager.manager.customPatternExtension;
                }
            }
            else
            {
                patternPath = path;
            }

            // Must run before CreatePatternTemplate, which indexes userPatternMaterials by this
            // guid and would throw if the material were missing.
            WUserPattern userPattern = LoadPatternData(patternPath);
            GameObject pattern = CreatePatternTemplate(userPattern);
            AddToTemplates(userPattern.guid, pattern, true);

            // Pattern thumbnails use the object thumbnail extension as well.
            Texture2D patternThumbnail = LoadThumbnail(patternPath.Replace(ContentManager.manager.customPatternExtension,
                                                                           ContentManager.manager.customObjectThumbExtension));
            if (patternThumbnail)
            {
                pattern.GetComponent<ItemBase>().thumbnail = patternThumbnail;
            }

            return new Tuple<WUserPattern, GameObject>(userPattern, pattern);
        }

        /// <summary>
        ///     Finds object which has guid as argument and returns it if exists
        /// </summary>
        public WUserCreatedObject Find(string id)
        {
            // Throws if lookup is null, so Init or a prior load must have run.
            if (lookup.ContainsKey(id))
            {
                return lookup[id];
            }

            return null;
        }

        /// <summary>
        ///     Finds pattern data which has guid as argument and returns it if exists
        /// </summary>
        public WUserPattern FindPattern(string id)
        {
            if (userPatternLookup.ContainsKey(id))
            {
                return userPatternLookup[id];
            }

            return null;
        }

        /// <summary>
        ///     Finds pattern material using guid as argument and returns it if exists
        /// </summary>
        public Material FindUserPatternMaterial(string id)
        {
            // Guards against a null dictionary, unlike Find and FindPattern, because the materials
            // dictionary is only created inside LoadPatternData.
            if (userPatternMaterials == null)
            {
                return null;
            }

            if (userPatternMaterials.ContainsKey(id))
            {
                return userPatternMaterials[id];
            }

            return null;
        }

        /// <summary>
        ///     Adds template to collection that keeps track of them
        /// </summary>
        public void AddToTemplates(string id, GameObject template, bool overwrite)
        {
            // Without overwrite, an entry whose GameObject was destroyed (Unity compares it equal
            // to null) is dropped and replaced, while a live one is kept and the new template is
            // ignored but not destroyed.
            if (templates.ContainsKey(id) && !overwrite)
            {
                if (templates[id] == null)
                {
                    Debug.LogWarning("Trying to add a template that already exists. Has a null GameObject");
                    templates.Remove(id);
                }
                else
                {
                    Debug.LogWarning("Trying to add a template that already exists");
                    return;
                }
            }

            if (templates.ContainsKey(id) && overwrite)
            {
                // Anyone still holding the old template now holds a destroyed object.
                Destroy(templates[id]);
                templates.Remove(id);
            }

            templates.Add(id, template);

            // Keeps the template alive across scene loads, so templates persist until Wipe or an
            // overwrite destroys them.
            DontDestroyOnLoad(template);
        }

        /// <summary>
        ///     Create pattern template from loaded pattern data
        /// </summary>
        public GameObject CreatePatternTemplate(WUserPattern patternData)
        {
            GameObject template = new GameObject();
            Pattern pattern = template.AddComponent<Pattern>();
            template.name = patternData.guid;

            pattern.SetGuid(patternData.guid);
            // Every pattern is typed as clothing, including wall and floor patterns.
            pattern.type = Item.Type.Clothing;
            pattern.patternMaterial = userPatternMaterials[patternData.guid];
            pattern.area = (PatternType)patternData.area;
            pattern.customName = patternData.customName;
            // Upper-body patterns get the "custom_top" variant; all other areas get "pattern".
            pattern.variant = pattern.area == PatternType.UpperBody ? "custom_top" : "pattern";
            // Only wall and floor patterns can be placed.
            pattern.notPlaceable = pattern.area != PatternType.Wall && pattern.area != PatternType.Floor;
            pattern.playerCreation = true;

            // Time is rounded to whole units before multiplying: 12.6 becomes 13, and with a
            // resource price of 5 the pattern costs 65; RoundToInt sends 12.5 to 12.
            pattern.price = Mathf.RoundToInt(patternData.timeSpent) * paintingTimeResource.GetComponent<ItemBase>().price;
            if (!string.IsNullOrEmpty(patternData.clothingGUID))
            {
                pattern.wearableMesh = ContentManager.manager.Search(patternData.clothingGUID);
            }

            if (userPatternList == null)
            {
                userPatternList = ScriptableObject.CreateInstance<ItemList>();
            }

            // Reloading a guid appends again, so the list can hold several entries for one
            // pattern, including templates already destroyed by an overwrite.
            userPatternList.Add(template);

            return template;
        }

        /// <summary>
        ///     Retrieves prefab from templates dictionary with guid
        /// </summary>
        public GameObject FetchTemplate(string id)
        {
            // in case of app restart
            if (templates == null)
            {
                // Covers templates still being null when Init has not run.
                templates = new Dictionary<string, GameObject>();
            }

            if (templates.ContainsKey(id))
            {
                return templates[id];
            }

            // custom object doesn't exist, need to try loading from files
            string objectPath = ContentManager.manager.bundledContentPath + id + ContentManager.manager.customObjectExtension;
            // Object files are tried before pattern files, so if both exist for the same guid the
            // object wins.
            if (!File.Exists(objectPath))
            {
                objectPath = ContentManager.manager.playerContentPath + id + ContentManager.manager.customObjectExtension;
            }

            if (File.Exists(objectPath))
            {
                // Passing the resolved full path means taldelinContent stays false even when the
                // file came from the bundled folder.
                return LoadCustomObject(objectPath, true).Item2;
            }

            string patternPath = ContentManager.manager.bundledContentPath + id + Globals.contentManager.customPatternExtension;
            if (!File.Exists(patternPath))
            {
                patternPath = ContentManager.manager.playerContentPath + id + Globals.contentManager.customPatternExtension;
            }

            if (File.Exists(patternPath))
            {
                return LoadCustomPattern(patternPath, true).Item2;
            }

            // Null when the guid matches no loaded template and no object or pattern file in
            // either folder.
            return null;
        }

        /// <summary>
        ///     Load Thumbnail.png using filepath
        /// </summary>
        Texture2D LoadThumbnail(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            byte[] fileData = File.ReadAllBytes(filePath);

            // The 128x128 size is only a starting size; LoadImage resizes the texture to the
            // image's dimensions.
            Texture2D texture = new Texture2D(128, 128, TextureFormat.ARGB32, false);
            texture.LoadImage(fileData);
            texture.Apply();

            return texture;
        }

        /// <summary>
        ///     Use dictionary of custom objects to return ItemList of those objects
        /// </summary>
        public ItemList GetItemsList(bool taldelinContent = false)
        {
            // A new ItemList is created on each call.
            ItemList resultList = ScriptableObject.CreateInstance<ItemList>();

            foreach (KeyValuePair<string, WUserCreatedObject> kvp in lookup)
            {
                // The default false returns player-made objects; true returns bundled ones.
                if (kvp.Value.taldelinContent == taldelinContent)
                {
                    // Throws KeyNotFoundException if a data record has no template, as when
                    // LoadUserObjectData was called directly.
                    resultList.Add(templates[kvp.Key]);
                }
            }

            return resultList;
        }

        /// <summary>
        ///     Destroy all templates and clear all loaded custom content
        /// </summary>
        public void Wipe()
        {
            // Each null check lets Wipe run safely before Init.
            if (templates != null)
            {
                foreach (var kvp in templates)
                {
                    // Unity's Destroy is deferred to the end of the frame, so the objects still
                    // exist for the rest of it.
                    Destroy(kvp.Value);
                }

                templates.Clear();
            }

            if (lookup != null)
            {
                lookup.Clear();
            }

            if (userPatternLookup != null)
            {
                userPatternLookup.Clear();
            }

            if (userPatternMaterials != null)
            {
                // Materials and their textures are only removed from the dictionary, not
                // destroyed.
                userPatternMaterials.Clear();
            }
        }
    }
}
