/*
 * Holds the set of quests, looks them up by lower-cased asset name, decides whether a quest's
 * current stage can be completed, and saves and loads each quest's stage index. Load must run
 * first: it resets every stage to 0, reads the save file, and then builds the lookup through
 * SetupLookup. Until then, the lookup methods log an error and return a fallback value.
 * IsCompletable checks inventory, worn items, settings, stats, villager relationships, play time
 * and other quests against the current QuestStage, and returns false at the first unmet
 * requirement. Save writes a name-to-stage XML dictionary and registers the file with the save
 * manager for compression.
 */
using Dallalor.Player;
using Dallalor.Character;
using Dallalor.Core.DataObjects;
using Dallalor.Core;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using UnityEngine;
using System;
using System.IO;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Quests
{

    [CreateAssetMenu(fileName = "QuestList", menuName = "Wonderville/Game/Quest List", order = 1)]
    public class QuestList : SaveObject
    {
        [SerializeField] private SettingsList instanceSettings = null;
        [SerializeField] private VillagerManager _villagerManager = null;
        public List<Quest> quests;
        /// <summary>
        /// Keyed by lower-cased quest asset name; stays null until SetupLookup runs.
        /// </summary>
        private Dictionary<string, Quest> lookup;

        /// <summary>
        /// Load sets this to true when no save file exists, so that SetupLookup forces every stage
        /// to 0.
        /// </summary>
        bool resetOnLoad = false;
        
        /// <summary>
        /// The id is lower-cased, so "IntroQuest" and "introquest" return the same quest. Returns
        /// null when the lookup is not built or the id is unknown.
        /// </summary>
        public Quest Find(string id)
        {
            if(lookup == null)
            {
                Debug.LogError("Quest list not initialized!");
                return null;
            }

            if(!lookup.ContainsKey(id.ToLowerInvariant()))
            {
                WSDebug.LogWarning("Failed looking up quest: " + id.ToLowerInvariant());
                return null;
            }

            return lookup[id.ToLowerInvariant()];
        }

        /// <summary>
        /// Returns -1 for an unknown id, and 0 when the lookup is not built yet; 0 is also the
        /// value for a known quest at its first stage.
        /// </summary>
        public int GetQuestStage(string questID)
        {
            if(lookup == null)
            {
                Debug.LogError("Quest list not initialized!");
                return 0;
            }

            if(!lookup.ContainsKey(questID.ToLowerInvariant()))
            {
                return -1;
            }

            return lookup[questID.ToLowerInvariant()].stage;
        }

        public bool CanCompleteStage(string questID, int stage, GameObject avatar, Villager giver)
        {
            if(lookup == null)
            {
                Debug.LogError("Quest list not initialized!");
                return false;
            }
            if(!lookup.ContainsKey(questID.ToLowerInvariant()))
            {
                WSDebug.Log("Missing quest for id: " + questID);
                return false;
            }

            return CanCompleteStage(lookup[questID.ToLowerInvariant()], stage, avatar, giver);
        }

        public bool CanCompleteStage(Quest quest, int stage, GameObject avatar, Villager giver = null)
        {  
            // True only when the quest is exactly at the given stage, so a caller that expects
            // stage 2 gets false once the quest has reached stage 3.
            return quest.stage == stage && IsCompletable(quest, avatar, giver);

        }


         public bool IsCompletable(Quest quest, GameObject avatar, Villager giver = null)
        {  
            if(quest.IsCompleted())
            {
                return false;
            }
            QuestStage stageData = quest.GetCurrentStage();

            Avatar avatarComp = avatar.GetComponent<Avatar>();

            // The relationship and move-in checks apply only when a giver is passed. A move-in
            // stage fails when the giver's home is not an empty string.
            if(giver)
            {
                if(giver.villagerData.GetRelationshipLevel("player") < stageData.levelRequirement)
                {
                    return false;
                }

                if(giver.villagerData.home != "" && stageData.moveInQuest)
                {
                    return false;
                }
            }

            // Required objects check
            foreach(ObjectAmount objectRequirement in stageData.requiredObjects)
            {
                if(avatarComp.inventory.GetCount(objectRequirement.item) < objectRequirement.amount)
                {
                    return false;
                }
            }

            foreach(StringInt objectGuidRequirement in stageData.requiredObjectGUIDs)
            {
                string id = objectGuidRequirement.key;
                // A key such as "setting:foo" is replaced by the value of instance setting foo, so
                // the required id can be stored in settings instead of in the stage.
                if(id.StartsWith("setting:"))
                {
                    id = instanceSettings.Get(objectGuidRequirement.key.Replace("setting:", ""));
                }

                int requiredObjectCount = avatarComp.inventory.GetCountByID(id);
                if(requiredObjectCount < objectGuidRequirement.value)
                {
                    return false;
                }
            }

            // Required designs check
            foreach(StringValueInt designRequirement in stageData.requiredDesigns)
            {
                string id = designRequirement.key.value;
                if(id.StartsWith("setting:"))
                {
                    id = instanceSettings.Get(designRequirement.key.value.Replace("setting:", ""));
                }

                int requiredObjectCount = avatarComp.inventory.GetCountByID(id);
                if(requiredObjectCount < designRequirement.value)
                {
                    return false;
                }
            }

            // Ingredient check
            if(stageData.requiredObjectIngredients != null && stageData.requiredObjectIngredients.Count > 0) {
                // Build a dictionary of required ingredients
                Dictionary<GameObject,int> ingredients = new Dictionary<GameObject, int>();
                // Costs of all listed items are summed per ingredient; for example, two items that
                // each cost 3 planks need 6 planks in total. These ingredient checks read
                // Avatar.player0's inventory, not the avatar argument.
                foreach(var ing in stageData.requiredObjectIngredients){
                    foreach(ObjectAmount costs in ing.GetComponent<ItemBase>().costs){
                        if(!ingredients.ContainsKey(costs.item)){
                            ingredients.Add(costs.item, 0);
                        }
                        ingredients[costs.item] += costs.amount;
                    }
                }

                foreach(var ing in ingredients){
                    if(Avatar.player0.inventory.GetCount(ing.Key) < ing.Value)
                    {
                        return false;
                    }
                }
            }

            // Design Ingredient check
            if(stageData.requiredDesignIngredients != null && stageData.requiredDesignIngredients.Count > 0) {
                // Build a dictionary of required ingredients
                Dictionary<GameObject,int> ingredients = new Dictionary<GameObject, int>();
                foreach(StringValue id in stageData.requiredDesignIngredients){
                    // If Search finds nothing for an id, design is null and reading design.costs
                    // throws.
                    ItemBase design = ContentManager.manager.Search(id.value)?.GetComponent<ItemBase>();
                    foreach(ObjectAmount costs in design.costs){
                        if(!ingredients.ContainsKey(costs.item)){
                            ingredients.Add(costs.item, 0);
                        }
                        ingredients[costs.item] += costs.amount;
                    }
                }

                foreach(var ing in ingredients){
                    if(Avatar.player0.inventory.GetCount(ing.Key) < ing.Value)
                    {
                        return false;
                    }
                }
            }

            // Object Type check
            foreach(TypeVariantInt objectTypeCheck in stageData.requiredObjectTypes)
            {
                if(avatarComp.inventory.GetCountByTypeVariant(objectTypeCheck.type, objectTypeCheck.variant) < objectTypeCheck.value)
                {
                    return false;
                }
            }
            
            // GameSetting checks
            foreach(SettingCheck settingCheck in stageData.settingsRequirements)
            {
                if(!instanceSettings.Check(settingCheck)){
                    return false;
                }
            }

            // Stats check
            foreach(StatCheck statCheck in stageData.statsToCheck)
            {
                // A stat that does not exist fails this check in the same way as a value below the
                // target.
                if(GameStats.GetStat(statCheck.stat.value) == null || GameStats.GetStat(statCheck.stat.value).value < statCheck.value)
                {
                    return false;
                }
            }
            
            // Test if we're waiting for more villagers
            if(stageData.villagersMet > -1)
            {
                // Counts a villager as met when its relationship with the player is above 0. A
                // villagersMet value of -1 in the stage skips this count entirely.
                int villagersMet = _villagerManager.villagers.Where(v => v.GetRelationshipLevel("player") > 0f).Count();
                if( villagersMet < stageData.villagersMet)
                {
                    return false;
                }
            }
            
            // Unlock based off days
            if(!string.IsNullOrEmpty(stageData.unlocksOnDaySetting))
            {
                int requiredDay;
                // The setting must hold an integer day; an unparseable value logs an error and
                // fails. For example, "4" fails on playtime day 3 and passes from day 4 on.
                if(Int32.TryParse(instanceSettings.Get(stageData.unlocksOnDaySetting), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out requiredDay))
                {
                    if(FindObjectOfType<GameManager>().worldTime.GetPlaytimeGameDays() < requiredDay){
                        return false;
                    }
                }
                else
                {
                   Debug.LogError("Couldn't parse integer setting: " + stageData.unlocksOnDaySetting);
                   return false;
                }
            }

            // Player must be wearing items
            foreach(GameObject wearRequirement in stageData.wearingItems)
            {
                if(!avatarComp.customization.IsWearing(wearRequirement))
                {
                    return false;
                }
            }

            // Check if previous required quests are completed
            foreach(Quest quests in stageData.completedQuestCheck)
            {
                if(!quests.IsCompleted())
                {
                    return false;
                }
            }

            return true;
        }

        public override void Load()
        {
            // Every stage is zeroed first, so quests absent from the save, and all quests when
            // reading fails early, start at stage 0.
            foreach(Quest quest in this.quests){
                quest.stage = 0;
            }

            SerializableDictionary<string, int> quests = new SerializableDictionary<string, int>();
            SaveManager.CompressionActionStatus result = Globals.saveManager.DecompressFile(filePath);
            
            // With no file at all, nothing is read: SetupLookup runs with resetOnLoad set and
            // every stage stays at 0.
            if(!File.Exists(filePath) && result == SaveManager.CompressionActionStatus.NoFile)
            {
                resetOnLoad = true;
                SetupLookup();
                return;
            }

            // A successful decompression means the file holds XML written by Save. Any other
            // result is read as BinaryFormatter SaveObjectData wrapping a Dictionary<string, int>.
            bool compressed = result == SaveManager.CompressionActionStatus.Succeeded;

            serializer = new XmlSerializer(typeof(SerializableDictionary<string, int>));
            FileStream fs = null;
            try {
                fs = File.Open(filePath, FileMode.Open);
                if(compressed)
                {
                    quests = (serializer.Deserialize(fs) as SerializableDictionary<string, int>);
                }
                else
                {
                    // Read using old system
                    BinaryFormatter bf = new BinaryFormatter { Binder = new SaveManager.SaveDataBinder() };
                    SaveManager.SaveObjectData data = (SaveManager.SaveObjectData)bf.Deserialize(fs);
                    
                    foreach(var item in (Dictionary<string, int>)data.data)
                    {
                        quests.Add(item.Key, item.Value);
                    }
                }
            } catch(Exception ex){
                // Read failures are only logged. Stages then come from whatever entries were
                // copied into quests before the exception, and the rest stay at 0.
                Debug.LogError(ex);
            } finally {
                // Clearing the flag here means the saved stages below are applied on every path
                // that reaches this point.
                resetOnLoad = false;

                if(fs != null) {
                    fs.Close();
                    fs.Dispose();
                }
            }

            SetupLookup();
            if(!resetOnLoad)
            {
                foreach(var item in quests)
                {
                    // Save writes case-preserving asset names and Find lower-cases them on load. A
                    // saved name with no matching quest asset is only logged, and its stage is
                    // dropped.
                    Quest q = Find(item.Key);
                    if(q){
                        q.stage = item.Value;
                    }else {
                        WSDebug.LogWarning("Quest save data has data for missing quest:" + item.Key);
                    }
                   
                }
            }
        }

        private void SetupLookup()
        {
            lookup = new Dictionary<string, Quest>();
            foreach(Quest quest in quests)
            {
                if(quest == null)
                {
                    WSDebug.LogWarning("Null quest in Quest List");
                    continue;
                }
                // A later quest with the same lower-cased name is not added, and the stage line
                // below then acts on the quest registered first.
                if(!lookup.ContainsKey(quest.name.ToLowerInvariant()))
                {
                    lookup.Add(quest.name.ToLowerInvariant(), quest);
                }
                else
                {
                    WSDebug.LogWarning("Duplicate quest in list: " + quest.name.ToLowerInvariant());
                }

                // Resets the stage to 0 when resetOnLoad is set; otherwise leaves it unchanged.
                lookup[quest.name.ToLowerInvariant()].stage = resetOnLoad ? 0 : lookup[quest.name.ToLowerInvariant()].stage;
            }
        }

        public override void Save()
        {
            SerializableDictionary<string, int> quests = new SerializableDictionary<string, int>();
            foreach(Quest quest in this.quests)
            {
                // Keys are asset names in their original case; Load's Find lower-cases them when
                // the file is read back.
                quests.Add(quest.name, quest.stage);
            }

            if(serializer == null){
                serializer = new XmlSerializer(typeof(SerializableDictionary<string, int>));
            }

            try
            {
                FileStream file = new FileStream(filePath, FileMode.Create);
                serializer.Serialize(file, quests);
                file.Close();
                file.Dispose();
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
            // The file is written uncompressed here; Load's DecompressFile later decides which
            // read path to use.
            Globals.saveManager.RegisterFileForCompression(filePath);
        }
    }
}
