/*
 * Holds the three prefab lists LevelGeneration stamps (large, smaller and scatter), each entry
 * wrapping one prefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.World.LevelGeneration
{

    [System.Serializable]
    public class LevelGeneratorPiece
    {
        public GameObject item;
    }

    [CreateAssetMenu(fileName = "LevelGenContents", menuName = "Level Generator Contents")]
    public class LevelGeneratorContents : ScriptableObject
    {
        public List<LevelGeneratorPiece> objects, smallerObjects, scatter;
    }

}
