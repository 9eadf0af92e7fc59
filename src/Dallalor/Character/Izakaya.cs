/*
 * Drives the inn scene from the main narrative quest's stage: the first-visit intro, a
 * once-per-game-day good-morning greeting and the seating of visiting patrons. SettingsLoaded is
 * the entry point. It picks the stage branch, then either generates new patrons or reloads the set
 * saved under the component settings keys patron_N and last_visit. It spawns them at matching
 * seats, removes duplicate villagers and starts coroutines that seat them or play dialog. Dialog
 * coroutines find the innkeeper by masterData.name in the scene, mostly after the loading screen
 * finishes. InnKeeperBehind and InnKeeperFront move that innkeeper by hand.
 */
using UnityEngine;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using System.Collections.Generic;
using System.Linq;
using Dallalor.Dialog;
using Dallalor.UICore;
using System.Collections;
using Dallalor.Quests;
using Dallalor.Player;
using System;
using System.Globalization;
using static UnityEngine.EventSystems.EventTrigger;

namespace Dallalor.Character
{
    public class Izakaya : MonoBehaviour
    {
        [SerializeField]
        private VillagerManager _villagerManager;
        [SerializeField]
        private WorldTime _worldTime;

        /// <summary>
        /// Patron i is spawned and warped to seat i, so there must be at least as many seats as
        /// patrons.
        /// </summary>
        [SerializeField]
        private List<Transform> seatPosition;

        [SerializeField]
        private GameObject villagerPrefab;

        //hour start and stop of when to amy spawn. Before this time and after this time, normal patrons will not be there.
        [SerializeField]
        private Vector4 openingTimes;

        [Header("Intro")]
        [UnityEngine.Serialization.FormerlySerializedAs("tutorialQuest")]
        [SerializeField]
        private Quest mainNarrativeQuest;
        /// <summary>
        /// A nonzero stage at or below this one makes SettingsLoaded return before any greeting or
        /// patron work.
        /// </summary>
        [SerializeField]
        private int introQuestSleepStage;
        [SerializeField]
        private int innIntroductionVisitStage;
        /// <summary>
        /// Stages at or above this value generate or reload patrons.
        /// </summary>
        [SerializeField]
        private int visitorsUnlockedAfterStage;
        [SerializeField]
        private VillagerData shopKeeperData;
        [SerializeField]
        private VillagerData masterData;
        [SerializeField]
        private Transform shopkeeperPlacement;
        [SerializeField]
        private GameObject upstairsDoor;

        [SerializeField]
        private float walkDuration = 2f;
        [SerializeField]
        private Transform outBackLocator;
        [SerializeField]
        private Transform outFrontLocator;

        /// <summary>
        /// Per-component save store holding this inn's patron_N names and last_visit.
        /// </summary>
        private LevelItemSettings _settings;

        List<VillagerData> patrons;
        List<GameObject> spawnedPatrons;

        Player.Avatar _avatar;

        private void Awake()
        {
            _settings = GetComponent<LevelItemSettings>();
            _avatar = Player.Avatar.player0;
        }

        public void SettingsLoaded()
        {
            var globalSettings = FindObjectOfType<GameManager>().instanceSettings;
            // Stage 0 seats the shopkeeper and starts the intro dialog. The upstairs door stays
            // hidden until ContinueIntroDialogFromChair shows it again.
            if (mainNarrativeQuest.stage == 0) //Intro stage for when you can hit a sleep.
            {
                upstairsDoor.SetActive(false);
                SetupIntro();
                return;
            }

            if (mainNarrativeQuest.stage > introQuestSleepStage)
            {
                string lastMorning = globalSettings.Get("last_goodmorning");
                // last_goodmorning holds the playtime game day of the last greeting, with "null"
                // meaning none yet. A stored 4 greets again on day 5 but not on day 4.
                if (lastMorning == "null" || (lastMorning != "null" && int.Parse(lastMorning) < _worldTime.GetPlaytimeGameDays()))
                {
                    StartCoroutine(WaitToSayGoodMorning());
                }
            }
            else
            {
                return;
            }

            int hour = _worldTime.GetHour();
            // Patrons visit only when the hour lies in one of two inclusive windows, x..y or z..w.
            // With (11, 14, 18, 22), hour 16 returns here and no patrons spawn, though the
            // greeting coroutine has already started.
            if (!(hour >= openingTimes.x && hour <= openingTimes.y) && !(hour >= openingTimes.z && hour <= openingTimes.w))
            {
                //Patrons not allowed to visit during this time.
                return;
            }

            // At the introduction stage, the villager named in second_house_resident is unlocked
            // and seated with one companion from GetRandomVillager. The pair is saved at once.
            if (mainNarrativeQuest.stage == innIntroductionVisitStage)
            {
                var introVisitorString = globalSettings.Get("second_house_resident");
                var introVisitor = _villagerManager.Find(introVisitorString.ToLowerInvariant());
                patrons = new List<VillagerData>() { introVisitor };
                introVisitor.status.saveData.unlocked = true;

                patrons.Add(_villagerManager.GetRandomVillager(introVisitor.name));

                for (int i = 0; i < patrons.Count; i++)
                {
                    _settings.SetComponentSetting(this, "patron_" + i.ToString(), patrons[i].name);
                }
                // This stores the current day and time of day. If this stage also passes the check
                // below, LoadVisitors reads back these same names instead of generating others.
                _settings.SetComponentSetting(this, "last_visit", string.Format("{0}:{1}", _worldTime.GetPlaytimeGameDays().ToString(), _worldTime.timeOfDay.ToString()));
            }

            if (mainNarrativeQuest.stage >= visitorsUnlockedAfterStage)
            {
                int lastVisitDay = -1;
                TimeOfDay measuredTimeOfDay = TimeOfDay.Morning;
                var lastVisitString = _settings.GetComponentSetting(this, "last_visit");
                if (!String.IsNullOrEmpty(lastVisitString))
                {
                    var lastVisit = lastVisitString.Split(':');
                    lastVisitDay = int.Parse(lastVisit[0]);
                    // last_visit is stored as day:TimeOfDay, so "12:Evening" gives day 12 and
                    // Evening.
                    Enum.TryParse<TimeOfDay>(lastVisit[1], out measuredTimeOfDay);
                }

                patrons = new List<VillagerData>();

                // New visitors are chosen when the game day or the time of day differs from the
                // last visit. Only a reload within the same day and time of day reuses the saved
                // list.
                if ((lastVisitDay != _worldTime.GetPlaytimeGameDays()) || (lastVisitDay == _worldTime.GetPlaytimeGameDays() && measuredTimeOfDay != _worldTime.timeOfDay))
                {
                    GetNewVisitors();
                }
                else
                {
                    LoadVisitors();
                }
            }

            spawnedPatrons = new List<GameObject>();
            GameLocation location = FindObjectOfType<GameLocation>();

            if (patrons != null)
            {
                for (int i = 0; i < patrons.Count; i++)
                {
                    // The patron's VillagerData gets aiOff. SitPatrons later turns off its agent
                    // and warps it back to this same seat.
                    GameObject villager = location.SpawnVillager(villagerPrefab, patrons[i], seatPosition[i].position, false);
                    Villager v = villager.GetComponent<Villager>();
                    v.villagerData.aiOff = true;
                    v.transform.rotation = seatPosition[i].rotation;
                    spawnedPatrons.Add(v.gameObject);
                }
            }

            var allVillagers = FindObjectsOfType<Villager>();
            if (allVillagers.Length > 0)
            {
                for (int i = 0; i < allVillagers.Length; i++)
                {
                    bool isPatron = spawnedPatrons.Contains(allVillagers[i].gameObject);
                    // A non-patron villager is destroyed when another villager with the same
                    // VillagerData is a spawned patron or sits earlier in the array. For example,
                    // [A, patron A, A] destroys both plain copies, while [A, A] with no patron
                    // keeps the first. Destroy is deferred to the end of the frame, so destroyed
                    // entries still count in later comparisons.
                    if (!isPatron && allVillagers.Where((v, j) => j != i && v != null && v.villagerData == allVillagers[i].villagerData && (j < i || spawnedPatrons.Contains(v.gameObject))).Any())
                    {
                        Destroy(allVillagers[i].gameObject);
                    }
                }
            }

            // Play master first time dialog
            if (mainNarrativeQuest.stage == innIntroductionVisitStage)
            {
                StartCoroutine(WaitToDescribeIzakaya());
            }

            StartCoroutine(SitPatrons());
        }

        IEnumerator WaitToSayGoodMorning()
        {
            AmbientDialog ambDialogue = FindObjectOfType<AmbientDialog>();
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (!ambDialogue)
            {
                yield return wait;
                ambDialogue = FindObjectOfType<AmbientDialog>();
            }
            // Polls each frame until an AmbientDialog exists, then waits a second more. The day is
            // recorded only after the greeting is shown.
            yield return new WaitForSeconds(1f);
            var innKeeper = GameObject.Find(masterData.name);
            ambDialogue.ShowGreeting(innKeeper.GetComponent<Villager>(), Player.Avatar.player0.gameObject, true);
            Globals.instanceSettings.Set("last_goodmorning", _worldTime.GetPlaytimeGameDays().ToString(CultureInfo.InvariantCulture));
        }

        IEnumerator SitPatrons()
        {
            // Runs after the end of the frame in which SettingsLoaded spawned the patrons.
            yield return new WaitForEndOfFrame();
            for (int i = 0; i < spawnedPatrons.Count; i++)
            {
                Animator anim = spawnedPatrons[i].GetComponent<Villager>().animator;
                anim.SetBool("sitting", true);
                anim.Play("IzakayaSitting");
                anim.SetLayerWeight(anim.GetLayerIndex("Sitting"), 1f);
                anim.SetLayerWeight(anim.GetLayerIndex("SittingArms"), 1f);
                // The obstacle is enabled and the agent disabled, so a seated patron blocks paths
                // instead of walking them.
                spawnedPatrons[i].GetComponent<UnityEngine.AI.NavMeshObstacle>().enabled = true;
                UnityEngine.AI.NavMeshAgent agent = spawnedPatrons[i].GetComponent<UnityEngine.AI.NavMeshAgent>();
                agent.enabled = false;
                agent.Warp(seatPosition[i].position);
            }
        }

        /// <summary>
        /// Weighted random pick in which each visitingChance is a weight. With A=1 and B=3 the sum
        /// is 4; a roll of 2.5 passes A, leaving 1.5, and lands on B. The copy goes through
        /// Shuffle, so the caller's list keeps its order. Null is returned when no weight catches
        /// the roll, as with an empty list or all-zero weights.
        /// </summary>
        VillagerData GetRandomVillagerFrom(List<VillagerData> villagers)
        {
            var rVillagers = new List<VillagerData>(villagers);
            rVillagers.Shuffle();
            float chanceSum = 0;

            foreach (VillagerData v in rVillagers)
            {
                chanceSum += v.visitingChance;
            }

            float chance = UnityEngine.Random.Range(0f, chanceSum);
            for (int i = 0; i < rVillagers.Count; i++)
            {
                if (chance < rVillagers[i].visitingChance)
                {
                    return rVillagers[i];
                }

                chance -= rVillagers[i].visitingChance;
            }
            return null;
        }

        void GetNewVisitors()
        {
            //Check villagers that would like to come today
            var unlockedVillagers = _villagerManager.villagers.Where(v => v.status.saveData.unlocked && v.availableInBuild <= Globals.BuildType);
            if (unlockedVillagers.Any())
            {
                var residents = unlockedVillagers.Where(v => !String.IsNullOrEmpty(v.status.saveData.home) && v.status.saveData.movingStatus != VillagerSaveData.MovingStatus.Pending && v.izakayaTime && !v.permanentResident && !v.status.seenRecently && v.CheckVisitSettings());
                VillagerData possibleVillager = null;
                var nonResidents = unlockedVillagers.Where(v => String.IsNullOrEmpty(v.status.saveData.home) && !v.permanentResident && v.status.saveData.movingStatus == VillagerSaveData.MovingStatus.NonResident && v.izakayaTime && v.VisitingDay(_worldTime.GetPlaytimeGameDays()) && v.CheckVisitSettings() && !v.onlyRoams);
                if (nonResidents.Any())
                {
                    // A key character among the non-residents wins over the weighted roll. Among
                    // several, the one with the highest visitingChance is taken.
                    if (nonResidents.Where(v => v.keyCharacter).Any())
                    {
                        possibleVillager = nonResidents.Where(v => v.keyCharacter).OrderByDescending(v => v.visitingChance).ToList()[0];
                    }
                    else
                    {
                        possibleVillager = GetRandomVillagerFrom(nonResidents.ToList());
                    }
                }

                VillagerData possibleResidentVillager = null;
                // A resident is considered only on a roll above 0.6, about a 40% chance per new
                // visit.
                if (residents.Any() && UnityEngine.Random.Range(0f, 1f) > 0.6f)
                {
                    possibleResidentVillager = GetRandomVillagerFrom(residents.ToList());
                }

                if (possibleVillager != null)
                {
                    patrons.Add(possibleVillager);

                    // Only the non-resident patron counts toward izakaya_patrons_count.
                    Globals.instanceSettings.Increment("izakaya_patrons_count");
                }

                if (possibleResidentVillager != null)
                {
                    patrons.Add(possibleResidentVillager);
                }

                Debug.Log("Generated new visitors");
            }

            // Every earlier patron_ key is reset to "null" first. Otherwise two saved names
            // followed by one new patron would leave a stale patron_1 for LoadVisitors to reload.
            // This also runs when no villager is unlocked, which clears all saved patrons.
            foreach (var patron in _settings.GetComponentSettings(this).Where(s => s.Key.StartsWith("patron_")))
            {
                _settings.SetComponentSetting(this, patron.Key, "null");
            }

            for (int i = 0; i < patrons.Count; i++)
            {
                _settings.SetComponentSetting(this, "patron_" + i.ToString(), patrons[i].name);
            }
            _settings.SetComponentSetting(this, "last_visit", string.Format("{0}:{1}", _worldTime.GetPlaytimeGameDays().ToString(), _worldTime.timeOfDay.ToString()));
        }

        void LoadVisitors()
        {
            var set = _settings.GetComponentSettings(this).Where(s => s.Key.StartsWith("patron_"));
            if (!set.Any())
            {
                return;
            }

            foreach (var setting in set.ToList())
            {
                // Keys reset by GetNewVisitors are skipped, as are names VillagerManager can't
                // find, so the loaded list can be shorter than the saved one.
                if (setting.Value == "null")
                {
                    continue;
                }

                var villagerData = _villagerManager.Find(setting.Value);
                if (!villagerData)
                {
                    WSDebug.LogWarning("Trying to load saved patron: " + setting.Value + " but Villager Data is missing", null);
                    continue;
                }

                patrons.Add(villagerData);
            }

            Debug.Log("Loaded visitors");
        }

        private void SetupIntro()
        {
            var loc = FindObjectOfType<GameLocation>();
            // Spawns the shopkeeper from shopKeeperData at its placement, posed with the same
            // sitting animator settings SitPatrons uses.
            var innkeeper = (loc.SpawnVillager(villagerPrefab, shopKeeperData, shopkeeperPlacement.position, false)).GetComponent<Villager>();
            innkeeper.transform.rotation = shopkeeperPlacement.rotation;
            Animator anim = innkeeper.GetComponent<Villager>().animator;
            anim.SetBool("sitting", true);
            anim.Play("IzakayaSitting");
            anim.SetLayerWeight(anim.GetLayerIndex("Sitting"), 1f);
            anim.SetLayerWeight(anim.GetLayerIndex("SittingArms"), 1f);

            StartCoroutine(WaitForLoadOnIntro(innkeeper.transform));
        }

        IEnumerator WaitForLoadOnIntro(Transform shopkeeper)
        {
            var loadingScreen = FindObjectOfType<UI_LoadingScreen>();
            // Waits for the loading screen's transition to end. With no loading screen, the loop
            // exits at once.
            while (loadingScreen && loadingScreen.transitioning)
            {
                yield return null;
            }

            // The placement position is applied again after the wait, before the innkeeper starts
            // the intro dialog.
            shopkeeper.position = shopkeeperPlacement.position;
            GameObject innKeeper = GameObject.Find(masterData.name);
            innKeeper.GetComponent<Villager>().StartForcedDialog(Player.Avatar.player0, "intro_master_0");
        }

        public void SatOnChair()
        {
            //started intro previously at this stage, no need to start again
            if (FindObjectOfType<GameManager>().instanceSettings.Get("izakaya_room_unlocked") != "null")
                return;

            // The code treats the string "null" as unset, so any stored izakaya_room_unlocked
            // value suppresses the chair dialog.
            StartCoroutine(ContinueIntroDialogFromChair());
        }

        IEnumerator ContinueIntroDialogFromChair()
        {
            yield return new WaitForSeconds(0.5f);
            GameObject innKeeper = GameObject.Find(masterData.name);
            innKeeper.GetComponent<Villager>().StartForcedDialog(Player.Avatar.player0, "intro_master_player_sat");
            FindObjectOfType<GameManager>().instanceSettings.Set("player_intro_sat", "true");
            // Shows the upstairs door hidden at stage 0, after the player has sat and the dialog
            // has begun.
            upstairsDoor.SetActive(true);
        }

        IEnumerator WaitToDescribeIzakaya()
        {
            var loadingScreen = FindObjectOfType<UI_LoadingScreen>();
            while (loadingScreen && loadingScreen.transitioning)
            {
                yield return null;
            }

            GameObject innKeeper = GameObject.Find(masterData.name);
            innKeeper.GetComponent<Villager>().StartForcedDialog(Player.Avatar.player0, "introducing_first_villager");
        }

        public void InnKeeperBehind()
        {
            // The behind walk waits 2 seconds before starting; the front walk starts at once.
            StartCoroutine(WalkInnKeeper(outBackLocator, 2f));
        }

        public void InnKeeperFront()
        {
            StartCoroutine(WalkInnKeeper(outFrontLocator));
        }

        private IEnumerator WalkInnKeeper(Transform toLocation, float delay = 0f)
        {
            if (delay > 0)
            {
                yield return new WaitForSeconds(delay);
            }

            GameObject innKeeper = GameObject.Find(masterData.name);
            innKeeper.GetComponent<Villager>().animator.Play("StandaloneWalk");
            // The agent is disabled so it does not fight the hand-set positions, and it stays
            // disabled after the walk.
            innKeeper.GetComponent<UnityEngine.AI.NavMeshAgent>().enabled = false;
            Vector3 startLoc = innKeeper.transform.position;
            innKeeper.transform.LookAt(toLocation.position);

            float t = 0f;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (t < walkDuration)
            {
                // Linear move over walkDuration seconds. With walkDuration 2 and t at 1, the
                // innkeeper is halfway between start and target.
                innKeeper.transform.position = Vector3.Lerp(startLoc, toLocation.position, t / walkDuration);
                t += Time.deltaTime;
                yield return wait;
            }
            innKeeper.GetComponent<Villager>().animator.Play("Idle");
        }
    }
}
