/*
 * Keeps the twenty most recent player actions, newest first, and stores them through the
 * SaveObject load and save cycle. Load asks the save manager to decompress the file, then reads it
 * as XML or as binary data depending on the result. Save writes XML and registers the file for
 * compression. NewAction replaces any earlier action with the same type and subtype.
 */
using System;
using Dallalor.Core;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using UnityEngine;


namespace Dallalor.Player
{
    [CreateAssetMenu(fileName = "PlayerActionHistory", menuName = "Lansanor/One-Time/Player Action History", order = 1)]
    public class PlayerActionHistory : SaveObject
    {
        [DoNotSerialize]
        public List<PlayerAction> actions;


        /// <summary>
        /// Builds a new filtered list on every access and keeps the newest-first order.
        /// </summary>
        public List<PlayerAction> clothingActions => actions.Where(a => a.type == PlayerAction.ActionType.Appearance).ToList();


        public override void Load()
        {
            actions = new List<PlayerAction>();

            var compressionActionStatus = Globals.saveManager.DecompressFile(filePath);
            
            // No file on disk and nothing was decompressed, so the list stays empty.
            if (!File.Exists(filePath) && compressionActionStatus == SaveManager.CompressionActionStatus.NoFile)
            {
                return;
            }

            

            serializer = new XmlSerializer(typeof(List<PlayerAction>));
            // A Succeeded status means the file holds XML as Save writes it. Any other status
            // reads it as a binary SaveObjectData wrapper whose data field is the list.
            bool compressed = compressionActionStatus == SaveManager.CompressionActionStatus.Succeeded;

            try
            {
                using (FileStream fs = File.Open(filePath, FileMode.Open))
                {
                    if (compressed)
                    {
                        actions = serializer.Deserialize(fs) as List<PlayerAction>;
                    }
                    else
                    {
                        var data = (SaveManager.SaveObjectData) new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new SaveManager.SaveDataBinder() }.Deserialize(fs);
                        actions = (List<PlayerAction>) data.data;
                    }
                    
                }
                
                
            }
            catch (Exception e)
            {
                // The error is logged and rethrown, so a bad file still aborts the load.
                Console.WriteLine(e);
                throw;
            }
        }

        public override void Save()
        {
            if (serializer == null)
            {
                serializer = new XmlSerializer(typeof(List<PlayerAction>));
            }

            try
            {
                var fs = new FileStream(filePath, FileMode.Create);
                serializer.Serialize(fs, actions);
                fs.Close();
                fs.Dispose();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                throw;
            }
            
            // This is reached only after a successful write, because failures rethrow above.
            Globals.saveManager.RegisterFileForCompression(filePath);
        }


        public void NewAction(PlayerAction.ActionType type, string subType, string variant = "")
        {
            // Subtypes are compared case-insensitively, so a new "Hat" removes an earlier "hat" of
            // the same type, and only the new entry remains.
            var matchingActions = actions.Where(a => a.type == type && a.subType.ToLowerInvariant() == subType.ToLowerInvariant()).ToList();
            if (matchingActions.Any())
            {
                foreach (var act in matchingActions)
                {
                    actions.Remove(act);
                }
            }
            
            actions.Insert(0, new PlayerAction(type, subType.ToLowerInvariant(), variant));

            // Caps the list at 20. With 21 entries after the insert, RemoveRange(20, 1) drops the
            // oldest entry, which is the last one.
            if (actions.Count > 20)
            {
                actions.RemoveRange(20, actions.Count - 20);
            }
        }
    }
}
