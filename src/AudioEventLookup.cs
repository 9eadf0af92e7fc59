/*
 * Maps string keys to FMOD event references from a serialized list. The list is turned into a
 * dictionary on the first GetEvent call, and later calls reuse that dictionary.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;

namespace Dallalor.Maker
{
    /// <summary>
    /// Used to translate wonderville_id to fmod events in runtime 
    /// </summary>
    [CreateAssetMenu(fileName = "AudioEventLookup", menuName = "Wonderville/Audio/Audio Event Lookup", order = 0)]
    public class AudioEventLookup : ScriptableObject
    {
        private Dictionary<string, string> lookup;

        [Serializable]
        public struct StringFMODEvent
        {
            public string key;
            [EventRef]
            public string fmodEvent;
        }
        
        [SerializeField] private List<StringFMODEvent> events;

        public string GetEvent(string id)
        {
            if (lookup == null)
            {
                var map = new Dictionary<string, string>();
                foreach (var e in events)
                {
                    // Null keys are skipped, and for a repeated key the first entry wins, so Add
                    // never throws on duplicates.
                    if (e.key == null || map.ContainsKey(e.key))
                        continue;
                    map.Add(e.key, e.fmodEvent);
                }
                lookup = map;
            }

            // An id with no entry returns null rather than throwing.
            if (lookup.ContainsKey(id))
                return lookup[id];

            return null;
        }
    }
}
