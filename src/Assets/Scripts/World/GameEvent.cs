/*
 * Decides whether a set of world effects should fire, then fires them after a delay. Init is the
 * gate. The debug flag skips every check. Otherwise it tests, in order, the trigger mode, calendar
 * event, settings, quest stages, villager relationships, stats, mini-script, clock hour and hour
 * ranges. The first failed check sets initialized and stops. When every check passes, Init calls
 * DoEvent directly, or, with onlineEventCheck set, starts CheckOnlineConditions, which fetches
 * key/value pairs and calls DoEvent if they match. DoEvent shows the "Contents" child that Start
 * hid and runs Trigger, which applies the effects. OnTriggerEnter calls Init with triggerCall
 * true.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Online;
using Dallalor.Player;
using Dallalor.Quests;
using Dallalor.Script.Seasonal;
using Dallalor.UI;
using Dallalor.UICore;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Avatar = Dallalor.Player.Avatar;


namespace Dallalor.World
{
    public class GameEvent : MonoBehaviour
    {
        [TextArea(3, 10)]
        [SerializeField] private string miniScript = "";
        [Header("Requirements")]
        [SerializeField] private bool debug;
        /// <summary>
        /// When set, an Init call that does not come from a trigger entry marks the event
        /// initialized without firing it.
        /// </summary>
        [SerializeField] private bool dontTriggerOnLevelLoad;
        /// <summary>
        /// When set, Init calls that do not come from a trigger entry return without setting
        /// initialized, so a later trigger entry can still run the checks.
        /// </summary>
        [SerializeField] private bool callOnTriggerEnter;
        /// <summary>
        /// When off, any Init call after initialized is set returns at once. Failed requirement
        /// checks also set initialized, so one failed pass ends the checks for this instance.
        /// </summary>
        [SerializeField] private bool allowMultipleTriggers;
        [Header("Time")]
        [SerializeField] private bool timeBased;
        /// <summary>
        /// A timeHour of 0 turns off the hour/minute check, even when timeBased is on.
        /// </summary>
        [SerializeField] private int timeHour;
        [SerializeField] private int timeMinute;

        // X = start, Y = end. Integer time 24 hr - 0 start time 23 end time 
        // TimeBased MUST be set to ON for this to work
        [SerializeField] private List<Vector2> timeRanges;
        [Header("Calendar Event")]
        [SerializeField] private CalendarEvent _calendarEvent;
        [Header("Settings")]
        [SerializeField] private SettingsList instanceSettings;
        [SerializeField] private List<SettingCheck> settingsRequirements;
        [SerializeField] private bool miniScriptPassOnAny;
        [SerializeField] private bool miniScriptNullIsInfinity;
        [SerializeField] private List<StatCheck> statChecks;
        [Header("Quest")]
        [SerializeField] private List<QuestCheck> questChecks;
        [Header("Online")]
        public bool onlineEventCheck;
        [Tooltip("Ignores checks and will fire if the game is offline")]
        [SerializeField] private bool triggerWhenOffline;
        /// <summary>
        /// Selects the control asset whose key/value pairs CheckOnlineConditions fetches.
        /// </summary>
        [SerializeField] private LootLockerController.ControlAssetID lootLockerControlAssetID = LootLockerController.ControlAssetID.ActiveEvent;
        [SerializeField] private StringString onlineKeyValueCheck;
        /// <summary>
        /// Set once an Init pass ends, whether the event fired or failed a check. On the online
        /// path it is set only after the fetch coroutine finishes.
        /// </summary>
        [HideInInspector] public bool initialized;
        [SerializeField] private GameObject lootLockerPrefab;
        /// <summary>
        /// Inverts the online match: fire when the key's value differs, or when the fetch returns
        /// no pairs at all.
        /// </summary>
        [SerializeField] private bool invertOnline;
        [Header("Villagers")]
        [SerializeField] private int villagersMet = -1;
        [Header("Events")]
        [SerializeField] private float startDelay = 0.5f;
        [SerializeField] private UnityEvent triggerEvents;
        [SerializeField] private List<SettingChange> settingsToSet;
        [Tooltip("Search for this game object by name then interact with it")]
        [SerializeField] private string forceInteractWithName = "";
        [SerializeField] private GameObject forceInteractWith;
        [SerializeField] private List<StringValue> unlockDesigns;
        [Header("Spawn villagers")]
        [SerializeField] private string villagerIndexSetting;
        [SerializeField] private VillagerData spawnVillager;
        [SerializeField] private VillagerManager villagerManager;
        [SerializeField] private GameObject villagerPrefab;
        [SerializeField] private bool makeVillagerFollowPlayer;
        [SerializeField] private GameObject followPrefab;
        [SerializeField] private bool teleportVillagerNearPlayer;
        [SerializeField] private bool giveVillagerQuestMarker;
        [Header("Dialog")]
        [SerializeField] private string forceDialogPoint = "";
        [Header("Narrative Manager")]
        [SerializeField] private string narrativeEvent;
        [Header("Tutorial")]
        [SerializeField] private TutorialStep triggerTutorial;

        [Header("Change Status")]
        [SerializeField] private List<GameObject> changeActiveStatusGameObjects;
        /// <summary>
        /// Value passed to SetActive on every object in changeActiveStatusGameObjects.
        /// </summary>
        [SerializeField] private bool changeActiveStatusTo;

        /// <summary>
        /// Child named "Contents". Start hides it and DoEvent shows it when the event fires.
        /// </summary>
        private Transform contentsTransform;
        /// <summary>
        /// Passes only when the quest's stage equals value exactly.
        /// </summary>
        [System.Serializable]
        public struct QuestCheck
        {
            public Quest quest;
            public int value;
        }
        /// <summary>
        /// Passes when the stat exists and its value is at least value.
        /// </summary>
        [System.Serializable]
        struct StatCheck
        {
            public StringValue key;
            public int value;
        }
        void Awake()
        {
            initialized = false;
        }
        void Start()
        {
            // Hides the contents so they appear only once DoEvent runs.
            contentsTransform = transform.Find("Contents");
            if (contentsTransform)
            {
                contentsTransform.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// triggerCall is true only when the call comes from OnTriggerEnter. Each check below
        /// either passes through or ends the pass by setting initialized and returning.
        /// </summary>
        public void Init(bool triggerCall = false)
        {
            // Debug bypasses every requirement, the online check and the single-trigger rule, so
            // each call fires again.
            if (debug)
            {
                if (contentsTransform)
                {
                    contentsTransform.gameObject.SetActive(true);
                }
                StartCoroutine(Trigger());
                initialized = true;
                return;
            }
            if (!allowMultipleTriggers)
            {
                if (initialized)
                {
                    return;
                }
            }
            if (callOnTriggerEnter)
            {
                if (!triggerCall)
                {
                    return;
                }
            }
            if (dontTriggerOnLevelLoad)
            {
                if (!triggerCall)
                {
                    initialized = true;
                    return;
                }
            }
            if (_calendarEvent != null)
            {
                // A calendar event that differs from the global current one ends the event.
                if (Globals.currentEvent != _calendarEvent)
                {
                    initialized = true;
                    return;
                }
            }
            if (settingsRequirements.Count > 0)
            {
                // All setting requirements must pass; one failure is enough to stop.
                foreach (SettingCheck prefConfirm in settingsRequirements)
                {
                    // doesn't pass requirements - back out
                    if (!instanceSettings.Check(prefConfirm))
                    {
                        initialized = true;
                        return;
                    }
                }
            }
            if (questChecks.Count > 0)
            {
                foreach (QuestCheck c in questChecks)
                {
                    // doesn't pass requirements - back out
                    if (c.quest.stage != c.value)
                    {
                        initialized = true;
                        return;
                    }
                }
            }
            if (villagersMet > -1)
            {
                // Example: with villagersMet 3 and only two villagers above level 0, the count is
                // below 3 and the check fails.
                if (villagerManager.villagers.Count(
                    v => v.GetRelationshipLevel("player") > 0) < villagersMet)
                {
                    initialized = true;
                    return;
                }
            }
            if (statChecks.Count > 0)
            {
                foreach (StatCheck c in statChecks)
                {
                    // doesn't pass requirements - back out
                    if (GameStats.GetStat(c.key.value) == null ||
                        GameStats.GetStat(c.key.value).value < c.value
                    )
                    {
                        initialized = true;
                        return;
                    }
                }

            }
            if (miniScript != "")
            {
                if (!MiniScript.Check(miniScript, miniScriptPassOnAny, miniScriptNullIsInfinity, gameObject))
                {
                    initialized = true;
                    return;
                }
            }
            // check time if this is a time based event
            if (timeBased && timeHour != 0)
            {
                WorldTime time = FindObjectOfType<GameManager>().worldTime;
                if (time.GetHour() >= timeHour)
                {
                    // this is the current hour so check minute
                    if (timeHour == time.GetHour() && time.GetMinute() < timeMinute)
                    {
                        initialized = true;
                        return;
                    }
                    // we are past the current minute and passed the check
                    // current hour is past the target hour - pass
                }
                else
                {
                    initialized = true;
                    return;
                }
            }
            // Bounds are inclusive. The check fails only when the hour lies outside every range.
            // With ranges (6,10) and (18,22), hour 12 misses both, so notInRanges reaches 2 and
            // the check fails; hour 20 falls in the second range and passes.
            if (timeBased && timeRanges.Count > 0)
            {
                int notInRanges = 0;
                WorldTime time = FindObjectOfType<GameManager>().worldTime;
                foreach (Vector2 range in timeRanges)
                {
                    if (time.GetHour() < range.x || time.GetHour() > range.y)
                    {
                        notInRanges++;
                    }
                }
                if (notInRanges >= timeRanges.Count)
                {
                    initialized = true;
                    return;
                }
            }
            if (onlineEventCheck)
            {
                StartCoroutine(CheckOnlineConditions());
            }
            else
            {
                // Set before DoEvent, so the pass counts as done even though the effects run later
                // in a coroutine.
                initialized = true;
                DoEvent();
            }
        }
        /// <summary>
        /// Registers with the loading screen so the UI waits while the fetch runs. If
        /// Globals.lootLocker is not set, lootLockerPrefab is instantiated before
        /// Globals.lootLocker is read.
        /// </summary>
        private IEnumerator CheckOnlineConditions()
        {
            FindObjectOfType<UI_OnlineLoadingScreen>().RegisterWaitingObject(gameObject);

            Dictionary<string, string> keyValues = new Dictionary<string, string>();
            OnlineActionStatus status = new OnlineActionStatus();

            if (!Globals.lootLocker)
            {
                Instantiate(lootLockerPrefab);
            }
            string lootAssetID = Globals.lootLocker.GetAssetIDForControlAsset(lootLockerControlAssetID);

            // Waits for the fetch, which fills keyValues and status.
            yield return StartCoroutine(Globals.lootLocker.GetAssetKeyValuePairs(lootAssetID, keyValues, status));

            // On success with the key present, fire on a match, or on a mismatch when inverted. On
            // success with pairs but no such key, nothing fires. On success with no pairs, fire
            // only when inverted. On failure, fire only with triggerWhenOffline.
            if (status.success)
            {
                if (keyValues.Count > 0)
                {
                    if (keyValues.ContainsKey(onlineKeyValueCheck.key))
                    {
                        if (!invertOnline && keyValues[onlineKeyValueCheck.key] == onlineKeyValueCheck.value)
                        {
                            DoEvent();
                        }
                        if (invertOnline && keyValues[onlineKeyValueCheck.key] != onlineKeyValueCheck.value)
                        {
                            DoEvent();
                        }
                    }
                }
                else if (invertOnline)
                {
                    DoEvent();
                }
            }
            if (!status.success && triggerWhenOffline)
            {
                DoEvent();
            }
            // Runs whatever the outcome, so the loading screen is not left waiting.
            FindObjectOfType<UI_OnlineLoadingScreen>().RemoveWaitingObject(gameObject);

            initialized = true;
        }
        void DoEvent()
        {
            if (contentsTransform)
            {
                contentsTransform.gameObject.SetActive(true);
            }
            StartCoroutine(Trigger());
        }

        /// <summary>
        /// Runs the effects directly, with no requirement checks and without showing Contents.
        /// </summary>
        public void TriggerEvents()
        {
            StartCoroutine(Trigger());
        }
        /// <summary>
        /// Applies the effects in this order: settings, design unlocks, forced interaction,
        /// villager spawn, dialog, activation changes, UnityEvents, narrative event, tutorial step.
        /// </summary>
        IEnumerator Trigger()
        {
            float currentTime = Time.time;
            float startTime = Time.time;
            // Polls once per frame until startDelay has elapsed. With a delay of 0 or less, the
            // loop exits without yielding.
            while (currentTime - startTime < startDelay)
            {
                currentTime = Time.time;
                yield return null;
            }
            foreach (SettingChange pkv in settingsToSet)
            {
                instanceSettings.Set(pkv);
            }
            foreach (StringValue designName in unlockDesigns)
            {
                Avatar.player0.Unlock(designName.value, true);
            }
            if (forceInteractWith)
            {
                Avatar avatar = Avatar.player0;
                avatar.SetInteractObject(forceInteractWith);
                avatar.StartInteraction();
            }
            // If both a reference and a name are set, the reference is interacted with first, and
            // then forceInteractWith is overwritten by the name lookup.
            if (forceInteractWithName != "")
            {
                Avatar avatar = Avatar.player0;
                forceInteractWith = GameObject.Find(forceInteractWithName);
                if (forceInteractWith)
                {
                    // With a dialog point set, the interaction is left to WaitForDialog.
                    if (string.IsNullOrEmpty(forceDialogPoint))
                    {
                        avatar.SetInteractObject(forceInteractWith);
                        avatar.StartInteraction();
                    }
                }
                else
                {
                    Debug.LogError("Couldn't find object: " + forceInteractWithName + " to interact with");
                }
            }
            if (!string.IsNullOrEmpty(villagerIndexSetting) || spawnVillager != null)
            {
                VillagerData villagerToSpawn = spawnVillager;
                if (!string.IsNullOrEmpty(villagerIndexSetting))
                {
                    int index = -1;
                    // Parsed with the invariant culture. On failure the error is logged and
                    // villagerToSpawn keeps spawnVillager, which may be null and lead to "Failed
                    // to spawn villager".
                    if (!int.TryParse(instanceSettings.Get(villagerIndexSetting), NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
                    {
                        Debug.LogError("Tried to spawn a villager using index setting: " + villagerIndexSetting + " but failed: couldn't parse integer");
                    }
                    else
                    {
                        villagerToSpawn = villagerManager.villagers[index];
                    }
                }
                if (villagerToSpawn)
                {
                    GameLocation location = FindObjectOfType<GameLocation>();
                    // A null result is followed by a lookup in spawnedVillagers, matching names
                    // case-insensitively and taking the first match.
                    GameObject villager = location.SpawnVillager(villagerPrefab, villagerToSpawn, transform.position, false);

                    if (villager)
                    {
                        villager.transform.rotation = this.gameObject.transform.rotation;
                    }
                    else
                    {
                        villager = location.spawnedVillagers
                            .Where(vil => vil.Key.ToLowerInvariant() == villagerToSpawn.name.ToLowerInvariant())
                            .ToList()[0].Value;
                    }

                    if (!string.IsNullOrEmpty(forceDialogPoint))
                    {
                        // The spawned villager becomes the dialog target, replacing any object
                        // found by name.
                        forceInteractWith = villager;
                    }
                    if (makeVillagerFollowPlayer)
                    {
                        Follower follower =
                            Object.Instantiate(followPrefab).GetComponent<Follower>();
                        follower.villager = villagerToSpawn;
                        follower.StartFollowing(false);
                    }
                    // teleport villager near player
                    Villager villag = villager.GetComponent<Villager>();
                    if (teleportVillagerNearPlayer)
                    {
                        // Random offset within radius 20 on the XZ plane. The z value is then
                        // clamped to the player's z. Example: player at z 50 and offset y +8 gives
                        // z 58, which is clamped to 50.
                        Vector2 offset = Random.insideUnitCircle * 20;
                        Vector3 pos = Avatar.player0.transform.position + new Vector3(offset.x, 0, offset.y);
                        pos.z = System.Math.Min(pos.z, Avatar.player0.transform.position.z);
                        villag.GetComponent<NavMeshAgent>().Warp(pos);
                    }
                    if (giveVillagerQuestMarker)
                    {
                        villag.SetQuestMarkerVisible(true);
                    }
                }
                else
                {
                    Debug.Log("Failed to spawn villager");
                }
            }
            // WaitForDialog uses forceInteractWith, which by now holds the direct reference, the
            // object found by name or the spawned villager.
            if (forceDialogPoint != "")
            {
                StartCoroutine(WaitForDialog());
            }
            foreach (GameObject go in changeActiveStatusGameObjects)
            {
                go.SetActive(changeActiveStatusTo);
            }
            triggerEvents.Invoke();
            if (!string.IsNullOrEmpty(narrativeEvent))
            {
                FindObjectOfType<NarrativeManager>().TriggerEvent(narrativeEvent, gameObject);
            }
            if (triggerTutorial != null)
            {
                TutorialManager.instance.ShowStep(triggerTutorial);
            }
        }
        IEnumerator WaitForDialog()
        {
            // Waits until the end of the frame before starting the forced dialog.
            yield return new WaitForEndOfFrame();
            forceInteractWith.GetComponent<Villager>().StartForcedDialog(Avatar.player0, forceDialogPoint);
        }
        void OnTriggerEnter(Collider other)
        {
            // Only colliders with an Avatar component start the checks.
            if (other.GetComponent<Avatar>())
            {
                Init(true);
            }
        }
    }
}
