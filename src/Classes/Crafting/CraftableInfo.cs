/*
 * Decides whether a craftable object can be offered for unlocking. It checks, in order, a quest
 * flag, a villager-reward path, the required settings and the required stat thresholds. Craftables
 * calls AvailableForUnlock when it builds its list of available craftables.
 */
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Maker;
using UnityEngine;

namespace Dallalor.Crafting
{
    public class CraftableInfo : MonoBehaviour
    {
        [SerializeField] private SettingsList instanceSettings;
        
        [Header("Requirements")]
        [SerializeField] private bool unlockedInQuest;
        [Tooltip("A villager will make this item available in the store by way of a special reward for a request")]
        [SerializeField] private bool madeAvailableByVillager;
        [SerializeField]private List<SettingCheck> settingsRequired;
        [SerializeField]private List<StringValueInt> statsRequired;
        
        public int unlockCost; // How much it costs to unlock in the store

        [Tooltip("We can set a setting when this item is crafted")]
        public List<SettingChange> settingsChangeOnCraft;

        public string limitToShopID;

        /// <summary>
        /// A quest-unlocked item is never offered here. A villager-made item depends only on
        /// progress flags and skips the later checks. Otherwise every setting check and every stat
        /// requirement must pass, so empty lists give true.
        /// </summary>
        public bool AvailableForUnlock()
        {
            if (unlockedInQuest)
                return false;

            if (madeAvailableByVillager)
            {
                MakerBlueprint mb = GetComponent<MakerBlueprint>();
                
                // Either the blueprint id or the item guid stored as the exact string "true" in
                // the progress tracker is enough; any other value falls through to false.
                if(mb && Globals.progressTracker.Get(mb.id) == "true")
                    return true;
                
                if (Globals.progressTracker.Get(GetComponent<Item>().guid) == "true")
                    return true;

                return false;
            }
            
            foreach (SettingCheck sc in settingsRequired)
            {
                if (instanceSettings.Check(sc) == false)
                    return false;
            }

            // Each stat must exist and reach the required value. A requirement of 5 passes with 5
            // or 7 and fails with 4, and an unknown stat key fails the whole check.
            foreach (var stat in statsRequired)
            {
                GameStat gameStat = GameStats.GetStat(stat.key.value);

                if (gameStat != null)
                {
                    if (gameStat.value >= stat.value)
                        continue;

                    return false;

                }
                else
                    return false;
            }

            return true;
        }
    }
}
