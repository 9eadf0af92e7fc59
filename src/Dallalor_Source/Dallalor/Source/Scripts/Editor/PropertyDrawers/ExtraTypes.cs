using System;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Quests;
using Dallalor.Character;
using Random = UnityEngine.Random;
using UnityEngine.UI;
using FMODUnity;
using FMOD.Studio;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Dallalor.Core.DataObjects
{
    // A general struct to map string keys to bool values.
    [System.Serializable]
    public struct StringBool
    {
        /// <summary>
        /// In default(StringBool) the key is null and the value is false.
        /// </summary>
        public string key;
        public bool value;
    }
}
