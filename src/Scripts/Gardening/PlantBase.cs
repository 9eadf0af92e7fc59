/*
 * Tracks one crop's age in whole game days and its hydration from 0 to 1, picks which stage mesh
 * to show, and hands produce to the avatar on harvest. State persists through the ItemSettings
 * component as string keys (age, hydration, planted_date, fertilizer, grow_complete). Plant writes
 * the starting values. SettingsLoaded reads them back and catches the plant up on days passed
 * since the last load, and Water and Fertilize record later changes. A plant that sits at zero
 * hydration while days pass dies on load unless already fully grown, and out-of-season plants are
 * restarted or removed by stage. Pull rolls produce quality from fertilizer multipliers, then
 * after a delay adds the produce to the inventory and destroys the plant.
 */
using FMODUnity;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Dallalor.Gardening
{
    public class PlantBase : Plantable
    {
        /// <summary>
        ///  Generic Plant class that handles plant's
        /// age, hydration, harvest, reset, etc.
        /// </summary>

        [SerializeField] Core.WorldTime worldTime = null;
        [SerializeField] WorldInfo worldInfo = null;
        [SerializeField] Core.DataObjects.SettingsList _progressTracker = null;
        /// <summary>
        /// Days since planted_date as of the last catch-up; compared with passedDays to find how
        /// many days still need applying.
        /// </summary>
        int age = 0;
        public int harvestAge = 4; //number of full days required to be allowed to harvest
        [SerializeField] float dehydrationRate = 0.3f; //how much hydration is lost daily

        public List<Season> activeSeasons;

        /// <summary>
        /// age is the fraction of harvestAge at which a stage begins; GetCurrentMesh shows the
        /// latest stage whose fraction has been reached.
        /// </summary>
        [System.Serializable]
        struct PlantStage
        {
            public float age; // 0..1
            public GameObject healthy;
            public GameObject unhealthy;
        }
        [SerializeField] List<PlantStage> stages;

        float hydration = 0; //starts off fully dehydrated

        [SerializeField] StringValue harvestStat;
        [SerializeField] StringValue harvestHighQualityStat;

        [Header("Produce")]
        public GameObject produce = null;
        [SerializeField] float chanceForMediumQuality;
        [SerializeField] float chanceForHighQuality;
        /// <summary>
        /// Copied from the patch in Plant or found again by guid in SettingsLoaded; when set it
        /// scales harvest time and quality chances.
        /// </summary>
        GameObject fertilizer = null;
        [SerializeField] GameObject mediumQualityProduce;
        [SerializeField] GameObject highQualityProduce;
        ItemSettings settings;

        public void SettingsLoaded()
        {
            settings = GetComponent<ItemSettings>();
            Dictionary<string, string> savedData = settings.GetComponentSettings(this);
            // An empty dictionary leaves the field defaults untouched.
            if (savedData.Count == 0) return;

            age = int.Parse(savedData["age"]);
            hydration = float.Parse(savedData["hydration"], CultureInfo.InvariantCulture);
            if (savedData.ContainsKey("fertilizer"))
            {
                fertilizer = FindObjectOfType<ContentManager>().Search(savedData["fertilizer"]);
                PlantFertilizer fert = fertilizer.GetComponent<PlantFertilizer>();
                // A multiplier of 0 leaves harvestAge unchanged; otherwise the result rounds up,
                // e.g. 0.5 × 5 days = 2.5, stored as 3.
                if (fert.harvestAgeMultiplier != 0)
                    harvestAge = Mathf.CeilToInt(fert.harvestAgeMultiplier * harvestAge);
            }

            /// if plant was planted last year/season, replant this year/season
            bool replanted = false;
            int plantedDay = int.Parse(savedData["planted_date"]);
            // A plant whose planting day falls outside its active seasons restarts from today,
            // unless it was planted today; replanted then spares it from the out-of-season check
            // and the tint below.
            if (!activeSeasons.Contains(worldInfo.GetSeasonFromDay(plantedDay)) && plantedDay != worldTime.GetPlaytimeGameDays())
            {
                plantedDay = worldTime.GetPlaytimeGameDays();
                settings.SetComponentSetting(this, "planted_date", plantedDay.ToString(CultureInfo.InvariantCulture));
                replanted = true;
            }

            int passedDays = worldTime.GetPlaytimeGameDays() - plantedDay;

            if (!activeSeasons.Contains(worldInfo.season) && !replanted)
            {
                ///if plant is out of season
                //check if out of season period is longer than current age + grow time
                float stage = (float)passedDays / harvestAge;
                // Below the first stage's threshold the stored planting day restarts at today.
                if (stage < stages[0].age)
                {
                    plantedDay = worldTime.GetPlaytimeGameDays();
                    settings.SetComponentSetting(this, "planted_date", plantedDay.ToString(CultureInfo.InvariantCulture));
                }
                // Between the first and the second-to-last stage thresholds an out-of-season plant
                // is removed along with its patch's fertilizer; from the second-to-last threshold
                // on it survives.
                if (stage < stages[stages.Count - 2].age && stage >= stages[0].age)
                {
                    /// remove fertilizer and harvest it
                    GetComponentInParent<PlantPatch>().RemoveFertiliser();
                    Destroy(gameObject);
                    return;
                }
            }

            // Days not yet applied: with passedDays 5 and a saved age of 3, two days are
            // processed.
            int timeElapsedSinceLastLoad = passedDays - age;
            if (timeElapsedSinceLastLoad > 0)
            {
                bool growComplete = settings.GetComponentSetting(this, "grow_complete") == "true";
                // Zero hydration at the start of a catch-up kills the plant unless an earlier
                // catch-up already marked it fully grown.
                if (hydration == 0 && !growComplete)
                {
                    //die
                    GetComponentInParent<PlantPatch>().RemoveFertiliser();
                    Destroy(gameObject);
                    return;
                }

                // Hydration falls by dehydrationRate per elapsed day, clamped at 0: 1.0 after two
                // days at 0.3 becomes 0.4.
                hydration = Mathf.Max(0, hydration - (timeElapsedSinceLastLoad * dehydrationRate)); // 0.3 dehydration per day
                age = passedDays;
                if (age >= harvestAge)
                {
                    // Once set, grow_complete keeps the plant from dying of dryness on later
                    // loads.
                    settings.SetComponentSetting(this, "grow_complete", "true");
                }
                settings.SetComponentSetting(this, "age", age.ToString(CultureInfo.InvariantCulture));
                settings.SetComponentSetting(this, "hydration", hydration.ToString(CultureInfo.InvariantCulture));
            }


            SetMeshVisibility();

            // Hydration stays exactly 1 only when no days were processed above or dehydrationRate
            // is 0, so the patch tint is restored only then.
            if (hydration == 1 && !replanted)
                GetComponentInParent<PlantPatch>().TintMesh();
        }

        [SerializeField] private GameObject refreshFX = null;
        GameObject GetCurrentMesh()
        {
            // Fully grown plants show the last stage's healthy mesh whatever their hydration.
            if (age >= harvestAge)
            {
                return stages[stages.Count - 1].healthy;
            }

            // The -1 sentinel lets the loop accept any stage; once age is above 0 the search
            // starts from stages[1]. With stage ages 0, 0.25, 0.5, 1 and harvestAge 4, age 1 gives
            // 0.25 and picks stages[1], and age 3 gives 0.75 and picks the 0.5 stage.
            PlantStage thisStage = new PlantStage { age = -1 };
            float stage = (float)age / harvestAge;
            if (age > 0)
                thisStage = stages[1];

            foreach (var item in stages)
                if (item.age <= stage && item.age > thisStage.age)
                    thisStage = item;

            // The healthy variant shows while hydration is at least 1 − dehydrationRate, which is
            // 0.7 at the default rate of 0.3.
            if (hydration >= (1 - dehydrationRate))
            {
                return thisStage.healthy;
            }
            else
            {
                return thisStage.unhealthy;
            }
        }
        void SetMeshVisibility()
        {
            GameObject curMesh = GetCurrentMesh();
            foreach (var item in stages)
            {
                // Every stage object is toggled, and only the ones matching the chosen mesh stay
                // active.
                item.healthy.SetActive(item.healthy == curMesh);
                item.unhealthy.SetActive(item.unhealthy == curMesh);
            }

            // This method only turns harvest input off and never back on.
            if (age < harvestAge)
            {
                GetComponent<InputReceiver>().enabled = false;
            }
        }


        /// <summary>
        /// The mesh is set from the current fields first; then today becomes planted_date, and age
        /// and hydration are written as 0.
        /// </summary>
        public void Plant(PlantPatch patch)
        {
            SetMeshVisibility();

            settings = GetComponent<ItemSettings>();
            settings.SetComponentSetting(this, "planted_date", worldTime.GetPlaytimeGameDays().ToString(CultureInfo.InvariantCulture));
            settings.SetComponentSetting(this, "hydration", "0");
            settings.SetComponentSetting(this, "age", "0");

            /// If patch has fertilizer applied, apply to this
            if (patch.fertilizer)
            {
                fertilizer = patch.fertilizer;
                Fertilize(fertilizer);
            }

            // worldPositionStays true keeps the plant in place while making it a child of the
            // patch, which the GetComponentInParent<PlantPatch> calls elsewhere depend on.
            transform.SetParent(patch.transform, true);
        }
        public void Fertilize(GameObject fertilizer)
        {
            // Only the guid is stored; SettingsLoaded finds the prefab again through
            // ContentManager.Search.
            settings.SetComponentSetting(this, "fertilizer", fertilizer.GetComponent<Core.DataObjects.Item>().guid);
        }

        public void Water()
        {
            // Watering before settings is assigned is deferred until the settings component
            // reports loaded.
            if (settings == null)
            {
                StartCoroutine(WaterAfterSettingsLoaded());
                return;
            }
            /// if was fully watered, don't do anything
            float oldHydration = hydration;

            // The mesh is captured before hydration changes, so the refresh effect plays only when
            // watering visibly switches the mesh, e.g. from unhealthy to healthy.
            GameObject prevMesh = GetCurrentMesh();
            hydration = 1;
            settings.SetComponentSetting(this, "hydration", "1");

            if (oldHydration < 1)
            {
                SetMeshVisibility();
                if (prevMesh != GetCurrentMesh())
                    Destroy(Instantiate(refreshFX, gameObject.transform.position, Quaternion.identity), 2f);
            }

            // Tinting runs even when the plant was already fully watered.
            GetComponentInParent<PlantPatch>().TintMesh();
        }

        IEnumerator WaterAfterSettingsLoaded()
        {
            // Polls once per frame until loading finishes.
            while (settings == null || !settings.loaded)
                yield return null;
            Water();
        }

        [SerializeField] private GameObject pullFX = null;
        [SerializeField] private GameObject pulseFX = null;
        [SerializeField] private AnimationCurve pulseCurve = null;
        [SerializeField] private float pulseDuration = 1f;
        [SerializeField] private float hoverProduceSize = 0.5f;
        /// <summary>
        /// Returns false only when the plant has no produce or is not yet grown; a full inventory
        /// still returns true after showing a message.
        /// </summary>
        public bool Pull()
        {
            if (!produce)
                return false; /// support plant doesn't have a harvest resource

            if (age < harvestAge)
            {
                return false;
            }

            if (pullFX)
                Destroy(Instantiate(pullFX, transform.position, Quaternion.identity), 2f);

            if (age >= harvestAge)
            {
                Player.Avatar av = GetComponent<InputReceiver>().avatar;

                GameObject toGive = produce;
                bool highQuality = false;

                //calculate if do chance for medium or high quality
                float mediumQualityChance = chanceForMediumQuality;
                float highQualityChance = chanceForHighQuality;

                // Without fertilizer no quality roll happens, so unfertilized plants always give
                // the basic produce.
                if (fertilizer)
                    {
                        PlantFertilizer fert = fertilizer.GetComponent<PlantFertilizer>();
                        mediumQualityChance *= fert.mediumQualityChanceMultiplier;
                        highQualityChance *= fert.highQualityChanceMultiplier;

                        float totalEditorChance = highQualityChance + mediumQualityChance;
                        // The roll spans only the combined chance, so an upgrade is picked except
                        // on a roll of exactly the total. With base chances 0.2 and 0.3 and
                        // multipliers of 1.5, high becomes 0.3 and medium 0.45. A roll below 0.3
                        // gives high quality, and a roll up to 0.75 gives medium.
                        float chosenChance = UnityEngine.Random.Range(0f, totalEditorChance);

                        if (chosenChance < highQualityChance)
                        {
                            toGive = highQualityProduce;
                            highQuality = true;
                        }
                        else if (chosenChance < totalEditorChance)
                        {
                            toGive = mediumQualityProduce;
                        }
                    }
                    

                // The harvest stat is counted when the pickup starts, before the item is actually
                // added.
                if (av.inventory.HasSpace(toGive))
                {
                    av.animator.Play("PickVeg");
                    StartCoroutine(WaitToRemove(av, toGive));
                    if (highQuality)
                        GameStats.IncrementStat(harvestHighQualityStat.value, 1);
                    else
                        GameStats.IncrementStat(harvestStat.value, 1);
                }
                else
                {
                    av.hud.ShowMessage(Loc.Translate("inventory_full"));
                }
            }

            return true;
        }
        IEnumerator WaitToRemove(Player.Avatar avatar, GameObject toGive)
        {
            // The produce appears one second after the PickVeg animation starts.
            yield return new WaitForSeconds(1f);
            GameObject hoverPlant = Instantiate(toGive, avatar.transform.position + new Vector3(0, 3f, 0), Quaternion.identity);
            hoverPlant.transform.localScale *= hoverProduceSize;
            hoverPlant.transform.SetParent(avatar.transform, true);
            // Started on the avatar, so the pulse keeps running after this plant object is
            // destroyed.
            avatar.StartCoroutine(PulseProduce(hoverPlant.transform));
            yield return StartCoroutine(avatar.inventory.AddWithPromptRoutine(new ObjectAmount(toGive, 1), avatar, false, false));

            // Sets the produce's guid to "true" in the progress tracker only after the add routine
            // finishes.
            _progressTracker.Set(toGive.GetComponent<Item>().guid, "true");

            GetComponentInParent<PlantPatch>().RemoveFertiliser();
            Destroy(hoverPlant, 1f);
            // Destroying the plant stops coroutines it started, so everything this routine needs
            // happens before this line.
            Destroy(gameObject);
        }
        IEnumerator PulseProduce(Transform produce)
        {
            GameObject vfx = Instantiate(pulseFX, produce.position, Quaternion.identity);
            float t = 0;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (t < pulseDuration)
            {
                // Scale follows the curve sampled over normalized time 0..1, multiplied by the
                // hover size applied at spawn.
                produce.localScale = new Vector3(hoverProduceSize, hoverProduceSize, hoverProduceSize) * pulseCurve.Evaluate(t / pulseDuration);
                t += Time.deltaTime;
                yield return wait;
            }
            Destroy(vfx);
        }
        public void DigUp()
        {
            GetComponentInParent<PlantPatch>().DigUp();
        }
        /// <summary>
        /// Age becomes the rounded fraction of harvestAge: 0.5 with harvestAge 5 gives 2.5, which
        /// RoundToInt rounds to the even value 2. Nothing is written to settings.
        /// </summary>
        public void DebugAdvanceToAge(float percentage)
        {
            age = Mathf.RoundToInt(percentage * harvestAge);
            hydration = 1;
            SetMeshVisibility();
        }
    }
}
