/*
 * Serializable pair, shown in the Inspector, that links a location type to the prefab used for it.
 */
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Maker
{
    [System.Serializable]
    public class MakerLocation
    {
        public GameLocationData.LocationType locationType;
        public GameObject locationPrefab;
    }
}
