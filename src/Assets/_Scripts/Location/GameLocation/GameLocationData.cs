/*
 * ScriptableObject asset describing one game location: its type, linked locations, gameplay flags
 * such as farming and placement permissions, FMOD audio bank and event references, and a villager
 * limit. It holds data only, and other code reads its fields.
 */
using FMODUnity;
using System.Collections.Generic;
using UnityEngine;

using Dallalor.Core;

namespace Dallalor.Core
{
    /// <summary>
    /// CreateAssetMenu lets designers create instances from Unity's Assets &gt; Create menu under
    /// the given path and order.
    /// </summary>
    [CreateAssetMenu(fileName = "GameLocation", menuName = "Wonderville/World/Location Data", order = 1)]
    public class GameLocationData : ScriptableObject
    {
        /// <summary>
        /// None is the default, so an asset whose type was never picked in the inspector reads as
        /// None.
        /// </summary>
        public enum LocationType { None, Lush, Beach, Town, Tent, Mine, Forest, Workshop, CustomInterior, Mountain }
        public LocationType locationType = LocationType.None;

        public GameLocationData connectedLocation;

        [Space()]
        public bool mineLevel = false;
        public bool canFarmHere;
        public bool ignoreDarkness;

        /// <summary>
        /// Do we want Taldelin to keep track of how much resource types are located on this location?
        /// </summary>
        public bool recordWeedCount;

        [Tooltip("Is this location one that's crated by Taldelin and not the player?")]
        public bool wondervilleLocation;
        /// <summary>
        /// Does this location connect to the housing locaiton?
        /// </summary>
        public bool conntectsToHousingArea;
        public bool allowBridge;

        [Header("Audio")]
        [BankRef]
        public List<string> audioBanks;
        /// <summary>
        /// EventRef marks the string as an FMOD event path picked in the inspector, as BankRef
        /// above does for bank names.
        /// </summary>
        [EventRef]
        public string audioSnapshot;
        public int musicIndex = 0;
        [EventRef]
        public string ambientTrack;

        /// <summary>
        /// Hidden from the inspector, but these public fields are still serialized with the asset.
        /// </summary>
        [HideInInspector]
        public GameObject interiorPrefab;
        [HideInInspector]
        public GameLocationData previousLocation;

        [Header("Placement rules")]
        public bool placingHousesEnabled = true;
        public bool placingItemsEnabled = true;

        [Header("Debugging")]
        public bool alertOnEmpty;
        public bool indoors = true;

        [Tooltip("Can villlagers equip fishing rod or bug net in this location?")]
        public bool villagersCanEquip = true;
        /// <summary>
        /// Defaults to 6 unless changed on the asset.
        /// </summary>
        public int maxVillagers = 6;
    }
}
