using System;
using Dallalor.Building;
using Dallalor.Core;
using Dallalor.Quests;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Dallalor.Core.DataObjects
{
    public class Item : MonoBehaviour
    {
        /// <summary>
        /// This is used when referring to this item in dialog and places we have to type in an id.
        /// </summary>
        [Tooltip("This is used when referring to this item in dialog and places we have to type in an id.")]
        public string scriptName;

        /// <summary>
        /// Use Description Loc ID to override automatic generation of item description translations using item name. Useful for sharing descriptions
        /// </summary>
        [Tooltip("Use Description Loc ID to override automatic generation of item description translations using item name. Useful for sharing descriptions")]
        public string descriptionLocID;

        /// <summary>
        /// FormerlySerializedAs keeps ids that older assets stored under the field name "GUID".
        /// </summary>
        [SerializeField] [HideInInspector] [FormerlySerializedAs("GUID")] private string _guid = "";
        public string guid => _guid;

        public string blueprintID;

        /// <summary>
        /// Replaces the id outright; nothing here checks for empty or duplicate ids.
        /// </summary>
        public virtual void SetGuid(string newID)
        {
            _guid = newID;
        }

        /// <summary>
        /// Every construction assigns a fresh GUID, but for serialized instances Unity writes the
        /// stored value over it afterwards.
        /// </summary>
        public Item()
        {
            _guid = Guid.NewGuid().ToString();
        }


        /// <summary>
        /// Unity stores enum fields as their integer values, so reordering or inserting members
        /// shifts what existing assets mean.
        /// </summary>
        public enum Type
        {
            None,
            Furniture,
            Pattern,
            Paint,
            Fish,
            Insect,
            Clothing,
            Equipment,
            Bait,
            Plant,
            Seed,
            Resource,
            Produce,
            Decoration
        }

        public Type type;

        /// <summary>
        /// Same rule as Type: add new categories at the end.
        /// </summary>
        public enum MakerCategory
        {
            None,
            Chair,
            ChairTwoSeater,
            Table,
            Bed,
            Lighting,
            OutdoorDecoration,
            WallAttachment,
            PlantObject,
            Fence,
            Other
        }

        public MakerCategory makerCategory;

        public string variant;

        /// <summary>
        /// Same rule as Type: add new resource types at the end.
        /// </summary>
        public enum ResourceType
        {
            None,
            Wood,
            Metal,
            Stone,
            Cushion,
            Bulb,
            Fruit
        }

        public ResourceType resourceType;
    }
}
