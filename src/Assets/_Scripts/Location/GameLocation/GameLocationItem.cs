/*
 * Snapshot of one placed item for saving. The constructor reads the GameObject's world position
 * and Euler rotation into float3 values, the guid from its ItemBase, and any ItemSettings
 * key/value pairs, flattened into a StringString array. The index is stored as given and parent
 * starts at -1.
 */
using Dallalor.Core.DataObjects;
using System.Xml.Serialization;
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.Core
{
    [System.Serializable]
    public struct GameLocationItem
    {
        public int index, parent;
        public float3 position;
        public float3 rotation;
        public string guid;
        public StringString[] settings;

        /// <summary>
        /// XmlIgnore keeps the live component out of XML, so a deserialized item has itemInfo null.
        /// </summary>
        [XmlIgnore]
        public ItemBase itemInfo;

        public GameLocationItem(int index, GameObject item)
        {
            itemInfo = item.GetComponent<ItemBase>();
            rotation = new float3(item.transform.eulerAngles);
            position = new float3(item.transform.position);
            guid = itemInfo.guid;
            this.index = index;

            ItemSettings settingsComponent = item.GetComponent<ItemSettings>();

            // With no ItemSettings component, or when GetAll returns null, settings stays null
            // rather than becoming an empty array.
            if(settingsComponent)
            {
                Dictionary<string, string> settingsDict = settingsComponent.GetAll();

                if(settingsDict != null)
                {
                    settings = new StringString[settingsDict.Count];
                    int loopIndex = 0;

                    // GetAll is called again here; the array was sized from the first call's
                    // Count, so both calls must return the same entries.
                    foreach(var keyValue in settingsComponent.GetAll())
                    {
                        settings[loopIndex] = new StringString(keyValue);
                        loopIndex++;
                    }
                }
                else
                {
                    settings = null;
                }
            }
            else
            {
                settings = null;
            }

            this.parent = -1;
        }
    }
}
