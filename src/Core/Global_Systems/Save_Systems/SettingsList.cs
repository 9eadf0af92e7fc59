/*
 * Stores the game's named settings as string pairs, queues changes to them, answers condition
 * checks and saves them to disk. Set, UnSet and Increment only queue a change. ProcessQueue later
 * applies the queued changes in order through DoSet, while Get and Check read the dictionary
 * directly. A missing key reads as the text "null". Load reads either an XML dictionary or an
 * older binary payload, depending on how decompression went, and Save always writes XML and then
 * hands the file back for compression.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Dallalor.Core;
using UnityEngine;
using System.Xml.Serialization;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Dallalor.Core.DataObjects
{
    [CreateAssetMenu(fileName = "SettingsList", menuName = "Wonderville/Data Objects/Settings List", order = 1)]
    public class SettingsList : SaveObject
    {
        /// <summary>
        /// Checks if a setting condition is met. 
        /// </summary>
        /// <param name="toCheck"></param>
        /// <returns></returns>
        public bool Check(SettingCheck toCheck)
        {
            // A missing key, or one unset to the text "null", matches only a check whose
            // stringValue is also "null". invert flips the answer as usual.
            if (Get(toCheck.setting) == "null")
            {
                //if this is a string comparison
                if (toCheck.stringValue == "null")
                {
                    if (!toCheck.invert) return true;
                    else return false;
                }
                else
                {
                    if (toCheck.invert)
                    {
                        return true;
                    }
                    else return false;
                }
            }

            // With no stringValue the check is numeric, and only a stored integer below
            // toCheck.value fails. Example: stored "5" against 3 passes and stored "2" fails. A
            // value that doesn't parse as an integer reaches the final return.
            if (string.IsNullOrEmpty(toCheck.stringValue))
            {
                int val;
                //int comparison
                if (int.TryParse(Get(toCheck.setting), out val))
                {
                    if (val < toCheck.value)
                    {
                        if (toCheck.invert) return true;
                        else return false;
                    }
                }
            }
            else
            {
                //string comparison
                if (Get(toCheck.setting) != toCheck.stringValue)
                {
                    if (toCheck.invert)
                    {
                        return true;
                    }
                    else return false;
                }
            }

            if (toCheck.invert)
            {
                return false;
            }
            else return true;
        }
        
        /// <summary>
        /// Returns the live dictionary, not a copy, so edits made through it bypass the queue.
        /// </summary>
        public Dictionary<string, string> GetList()
        {
            return settings;
        }

        private SerializableDictionary<string, string> settings = new SerializableDictionary<string, string>();

        private List<SettingChange> changeQueue;

        public int settingsCount
        {
            get { return settings.Count; }
        }
        
        
        /// <summary>
        /// Builds a new list on each call, so the result can be iterated while settings change.
        /// </summary>
        public List<string> Keys => settings.Keys.ToList();

        public void DoSet(string key, string value = "true")
        {
            if (!settings.ContainsKey(key))
            {
                settings.Add(key, "false");
            }

            settings[key] = value;
        }

        /// <summary>
        /// Applies a change at once, first filling in its value and writing that value back onto
        /// the change object. A dayValue change stores the current game day count. An increment
        /// change reads the stored number, using 0 when it is missing or not an integer, and adds
        /// incrementAmount, or 1 when that is 0, so "4" becomes "5". If both flags are set, the
        /// increment result wins.
        /// </summary>
        public void DoSet(SettingChange change)
        {
            if (change.dayValue)
            {
                WorldTime time = GameObject.FindObjectOfType<GameManager>().worldTime;
                change.value = time.GetPlaytimeGameDays().ToString(CultureInfo.InvariantCulture);
            }

            if (change.increment)
            {
                string temp = "0";
                if (settings.ContainsKey(change.settingName)) temp = settings[change.settingName];
                int val;
                int.TryParse(temp, NumberStyles.Integer, CultureInfo.InvariantCulture, out val);
                val += change.incrementAmount == 0 ? 1 : change.incrementAmount;
                change.value = val.ToString(CultureInfo.InvariantCulture);
            }

            DoSet(change.settingName, change.value);
        }

        public string Get(string key)
        {
            if (settings.ContainsKey(key))
            {
                return settings[key];
            }
            else
            {
                return "null";
            }
        }

        /// <summary>
        /// Only queues the change; Get and Check see nothing until ProcessQueue runs.
        /// </summary>
        public void Set(SettingChange change)
        {
            if (changeQueue == null)
            {
                changeQueue = new List<SettingChange>();
            }

            changeQueue.Add(change);
        }

        public void UnSet(SettingChange change)
        {
            SettingChange unset = new SettingChange(change);
            // Unsetting stores the text "null", which Get and Check treat the same as a missing
            // key, though the key itself stays in the dictionary.
            unset.value = "null";
            Set(unset);
        }

        public void RemoveSetting(string settingID)
        {
            if (!settings.ContainsKey(settingID)) return;
            
            settings.Remove(settingID);
        }
        
        public void Set(string key, string value = "true")
        {
            SettingChange change = new SettingChange()
            {
                settingName = key,
                value = value
            };

            this.Set(change);
        }

        /// <summary>
        /// Increments some random int setting by 1. Doesn't work on strings
        /// </summary>
        /// <param name="key"></param>
        public void Increment(string key)
        {
            SettingChange change = new SettingChange()
            {
                settingName = key,
                increment = true,
                incrementAmount = 1
            };

            this.Set(change);
        }

        public void ProcessQueue()
        {
            if (changeQueue == null) return;
            // Changes apply first in, first out, so a later change to the same key wins. Changes
            // queued during processing are applied in the same pass.
            while (changeQueue.Count > 0)
            {
                DoSet(changeQueue[0]);
                changeQueue.RemoveAt(0);
            }
        }
        
        public override void Load()
        {
            // Once loaded is set, further calls keep the in-memory values.
            if(loaded) return;
            
            settings = new SerializableDictionary<string, string>();
            
            bool doDeserialize = false;

            // With compression on, the decompress status picks the format. Succeeded means XML;
            // any other status with an existing file falls back to the binary reader; a missing
            // file leaves the settings empty.
            if (!dontCompress)
            {
                SaveManager.CompressionActionStatus fileExists = Globals.saveManager.DecompressFile(filePath);
                if (!File.Exists(filePath) && fileExists == SaveManager.CompressionActionStatus.NoFile)
                {
                    loaded = true;
                    return;
                }

                doDeserialize = fileExists == SaveManager.CompressionActionStatus.Succeeded;
            }
            else
            {
                if (!File.Exists(filePath))
                {
                    loaded = true;
                    return;
                }

                doDeserialize = true;
            }
            
            serializer = new XmlSerializer(typeof(SerializableDictionary<string, string>));

            FileStream settingsFile = null;
            
            try
            {
                settingsFile = File.Open(filePath, FileMode.Open);


                if (doDeserialize)
                {
                    settings = serializer.Deserialize(settingsFile) as SerializableDictionary<string, string>;
                }
                else
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Binder = new SaveDataBinder();

                    SaveManager.SaveObjectData loadedData = (SaveManager.SaveObjectData) bf.Deserialize(settingsFile);

                    Dictionary<string, string> valuesToAssign = (Dictionary<string, string>)loadedData.data;
                    foreach (var keyValuePair in valuesToAssign)
                    {
                        settings.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                }
                
                
            }
            catch (SerializationException e)
            {
                Debug.LogException(e);
            }
            finally
            {
                if (settingsFile != null)
                {
                    settingsFile.Close();
                    settingsFile.Dispose();
                }
            }
            
            loaded = true;
        }

        public override void Save()
        {
            // Creates the folder on first save. FileMode.Create then truncates any earlier file,
            // so only the current XML remains.
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }

            if(serializer == null) serializer = new XmlSerializer(typeof(SerializableDictionary<string,string>));

            try
            {
                if (settings != null)
                {
                    FileStream settingsFile = new FileStream(filePath, FileMode.Create);
                    serializer.Serialize(settingsFile, settings);
                    settingsFile.Close();
                    settingsFile.Dispose();
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }

            // Compression is registered even when writing failed and was only logged.
            if (!dontCompress)
            {
                Globals.saveManager.RegisterFileForCompression(filePath);
            }
        }

        /// <summary>
        /// Only lets the old binary save format resolve the types it is made of.
        /// </summary>
        private sealed class SaveDataBinder : SerializationBinder
        {
            private static readonly string[] allowedTypePrefixes =
            {
                "System.String",
                "System.Collections.Generic.Dictionary`2",
                "System.Collections.Generic.KeyValuePair`2",
                "System.Collections.Generic.GenericEqualityComparer`1",
                "System.Collections.Generic.ObjectEqualityComparer`1"
            };

            /// <summary>
            /// Types from the save manager's own assembly are limited to SaveObjectData itself. Any
            /// other type must start with one of the allowed names and have only string generic
            /// arguments. So Dictionary&lt;string, string&gt; resolves while Dictionary&lt;string,
            /// int&gt; throws, and a plain String, having no generic arguments, passes.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type saveDataType = typeof(SaveManager.SaveObjectData);
                if (assemblyName == saveDataType.Assembly.FullName)
                {
                    if (typeName == saveDataType.FullName) return saveDataType;
                    throw new SerializationException("Unexpected type in save data: " + typeName);
                }

                foreach (var prefix in allowedTypePrefixes)
                {
                    if (typeName.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        Type resolved = Type.GetType(typeName + ", " + assemblyName, true);
                        if (resolved.GetGenericArguments().All(t => t == typeof(string))) return resolved;
                        break;
                    }
                }

                throw new SerializationException("Unexpected type in save data: " + typeName);
            }
        }
    }
}
