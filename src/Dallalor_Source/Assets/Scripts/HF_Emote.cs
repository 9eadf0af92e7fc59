/*
 * Serializable emote record holding a name, an animation parameter string and a reaction-bubble
 * prefab.
 */
using UnityEngine;
using Dallalor.Core;
using FMODUnity;

namespace Dallalor.Character
{
    [System.Serializable]
    public struct Emote
    {
        public string name;
        public string animParameter;
        public GameObject reactionBubblePrefab;
    }
}
