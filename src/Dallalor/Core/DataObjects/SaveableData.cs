/*
 * Stores user-made creations: a shared base records a GUID, the current creator and a three-slot
 * history of who last edited it, and a pattern subclass adds pixel, paint and size data.
 * WUserPattern wraps that data, passes its properties through to it, converts pixels between Unity
 * Color and float4, and reads or writes one binary file per pattern named by its GUID. Loading
 * goes through a binder that admits only a short list of types, so a file naming anything else
 * fails with a SerializationException.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System;
using System.Runtime;

namespace Dallalor.Core.DataObjects
{
    [System.Serializable]
    public class WUserCreation
    {
        public enum Version
        {
            NotSet,
            V0_5_05
        }

        public Version version;
        public string guid;
        public string creator;
        public string[] creatorHistory;
        public string customName;
        public string originalCreator = "";
        public bool isOriginal;

        /// <summary>
        /// Shifts the history one slot older before recording the current editor, so ["a","b","c"]
        /// becomes [id,"a","b"] and "c" is dropped. The recorded id is Globals.lootLocker's
        /// playerID when that object exists and is connected, otherwise Globals.uniqueIdentifier;
        /// creator gets the given display name.
        /// </summary>
        public void AddNewCreator(string currentUsername)
        {
            // A missing history is created with three empty slots; the shifts below write only
            // indices 0 to 2.
            if (creatorHistory == null)
            {
                creatorHistory = new string[3];
            }
            creatorHistory[2] = creatorHistory[1];
            creatorHistory[1] = creatorHistory[0];
            if (Globals.lootLocker && Globals.lootLocker.connected)
            {
                creatorHistory[0] = Globals.lootLocker.playerID;
            }
            else
            {
                creatorHistory[0] = Globals.uniqueIdentifier;
            }
            creator = currentUsername;
        }
    }

    [System.Serializable]
    public class WUserCreationBase
    {
        public WUserCreation data;
    }

    [System.Serializable]
    public class WUserPatternData : WUserCreation
    {
        public byte[] bytes;

        public float4[] pixels;
        public string[] paints;
        public int width;
        public int height;
        public int area;
        public float timeSpent;

        public string clothingGUID;

        public bool downloadedItem;
    }

    public class WUserPattern : WUserCreationBase
    {
        public WUserPatternData data;

        public string guid
        {
            get
            {
                return data.guid;
            }
        }

        public int width
        {
            get
            {
                return data.width;
            }
        }

        public int height
        {
            get
            {
                return data.height;
            }
        }

        public int area
        {
            get
            {
                return data.area;
            }
            set
            {
                data.area = value;
            }
        }

        /// <summary>
        /// Builds a fresh Color array on every read, one entry per stored float4, so callers should
        /// keep the result rather than read pixels inside a loop.
        /// </summary>
        public Color[] pixels
        {
            get
            {
                Color[] colors = new Color[data.pixels.Length];
                for (int i = 0; i < colors.Length; i++)
                {
                    colors[i] = data.pixels[i].ToColor();
                }
                return colors;
            }
        }

        public float timeSpent
        {
            get
            {
                return data.timeSpent;
            }
            set
            {
                data.timeSpent = value;
            }
        }

        public string customName
        {
            get
            {
                return data.customName;
            }
            set
            {
                data.customName = value;
            }
        }

        public string clothingGUID
        {
            get
            {
                return data.clothingGUID;
            }
            set
            {
                data.clothingGUID = value;
            }
        }

        public WUserPattern(string path)
        {
            Load(path);
        }

        /// <summary>
        /// Starts a blank pattern of the given size with a new random GUID and the current user
        /// recorded as creator; pixels and paints stay null until set.
        /// </summary>
        public WUserPattern(int width, int height)
        {
            data = new WUserPatternData();
            data.width = width;
            data.height = height;
            data.guid = Guid.NewGuid().ToString();
            data.AddNewCreator(Globals.username);
        }

        public void SetPixels(Color[] pixels)
        {
            data.pixels = new float4[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                data.pixels[i] = new float4(pixels[i]);
            }
        }

        /// <summary>
        /// Stores each paint as the guid of its ItemBase component, in list order, so every paint
        /// object needs that component.
        /// </summary>
        public void SetPaints(List<GameObject> paints)
        {
            data.paints = new string[paints.Count];
            for (int i = 0; i < paints.Count; i++)
            {
                data.paints[i] = paints[i].GetComponent<ItemBase>().guid;
            }
        }

        /// <summary>
        /// Writes to playerContentPath + guid + customPatternExtension, creating the folder first
        /// and overwriting any file already there. The data is wrapped in SaveObjectData, the same
        /// wrapper Load expects, and the full path written is returned.
        /// </summary>
        public string Save()
        {
            string filePath = ContentManager.manager.playerContentPath + data.guid + ContentManager.manager.customPatternExtension;
            if (!Directory.Exists(ContentManager.manager.playerContentPath))
            {
                Directory.CreateDirectory(ContentManager.manager.playerContentPath);
            }
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            FileStream fileStream = File.Create(filePath);
            binaryFormatter.Serialize(fileStream, new SaveManager.SaveObjectData(data));
            fileStream.Close();
            fileStream.Dispose();

            return filePath;
        }

        /// <summary>
        /// Replaces data first, so a missing file leaves an empty pattern with zero size and a null
        /// guid rather than the previous contents.
        /// </summary>
        public void Load(string path)
        {
            data = new WUserPatternData();
            if (!File.Exists(path))
            {
                Debug.LogError("Could not load pattern at path: " + path + " - File Missing");
                return;
            }

            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new PatternBinder();
            FileStream file = File.Open(path, FileMode.Open);
            SaveManager.SaveObjectData saveObjectData = (SaveManager.SaveObjectData)bf.Deserialize(file);
            data = (WUserPatternData)saveObjectData.data;
            file.Close();
            file.Dispose();
        }

        private sealed class PatternBinder : SerializationBinder
        {
            /// <summary>
            /// Resolves the type from the name pair recorded in the stream and rejects it unless
            /// IsAllowed passes; an unknown name also fails, since Type.GetType returns null for
            /// it.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException("Unexpected type in pattern file: " + typeName);
                }
                return type;
            }

            /// <summary>
            /// Arrays and List&lt;T&gt; are judged by their element types, so List&lt;string&gt;
            /// passes while a Dictionary from the core library fails, being neither primitive nor
            /// from this assembly. Other types pass when they are primitive, an enum, string,
            /// decimal, DateTime, or declared in the same assembly as WUserPatternData.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                {
                    return IsAllowed(type.GetElementType());
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    foreach (Type arg in type.GetGenericArguments())
                    {
                        if (!IsAllowed(arg)) return false;
                    }
                    return true;
                }
                return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                    || type == typeof(DateTime) || type.Assembly == typeof(WUserPatternData).Assembly;
            }
        }
    }
}
