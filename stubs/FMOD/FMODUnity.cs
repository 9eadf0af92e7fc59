// Stand-in for FMOD for Unity (not FMOD): RuntimeManager, emitters, bank loader and attributes; events are kept, nothing is played.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    [AttributeUsage(AttributeTargets.Field)]
    public class EventRefAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class BankRefAttribute : Attribute { }

    public static class RuntimeUtils
    {
        public static VECTOR ToFMODVector(this Vector3 vec) => new VECTOR { x = vec.x, y = vec.y, z = vec.z };

        public static ATTRIBUTES_3D To3DAttributes(this Vector3 pos) =>
            new ATTRIBUTES_3D { position = pos.ToFMODVector(), forward = Vector3.forward.ToFMODVector(), up = Vector3.up.ToFMODVector() };
    }

    public static class RuntimeManager
    {
        public static StudioSystem StudioSystem { get; } = new StudioSystem();

        public static readonly List<EventInstance> Instances = new List<EventInstance>();

        private static readonly Dictionary<string, MixerState> buses = new Dictionary<string, MixerState>();
        private static readonly Dictionary<string, MixerState> vcas = new Dictionary<string, MixerState>();
        private static readonly Dictionary<GUID, string> guidPaths = new Dictionary<GUID, string>();
        private static readonly HashSet<string> banks = new HashSet<string>();

        static RuntimeManager() => Host.resetHooks.Add(() => { Instances.Clear(); buses.Clear(); vcas.Clear(); banks.Clear(); });

        /// <summary>
        /// Any path, even null, gives an instance here, while FMOD for Unity throws for an event
        /// that is not in the loaded banks.
        /// </summary>
        public static EventInstance CreateInstance(string path)
        {
            var instance = new EventInstance { handle = new EventState { path = path } };
            Instances.RemoveAll(i => !i.isValid());
            Instances.Add(instance);
            return instance;
        }

        public static EventInstance CreateInstance(GUID guid) => CreateInstance(guidPaths.TryGetValue(guid, out var path) ? path : null);

        /// <summary>
        /// Any path is accepted and the GUID is made from a hash of the path string, whereas FMOD
        /// for Unity looks the path up in the loaded banks.
        /// </summary>
        public static GUID PathToGUID(string path)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(path ?? ""));
            var guid = new GUID { Data1 = BitConverter.ToInt32(hash, 0), Data2 = BitConverter.ToInt32(hash, 4), Data3 = BitConverter.ToInt32(hash, 8), Data4 = BitConverter.ToInt32(hash, 12) };
            guidPaths[guid] = path;
            return guid;
        }

        public static void PlayOneShot(string path, Vector3 position = default)
        {
            var instance = CreateInstance(path);
            instance.set3DAttributes(position.To3DAttributes());
            instance.start();
            instance.release();
        }

        public static void PlayOneShot(string path, string parameterName, float parameterValue, Vector3 position = default)
        {
            var instance = CreateInstance(path);
            instance.setParameterByName(parameterName, parameterValue);
            instance.set3DAttributes(position.To3DAttributes());
            instance.start();
            instance.release();
        }

        /// <summary>
        /// The rigidbody is ignored and the position is set only once, while FMOD for Unity keeps
        /// updating an attached instance from its transform.
        /// </summary>
        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform, Rigidbody rigidBody)
        {
            if (!instance.isValid()) return;
            instance.handle.attachedTo = transform;
            instance.set3DAttributes(transform.position.To3DAttributes());
        }

        /// <summary>
        /// Any path makes a new bus here, while FMOD for Unity throws for a bus it cannot find.
        /// </summary>
        public static Bus GetBus(string path) => new Bus { handle = Mixer(buses, path) };

        public static VCA GetVCA(string path) => new VCA { handle = Mixer(vcas, path) };

        public static void PauseAllEvents(bool paused) => GetBus("bus:/").setPaused(paused);

        public static bool HasBankLoaded(string name) => banks.Contains(name);

        internal static void LoadBank(string name) => banks.Add(name);

        internal static void UnloadBank(string name) => banks.Remove(name);

        private static MixerState Mixer(Dictionary<string, MixerState> mixers, string path)
        {
            if (!mixers.TryGetValue(path, out var state)) mixers[path] = state = new MixerState();
            return state;
        }
    }

    /// <summary>
    /// Plays only when Play is called and ignores MaxDistance, unlike FMOD for Unity's emitter,
    /// which also has play and stop triggers.
    /// </summary>
    public class StudioEventEmitter : MonoBehaviour
    {
        [EventRef] public string Event;
        public float MaxDistance = 20f;

        private EventInstance instance;

        public void Play()
        {
            if (string.IsNullOrEmpty(Event)) return;
            if (!instance.isValid()) instance = RuntimeManager.CreateInstance(Event);
            RuntimeManager.AttachInstanceToGameObject(instance, transform, null);
            instance.start();
        }

        public void Stop()
        {
            instance.stop(STOP_MODE.ALLOWFADEOUT);
            instance.release();
        }

        public bool IsPlaying()
        {
            instance.getPlaybackState(out PLAYBACK_STATE state);
            return instance.isValid() && state == PLAYBACK_STATE.PLAYING;
        }
    }

    public class StudioBankLoader : MonoBehaviour
    {
        [BankRef] public List<string> Banks = new List<string>();

        public void Load()
        {
            foreach (string bank in Banks) RuntimeManager.LoadBank(bank);
        }

        public void Unload()
        {
            foreach (string bank in Banks) RuntimeManager.UnloadBank(bank);
        }
    }
}
