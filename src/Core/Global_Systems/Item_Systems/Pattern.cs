/*
 * Adds a pattern material, its main colour and an optional wearable mesh to a store item.
 * isWearable counts every area as clothing except None, Wall, Floor, Exterior_Wall and
 * Exterior_Roof.
 */
using Dallalor.Quests;
using UnityEngine;

namespace Dallalor.Core.DataObjects
{
    public class Pattern : ItemBase
    {
        [Header("Pattern")]
        public PatternType area;

        public Material patternMaterial;
        public bool removesPattern;
        public Color mainColor = Color.white;

        [Header("Clothing")]
        public GameObject wearableMesh;
        public bool isWearable { get { return area != PatternType.Wall && area != PatternType.Floor && area != PatternType.None && area != PatternType.Exterior_Roof && area != PatternType.Exterior_Wall; } }
    }
}
