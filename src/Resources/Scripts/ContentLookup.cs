/*
 * Maps string keys to prefabs, and material names to materials, in an asset. Clear, Add and
 * AddMaterial fill the serialized lists. The first Find, FindPattern or FindMaterial call turns
 * them into dictionaries, and the prefab pass also indexes Pattern components by their pattern
 * material name. Those dictionaries are built once, so entries added after the first lookup are
 * not in them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Dallalor.Core.DataObjects;

namespace Dallalor.Core
{
    [CreateAssetMenu(fileName = "ContentLookup", menuName = "Wonderville/ContentLookup", order = 1)]
    public class ContentLookup : ScriptableObject
    {

        [HideInInspector]
        public List<StringObject> lookup;
        /// <summary>
        /// Filled in the same GenerateLookup pass as the prefab dictionary.
        /// </summary>
        public Dictionary<string, Pattern> patternLookup;

        [HideInInspector, SerializeField]
        List<Material> materials;
        Dictionary<string, Material> _materials;

        public void Clear()
        {
            lookup = new List<StringObject>();
            materials = new List<Material>();
        }

        /// <summary>
        /// Rejects an existing key by scanning the list. Returns true when the entry is added.
        /// </summary>
        public bool Add(string key, GameObject o)
        {
            foreach (StringObject t in this.lookup)
            {
                if (t.key == key)
                {
                    return false;
                }
            }

            this.lookup.Add(new StringObject(key, o));
            return true;
        }

        /// <summary>
        /// Rejects the same material object, not one with the same name. Duplicate names are
        /// handled in GenerateMaterialLookup.
        /// </summary>
        public bool AddMaterial(Material m)
        {
            if (materials.Contains(m))
                return false;

            materials.Add(m);
            return true;
        }


        Dictionary<string, GameObject> _lookup;

        public GameObject Find(string term)
        {
            if (_lookup == null)
                GenerateLookup();

            // Null is checked here because ContainsKey throws on a null key.
            if (term == null)
            {
                WSDebug.LogWarning("Trying to lookup a null object");
                return null;
            }

            if (_lookup.ContainsKey(term))
                return _lookup[term];
            return null;
        }

        public Pattern FindPattern(string term)
        {
            // Checks _lookup because patternLookup is built in the same pass.
            if (_lookup == null)
                GenerateLookup();

            if (patternLookup.ContainsKey(term))
                return patternLookup[term];

            return null;
        }

        public Material FindMaterial(string term)
        {
            if (_materials == null)
                GenerateMaterialLookup();

            if (_materials.ContainsKey(term))
                return _materials[term];

            return null;
        }

        void GenerateLookup()
        {
            bool errorShown = false;

            this._lookup = new Dictionary<string, GameObject>();
            this.patternLookup = new Dictionary<string, Pattern>();

            foreach (var l in lookup)
            {
                // Entries with a null prefab are still added, so Find returns null for them. The
                // error is logged only once per build.
                this._lookup.Add(l.key, l.value);
                
                if(l.value == null)
                {
                    if(!errorShown)
                    {
                        Debug.LogError("LOOKUP ERROR - Try Taldelin-> Refresh Lookup to fix!");
                        errorShown = true;
                    }
                }
                else
                {
                    Pattern p = l.value.GetComponent<Pattern>();
                    // When patterns share a material name, the first one found is kept.
                    if (p && p.patternMaterial != null && !patternLookup.ContainsKey(p.patternMaterial.name))
                    {
                        patternLookup.Add(p.patternMaterial.name, p);
                    }
                }

            }
        }

        void GenerateMaterialLookup()
        {
            this._materials = new Dictionary<string, Material>();

            foreach (var m in materials)
            {
                // Duplicate names trigger a warning, and the first material with that name is
                // kept.
                if (_materials.ContainsKey(m.name))
                {
                    WSDebug.LogWarning("Duplicate material found in lookup: " + m.name);
                }
                else
                    _materials.Add(m.name, m);
            }
        }
    }
}
