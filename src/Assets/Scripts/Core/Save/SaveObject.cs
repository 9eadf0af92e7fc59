using System.IO;
using System.Xml.Serialization;
using UnityEngine;

namespace Dallalor.Core {
    /// <summary>
    /// A serializable ScriptableObject that's used
    /// for Save and Load XML on disk. The class has a reference
    /// in the SaveManager to the XML file it will save and load from
    /// </summary>
    public class SaveObject : ScriptableObject {
        
        [HideInInspector] public bool loaded;
        
        public string                   _fileName;
        public SaveManager.SaveExtension           _extension;
        protected XmlSerializer         serializer;
        protected string                filename {
            get {
                return _fileName + "." + _extension.ToString();
            }
        }
        /// <summary>
        /// Slot-independent objects live under saveRoot and are shared by all slots. Others live
        /// under savePath.
        /// </summary>
        public string filePath {
            get {
                if(saveSlotIndependent) {
                    return Globals.saveRoot + filename;
                }
                return Globals.savePath + filename;
            }
        }

        /// <summary>
        /// True if either the plain or the compressed copy exists.
        /// </summary>
        public bool saveFileExists {
            get {
                return File.Exists(filePath) || File.Exists(Globals.saveManager.ConvertPathToCompressed(filePath));
            }
        }
        
        /// <summary>
        /// The base versions do nothing, so subclasses supply the actual persistence.
        /// </summary>
        public virtual void Save() { }
        public virtual void Load() { }
        public bool dontCompress;
        [SerializeField] private bool saveSlotIndependent;
    }
}
