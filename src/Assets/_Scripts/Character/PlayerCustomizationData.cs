/*
 * Holds the serializable appearance record, and the ScriptableObject save that writes it as XML
 * and reads it back either as XML or as an older binary save. Load first asks the save manager to
 * decompress the file; a successful decompress means XML, and any other result with an existing
 * file is read through BinaryFormatter, limited by LegacySaveBinder. A missing file yields fresh
 * data with loaded false, which tells PlayerCustomization.Init to build a default look.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

namespace Dallalor.Player
{
    /// <summary>
    /// items holds worn wearable or pattern guids, and the colors are rgb. loaded marks data read
    /// from disk, as opposed to a new player.
    /// </summary>
    [System.Serializable]
    public class PlayerCustomizationData
    {
        public string[] items;
        public float3 skinColor;
        public float3 hairColor;
        public float3 hairRootsColor;
        public float3 eyeColor;
        public bool loaded;

        // FACE
        public bool cheeks;
        public bool freckles = true;

        public PlayerCustomizationData()
        {
            skinColor = new float3(1.0f, 1.0f, 1.0f);
            hairColor = new float3(1.0f, 1.0f, 1.0f);
            hairRootsColor = new float3(1.0f, 1.0f, 1.0f);
            eyeColor = new float3(0f, 0.8f, 1f);
            freckles = true;
        }

        /// <summary>
        /// items gets its own array, so changing the copy leaves the source alone. loaded is not
        /// copied and stays false.
        /// </summary>
        public PlayerCustomizationData(PlayerCustomizationData copyFrom)
        {
            this.skinColor = copyFrom.skinColor;
            this.hairColor = copyFrom.hairColor;
            this.hairRootsColor = copyFrom.hairRootsColor;
            this.eyeColor = copyFrom.eyeColor;
            if (copyFrom.items != null)
            {
                this.items = new string[copyFrom.items.Length];
                copyFrom.items.CopyTo(this.items, 0);
            }
            this.freckles = copyFrom.freckles;
            this.cheeks = copyFrom.cheeks;
        }
    }

    [CreateAssetMenu(fileName = "PlayerCustomizationSave", menuName = "Lansanor/Player/CustomizationSave", order = 1)]
    public class PlayerCustomizationSave : SaveObject
    {
        public PlayerCustomizationData data;

        // Only lets legacy save files resolve types from the game itself and plain value and collection types from the core library.
        private sealed class LegacySaveBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// The assembly's simple name must be the game's own assembly or the one that defines
            /// object, or an exception is thrown. The type is then resolved and checked with
            /// IsAllowed; an unresolved type is returned as null.
            /// </summary>
            public override System.Type BindToType(string assemblyName, string typeName)
            {
                string simpleName = new System.Reflection.AssemblyName(assemblyName).Name;
                if (simpleName != typeof(PlayerCustomizationData).Assembly.GetName().Name &&
                    simpleName != typeof(object).Assembly.GetName().Name)
                {
                    throw new System.Runtime.Serialization.SerializationException("Type not allowed in save file: " + typeName);
                }

                System.Type type = System.Type.GetType(typeName + ", " + assemblyName);
                if (type != null && !IsAllowed(type))
                {
                    throw new System.Runtime.Serialization.SerializationException("Type not allowed in save file: " + typeName);
                }

                return type;
            }

            /// <summary>
            /// Arrays are checked by element and closed generics by each argument and then by their
            /// definition. Example: List&lt;string&gt; passes, since string is allowed and
            /// List&lt;&gt; is in System.Collections.Generic; any delegate type fails.
            /// </summary>
            private static bool IsAllowed(System.Type type)
            {
                if (type == null) return false;
                if (type.IsArray) return IsAllowed(type.GetElementType());
                if (type.IsGenericType && !type.IsGenericTypeDefinition)
                {
                    foreach (System.Type arg in type.GetGenericArguments())
                    {
                        if (!IsAllowed(arg)) return false;
                    }
                    type = type.GetGenericTypeDefinition();
                }
                if (typeof(System.Delegate).IsAssignableFrom(type)) return false;
                if (type.Assembly == typeof(PlayerCustomizationData).Assembly) return true;
                if (type.Assembly != typeof(object).Assembly) return false;

                return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
                    type == typeof(System.DateTime) || type == typeof(System.TimeSpan) || type == typeof(System.Guid) ||
                    type == typeof(System.Nullable<>) || type.Namespace == "System.Collections.Generic";
            }
        }

        public override void Save()
        {
            // The save folder is created on first save; FileMode.Create below truncates any older
            // file.
            if (!System.IO.Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }
            if (serializer == null)
            {
                serializer = new XmlSerializer(typeof(PlayerCustomizationData));
            }

            try
            {
                FileStream file = new FileStream(filePath, FileMode.Create);
                serializer.Serialize(file, data);
                file.Close();
                file.Dispose();
            }
            catch (System.Exception e)
            {
                // The exception is logged and rethrown, so the file is not registered for
                // compression after a failed write.
                Debug.LogError(e);
                throw;
            }

            Globals.saveManager.RegisterFileForCompression(filePath);
        }

        public override void Load()
        {
            data = new PlayerCustomizationData();

            // Decompression runs first so the file on disk is plain before it is opened.
            SaveManager.CompressionActionStatus decompressResult = Globals.saveManager.DecompressFile(filePath);
            // No file and nothing to decompress: a new player. Blank data with loaded false makes
            // Init call SetDefault.
            if (!File.Exists(filePath) && decompressResult == SaveManager.CompressionActionStatus.NoFile)
            {
                // Need to return blank data, but set loaded to false in order to start initialization of a new appearance
                data.loaded = false;
                loaded = true;
                return;
            }
            serializer = new XmlSerializer(typeof(PlayerCustomizationData));

            // Only a successful decompress marks XML; any other status with an existing file is
            // treated as the legacy binary format.
            bool isCompressed = decompressResult == SaveManager.CompressionActionStatus.Succeeded;

            FileStream file = null;
            try
            {
                file = File.Open(filePath, FileMode.Open);
                // Compatibility code. Initial BinaryFormatter generated save files aren't formatted
                // for XML, so loading those will fail if we're expecting XML. If isCompressed is false, the file is
                // BinaryFormatter-produced and we should load it as as such
                if (isCompressed)
                {
                    data = serializer.Deserialize(file) as PlayerCustomizationData;
                }
                else
                {
                    var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    formatter.Binder = new LegacySaveBinder();
                    // SaveObjectData is a legacy structure used by BinaryFormatter, MUST keep it intact
                    SaveManager.SaveObjectData save = (SaveManager.SaveObjectData)formatter.Deserialize(file);

                    // The legacy wrapper's data field is cast straight to the appearance record.
                    data = (PlayerCustomizationData)save.data;
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError(e);
                throw;
            }
            finally
            {
                if (file != null)
                {
                    file.Close();
                    file.Dispose();
                }
            }

            // Both flags are set only after a successful read, since every failure above rethrows.
            data.loaded = true;
            loaded = true;
        }
    }
}
