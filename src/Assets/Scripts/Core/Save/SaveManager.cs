/*
 * Keeps one manager alive across scenes that writes and reads the game's save data: a fixed list
 * of save objects, per-location level contents and a database of player-created items per
 * location. Save backs up the save folder, saves each object, snapshots the current location into
 * an in-memory level stream, and writes pending streams as XML, gzipping each level file as it is
 * written. It then writes the content database and gzips every registered file, deleting the plain
 * copies. Reading expands a compressed copy back to its plain path first. Busy flags shared by
 * saving and loading drive an overlay in Update, and autosave only starts counting after Load
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using Dallalor.Character;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using Dallalor.Online;
using Dallalor.Player;
using Dallalor.Quests;
using Dallalor.Script.Seasonal;
using Dallalor.UI;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Core {
    public class SaveManager: MonoBehaviour {

        // Binary Formatter
        
        [System.Serializable]
        public struct SaveObjectData {

            /// <summary>
            /// Stamps the wrapped data with the running application version when it is constructed;
            /// GetLevelData unwraps this struct when it reads a level file with the binary
            /// formatter.
            /// </summary>
            public SaveObjectData(object data) {
                this.data       = data;
                this.version    = Application.version;
            }
            public string   version;
            public System.Object   data;
        }

        /// <summary>
        /// Limits which types the binary formatter may create while reading. A type resolves only
        /// if it can be found by its assembly-qualified name and passes IsAllowed; otherwise
        /// reading stops with a SerializationException, which GetLevelData reports as a corrupt
        /// file.
        /// </summary>
        public sealed class SaveDataBinder : SerializationBinder {
            public override Type BindToType(string assemblyName, string typeName) {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type != null && IsAllowed(type)) {
                    return type;
                }
                throw new SerializationException("Unexpected type in save file: " + typeName);
            }

            /// <summary>
            /// Arrays are judged by their element type, and generics by their definition plus each
            /// type argument, recursively. A generic passes only if its definition is in
            /// System.Collections.Generic or is Nullable&lt;&gt;, even when it is declared in this
            /// assembly. Non-generic types pass if they are primitives, enums, string, DateTime or
            /// decimal, or if they live in the assembly holding SaveObjectData. Example:
            /// List&lt;int&gt; passes, and so does int?[].
            /// </summary>
            private static bool IsAllowed(Type t) {
                if (t.IsArray) {
                    return IsAllowed(t.GetElementType());
                }
                if (t.IsGenericType) {
                    Type def = t.GetGenericTypeDefinition();
                    return (def.Namespace == "System.Collections.Generic" || def == typeof(Nullable<>)) && t.GetGenericArguments().All(IsAllowed);
                }
                return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(DateTime) || t == typeof(decimal)
                    || t.Assembly == typeof(SaveObjectData).Assembly;
            }
        }
        
        /// <summary>
        /// Created in Awake with SaveDataBinder attached, so binary reads go through the type check
        /// above.
        /// </summary>
        BinaryFormatter _binaryFormatter;
        
        //-------------------------------
        //Save Files
        //-------------------------------
        [Header("Save Files")]
        [SerializeField] private WorldTime              _worldTime;
        /// <summary>
        /// The fixed set of save objects, saved in list order by Save and loaded in list order by
        /// Load; Update also drains the queues of the SettingsList entries in it.
        /// </summary>
        [SerializeField] private List<SaveObject>       _saveObjects;
        [SerializeField] private DialogManager          _dialogManager;
        [SerializeField] private CalendarEventManager   _calendarEventManager;
        /// <summary>
        /// Seconds between autosaves; Update adds Time.deltaTime to autoSaveTimer and compares the
        /// total against this value.
        /// </summary>
        [SerializeField] private float                  autoSaveInterval = 240;
        [Header("UI")]
        [SerializeField] private GameObject             systemErrorPrefab;
        [SerializeField] private GameObject             busyUIPrefab;

        private GameObject  busyUI;
        /// <summary>
        /// Status of WriteLevelDataToDisk. After a failed level write it stays Error until the next
        /// write finishes, and that keeps the busy overlay showing.
        /// </summary>
        private SaveStatus  levelSaveStatus;
        /// <summary>
        /// Status of Save. Awake never sets it, so it starts at Idle, the enum's zero value.
        /// </summary>
        private SaveStatus  saveStatus;
        private bool        loadingBusy;
        /// <summary>
        /// Set by outside code while content loads; it is only read here, as one of the conditions
        /// that show the busy overlay.
        /// </summary>
        [HideInInspector] public bool contentLoadBusy;
        /// <summary>
        /// In-memory level contents keyed by lower-cased location name. GetLevelData fills entries,
        /// and StoreLevelData replaces their contents and marks them pending for
        /// WriteLevelDataToDisk.
        /// </summary>
        private Dictionary<string, LevelSaveStream> levelStreams;
        
        /// <summary>
        /// Set by a successful Load. It gates autosave and makes later Load calls return at once,
        /// until ResetSaveDataLoadState clears it.
        /// </summary>
        private bool        initialLoadComplete;
        private float       autoSaveTimer;
        /// <summary>
        /// Save objects registered at runtime; Save writes them after the fixed list and skips
        /// destroyed entries.
        /// </summary>
        private List<SaveObject> dynamicSaveObjects;
        /// <summary>
        /// Paths gzipped at the end of Save; they are compared case-insensitively, so each path is
        /// held once.
        /// </summary>
        private List<string> filesToCompress;
        
        // XML Serializer
        private XmlSerializer               _levelXmlSerializer;
        
        //-------------------------------
        //Add Content Database
        //-------------------------------
        private string                       contentDatabasePath    => Globals.savePath + "ugcdat." + SaveExtension.hko.ToString();
        /// <summary>
        /// Maps each saved location id to the guids of player-created items placed there;
        /// CleanUnusedCustomContent uses it to decide which custom assets are still referenced.
        /// </summary>
        private SerializableDictionary<string, 
                            List<string>>   contentDatabase;
        private XmlSerializer               _contentDatabaseXmlSerializer;

        /// <summary>
        /// A cache entry for one location: levelData holds its latest contents, and pendingSave
        /// marks whether those contents still have to be written to disk.
        /// </summary>
        [Serializable]
        class LevelSaveStream {
            public bool pendingSave;
            public GameLocationContents    levelData;
        }
        
        [SerializeField] private BuildingsList locationsList;
        [SerializeField] private InventoriesList inventories;
        [SerializeField] private MailInbox mailInbox;
        [SerializeField] private Inventory playerInventory;

        public enum SaveExtension {
            hko, // Player settings, Skills, Inventory
            hks, // Furnishings. Placement data
            hkl, // Level
            hklm, // Level Models Level
            hkot // Discovered Overtaken
        }
        
        public enum LoadingStatus {
            NoSave,
            Success,
            Corrupt
        }

        /// <summary>
        /// The result of DecompressFile: NoFile when no compressed copy exists, Failed when
        /// expansion threw, and Succeeded otherwise.
        /// </summary>
        public enum CompressionActionStatus {
            Failed,
            NoFile,
            Succeeded,
        }

        public enum SaveStatus {
            Idle,
            Busy,
            Error
        }

        /// <summary>
        /// FindObjectsOfType counts this instance too. A second manager that finds the first one
        /// destroys its own object before any setup runs, so only the first manager survives scene
        /// loads.
        /// </summary>
        public void Awake() {
            if(FindObjectsOfType<SaveManager>().Length > 1) {
                DestroyImmediate(this.gameObject);
                return;
            }

            DontDestroyOnLoad(this.gameObject);
            
            levelSaveStatus     =  SaveStatus.Idle;
            initialLoadComplete =  false;
            levelStreams        = new Dictionary<string, LevelSaveStream>();
            _binaryFormatter    = new BinaryFormatter { Binder = new SaveDataBinder() };
            _levelXmlSerializer = new XmlSerializer(typeof(GameLocationContents));
        }

        private void Update() {
            
            // Process Autosave
            if(initialLoadComplete) {
                // The timer only counts after Load succeeds, and Save resets it. Autosave waits
                // while a level transition, Globals.making or Globals.editingStorage is active, so
                // the timer keeps growing and Save fires on the first frame all of them clear.
                autoSaveTimer += Time.deltaTime;
                if(autoSaveTimer >= autoSaveInterval && !Globals.levelManager.transitioning && !Globals.making 
                                                     && !Globals.editingStorage) {
                    Save();                    
                }
            }
            
            // Process settings just while Idle
            if(saveStatus == SaveStatus.Idle) {
                
                // Process Settings Queue
                var settingsToProcess = from ob
                            in _saveObjects
                        where ob.GetType() == typeof(Dallalor.Core.DataObjects.SettingsList)
                        select ob as Dallalor.Core.DataObjects.SettingsList;
            
                // Queued settings changes are applied only while no save is running; Save also
                // drains these queues itself before it saves each SettingsList.
                foreach(var set in settingsToProcess) {
                    set.ProcessQueue();
                }
                
            }
            
            // Shows the busy overlay, creating it on first use, while any of the four busy
            // conditions holds, and hides it once all of them are clear.
            if(loadingBusy || levelSaveStatus != SaveStatus.Idle || saveStatus != SaveStatus.Idle || contentLoadBusy) {
                if(!busyUI) {
                    busyUI = Instantiate(busyUIPrefab);
                }
                if(!busyUI.activeInHierarchy)
                    busyUI.SetActive(true);
                    
            }else if(busyUI && busyUI.activeInHierarchy) {
                
                busyUI.SetActive(false);
            }
        }
        /// <summary>
        /// Save Game Data
        /// </summary>
        /// <param name="force"></param>
        /// <returns></returns>
        public bool Save(bool force = false) {
            
            // This check comes before the timer reset, so Update retries a refused autosave on
            // later frames. The cutscene and dialog checks below come after the reset, so a
            // refusal there pushes the next try a full interval away.
            var mainMenu = FindObjectOfType<MainMenu>();
            
            // We don't save while the main menu is open
            if(mainMenu) {
                return false;
            }
            
            autoSaveTimer   = 0f;

            // force bypasses only the cutscene and dialog checks, not the main-menu check.
            if(NarrativeManager.instance.activeCutscene && !force) {

                return false;
            }
            
            if(Avatar.player0.hud.dialog && Avatar.player0.hud.dialog.gameObject.activeInHierarchy && !force) {

                return false;
            }
            
            if(busyUI)
                busyUI.SetActive(true);
            else 
                busyUI = Instantiate(busyUIPrefab);
            
            saveStatus = SaveStatus.Busy;

            // Create Save Backup
            BackupSave();
            
            // On Windows, a marker file exists for the duration of the save. It is deleted only at
            // the end of a completed Save or by RestoreFromBackup, so it remains if saving stops
            // part way.
            if(Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
                File.WriteAllText(Globals.savePath + "bswitch", "true");

            var currentLocation             = FindObjectOfType<GameLocation>();
            _worldTime.SaveToSettings();
            if(Globals.currentEvent) Globals.currentEvent.Save();
            // Stores the number of objects tagged Weed under the lower-cased location name plus
            // "_weeds"; for example, a location named Meadow gives the key meadow_weeds.
            Globals.instanceSettings.Set(currentLocation.name.ToLowerInvariant() + "_weeds", 
                GameObject.FindGameObjectsWithTag("Weed").Length.ToString());
            
            foreach(var savedata in _saveObjects) {
                // The first object that throws aborts the whole save: the error is shown, status
                // returns to Idle and Save returns false. Later objects, the level data and the
                // content database are then not written.
                try {
                    if(savedata is DataObjects.SettingsList) {
                        (savedata as DataObjects.SettingsList).ProcessQueue();
                    }
                    savedata.Save();

                }
                catch(Exception e) {

                    ShowError(e, savedata.name);
                    saveStatus = SaveStatus.Idle;
                    return false;
                }
                
            }
            
            // dynamic save objects
            if(dynamicSaveObjects != null) {
                foreach(var obj in dynamicSaveObjects) {
                    // The null check skips registered objects that have since been destroyed.
                    if(obj != null) {
                        obj.Save();
                    }
                }
            }

            var catalogActions = FindObjectOfType<CatalogActions>();
            if(catalogActions)
                catalogActions.SaveKeptItems();
            
            // Writes the inbox and immediately gzips its file, removing the plain copy on success.
            Globals.saveManager.SaveAndCompress(mailInbox);
            
            // Must run before WriteLevelDataToDisk: it snapshots the current location, marks its
            // stream pending, and records the location in the content database, which is written
            // afterwards.
            StoreLevelData(currentLocation);

            // Level files are gzipped as they are written. The content database written next is
            // only registered for compression, so it is gzipped with the other registered files by
            // the CompressXMLFiles call.
            WriteLevelDataToDisk();
            
            // Content database is generated dynamically so always write to disk
            SaveContentDatabase();
            
            // Save XML Files
            CompressXMLFiles();
            
            saveStatus = SaveStatus.Idle;
            
            if(Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer) {
                if (File.Exists(Globals.savePath + "bswitch"))
                    File.Delete(Globals.savePath + "bswitch");
            }
            
            return true;
        }
        
        // Data for locations stores in memory
        public void StoreLevelData(GameLocation gameLocation) {
            
            // Needs an existing levelStreams entry for this location, normally created when
            // GetLevelData loaded it with createStream set; without one, the indexer at the end
            // throws KeyNotFoundException. Registering the location even when it has no player
            // creations lets CleanUnusedCustomContent see that it has been saved.
            var locationID                  = gameLocation.locationData.name.ToLowerInvariant();
            AddLevelToContentDatabase(locationID);
            
            var currentLocation             = Globals.levelManager.GetLevelContents();
            var newLevelData                = new GameLocationContents();
            newLevelData.contents           = new List<GameLocationItem>();
            
            // index counts only non-null objects, so each item's index equals its position in
            // validContents, which parent references point into. Example: contents [A, null, B],
            // with B a child of A, give A index 0, B index 1 and B.parent 0.
            var index = 0;
            var validContents = currentLocation.Where(o => o != null).ToList();
            foreach(var obj in currentLocation) {
                if(!obj) continue;
                var levelData               = new GameLocationItem(index, obj);
                
                // Determine parents
                if(obj.transform.parent && obj.transform.parent != gameLocation.contentsTransform) {
                    // A parent that is not among the saved contents gives -1 from IndexOf; objects
                    // directly under the location's contents transform keep the item's default
                    // parent value.
                    levelData.parent = validContents.IndexOf(obj.transform.parent.gameObject);
                }
                
                newLevelData.contents.Add(levelData);
                
                index++;
                
                // Only player-created items go into the content database, keyed by their guid.
                if(levelData.itemInfo.playerCreation) {
                    AddToContentDatabase(locationID, levelData.guid);
                }
            }
            
            // Generate level item settings
            var allSettings = FindObjectsOfType<LevelItemSettings>();
            
            newLevelData.levelItemSettings = new List<LevelItemSettingsSaveData>();
            foreach(var setting in allSettings) {
                setting.SaveEvent();
                newLevelData.levelItemSettings.Add(new LevelItemSettingsSaveData(setting));
            }
            
            // Replaces, rather than merges, the stored contents for this location and flags them
            // for the next disk write.
            levelStreams[locationID].levelData      = newLevelData;
            levelStreams[locationID].pendingSave    = true;
            
        }
        
        // Writes entire levelData set to disk
        private void WriteLevelDataToDisk() {
            
            // The query is lazy. Setting pendingSave to false inside the loop changes the stream
            // objects, not the dictionary, so enumeration can continue.
            var pendingSaves = levelStreams.Where(stream => stream.Value.pendingSave);
            
            if(!pendingSaves.Any()) return;

            levelSaveStatus         = SaveStatus.Busy;
            string filePath         = "";
            
            foreach(var levelData in pendingSaves) {
                // Example: the key house becomes <savePath>house.hkl, which CompressFile then
                // replaces with house.ghkl.
                filePath            = Globals.savePath + levelData.Key + "." + SaveExtension.hkl;
                var fileDirectory   = Path.GetDirectoryName(filePath);
                if(!Directory.Exists(fileDirectory)) {
                    Directory.CreateDirectory(fileDirectory);
                }
                
                // On the first failure the loop stops: the remaining streams stay pending and
                // levelSaveStatus stays Error, so Update keeps showing the busy overlay.
                try {
                    using(FileStream fileStream = new FileStream(filePath, FileMode.Create)) {
                        _levelXmlSerializer.Serialize(fileStream, levelData.Value.levelData);
                        fileStream.Close();
                    }

                    CompressFile(filePath);
                    
                    levelData.Value.pendingSave = false;
                }catch(Exception e) {

                    Debug.LogError("Failed to save location: " + filePath);
                    WSDebug.Log(e.Message);
                    Instantiate(systemErrorPrefab).GetComponent<UI_SystemError>().SetError("Error when saving: " + filePath);
                    levelSaveStatus = SaveStatus.Error;
                    return;
                }
            }
            
            levelSaveStatus = SaveStatus.Idle;
        }
        
        // Loads the level data from disk into memory so it is instantly loaded upon enter
        public Tuple<LoadingStatus, GameLocationContents> GetLevelData(string location, bool createStream = true) {

            // Names are lower-cased for the cache key. A cached entry is returned as Success
            // without reading disk, so contents stored by StoreLevelData take precedence over the
            // file.
            var locationName        = location.ToLowerInvariant();
            // check if level has been loaded
            if(levelStreams.ContainsKey(locationName)) {
                
                return new Tuple<LoadingStatus, GameLocationContents>(LoadingStatus.Success, 
                    levelStreams[locationName].levelData);
            }

            // With createStream false, a missing file leaves no cache entry, but an existing file
            // is still cached by the add inside the try.
            if(createStream)
                levelStreams.Add(locationName, new LevelSaveStream());
            
            // check for file
            var path                = Globals.savePath + location.ToLowerInvariant() + "." + SaveExtension.hkl;
            // First expands <name>.ghkl into <name>.hkl, overwriting any plain copy; NoSave is
            // returned only when neither form exists.
            var decompressStatus    = DecompressFile(path);
            
            if(!File.Exists(path) && decompressStatus == CompressionActionStatus.NoFile) {
                
                if(createStream)
                    levelStreams[locationName].levelData = new GameLocationContents();
                
                return new Tuple<LoadingStatus, GameLocationContents>(LoadingStatus.NoSave, null);
            }
            
            loadingBusy             = true;

            var status              = LoadingStatus.Corrupt;
            FileStream          levelFileStream = null;
            try {
                // The format depends on where the plain file came from. A file just expanded from
                // a compressed copy is read as XML. A plain file with no compressed copy, or one
                // left after a failed expansion, is read with the binary formatter as a
                // SaveObjectData wrapper.
                var compressed      = decompressStatus == CompressionActionStatus.Succeeded;
                levelFileStream     = File.Open(path, FileMode.Open);
                
                if(!levelStreams.ContainsKey(locationName))
                    levelStreams.Add(locationName, new LevelSaveStream());
                
                levelStreams[locationName].levelData = new GameLocationContents();
                
                if(compressed) {
                    loadingBusy = false;
                    // Force this to be on main thread since we want to load all the level file
                    levelStreams[locationName].levelData = _levelXmlSerializer.Deserialize(levelFileStream) as GameLocationContents;
                }else {
                    var saveObject = (SaveObjectData)_binaryFormatter.Deserialize(levelFileStream);
                    levelStreams[locationName].levelData = saveObject.data as GameLocationContents;
                }

                status              = LoadingStatus.Success;
                
            } 
            catch(Exception e) when(e is SerializationException || e is InvalidOperationException) {

                // Only serialization errors and XmlSerializer's InvalidOperationException count as
                // corruption; any other exception leaves the method once the finally block has
                // closed the file.
                Debug.LogError("Exception Loading file: " + path);
                WSDebug.Log(e.Message);
                Instantiate(systemErrorPrefab).GetComponent<UI_SystemError>().SetError("Corrupt save file: " + locationName);
                
            }
            finally {
                if(levelFileStream != null) {
                    levelFileStream.Close();
                    levelFileStream.Dispose();
                }
            }
            
            loadingBusy = false;

            if(status == LoadingStatus.Corrupt) {
                return new Tuple<LoadingStatus, GameLocationContents>(status, null);
            }
            
            return new Tuple<LoadingStatus, GameLocationContents>(LoadingStatus.Success, levelStreams[locationName].levelData);
        }

        // Load all save data on game first launch (including location data)
        public bool Load() {
            
            // Runs once per session; ResetSaveDataLoadState allows another run.
            if(initialLoadComplete)
                return true;
            
            // Load all savedata first
            var currentFile = "";
            try {
                // loaded is cleared before each Load and set only after it returns, so an object
                // that threw stays marked unloaded; currentFile names the failing step in the log.
                foreach(var obj in _saveObjects) {
                    currentFile = obj.name;
                    obj.loaded  = false;
                    obj.Load();
                    obj.loaded  = true;
                }
                currentFile = "Dialog Manager";
                _dialogManager.Load();
                
                currentFile = "Calendar Events";
                // LoadContentDatabase catches only SerializationException. An
                // InvalidOperationException from its XmlSerializer reaches the catch below, and
                // Load then reports a corrupt save; other exception types propagate to the caller.
                _calendarEventManager.Reset();
                LoadContentDatabase();
            }catch(Exception e) when(e is SerializationException || e is InvalidOperationException) {
                var sysError = Instantiate(systemErrorPrefab);
                Debug.LogError("Exception loading save file: " + currentFile + "\n" + e);
                sysError.GetComponent<UI_SystemError>().SetError("Corrupt save file");
                return false;
            }
            
            // Only a full successful pass enables autosave, starting from a fresh timer.
            initialLoadComplete = true;
            
            autoSaveTimer       = 0f;
            return true;
        }

        /// <summary>
        /// Logs the file name and shows a generic save-failure dialog; stopping and resetting
        /// status are left to the caller.
        /// </summary>
        private void ShowError(Exception e, string filename) {
            var sysError                = Instantiate(systemErrorPrefab);
            Debug.LogError("Exception saving save file: " + filename + "\n" + e.Message);
            sysError.GetComponent<UI_SystemError>().SetError("Encountered an error saving game. Aborting");
        }

        private void BackupSave() {
            
            // Create backup folder if it doesn't exist
            if(!Directory.Exists(Globals.savePath + "Backup")) {
                try {
                    Directory.CreateDirectory(Globals.savePath + "Backup");
                }catch(Exception e) {
                    ShowError(e, "Backup");
                    return;
                }
            }
            
            // Only top-level files are copied, so subfolders, including Backup itself, are not.
            // Example: <savePath>world.hko is copied to <savePath>Backup/world.hko, overwriting
            // the older backup. The loop stops at the first failed copy, and later files keep
            // their older backups.
            var saveFiles = Directory.GetFiles(Globals.savePath);
            foreach(var file in saveFiles) {
                try {
                    File.Copy(file, file.Replace(Globals.savePath, Globals.savePath + "Backup/"), true);
                }catch(Exception e) {
                    ShowError(e, "Backup file: " + Path.GetFileName(file));
                    break;
                }
            }
        }

        // Restore the save from the backup in case of crash
        public bool RestoreFromBackup() {
            
            Debug.Log("Restoring from backup after failed save");
            
            if(!Directory.Exists(Globals.savePath + "Backup")) {
                Debug.LogError("Trying to restore save from backup but directory is missing");
                return false;
            }

            // Copies each backup file over the save folder. On a failure it stops and returns
            // false: files already copied stay restored and the marker file is kept.
            var backupFiles = Directory.GetFiles(Globals.savePath + "Backup");
            foreach(var file in backupFiles) {
                try {
                    File.Copy(file, Path.Combine(Globals.savePath, Path.GetFileName(file)), true);
                }catch(Exception e) {
                    ShowError(e, "Backup file: " + Path.GetFileName(file));
                    return false;
                }
            }
            
            if(File.Exists(Globals.savePath + "bswitch"))
                File.Delete(Globals.savePath + "bswitch");
            
            return true;
        }
        
// --Compression Manager--
        public void RegisterFileForCompression(string filePath) {
            
            // Created lazily; ResetSaveDataLoadState sets it back to null.
            if(filesToCompress == null)
                filesToCompress = new List<string>();
            
            if(!filesToCompress.Contains(filePath, StringComparer.OrdinalIgnoreCase))
                filesToCompress.Add(filePath);
        }

        public void RemoveFileFromCompressionList(string filePath) {
            Debug.Log("Removing compressed file from list: " + filePath);
            if(filesToCompress == null) return;
            
            // Removes every case-insensitive match, using the same comparison as registration.
            if(filesToCompress.Contains(filePath, StringComparer.OrdinalIgnoreCase))
                filesToCompress.RemoveAll(p => string.Equals(p, filePath, StringComparison.OrdinalIgnoreCase));
        }

        public void RegisterDynamicSaveFile(SaveObject saveObject) {
            if(dynamicSaveObjects == null)
                dynamicSaveObjects = new List<SaveObject>();
            
            // Duplicates are ignored, so each object is saved once per Save.
            if(!dynamicSaveObjects.Contains(saveObject))
                dynamicSaveObjects.Add(saveObject);
        }
        
        public void RemoveDynamicSaveFile(SaveObject saveObject) {
            Debug.Log("Removing Dynamic Sync on: " + saveObject.filePath);
            if(dynamicSaveObjects == null) return;
            
            if(dynamicSaveObjects.Contains(saveObject))
                dynamicSaveObjects.Remove(saveObject);
        }

        private bool CompressXMLFiles() {
            // Returns false when nothing is registered. Paths stay registered after compression,
            // and CompressFile returns false for a path whose plain file no longer exists, so
            // files not rewritten since the last save are passed over.
            if(filesToCompress == null || filesToCompress.Count == 0)
                return false;

            foreach(var path in filesToCompress) {
                CompressFile(path);
            }
            
            return true;
        }

        /// <summary>
        /// Compress a file in the persistent directory
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool CompressFile(string filePath) {
            
            // Nothing is written unless the plain file exists.
            if(!File.Exists(filePath)) return false;
            
            var successful = true;
            FileStream sourceFile = null;
            
            try {
                sourceFile                      = File.OpenRead(filePath);
                // Example: <savePath>world.hko is written to <savePath>world.ghko.
                using(FileStream compressedFile = File.Create(ConvertPathToCompressed(filePath))) {
                    using(GZipStream compressionStream = new GZipStream(compressedFile, CompressionMode.Compress)) {
                        sourceFile.CopyTo(compressionStream);
                    }
                }
            }
            catch(Exception e) {
                Debug.LogError(e);
                successful = false;
            }
            finally {
                if(sourceFile != null) {
                    sourceFile.Close();
                    sourceFile.Dispose();
                }

                // The plain file is deleted only after the gzip stream has been fully written and
                // closed. On failure the plain file is kept, and any partly written compressed
                // file is left in place.
                if(successful) 
                    File.Delete(filePath);
                
            }
            
            return successful;
        }

        /// <summary>
        /// Decompress the savefile from the persistent directory.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public CompressionActionStatus DecompressFile(string filePath) {

            // The compressed copy is kept, and the expanded plain file is written beside it;
            // RemoveTempFiles later deletes such plain copies for save objects.
            var compressedFilePath = ConvertPathToCompressed(filePath);
            if(!File.Exists(compressedFilePath)) {
                return CompressionActionStatus.NoFile;
            }

            var successful          = true;
            FileStream sourceFile = File.OpenRead(compressedFilePath);
            
            try {
                using(FileStream decompressedFile = File.Create(ConvertCompressedPathToNormal(compressedFilePath))) {
                    using(GZipStream decompressionStream = new GZipStream(sourceFile, CompressionMode.Decompress)) {
                        decompressionStream.CopyTo(decompressedFile);
                    }
                }
            }
            catch(Exception e) {
                Debug.LogError(e);
                successful = false;
            }
            finally {
                sourceFile.Close();
                sourceFile.Dispose();
            }
            
            return successful ? CompressionActionStatus.Succeeded: CompressionActionStatus.Failed;
        }

        /// <summary>
        /// Writes the object's file, then gzips it, removing the plain copy when compression
        /// succeeds.
        /// </summary>
        public void SaveAndCompress(SaveObject saveObject) {
            saveObject.Save();
            CompressFile(saveObject.filePath);
        }

        /// <summary>
        /// Prepares for another Load by clearing loaded flags, runtime-registered objects and the
        /// compression list; the level cache is left alone and is cleared by ResetLevelSaveData.
        /// </summary>
        public void ResetSaveDataLoadState() {

            foreach(var save in _saveObjects) {
                save.loaded = false;
            }
            
            dynamicSaveObjects = null;

            initialLoadComplete = false;

            filesToCompress     = null;

        }

        public void ResetLevelSaveData() {
            levelStreams.Clear();
            // Drops all cached location contents, including any still pending, and requests a
            // garbage collection to release their memory.
            GC.Collect();
        }

        /// <summary>
        /// Inserts g after the dot, so .hko becomes .ghko and .hkl becomes .ghkl. String.Replace
        /// changes every occurrence of .h, but these extensions contain it once.
        /// </summary>
        public string ConvertPathToCompressed(string path) {
            var currentExtension    = Path.GetExtension(path);
            currentExtension        = currentExtension.Replace(".h", ".gh");
            return Path.ChangeExtension(path, currentExtension);
        }

        /// <summary>
        /// Reverses the mapping by replacing .g with a dot: .ghko becomes .hko.
        /// </summary>
        public string ConvertCompressedPathToNormal(string path) {
            var currentExtension    = Path.GetExtension(path);
            currentExtension        = currentExtension.Replace(".g", ".");
            return Path.ChangeExtension(path, currentExtension);
        }

        public void RemoveTempFiles() {
            
            // Deletes the plain copies left by DecompressFile where a compressed copy exists;
            // objects marked dontCompress keep their plain file. Failures are printed and skipped.
            foreach(var obj in _saveObjects) {
                if(!obj.dontCompress && File.Exists(ConvertPathToCompressed(obj.filePath))) {
                    try {
                        File.Delete(obj.filePath);
                    }
                    catch(Exception e) {
                        Console.WriteLine(e);
                    }
                }
            }

            // Also deletes the top-level files in the Temp folder under the player content path,
            // logging and skipping any failures.
            if(Directory.Exists(ContentManager.manager.playerContentPath + "Temp")) {
                Debug.Log("Deleting Temp Downloaded Assets");
                var tempPath = ContentManager.manager.playerContentPath + "Temp";
                var tempPaths = Directory.GetFiles(tempPath);
                foreach(var tempFile in tempPaths) {
                    try {
                        File.Delete(tempFile);
                    }
                    catch(Exception e) {
                        Debug.Log(e);
                    }
                }
            }
        }

        // Content Database

        private void AddLevelToContentDatabase(string levelID) {
            
            // Adds an empty entry, so a level with no player creations still counts as saved for
            // CleanUnusedCustomContent.
            if(contentDatabase == null)
                contentDatabase = new SerializableDictionary<string, List<string>>();
            
            if(!contentDatabase.ContainsKey(levelID)) {
                contentDatabase.Add(levelID, new List<string>());
            }
        }
        
        private void AddToContentDatabase(string levelID, string itemGuid) {
            
            if(contentDatabase == null)
                contentDatabase = new SerializableDictionary<string, List<string>>();
            
            if(!contentDatabase.ContainsKey(levelID)) {
                contentDatabase.Add(levelID, new List<string>());
            }

            // A guid is stored once per level, though the same guid may appear under several
            // levels.
            if(!contentDatabase[levelID].Contains(itemGuid)) {
                contentDatabase[levelID].Add(itemGuid);
            }
        }

        //Load the Content Database in memory.
        private void LoadContentDatabase() {
            
            // Starts empty, so a missing file yields an empty database instead of keeping data
            // from an earlier load.
            contentDatabase = new SerializableDictionary<string, List<string>>();

            // Expands ugcdat.ghko into ugcdat.hko; the method returns early only when neither file
            // exists.
            var actionResult = Globals.saveManager.DecompressFile(contentDatabasePath);
            
            if(!File.Exists(contentDatabasePath) && actionResult == CompressionActionStatus.NoFile) {
                return;
            }
            
            _contentDatabaseXmlSerializer       = 
                new XmlSerializer(typeof(SerializableDictionary<string, List<string>>));
            FileStream databaseFileStream       = null;
            
            try {
                databaseFileStream              = 
                    File.Open(contentDatabasePath, FileMode.Open);
                
                contentDatabase                 = 
                    _contentDatabaseXmlSerializer
                        .Deserialize(databaseFileStream) as SerializableDictionary<string, List<string>>;
                
            }catch(SerializationException e) {
                Debug.LogException(e);
            }
            finally {
                
                if(databaseFileStream != null) {
                    databaseFileStream.Close();
                    databaseFileStream.Dispose();
                }
            }
        }
        
        // Save Content Database to Disk
        private void SaveContentDatabase() {
            
            // Rewrites the whole database as plain XML on each save; it is gzipped later in Save
            // because it is registered below.
            var levelPath   = Path.GetDirectoryName(contentDatabasePath);
            
            if (!Directory.Exists(levelPath))
                Directory.CreateDirectory(levelPath);
            
            if(_contentDatabaseXmlSerializer == null)
                _contentDatabaseXmlSerializer   = 
                    new XmlSerializer(typeof(SerializableDictionary<string, List<string>>));
            
            try {
                if(contentDatabase != null) {
                    FileStream fileStream           = new FileStream(contentDatabasePath, FileMode.Create);
                    _contentDatabaseXmlSerializer.Serialize(fileStream, contentDatabase);
                    fileStream.Close();
                    fileStream.Dispose();
                }
                
            }catch(Exception e) {

                Debug.LogError(e);
            }
            
            // Registered even when nothing was written; CompressFile then finds no plain file and
            // does nothing.
            RegisterFileForCompression(contentDatabasePath);
        }

        // Should be performed after data load
        public void CleanUnusedCustomContent() {
            
            // Determine if all data is in database
            // because with a fresh save we need to be sure the ugcdat.hko is populated
            
// Contains all locations
            foreach(var loc in locationsList.taldelinLocations) {
                // Any location or building without an entry stops the cleanup, since that level's
                // items would be missing from the referenced set built below. contentDatabase is
                // created by Load through LoadContentDatabase, so Load must have run first.
                if(!contentDatabase.ContainsKey(loc.name.ToLowerInvariant())) {
                    return;
                }
            }
            
            // contains all buildings
            foreach(var loc in locationsList.lookup) {
                if(!contentDatabase.ContainsKey(loc.Key)) {
                    return;
                }
            }
            if(!Directory.Exists(ContentManager.manager.playerContentPath)) {
                return;
            }
            Debug.Log("Performing Content Cleanup...");
            
// Determine Content IDS
            var allContentIDs = new List<string>();
            // Level Content
            foreach(var entry in contentDatabase) {
                // Builds the referenced set from level placements, safehouse inventories, the
                // player inventory and mail attachments; the Where filters keep the list free of
                // duplicates.
                allContentIDs.AddRange(entry.Value.Where(c => !allContentIDs.Contains(c)));
            }   
            
            // Safehouse Inventories
            foreach(var inv in inventories.inventories) {
                allContentIDs.AddRange(inv.idLookup.Keys.Where(c => !allContentIDs.Contains(c)));
            }
            // Player Inventory Content
            allContentIDs.AddRange(playerInventory.idLookup.Keys.Where(c => !allContentIDs.Contains(c)));
            // Mail Inventory
            foreach(var mail in mailInbox.inbox) {
                if(mail.attachments != null) {
                    allContentIDs.AddRange(mail.attachments.Where(at => !allContentIDs.Contains(at)));
                }
            }
            
// Find files to delete
            var assetsToDelete = Directory.GetFiles(ContentManager.manager.playerContentPath, "*.wob")
                .Where(file => !allContentIDs.Contains(Path.GetFileNameWithoutExtension(file)));
            
            // The query is lazy, so the folder is listed once for this count and again for the
            // loop.
            Debug.Log("Content Cleanup: Found " + assetsToDelete.Count().ToString() + " unused assets.");
            foreach(var file in assetsToDelete) {
                // Each failed delete is logged and the next file is tried.
                try {
                    File.Delete(file);
                    File.Delete(Path.ChangeExtension(file, ContentManager.manager.customObjectThumbExtension));
                }
                catch(Exception e) {
                    Debug.LogError(e);
                }
            }
            
            Debug.Log("Content Cleanup: Complete");
        }
    }
}
