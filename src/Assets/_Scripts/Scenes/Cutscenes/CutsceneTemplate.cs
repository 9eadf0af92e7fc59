/*
 * Runs a scripted, configurable scene sequence as one coroutine that StartCutscene launches and
 * that destroys its own object when it ends. In order, it waits for any level load, fades to
 * black, completes quests, applies settings and saves. It then sets the hour, places itself and
 * the avatar, frames the camera, and spawns and freezes villagers at marked transforms. It fades
 * back in, forces a dialogue, optionally waits for Continue, fades out and restores state. From
 * there it either loads a level and waits for LevelLoaded, or fades back in, then saves and can
 * chain another cutscene.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.UICore;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using Dallalor.Quests;
using System.Linq;
using Dallalor.World;

namespace Dallalor.Cutscenes {
    public class CutsceneTemplate : MonoBehaviour
    {


        /// <summary>
        /// When set, the cutscene object moves to the avatar's position, so later steps that use
        /// transform.position (the avatar anchor) centre on the player.
        /// </summary>
        [SerializeField]
        bool placeAtAvatarPos;

        [SerializeField]
        bool placeAtAvatarHomePos;
        
        [SerializeField]
        bool waitForLevelLoadedToStart;

        [SerializeField]
        Transform avatarRotation;

        [Header("UI")]

        [SerializeField]
        Image blackFadeOver;
        [SerializeField]
        Canvas canvas;

        [SerializeField]
        bool fadeToBlackAtStart;

        [SerializeField]
        bool startBlack;

        [SerializeField]
        bool dontFadeOnComplete;

        [Header("Villagers")]

        [SerializeField]
        VillagerManager villagerManager;

        [SerializeField]
        GameObject villagerPrefab;

        /// <summary>
        /// Each entry is spawned at its transform, or an already spawned villager with the same
        /// data name is reused; its rotation and position are then forced to the transform.
        /// </summary>
        [SerializeField]
        List<VillagerDataTransform> villagersToSpawn;

        /// <summary>
        /// Keys are either villager ids or, when isSetting is true, names of instance settings
        /// whose stored value is the id.
        /// </summary>
        [SerializeField]
        List<VillagerTransformFromString> villagersToSpawnFromID;

        /// <summary>
        /// Holds Villager components from the two explicit spawn lists only;
        /// unspawnVillagersOnContinue removes exactly these.
        /// </summary>
        List<Villager> spawnedVillagers;

        [SerializeField]
        bool turnOnVillagerObstacles;

        /// <summary>
        /// One random resident is placed on each transform, without repeats, until the residents
        /// run out.
        /// </summary>
        [SerializeField]
        List<Transform> attachRandomVillagers;

        /// <summary>
        /// Data of the randomly chosen residents; only these have aiOff cleared when the cutscene
        /// ends.
        /// </summary>
        List<VillagerData> spawnedRandomVillagers;

        [SerializeField]
        bool unspawnVillagersOnContinue;
        [SerializeField]
        bool waitForContinueFlag;

        /// <summary>
        /// Set while PlayCutscene waits on waitForContinueFlag; Continue clears it.
        /// </summary>
        bool waitingForContinue;
        [SerializeField]
        Transform avatarLocation;

        /// <summary>
        /// Every villager GameObject touched by the cutscene, from all three spawn sources; used to
        /// toggle interaction and the inCutscene flag together.
        /// </summary>
        List<GameObject> villagersInCutscene;

        [Header("Camera")]

        [SerializeField]
        GameObject cameraFocusTarget;

        [SerializeField]
        bool setCameraPositionOnly;

        [SerializeField]
        private float camDistance = 20f;

        [SerializeField]
        private float camFov = 35f;


        [SerializeField]
        bool returnCameraAfter;

        [Header("Dialogue")]

        [SerializeField]
        VillagerData triggerDialogOn;
        

        /// <summary>
        /// Names an instance setting whose value is the spawned-villager key that receives
        /// dialogToTrigger; an empty string disables this path.
        /// </summary>
        [SerializeField]
        string triggerDialogOnVillagerFromSetting;

        [SerializeField]
        string dialogToTrigger;

        [Header("Level Change")]

        [SerializeField]
        GameLocationData loadLevelOnComplete;

        [SerializeField]
        bool returnHomeOnComplete;
        /// <summary>
        /// Only used after a level change: instantiated and started once LevelLoaded is received,
        /// replacing the rest of this cutscene's teardown.
        /// </summary>
        [SerializeField]
        CutsceneTemplate postLevelLoadCutscene;

        /// <summary>
        /// Cleared by LevelLoaded; PlayCutscene polls it after starting a level change.
        /// </summary>
        bool waitingForLevelLoad;

        [Header("Next Cutscene")]

        [SerializeField]
        CutsceneTemplate onCompletePlayCutscene;

        [Header("Time")]
        [SerializeField]
        int progressHourTo;

        [SerializeField]
        bool advanceDay;

        [Header("Saving")]

        [SerializeField]
        bool saveOnStart;

        [SerializeField]
        bool saveOnComplete;

        
        [Header("Quest")]

        [Tooltip("Old singular property kept so as not to break things. Use the list below moving forward")]
        [SerializeField]
        Quest completeQuestStageOnStart;

        [SerializeField]
        List<Quest> completeQuestsStagesOnStart;

        [Header("Settings")]

        [SerializeField]
        SettingsList instanceSettings;

        [SerializeField]
        List<SettingChange> settingsChangedOnStart;

        [SerializeField]
        List<SettingChange> settingsChangedOnComplete;

        [Header("First House")]

        [SerializeField]
        bool unlockHousePropertiesOnStart;
        [SerializeField]
        bool disableBuilderAndFirstResident;

        [SerializeField]
        bool placeAtFirstBuiltHouse;
        [SerializeField]
        bool setFirstHouseInCutscene;
        [SerializeField]
        bool setFirstHouseInCutsceneOff;

        [SerializeField]
        bool unlockFirstHouseDoor;

        [SerializeField]
        bool anchorPlayer;

        [SerializeField]
        float anchorDistance;

        [Header("Debug")]
        [SerializeField]        
        bool debugDontSave;

        [SerializeField]
        bool liveCameraUpdate;

        /// <summary>
        /// Non-null once started; StartCutscene uses it to ignore repeat calls.
        /// </summary>
        Coroutine cutsceneRoutine;

        [System.Serializable]
        public struct VillagerDataTransform {
            public VillagerData villager;
            public Transform transform;
        }

        /// <summary>
        /// Serialized pair used by villagersToSpawnFromID.
        /// </summary>
        [System.Serializable]
        public struct VillagerTransformFromString {
            public string key;
            public Transform transform;
            public bool isSetting;
        }

        private void Awake() {
            // The fade canvas stays hidden until startBlack or a fade enables it.
            canvas.enabled = false;
        }

        /// <summary>
        /// Only the first call starts the coroutine; later calls do nothing because cutsceneRoutine
        /// is never reset.
        /// </summary>
        public void StartCutscene() {
            if (cutsceneRoutine == null) {
                // The screen goes opaque immediately, before the coroutine's first frame, so
                // nothing shows before the later fade-in.
                if (startBlack) {
                    canvas.enabled = true;
                    blackFadeOver.color = new Color(0, 0, 0, 1);
                }

                cutsceneRoutine = StartCoroutine(PlayCutscene());
            }
           
        }

        /// <summary>
        /// Main sequence; every step runs in this fixed order, and several steps depend on earlier
        /// ones (the anchor uses the position set by the placement options, villager setup needs
        /// the camera already locked).
        /// </summary>
        IEnumerator PlayCutscene() {
            // Puts the avatar into an interaction with this object; StopAllInteraction releases it
            // at the end or when a dialogue target cannot be found.
            Avatar.player0.InteractWith(gameObject);
            NarrativeManager.instance.activeCutscene = this;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            if (waitForLevelLoadedToStart) {

                // Waits first for the level transition to finish, then for both the GameManager
                // and the GameLocation to report loaded, polling once per frame.
                while (Globals.levelManager.transitioning) {
                    yield return null;
                }

                GameManager manager = FindObjectOfType<GameManager>();
                GameLocation loadingLocation = FindObjectOfType<GameLocation>();

                while (!manager.levelLoaded || !loadingLocation.loaded) {
                    yield return null;
                }
            }

            if (unlockHousePropertiesOnStart) {
                UnlockHouseProperties();
            }

            float t = 0;

            if (fadeToBlackAtStart) {
                blackFadeOver.color = new Color(0, 0, 0, 0);
                canvas.enabled = true;

                // Alpha is t divided by 0.5, so after 0.25 seconds the overlay is at 0.5; the
                // colour is snapped to solid black once the loop exits.
                while (t < 1) {
                    blackFadeOver.color = new Color(0, 0, 0, t / 0.5f);
                    t += Time.deltaTime;
                    yield return wait; ;
                }
                blackFadeOver.color = Color.black;
            }

            //Quest
            if (completeQuestStageOnStart) {
                yield return StartCoroutine(Avatar.player0.CompleteQuest(completeQuestStageOnStart));
            }

            foreach(Quest q in completeQuestsStagesOnStart) {
                yield return StartCoroutine(Avatar.player0.CompleteQuest(q));
            }

            //Settings
            foreach (SettingChange sc in settingsChangedOnStart) {
               // Applied to this cutscene's instanceSettings reference, not
               // Globals.instanceSettings.
               instanceSettings.Set(sc);
            }

            //Level Save
            if (saveOnStart) {
                // In the editor a save happens only when debugDontSave is off; in builds it always
                // happens.
                if (Application.isEditor && !debugDontSave) {
                    Globals.saveManager.Save(true);
                }
                else if(!Application.isEditor) {
                    Globals.saveManager.Save(true);
                }
            }

            //-- World Stuff

            //Time
            if (progressHourTo > 0) {
                // Example: hour 10 with progressHourTo 8 stays at 10; hour 6 jumps to 8.
                if (Globals.worldTime.GetHour() < progressHourTo) {
                    Globals.worldTime.SetHour(progressHourTo);
                }
            }

            //Avatar Location
            if (placeAtAvatarPos) {
                transform.position = Avatar.player0.transform.position;
            }

            if (placeAtAvatarHomePos) {
                // Reads the home id from the global settings and expects at least one House with
                // that buildingID; no match makes house[0] throw.
                string playerHome = Globals.instanceSettings.Get("player_home");

                List<House> house = FindObjectsOfType<House>().Where(d => d.buildingID == playerHome).ToList();

                transform.position = house[0].transform.position;
            }

            if (placeAtFirstBuiltHouse) {
                // The first-house id comes from instanceSettings; the same lookup is repeated
                // below for the teardown options.
                string startHome = instanceSettings.Get("first_placed_house_id");

                List<House> house = FindObjectsOfType<House>().Where(d => d.buildingID == startHome).ToList();

                transform.position = house[0].transform.position;

                if (setFirstHouseInCutscene) {
                    // Limits the avatar's interactions to this house's signpost until
                    // setFirstHouseInCutsceneOff clears it.
                    Avatar.player0.cutsceneCanOnlyInteractWith = house[0].signPost;
                    house[0].inCutscene = true;
                }
            }

            
            // One frame passes before the avatar is moved.
            yield return wait;

            if (avatarLocation) {
                // Warp moves the NavMeshAgent directly, so the agent's position matches the new
                // transform without pathing there.
                Avatar.player0.GetComponent<NavMeshAgent>().Warp(avatarLocation.transform.position);
                Avatar.player0.transform.rotation = avatarLocation.transform.rotation;
            }

            // Applied after avatarLocation, so this rotation wins when both are set.
            if (avatarRotation) {
                Avatar.player0.transform.rotation = avatarRotation.transform.rotation;
            }

            yield return new WaitForSeconds(0.2f);
           
            //-- Cam stuff

            GameCameraFollow cam = FindObjectOfType<GameCameraFollow>();
            // The follow camera stops tracking and enters cutscene mode; it only resumes moving if
            // returnCameraAfter is set.
            cam.SetMoveActive(false);
            cam.cutsceneMode = true;

            if (cameraFocusTarget) {
                // The camera is snapped to the target first, one frame passes, then focus,
                // rotation and FOV are blended in turn, each wait being longer than the 0.1 passed
                // to the call.
                cam.transform.position = cameraFocusTarget.transform.position;

                yield return wait;

                if (!setCameraPositionOnly) {
                    cam.FocusOn(cameraFocusTarget.transform.position, camDistance, 0.1f);
                    yield return new WaitForSeconds(0.15f);

                    cam.Rotate(cameraFocusTarget.transform.eulerAngles.x, cameraFocusTarget.transform.eulerAngles.y, 0.1f);
                    yield return new WaitForSeconds(0.15f);

                    cam.BlendFOV(camFov, 0.1f);
                    yield return new WaitForSeconds(0.2f);
                }
            }

            

            FindObjectOfType<AmbientDialog>().inCutscene = true;

            //-- Villager stuff
            GameLocation location = FindObjectOfType<GameLocation>();

            // Both lists are recreated on every run, so they hold only this run's villagers.
            spawnedVillagers = new List<Villager>();
            villagersInCutscene = new List<GameObject>();

            foreach (VillagerDataTransform villagerSpawn in villagersToSpawn) {
                // SpawnVillager can return nothing; in that case the villager already present in
                // the location is looked up by name and reused.
                GameObject villager = location.SpawnVillager(villagerPrefab, villagerSpawn.villager, villagerSpawn.transform.position, true);

                if (!villager) {
                    villager = location.FindVillager(villagerSpawn.villager.name);
                }

                yield return wait;

                Villager vilComp = villager.GetComponent<Villager>();

                // Polled each frame until the animator reports setup_complete, after which AI,
                // queued actions and state behaviours are stopped.
                while (!vilComp.animator.GetBool("setup_complete")) {
                    yield return null;
                }

                vilComp.villagerData.aiOff = true;
                vilComp.CancelCurrentActions();
                vilComp.animator.gameObject.GetComponent<StateBehaviourController>().StopEverything(false);

                spawnedVillagers.Add(vilComp);

                yield return wait;

                villager.transform.rotation = villagerSpawn.transform.rotation;
                // Placement happens after a frame and after setup, so the final pose comes from
                // the marker transform.
                villager.GetComponent<NavMeshAgent>().Warp(villagerSpawn.transform.position);


                villagersInCutscene.Add(villager);
            }

            foreach (VillagerTransformFromString villagerSpawn in villagersToSpawnFromID) {
                // With isSetting true, the key is resolved through instanceSettings first; the
                // resolved id is used for both lookup and fallback search.
                string villagerKey = villagerSpawn.isSetting ? instanceSettings.Get(villagerSpawn.key) : villagerSpawn.key;

                VillagerData vil = villagerManager.Find(villagerKey);

                // An unknown id is logged and skipped; the rest of the list still spawns.
                if (!vil) {
                    Debug.LogError("Couldn't find villager with id: " + villagerKey);
                    continue;
                }

                GameObject villager = location.SpawnVillager(villagerPrefab, vil, villagerSpawn.transform.position, true);

                if (!villager) {
                    villager = location.FindVillager(villagerKey.ToLowerInvariant());
                }

                yield return wait;

                Villager vilComp = villager.GetComponent<Villager>();

                while (!vilComp.animator.GetBool("setup_complete")) {
                    yield return null;
                }

                vilComp.villagerData.aiOff = true;
                vilComp.CancelCurrentActions();
                vilComp.animator.gameObject.GetComponent<StateBehaviourController>().StopEverything(false);

                spawnedVillagers.Add(vilComp);

                villagersInCutscene.Add(villager);
                yield return wait;

                villager.transform.rotation = villagerSpawn.transform.rotation;
                villager.GetComponent<NavMeshAgent>().Warp(villagerSpawn.transform.position);
            }

            // Only residents whose moving status is Done or StartingSetup are candidates for the
            // random slots.
            List<VillagerData> residents = villagerManager.villagers.Where(vil => vil.status.saveData.movingStatus == VillagerSaveData.MovingStatus.Done || vil.status.saveData.movingStatus == VillagerSaveData.MovingStatus.StartingSetup).ToList();
            List<int> usedIndices = new List<int>();

            int spawnCount = 0;

            spawnedRandomVillagers = new List<VillagerData>();
            foreach (Transform loc in attachRandomVillagers) {
                // Stops once every resident has been used. With three residents and five markers,
                // three villagers spawn; with none, the loop exits before Random.Range is called.
                if(spawnCount == residents.Count) {
                    break;
                }

                int index = UnityEngine.Random.Range(0, residents.Count);

                // Draws again until it gets an index not yet used, which always ends because
                // unused residents remain whenever this line is reached.
                while (usedIndices.Contains(index)) {
                    index = UnityEngine.Random.Range(0, residents.Count);
                }

                GameObject villager = location.SpawnVillager(villagerPrefab, residents[index], loc.position, true);

                if (!villager) {
                    villager = location.FindVillager(residents[index].name.ToLowerInvariant());
                }

                yield return wait;

                Villager vilComp = villager.GetComponent<Villager>();

                while (!vilComp.animator.GetBool("setup_complete")) {
                    yield return null;
                }

                vilComp.villagerData.aiOff = true;
                vilComp.animator.gameObject.GetComponent<StateBehaviourController>().StopEverything(false);
                vilComp.CancelCurrentActions();

                usedIndices.Add(index);
                spawnCount++;

                spawnedRandomVillagers.Add(residents[index]);

                villagersInCutscene.Add(villager);

                // Random villagers have interaction turned off here; the loop below turns it off
                // for every cutscene villager as well.
                villager.GetComponent<InteractableObject>().canReceiveInteractions = false;

                yield return wait;

                villager.transform.rotation = loc.rotation;
                villager.GetComponent<NavMeshAgent>().Warp(loc.transform.position);
            }

            foreach (GameObject vil in villagersInCutscene) {
                vil.GetComponent<InteractableObject>().canReceiveInteractions = false;

                if (turnOnVillagerObstacles) {
                    // With obstacles on, each villager's agent is disabled and its obstacle
                    // enabled, so it stands as a fixed blocker on the NavMesh.
                    vil.GetComponent<NavMeshObstacle>().enabled = true;
                    vil.GetComponent<NavMeshAgent>().enabled = false;
                }

                vil.GetComponent<Villager>().inCutscene = true;
            }

            if (disableBuilderAndFirstResident) {
                // The builder and the first-house resident lose their colliders; only the
                // resident's is turned back on at the end.
                location.spawnedVillagers["builder"].GetComponent<BoxCollider>().enabled = false;
                location.spawnedVillagers[instanceSettings.Get("first_house_resident")].GetComponent<BoxCollider>().enabled = false;
            }

            if (anchorPlayer) {
                // Anchors the avatar around the cutscene's current position, which the placement
                // options may have moved; RemoveAnchor runs at completion.
                Avatar.player0.movement.SetAnchor(transform.position, anchorDistance);
            }

            yield return new WaitForSeconds(0.2f);          

            // Fades back in only when the scene started black or faded to black. Alpha is 1 minus
            // t divided by 0.5, so after 0.25 seconds it is 0.5 and after 0.5 seconds the fade
            // ends.
            if(startBlack || fadeToBlackAtStart) {
                t = 0f;

                blackFadeOver.color = Color.black;
                canvas.enabled = true;


                while (t < 0.5f) {
                    blackFadeOver.color = new Color(0, 0, 0, 1-(t / 0.5f));
                    t += Time.deltaTime;
                    yield return wait; ;
                }
            }

            // Cleared unconditionally, even when no fade ran.
            blackFadeOver.color = new Color(0, 0, 0, 0);


            if (triggerDialogOn) {
                // Spawned villagers are keyed by lower-case name, so the data's name is
                // lower-cased for the match.
                var r = location.spawnedVillagers.Where(vil => vil.Key == triggerDialogOn.name.ToLowerInvariant());

                // Without a match the avatar's interaction is released and the coroutine ends
                // here, so no later step runs.
                if (!r.Any()) {
                    Debug.LogError("Failed to find villager to play dialogue on", gameObject);
                    Avatar.player0.StopAllInteraction();
                    yield break;
                }

                KeyValuePair<string, GameObject> vilObject = r.ToList()[0];
                vilObject.Value.GetComponent<Villager>().StartForcedDialog(Avatar.player0, dialogToTrigger);
            } 

            if(!string.IsNullOrEmpty(triggerDialogOnVillagerFromSetting)) {
                // Same lookup and failure path as above, but the key is read from
                // instanceSettings.
                var r = location.spawnedVillagers.Where(vil => vil.Key == instanceSettings.Get(triggerDialogOnVillagerFromSetting));

                if (!r.Any()) {
                    Debug.LogError("Failed to find villager to play dialogue on", gameObject);
                    Avatar.player0.StopAllInteraction();
                    yield break;
                }

                KeyValuePair<string, GameObject> vilObject = r.ToList()[0];
                vilObject.Value.GetComponent<Villager>().StartForcedDialog(Avatar.player0, dialogToTrigger);
            }

            // Blocks once per frame until Continue is called.
            if(waitForContinueFlag) {
                waitingForContinue = true;

                while(waitingForContinue) {
                    yield return wait;
                }
            }

            // Fades to black before teardown so the restore steps happen behind the overlay.
            if(!dontFadeOnComplete) {
                t = 0f;
                blackFadeOver.color = new Color(0, 0, 0, 0);
                canvas.enabled = true;

                while (t < 1) {
                    blackFadeOver.color = new Color(0, 0, 0, t / 0.5f);
                    t += Time.deltaTime;
                    yield return wait; ;
                }
                blackFadeOver.color = Color.black;
            }

            if (setFirstHouseInCutsceneOff) {
                string startHome = instanceSettings.Get("first_placed_house_id");

                List<House> houses = FindObjectsOfType<House>().Where(d => d.buildingID == startHome).ToList();

                House house = houses[0];
                // Undoes setFirstHouseInCutscene and re-enables the signpost's collider, and the
                // avatar may interact with anything again.
                house.inCutscene = false;
                house.signPost.GetComponent<BoxCollider>().enabled = true;
                    
                Avatar.player0.cutsceneCanOnlyInteractWith = null;
            }

            if (unlockFirstHouseDoor) {
                string startHome = instanceSettings.Get("first_placed_house_id");

                List<House> houses = FindObjectsOfType<House>().Where(d => d.buildingID == startHome).ToList();

                House house = houses[0];
                house.door.GetComponent<BoxCollider>().enabled = true;
            }
            cam.cutsceneMode = false;

            if (returnCameraAfter) {                
                cam.SetMoveActive(true);                
                cam.ReturnCamera(0.1f);
            }

            if(advanceDay) {
                FindObjectOfType<GameManager>().worldTime.NextDay(true);
            }

            // Every cutscene villager leaves cutscene mode whether or not it is unspawned next.
            foreach (GameObject vil in villagersInCutscene) {
                vil.GetComponent<Villager>().inCutscene = false;
            }

            if (unspawnVillagersOnContinue) {
                foreach (Villager vil in spawnedVillagers) {
                    location.UnspawnVillager(vil.villagerData.name);
                }
            }

            // Only randomly attached residents get their AI switched back on here.
            foreach(VillagerData vilData in spawnedRandomVillagers) {
                vilData.aiOff = false;
            }
            


            foreach (GameObject vil in villagersInCutscene) {
                // Unity's overloaded bool is false for destroyed objects, so destroyed entries are
                // skipped.
                if (vil) {
                    vil.GetComponent<InteractableObject>().canReceiveInteractions = true;
                }
            }

            yield return new WaitForSeconds(0.2f);

            if (loadLevelOnComplete || returnHomeOnComplete) {
                // Keeps this object and its coroutine alive across the scene change.
                DontDestroyOnLoad(gameObject);
                yield return wait;

                if (returnHomeOnComplete) {
                    Globals.levelManager.LoadPlayerHome();
                }
                else {
                    Globals.levelManager.GoToLocation(loadLevelOnComplete);
                }
                waitingForLevelLoad = true;
                // Waits until a loading screen exists, then hides this canvas.
                while (!FindObjectOfType<UI_LoadingScreen>()) {
                    yield return wait;
                }

                canvas.enabled = false;

                // Released by LevelLoaded.
                while (waitingForLevelLoad) {
                    yield return wait;
                }
                

                if (postLevelLoadCutscene) {
                    // The follow-up cutscene starts and this object is destroyed immediately, so
                    // the steps below (releasing interaction, clearing activeCutscene, saving,
                    // completion settings) are not run by this cutscene.
                    CutsceneTemplate nextCutscene = Instantiate(postLevelLoadCutscene.gameObject).GetComponent<CutsceneTemplate>();
                    nextCutscene.StartCutscene();
                    Destroy(gameObject);

                    yield break;
                }
            }

            else if (!dontFadeOnComplete) {
                t = 0f;

                blackFadeOver.color = Color.black;
                canvas.enabled = true;

                while (t < 0.5f) {
                    blackFadeOver.color = new Color(0, 0, 0, 1 - (t / 0.5f));
                    t += Time.deltaTime;
                    yield return wait; ;
                }

                blackFadeOver.color = new Color(0, 0, 0, 0);
            }
            
            if (disableBuilderAndFirstResident) {
                // Only the resident's collider is re-enabled; the builder's stays off.
                location.spawnedVillagers[instanceSettings.Get("first_house_resident")].GetComponent<BoxCollider>().enabled = true;
            }
            

            // Releases the interaction begun at the start, then clears the active cutscene
            // reference.
            Avatar.player0.StopAllInteraction();

            NarrativeManager.instance.activeCutscene = null;

            if (saveOnComplete) {
                if (Application.isEditor && !debugDontSave) {
                    Globals.saveManager.Save(true);
                }
                else if (!Application.isEditor) {
                    Globals.saveManager.Save(true);
                }
            }

            // The next cutscene's coroutine runs up to its first yield right away, before the
            // completion settings below are applied.
            if (onCompletePlayCutscene) {
                CutsceneTemplate nextCutscene = Instantiate(onCompletePlayCutscene.gameObject).GetComponent<CutsceneTemplate>();
                nextCutscene.StartCutscene();
            }

            if(anchorPlayer) {
                Avatar.player0.movement.RemoveAnchor();
            }

            foreach (SettingChange sc in settingsChangedOnComplete) {
                instanceSettings.Set(sc);
            }

            FindObjectOfType<AmbientDialog>().inCutscene = false;
            // The cutscene is single use; the object is removed once the sequence ends.
            Destroy(gameObject);
        }

        /// <summary>
        /// Releases the waitForContinueFlag loop; it has no effect while no wait is running except
        /// clearing the flag.
        /// </summary>
        public void Continue() {
            waitingForContinue = false;
        }
        
        /// <summary>
        /// Ends the wait after a level change started by this cutscene.
        /// </summary>
        public void LevelLoaded()
        {
            waitingForLevelLoad = false;
        }

        /// <summary>
        /// Editor aid: with liveCameraUpdate on, the focus, rotation and FOV are reapplied every
        /// frame so edits to the target show immediately.
        /// </summary>
        private void Update() {
            if(Application.isEditor) {
                if (liveCameraUpdate) {
                    if (cameraFocusTarget) {
                        GameCameraBase cam = FindObjectOfType<GameCameraBase>();

                        cam.FocusOn(cameraFocusTarget.transform.position, camDistance, 0.1f);
                        cam.Rotate(cameraFocusTarget.transform.eulerAngles.x, cameraFocusTarget.transform.eulerAngles.y, 0.1f);
                        cam.BlendFOV(camFov, 0.1f);
                    }
                }
            }
        }

        /// <summary>
        /// Records the unlock in the global settings as the string "true" and activates the
        /// signpost of every House in the scene.
        /// </summary>
        void UnlockHouseProperties() {
            Globals.instanceSettings.Set("house_properties_unlocked", "true");
            List<House> houses = FindObjectsOfType<House>().ToList<House>();

            foreach(House h in houses) {
                h.signPost.SetActive(true);
            }
        }
    }
}
