/*
 * Stores the save's buildings as a list and as a dictionary keyed by id, and saves them through
 * the SaveObject base. Save writes the list as XML and registers the file for compression. Load
 * decompresses the file, reading it as XML if decompression succeeded and otherwise as a
 * BinaryFormatter SaveObjectData limited by a type allow-list. Load builds the lookup from the
 * list, and BuildingAdded updates both, so Load must run first. Location data is also found by
 * asset name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace Dallalor.Core
{
    /// <summary>
    /// XmlSerializer needs the parameterless constructor below.
    /// </summary>
    [Serializable]
    public class BuildingData
    {
        public string id;
        public string interior;
        public string connectedLocation;
        
        public BuildingData(string id)
        {
            this.id = id;
        }
        public BuildingData()
        {
        }
    }
    
    [CreateAssetMenu(fileName = "BuildingsList", menuName = "Lansanor/Buildings List", order = 9)]
    public class BuildingsList : SaveObject
    {
        /// <summary>
        /// Null until Load runs.
        /// </summary>
        List<BuildingData> buildings;
        
        [HideInInspector]
        public Dictionary<string, BuildingData> lookup = null;

        public List<GameLocationData> taldelinLocations;

        public int buildingCount
        {
            get
            {
                if (buildings == null)
                {
                    return 0;
                }
                return buildings.Count;
            }
        }
        
        /// <summary>
        /// A duplicate id makes Dictionary.Add throw after the list has already taken the entry,
        /// leaving the two out of step.
        /// </summary>
        public void BuildingAdded(string id, string interiorPrefab, string connectedLocation)
        {
            BuildingData data = new BuildingData(id);
                data.interior = interiorPrefab;
                data.connectedLocation = connectedLocation;
                    buildings.Add(data);
                    lookup.Add(data.id, data);
        }
        
        /// <summary>
        /// Duplicate ids in the loaded data make this throw.
        /// </summary>
        private void GenerateLookup()
        {
            lookup = new Dictionary<string, BuildingData>();
            foreach (BuildingData newData in buildings)
            {
                lookup.Add(newData.id, newData);
            }
        }

        public override void Save()
        {
            try
            {
                if (serializer == null)
                {
                    serializer = new XmlSerializer(typeof(List<BuildingData>));               
                }
                
                // FileMode.Create truncates any existing file. Errors are logged and rethrown, so
                // a failed write never registers the file for compression.
                FileStream fs = new FileStream(filePath, FileMode.Create);
                serializer.Serialize(fs, buildings);
                fs.Close();
                fs.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
            
            Globals.saveManager.RegisterFileForCompression(filePath);
        }
        
        public override void Load()
        {
            if (loaded)
            {
                return;
            }

            buildings = new List<BuildingData>();

            SaveManager.CompressionActionStatus status = Globals.saveManager.DecompressFile(filePath);
            // No file, compressed or plain, means a new save with an empty list and lookup.
            if (File.Exists(filePath) == false && status == SaveManager.CompressionActionStatus.NoFile)
            {
                GenerateLookup();
                return;
            }

            if (serializer == null)
            {
                serializer = new XmlSerializer(typeof(List<BuildingData>));               
            }
            
            // XML is used only after a successful decompression; any other status reads the file
            // as binary.
            bool decompressed = status == SaveManager.CompressionActionStatus.Succeeded;
            FileStream fileStream = null;
            try
            {
                fileStream = File.Open(filePath, FileMode.Open);
                
                if (decompressed)
                {
                    buildings = serializer.Deserialize(fileStream) as List<BuildingData>;
                }
                else
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Binder = new BuildingsBinder();
                    SaveManager.SaveObjectData data = (SaveManager.SaveObjectData) formatter.Deserialize(fileStream);
                    buildings = (List<BuildingData>) data.data;
                }
            }
            catch(SerializationException e)
            {
                Debug.LogException(e);
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }

            GenerateLookup();
        }

        /// <summary>
        /// Lets BinaryFormatter build only the save wrapper, the building types and primitives or
        /// strings; any other type throws.
        /// </summary>
        private sealed class BuildingsBinder : SerializationBinder
        {
            private static readonly Type[] allowed =
            {
                typeof(SaveManager.SaveObjectData), typeof(List<BuildingData>), typeof(BuildingData), typeof(BuildingData[])
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type != null && (Array.IndexOf(allowed, type) >= 0 || type.IsPrimitive || type == typeof(string)))
                {
                    return type;
                }
                throw new SerializationException("Unexpected type in save file: " + typeName);
            }
        }

        /// <summary>
        /// A null lookup forces a reload by clearing loaded first; an unknown id returns null.
        /// </summary>
        public BuildingData GetDataFor(string id)
        {
            if (lookup == null)
            {
                loaded = false;
                Load();
            }
            if (lookup.ContainsKey(id))
            {
                return lookup[id];
            }
            
            return null;
        }

        /// <summary>
        /// Linear search by asset name; if no location matches, it logs an error and returns null.
        /// </summary>
        public GameLocationData GetLocationDataFor(string id)
        {
            foreach (var location in taldelinLocations)
            {
                if (location.name == id)
                {
                    return location;
                }
            }
            
            Debug.LogError("Couldn't find location in Building List with id: " + id);
            return null;
        }
    }
}
