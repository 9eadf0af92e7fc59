/*
 * Scene marker that spawns its configured villager through a GameLocation at the marker's position
 * and rotation, but only when every required setting passes.
 */
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Character
{
    public class VillagerSpawnMarker : MonoBehaviour
    {
        [SerializeField] private SettingsList instanceSettings; 
        [SerializeField] private VillagerData data;
        [SerializeField] private GameObject prefab;
        public bool turnOffAI;
        [SerializeField] private List<SettingCheck> requiredSettings;

        public void Spawn(GameLocation location)
        {
            if (requiredSettings.Count > 0)
            {
                foreach (var requiredSetting in requiredSettings)
                {
                    if (!instanceSettings.Check(requiredSetting))
                    {
                        return;
                    }
                }
            }
            // SpawnVillager receives only a position, so the marker's rotation is copied onto the
            // new villager afterwards.
            GameObject v = location.SpawnVillager(prefab, data, transform.position, turnOffAI);
            v.transform.rotation = gameObject.transform.rotation;
        }
    }
}
