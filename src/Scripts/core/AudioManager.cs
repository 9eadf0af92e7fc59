/*
 * Runs the game's FMOD Studio audio from one object that survives scene loads: it starts a looping
 * music instance and keeps a global time-of-day parameter in step with world time. LevelLoaded
 * loads the location's banks, attaches music and ambience to the camera object, starts the level
 * snapshot and sets weather and music parameters. LevelExit stops and releases the snapshot, the
 * ambience and the tracked sounds, unloads the banks, and resets the music index when the next
 * location wants a different one. The PlaySound overloads check that the event exists, warning
 * once for each missing path, and can skip sounds more than 20 units from the player avatar. Only
 * the GameObject overload records the instance with its owner, so StopAudioFor and LevelExit can
 * cut it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FMOD.Studio;
using FMODUnity;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.UICore;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;
using FootStepType = Dallalor.Character.Footsteps.FootStepType;
using Random = UnityEngine.Random;

namespace Dallalor.Core
{
    public class AudioManager : MonoBehaviour
    {
        /// <summary>
        /// Taken from the same GameObject in Awake; LevelLoaded replaces its bank list and loads
        /// it, and LevelExit unloads it.
        /// </summary>
        private StudioBankLoader _bankLoader;

        [SerializeField]
        private SettingsList gameSettings;

        [Header("Ambient")]
        [SerializeField]
        private WorldTime _worldTime;
        [SerializeField]
        private WorldInfo _worldInfo;
        [SerializeField]
        private string timeOfDayParameterName;
        /// <summary>
        /// Created once by SetupMusicEvent and kept across levels; LevelLoaded only re-attaches it
        /// to a new object.
        /// </summary>
        private EventInstance musicEvent;
        /// <summary>
        /// A new instance is created in each LevelLoaded that has an ambient track, and it is
        /// stopped and released in LevelExit.
        /// </summary>
        private EventInstance ambientEvent;

        [Header("Music")]
        [SerializeField]
        [EventRef]
        private string musicEventName;
        [SerializeField]
        private string musicIndexParameterName;
        private Coroutine musicFadeRoutine;

        /// <summary>
        /// When set, the music instance is still created and its parameters still change, but it is
        /// never started.
        /// </summary>
        [SerializeField]
        private bool muteMusic;
        
        [Header("Footstep")]
        [SerializeField]
        [EventRef]
        private string playerFootstepRun;
        [SerializeField]
        [EventRef]
        private string playerFootstepSprint;
        [SerializeField]
        [EventRef]
        private string villagerFootstepWalk;
        [SerializeField]
        [EventRef]
        private string villagerFootstepRun;
        [SerializeField]
        private string footstepMaterialParameterName;

        [Header("Application")]
        [SerializeField]
        [EventRef]
        private string loseFocusSnapshot;
        /// <summary>
        /// Exists only while the application is unfocused; see OnApplicationFocus.
        /// </summary>
        private EventInstance focusSnapShot;

        //Level
        private EventInstance _snapShot;
        
        //Audio Events
        private List<AudioEvent> _audioEvents;

        /// <summary>
        /// Culling distances are measured from this avatar; it is filled from Avatar.player0 on
        /// level load, or lazily by PlaySound.
        /// </summary>
        private Avatar avatar;
        /// <summary>
        /// Event paths already reported as missing, so each bad path logs one warning rather than
        /// one per call.
        /// </summary>
        private List<string> erroredEvents = new List<string>();

        /// <summary>
        /// Position and range are copied when the struct is built, so later moves of the emitter or
        /// changes to its MaxDistance are not seen.
        /// </summary>
        private struct EmitterLocation
        {
            public Vector3 position;
            public float range;
            public StudioEventEmitter emitter;

            public EmitterLocation(StudioEventEmitter emitter)
            {
                this.emitter = emitter;
                position = emitter.gameObject.transform.position;
                range = emitter.MaxDistance;
            }
        }
        
        /// <summary>
        /// Resolves lazily from the first GameLocation in the scene, or else from the MainMenu's
        /// data; if neither exists it stays null and the lookup runs again on the next access.
        /// </summary>
        GameLocationData location
        {
            get
            {
                if (_location == null)
                {
                    var loc = FindObjectOfType<GameLocation>();
                    if (loc)
                    {
                        _location = loc.locationData;
                    }
                    else
                    {
                        var menu = FindObjectOfType<MainMenu>();
                        if (menu)
                        {
                            _location = menu.mainMenuLocationData;
                        }
                    }
                }

                return _location;
            }
        }
        
        GameLocationData _location = null;
        
        /// <summary>
        /// True from the end of LevelLoaded until LevelExit.
        /// </summary>
        [HideInInspector]
        public bool loadCompleted = false;
        
        /// <summary>
        /// Null until the first LevelLoaded, which sets it to an empty list; DistanceCuller does
        /// nothing while it is null.
        /// </summary>
        List<EmitterLocation> levelEmitters = null;

        private Coroutine weatherWaitRoutine;
        
        void Awake()
        {
            // If an AudioManager already exists, this copy destroys itself before creating any
            // state, so the one kept by DontDestroyOnLoad stays the only one.
            if (FindObjectsOfType<AudioManager>().Length > 1)
            {
                Destroy(gameObject);
                return;
            }
            DontDestroyOnLoad(gameObject);
            _audioEvents = new List<AudioEvent>();
            _bankLoader = GetComponent<StudioBankLoader>();
        }

        private void Start()
        {
            //Inital music event set up
            StartCoroutine(TimeOfDayUpdater());
            SetupMusicEvent();
        }

        private void SetupMusicEvent()
        {
            // Start and every LevelExit call this; the guard keeps one music instance rather than
            // layering a new one each time.
            if (!musicEvent.isValid())
            {
                musicEvent = RuntimeManager.CreateInstance(musicEventName);
                // The global music index starts at 0, so music plays the default index until
                // LevelLoaded sets the location's index.
                RuntimeManager.StudioSystem.setParameterByName(musicIndexParameterName, 0);
                if (!muteMusic)
                {
                    musicEvent.start();
                }
            }
        }

        /// <summary>
        /// Lunch and Afternoon share phase 1, and unknown values fall back to 0; for example
        /// Evening gives 2 and Night gives 3.
        /// </summary>
        int GetTimeOfDayPhase()
        {
            switch (_worldTime.timeOfDay)
            {
                case TimeOfDay.Morning:
                    return 0;
                case TimeOfDay.Lunch:
                    return 1;
                case TimeOfDay.Afternoon:
                    return 1;
                case TimeOfDay.Evening:
                    return 2;
                case TimeOfDay.Night:
                    return 3;
                default:
                    return 0;
            }
        }

        IEnumerator TimeOfDayUpdater()
        {
            // Polls every frame so the first phase is not read from world time that has not loaded
            // yet.
            while (!_worldTime.loaded)
            {
                yield return null;
            }

            int currentDayPhase = GetTimeOfDayPhase();
            RuntimeManager.StudioSystem.setParameterByName(timeOfDayParameterName, currentDayPhase);

            // Checks once per 60 seconds and writes the parameter only when the phase has changed.
            WaitForSeconds wait = new WaitForSeconds(60f);
            while (true)
            {
                yield return wait;
                int newPhase = GetTimeOfDayPhase();
                if (newPhase != currentDayPhase)
                {
                    RuntimeManager.StudioSystem.setParameterByName(timeOfDayParameterName, newPhase);
                    currentDayPhase = newPhase;
                }
            }
        }

        /// <summary>
        /// Each pass handles one emitter per frame, stopping those beyond their range and starting
        /// those within it that are not playing, then waits a second before the next pass.
        /// </summary>
        IEnumerator DistanceCuller()
        {
            WaitForSeconds wait = new WaitForSeconds(1f);
            Vector3 playerPosition = Vector3.zero;
            while (true)
            {
                // With no avatar or no emitter list yet, check again after a second.
                if (!avatar || levelEmitters == null)
                {
                    yield return wait;
                    continue;
                }

                playerPosition = avatar.transform.position;
                foreach (EmitterLocation location in levelEmitters)
                {
                    // For example, an emitter 30 units from the player with a MaxDistance of 25 is
                    // stopped.
                    if (Vector3.Distance(playerPosition, location.position) > location.range)
                    {
                        if (location.emitter.IsPlaying())
                        {
                            location.emitter.Stop();
                        }
                        yield return null;
                        continue;
                    }

                    if (location.emitter.IsPlaying())
                    {
                        yield return null;
                        continue;
                    }
                    location.emitter.Play();
                    yield return null;
                }
                yield return wait;
            }
        }

        public void LevelLoaded(GameLocationData nextLocation)
        {
            // Assigned first so the location property returns the new data rather than the cached
            // old location.
            _location = nextLocation;
            if (location.audioBanks == null || location.audioBanks.Contains(""))
            {
                WSDebug.LogWarning("Empty audio bank names in level data " + location.name);
            }
            // A null bank list becomes empty, and null or empty names are dropped, so the loader
            // receives only real bank names.
            _bankLoader.Banks = (location.audioBanks ?? Enumerable.Empty<string>()).Where(bank => !String.IsNullOrEmpty(bank)).ToList();
            _bankLoader.Load();

            string ambientEventName = nextLocation.ambientTrack;
            GameObject root = null;
            Rigidbody rb = null;
            
            // The main menu uses the main camera; other levels use the game camera, falling back
            // to the main camera if none is found.
            if (nextLocation.name == "MainMenu")
            {
                root =  Camera.main.gameObject;
            }
            else
            {
                var camera = FindObjectOfType<GameCameraBase>();
                if (camera)
                {
                    root = camera.gameObject;
                }
            }
            
            if (root == null)
            {
                root = Camera.main.gameObject;
            }

            rb = root.GetComponent<Rigidbody>();
            // Moves the persistent music instance onto this level's camera object.
            RuntimeManager.AttachInstanceToGameObject(musicEvent, root.transform, rb);
            
            //Ambient
            if (!String.IsNullOrEmpty(ambientEventName))
            {
                // With an empty ambient track, no ambience starts and the weather parameters are
                // not applied here.
                ambientEvent = RuntimeManager.CreateInstance(ambientEventName);
                RuntimeManager.AttachInstanceToGameObject(ambientEvent, root.transform, rb);
                ambientEvent.start();
                // Only one weather routine may run at a time, so an earlier one is stopped before
                // the new one starts.
                if (weatherWaitRoutine != null)
                {
                    StopCoroutine(weatherWaitRoutine);
                }
                weatherWaitRoutine = StartCoroutine(WaitForWeatherLoad());
            }
            
            //Level audio snapshot
            string snapshotPath = nextLocation.audioSnapshot;
            if (snapshotPath != "")
            {
                // The path is checked before an instance is created; if it is missing, the level
                // runs without a snapshot and only a warning is logged.
                if (RuntimeManager.StudioSystem.getEvent(snapshotPath, out var _snapEvent) != FMOD.RESULT.OK ||
                    !_snapEvent.isValid())
                {
                    WSDebug.LogWarning("Snapshot for level missing: " + location.name);
                }
                else
                {
                    _snapShot = RuntimeManager.CreateInstance(snapshotPath);
                    _snapShot.start();
                }
            }

            _location = nextLocation;
            avatar = Avatar.player0;
            // Each level starts with a new, empty emitter list.
            levelEmitters =new List<EmitterLocation>();
            loadCompleted = true;
            // Applies the time of day at once rather than waiting up to 60 seconds for
            // TimeOfDayUpdater, and switches music to the location's index.
            RuntimeManager.StudioSystem.setParameterByName(timeOfDayParameterName, GetTimeOfDayPhase());
            RuntimeManager.StudioSystem.setParameterByName(musicIndexParameterName, nextLocation.musicIndex);

        }

        /// <summary>
        /// Polls at the end of each frame until a weather is set, then applies each key/value pair
        /// once as a global parameter.
        /// </summary>
        IEnumerator WaitForWeatherLoad()
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (!_worldInfo.currentWeather)
            {
                yield return wait;
            }

            foreach (StringInt weatherParam in _worldInfo.currentWeather.weatherParameters)
            {
                RuntimeManager.StudioSystem.setParameterByName(weatherParam.key, weatherParam.value);                    
            }
            weatherWaitRoutine = null;
        }

        public void LevelExit(GameLocationData nextLocation)
        {
            if (levelEmitters != null)
            {
                levelEmitters.Clear();
            }
	        // ALLOWFADEOUT lets the snapshot and ambience fade out; the released instances are
	        // freed once they have stopped.
	        _snapShot.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
	        _snapShot.release();
	        ambientEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
	        ambientEvent.release();
	        loadCompleted = false;
	        // Sounds recorded by PlaySound are cut at once rather than faded.
	        foreach (var evnt in _audioEvents)
	        {
		        evnt.fmodEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
		        evnt.fmodEvent.release();
	        }

	        _bankLoader.Unload();
            // Recreates the music instance only if it is no longer valid; otherwise the current
            // music keeps playing through the change.
            SetupMusicEvent();
	        if (musicEvent.isValid())
	        {
		        // If the current index differs from the next location's, the index drops to 0
		        // until LevelLoaded sets the new one. Example: index 2 with a next index of 3 sets
		        // 0; index 3 with a next index of 3 leaves the music untouched.
		        if (RuntimeManager.StudioSystem.getParameterByName(musicIndexParameterName, out float val) == FMOD.RESULT.OK)
		        {
			        if (Mathf.RoundToInt(val) != nextLocation.musicIndex)
			        {
				        RuntimeManager.StudioSystem.setParameterByName(musicIndexParameterName, 0);
			        }
		        }
	        }
        }

        /// <summary>
        /// Every failure path returns a default EventInstance, which reports not valid, so callers
        /// must check isValid before using the result.
        /// </summary>
        public EventInstance PlaySound(string sound, GameObject sender, bool distanceCull = false)
        {
	        if (!sender)
	        {
		        Debug.LogWarning("Trying to play sound with no sender object");
		        return new EventInstance();
	        }

	        if (!avatar)
	        {
		        avatar = Avatar.player0;
	        }
	        
	        if (!avatar)
	        {
		        Debug.LogWarning("Trying to play sound with no avatar object");
		        return new EventInstance();
	        }

	        // The 20-unit cutoff is fixed here; a sender 25 units from the avatar plays nothing
	        // when culling is on.
	        if (distanceCull && Vector3.Distance(sender.transform.position, avatar.transform.position) > 20)
	        {
		        return new EventInstance();
	        }
	        
	        var result = RuntimeManager.StudioSystem.getEvent(sound, out var _evnt);
	        if (result != FMOD.RESULT.OK || !_evnt.isValid())
	        {
		        if (!erroredEvents.Contains(sound))
		        {
			        WSDebug.LogWarning("Couldn't find FMOD event: " + sound, sender);
			        erroredEvents.Add(sound);
		        }
		        return new EventInstance();
	        }
	        
	        var inst = RuntimeManager.CreateInstance(sound);
	        // Attaching to the sender makes the sound follow that object as it moves.
	        RuntimeManager.AttachInstanceToGameObject(inst, sender.transform, sender.GetComponent<Rigidbody>());
	        inst.start();
	        // Release right after start lets FMOD free the instance when it ends, while the
	        // returned handle stays usable until then.
	        inst.release();
	        // Recorded with its owner so StopAudioFor and LevelExit can stop it.
	        _audioEvents.Add(new AudioEvent(inst, sender));

	        return inst;
        }

        /// <summary>
        /// A one-shot that returns nothing; the avatar matters only when culling is on, and nothing
        /// is recorded, so StopAudioFor cannot reach it.
        /// </summary>
        public void PlaySound(string sound, Vector3 position, bool distanceCull = false)
        {
	        if (distanceCull && !avatar)
	        {
		        avatar = Avatar.player0;
	        }
	        if (distanceCull && (!avatar || Vector3.Distance(position, avatar.transform.position) > 20))
	        {
		        return;
	        }
	        var result = RuntimeManager.StudioSystem.getEvent(sound, out var _evnt);
	        if (result != FMOD.RESULT.OK || !_evnt.isValid())
	        {
		        if (erroredEvents.Contains(sound))
		        {
			        return;
		        }
		        WSDebug.LogWarning("Couldn't find FMOD event: " + sound, null);
		        erroredEvents.Add(sound);
		        return;
	        }
	        
	        RuntimeManager.PlayOneShot(sound, position);
        }

        /// <summary>
        /// A null list means Awake never got past its duplicate check. The ToList copy lets entries
        /// be removed while the loop runs.
        /// </summary>
        public void StopAudioFor(GameObject owner)
        {
	        if (_audioEvents == null)
	        {
		        return;
	        }
	        foreach (var evntObj in _audioEvents.Where(e => e.owner == owner).ToList())
	        {
		        evntObj.fmodEvent.stop(STOP_MODE.IMMEDIATE);
		        evntObj.fmodEvent.release();
		        _audioEvents.Remove(evntObj);
	        }
        }

        /// <summary>
        /// A negative material index plays nothing. PlayerRun and any type not listed use
        /// playerFootstepRun, and the material index is passed as the one-shot's parameter value.
        /// </summary>
        public void PlayFootstep(int materialIndex, Vector3 position, FootStepType type)
        {
	        if (materialIndex < 0)
	        {
		        return;
	        }

	        string path = playerFootstepRun;

	        switch (type)
	        {
		        case FootStepType.PlayerSprint:
			        path = playerFootstepSprint;
			        break;
		        
		        case FootStepType.VillagerWalk:
			        path = villagerFootstepWalk;
			        break;
		        
		        case FootStepType.VillagerRun:
			        path = villagerFootstepRun;
			        break;
	        }

	        RuntimeManager.PlayOneShot(path, footstepMaterialParameterName, materialIndex, position);
        }

        /// <summary>
        /// Losing focus creates and starts the snapshot; regaining focus stops and releases it if
        /// it is valid. With no snapshot path set, nothing happens.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
	        if (!String.IsNullOrEmpty(loseFocusSnapshot) && !hasFocus)
	        {
		        focusSnapShot = RuntimeManager.CreateInstance(loseFocusSnapshot);
		        focusSnapShot.start();
	        }
	        else if(!String.IsNullOrEmpty(loseFocusSnapshot) && focusSnapShot.isValid())
	        {
		        focusSnapShot.stop(STOP_MODE.IMMEDIATE);
		        focusSnapShot.release();
	        }
        }

        /// <summary>
        /// The path is turned into a GUID and the instance is placed at a fixed point. It is
        /// neither released nor recorded, so the caller owns its stop and release.
        /// </summary>
        public EventInstance PlayAudioAtLocation(string audio, Vector3 position)
        {
	        EventInstance audioEvent = RuntimeManager.CreateInstance(RuntimeManager.PathToGUID(audio));
	        audioEvent.set3DAttributes(position.To3DAttributes());
	        audioEvent.start();
	        return audioEvent;

        }

        /// <summary>
        /// Invalid handles, such as the defaults returned by PlaySound, count as not playing, and
        /// so do the starting and stopping states.
        /// </summary>
        public bool IsPlaying(EventInstance audioEvent)
        {
	        if (audioEvent.isValid())
	        {
		        audioEvent.getPlaybackState(out PLAYBACK_STATE state);
		        return state == PLAYBACK_STATE.PLAYING;
	        }
	        return false;
        }

        /// <summary>
        /// Filled by LoadVolumes.
        /// </summary>
        FMOD.Studio.VCA masterVCA;
        FMOD.Studio.VCA soundVCA;
        FMOD.Studio.VCA musicVCA;

        /// <summary>
        /// Values are parsed with the invariant culture, so "0.5" reads the same in every locale;
        /// the string "null" leaves that VCA as it is, and any other non-number makes Single.Parse
        /// throw.
        /// </summary>
        public void LoadVolumes()
        {
	        masterVCA = RuntimeManager.GetVCA("vca:/Master");
	        soundVCA = RuntimeManager.GetVCA("vca:/SFX");
	        musicVCA= RuntimeManager.GetVCA("vca:/Music");

	        string volStr;
	        volStr = gameSettings.Get("volume_master");
	        if (volStr != "null")
	        {
		        masterVCA.setVolume(Single.Parse(volStr, CultureInfo.InvariantCulture));
	        }

	        volStr = gameSettings.Get("volume_sound");
	        if (volStr != "null")
	        {
		        soundVCA.setVolume(Single.Parse(volStr, CultureInfo.InvariantCulture));
	        }
	        
	        volStr = gameSettings.Get("volume_music");
	        if (volStr != "null")
	        {
		        musicVCA.setVolume(Single.Parse(volStr, CultureInfo.InvariantCulture));
	        }
        }
    }
}
