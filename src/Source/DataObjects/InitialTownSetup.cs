/*
 * Sets up a new town once by choosing two starting villagers and the residents of the first two
 * houses, then saving the result. SetupTown loads the villager manager and draws from villagers
 * that are starting residents but not permanent residents. It marks the two starting villagers as
 * unlocked and records their indices and lower-case names in instance settings for later events.
 * It then draws two more distinct candidates as house residents, flags setup as started, processes
 * the settings queue and saves both settings and villagers.
 */
using UnityEngine;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Character;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace Dallalor.World
{
    [CreateAssetMenu(fileName = "InitialTownSetup", menuName = "Wonderville/One-Time/Initial Town Setup", order = 1)]
    public class InitialTownSetup : ScriptableObject
    {
        [SerializeField] private VillagerManager villagerManager;
        [SerializeField] private SettingsList instanceSettings;

        private VillagerData startVillager1;
        private VillagerData startVillager2;

        public void SetupTown()
        {
            villagerManager.Load();
            
            // The starting-villager indices saved below point into the full villagers list, while
            // the house-resident picks use indices into this candidate list.
            List<VillagerData> canBeStartVillager = villagerManager.villagers.Where(v => v.permanentResident == false && v.startingResident).ToList();

            startVillager1 = canBeStartVillager[Random.Range(0, canBeStartVillager.Count)];
            startVillager2 = canBeStartVillager[Random.Range(0, canBeStartVillager.Count)];
            
            int attempts = 0;
            // Redraws the second villager until it differs from the first and has a different
            // dialog style. After 20 attempts, any distinct villager is accepted even if the style
            // matches.
            while (startVillager2 == startVillager1 || startVillager2.dialogStyle == startVillager1.dialogStyle)
            {
                if (attempts >= 20 && startVillager1 != startVillager2)
                {
                    WSDebug.LogWarning("Couldn't find two unique types for starting villages");
                    break;
                }

                startVillager2 = canBeStartVillager[Random.Range(0, canBeStartVillager.Count)];

                attempts++;
            }

            startVillager1.status.saveData.startingVillager = true;
            startVillager1.status.saveData.unlocked = true;
            startVillager2.status.saveData.startingVillager = true;
            startVillager2.status.saveData.unlocked = true;
            
            instanceSettings.Set("starting_villager_0", villagerManager.villagers.IndexOf(startVillager1).ToString(CultureInfo.InvariantCulture));
            instanceSettings.Set("starting_villager_1", villagerManager.villagers.IndexOf(startVillager2).ToString(CultureInfo.InvariantCulture));

            instanceSettings.Set("lost_scarf_villager", startVillager2.name.ToLowerInvariant());

            instanceSettings.Set("plant_trees_villager", villagerManager.villagers.IndexOf(startVillager1).ToString(CultureInfo.InvariantCulture));

            // Redraws until the pick avoids both starting villagers, so at least three candidates
            // are needed. For example, with 4 candidates and 2 taken, the first resident is one of
            // the other 2 and the second resident gets the last one.
            int firstHouseResidentIndex = Random.Range(0, canBeStartVillager.Count);
            while (firstHouseResidentIndex == canBeStartVillager.IndexOf(startVillager1) ||
                    firstHouseResidentIndex == canBeStartVillager.IndexOf(startVillager2))
                firstHouseResidentIndex = Random.Range(0, canBeStartVillager.Count);
            
            instanceSettings.Set("first_house_resident", canBeStartVillager[firstHouseResidentIndex].name.ToLowerInvariant());
            
            int secondHouseResidentIndex = Random.Range(0, canBeStartVillager.Count);
            while (secondHouseResidentIndex == canBeStartVillager.IndexOf(startVillager1) ||
                    secondHouseResidentIndex == canBeStartVillager.IndexOf(startVillager2) ||
                    secondHouseResidentIndex == firstHouseResidentIndex)
                secondHouseResidentIndex = Random.Range(0, canBeStartVillager.Count);

            instanceSettings.Set("second_house_resident", canBeStartVillager[secondHouseResidentIndex].name.ToLowerInvariant());

            instanceSettings.Set("initial_setup_status", "started");
            instanceSettings.Set("narrative_version", "2");

            // The queue is processed before both saves.
            instanceSettings.ProcessQueue();

            Globals.saveManager.SaveAndCompress(instanceSettings);
            Globals.saveManager.SaveAndCompress(villagerManager);
        }
    }
}
