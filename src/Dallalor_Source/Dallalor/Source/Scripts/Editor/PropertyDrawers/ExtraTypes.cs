using System;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Quests;
using Dallalor.Character;
using Random = UnityEngine.Random;
using Dallalor.Items;
using UnityEngine.UI;
using Dallalor.Sound;
using FMODUnity;
using Dallalor.Crops;
using FMOD.Studio;
using Dallalor.Buildings;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Dallalor.Core.DataObjects
{
    // A general struct to map string keys to bool values.
    [System.Serializable]
    public struct StringBool
    {
        public string key;
        public bool value;
    }
}
