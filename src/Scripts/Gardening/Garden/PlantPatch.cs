/*
 * Manages a soil patch that tracks watering and fertilizer, passes both on to the plant under it,
 * and keeps them in the item's component settings. Watering darkens the dirt and records the
 * current game day as "watered_on". On load the patch counts as hydrated only if that day is
 * today, and rain or snow waters it on placement and on load. Fertilizing saves the fertilizer's
 * content object and day, then shows a mesh taken from a lookup built in Awake. A patch holds one
 * plant: CanPlant and Plant both refuse when a PlantBase is already found under it.
 */
using System.Collections.Generic;
using FMODUnity;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using Dallalor.Gardening;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Dallalor.Gardening
{
    public class PlantPatch : PlantingArea
    {
        [SerializeField] private WorldInfo worldInfo;
        [SerializeField] private MeshRenderer dirtMesh;
        [HideInInspector] public bool hydrated;
        [HideInInspector] public GameObject fertilizer;
        /// <summary>
        /// Game day on which the fertilizer was applied, saved as "fertilized_day".
        /// </summary>
        private int fertilizedDay;
        
        //Stuff for meshes of fertilizer
        [SerializeField] private GameObject fertiliserPatch;
        [SerializeField] private List<ObjectObject> fertilizerMeshes;
        /// <summary>
        /// Maps each fertilizer object to the mesh that shows it. Keys are compared as object
        /// references, so they must be the same objects that ContentManager.Search returns.
        /// </summary>
        private Dictionary<GameObject, GameObject> _fertilizerMeshLookup;
        
        private ItemSettings _settings;
        
        void Awake()
        {
            _settings = GetComponent<ItemSettings>();
                
            _fertilizerMeshLookup = new Dictionary<GameObject, GameObject>();
            foreach (var fertilizerMesh in fertilizerMeshes)
            {
                //Check for key duplicates first as errors in inspector are buggy.
                if (_fertilizerMeshLookup.ContainsKey(fertilizerMesh.key))
                {
                    // The first entry for a key wins. Later duplicates are skipped, and their
                    // meshes keep whatever active state they had.
                    Debug.LogWarning("Duplicate fertiliser in meshes");
                }
                else
                {
                    _fertilizerMeshLookup.Add(fertilizerMesh.key, fertilizerMesh.value);
                    // Every mapped mesh starts hidden; SetFertilizerMeshVisible turns one on
                    // later.
                    fertilizerMesh.value.SetActive(false);
                }
            }
            
            fertiliserPatch.SetActive(false);
        }

        public void Placed()
        {
            if(worldInfo.currentWeather.raining || worldInfo.currentWeather.snowing)
            {
                Water();
            }
        }
        
        public void SettingsLoaded()
        {
            if (!_settings)
            {
                // Fetches the settings component here if Awake has not cached it yet.
                _settings = GetComponent<ItemSettings>();
            }
            
            //Get settings
            if (_settings.GetComponentSetting(this, "fertilized_day") != null)
            {
                fertilizedDay = int.Parse(_settings.GetComponentSetting(this, "fertilized_day"));
            }
            
            if (_settings.GetComponentSetting(this, "fertilizer") != null)
            {
                fertilizer = FindObjectOfType<ContentManager>().Search(_settings.GetComponentSetting(this, "fertilizer"));
            }

            //If we have a fertilizer object but no actual plant, clear the fertilizer.
            if (fertilizer != null)
            {
                if (GetComponentInChildren<PlantBase>() == null)
                {
                    fertilizer = null;
                }
            }
            
            if (fertilizer)
            {
                SetFertilizerMeshVisible();
            }
            else
            {
                fertiliserPatch.SetActive(false);
            }
            
            //Get other settings
            if (_settings.GetComponentSetting(this, "watered_on") != null && int.Parse(_settings.GetComponentSetting(this, "watered_on")) == worldInfo.worldTime.GetPlaytimeGameDays())
            {
                // Hydration lasts only for the day it was recorded. A patch watered on day 5 and
                // loaded on day 6 stays dry until it is watered again.
                hydrated = true;
                TintMesh();

            }

            // Rain or snow at load time waters the patch regardless, which also moves "watered_on"
            // to today.
            if (worldInfo.currentWeather.raining || worldInfo.currentWeather.snowing)
            {
                Water();
            }
        }

        public void Water()
        {
            // Waters the plant if there is one, then marks the patch itself. That way a seed
            // planted later the same day is watered by Plant.
            var plant = GetComponentInChildren<PlantBase>();
            if (plant)
            {
                plant.Water();

            }
            
            hydrated = true;
            _settings.SetComponentSetting(this, "watered_on", worldInfo.worldTime.GetPlaytimeGameDays().ToString());
            TintMesh();
        }

        public void TintMesh()
        {
            if (dirtMesh)
            {
                // Reading material gives this renderer its own material instance, so the darker
                // tint applies to this patch only.
                dirtMesh.material.SetColor("_Tint", new Color(0.6f, 0.6f, 0.6f, 1f));
            }
        }
        
        public override bool CanPlant(Seed seed)
        {
            // The base check requires the seed's ground type to match this area's type.
            if (!base.CanPlant(seed))
            {
                return false;
            }

            var plantBase = GetComponentInChildren<PlantBase>();

            if (plantBase)
            {
                return false;
            }
            
            return true;
        }

        public bool HasFertilizer()
        {
            return fertilizer != null;
        }

        public void RemoveFertiliser()
        {
            fertiliserPatch.SetActive(false);
            // The overlay is hidden even when no fertilizer is set; the mesh loop runs only when
            // there was one.
            if (!fertilizer)
            {
                return;
            }

            fertilizer = null;
            
            foreach (var fertilizerMesh in fertilizerMeshes)
            {
                fertilizerMesh.value.SetActive(false);
            }
        }
        
        public override bool Plant(GameObject plant)
        {
            var plantBase = GetComponentInChildren<PlantBase>();

            if (plantBase)
            {
                return false;
            }
            
            // Spawns the plant at the patch position with a random yaw of 0 to 359 whole degrees,
            // because the integer Random.Range excludes 360. It is registered with the level
            // before being handed this patch.
            var p = Instantiate(plant, transform.position, Quaternion.Euler(0f, Random.Range(0, 360), 0f));
            var pb = p.GetComponent<PlantBase>();
            
            Globals.levelManager.AddToLevelContents(p);
            pb.Plant(this);

            // Carries over the patch's hydration, so a seed planted on a patch watered earlier
            // today starts watered.
            if (hydrated)
            {
                pb.Water();
            }

            return true;
        }

        public void DigUp()
        {
            var plant = GetComponentInChildren<PlantBase>();
            // Pull is tried first, and the plant object is destroyed only when Pull returns false.
            if (plant && !plant.Pull())
            {
                Destroy(plant.gameObject);
            }
            
        }

        public bool Fertilize(PlantFertilizer plantFertilizer)
        {
            if(fertilizer)
            {
                return false; //already fertilized
            }
            
            // Stores the content manager's object for this fertilizer rather than the held
            // equipment. The saved guid and the mesh lookup key both refer to that object.
            fertilizer = FindObjectOfType<ContentManager>().Search(plantFertilizer.gameObject);
            fertilizedDay = worldInfo.worldTime.GetPlaytimeGameDays();
            // The guid and day let SettingsLoaded restore the fertilizer, which loading drops
            // again if no plant is present.
            _settings.SetComponentSetting(this, "fertilizer", fertilizer.GetComponent<Dallalor.Core.DataObjects.Item>().guid);
            _settings.SetComponentSetting(this, "fertilized_day", fertilizedDay.ToString());

            //If patch has a plant, fertilize it.
            var plant = GetComponentInChildren<PlantBase>();
            if (plant)
            {
                plant.Fertilize(fertilizer);
            }
            
            SetFertilizerMeshVisible();
            
            return true;
        }

        private void SetFertilizerMeshVisible()
        {
            // A fertilizer with no mapped mesh logs a warning and leaves both its mesh and the
            // patch overlay hidden.
            if (!_fertilizerMeshLookup.ContainsKey(fertilizer))
            {
                WSDebug.LogWarning("Could not find mesh for fertilizer: " + fertilizer.name, null);
                return;
            }

            _fertilizerMeshLookup[fertilizer].SetActive(true);
            
            fertiliserPatch.SetActive(true);
        }
    }
}
