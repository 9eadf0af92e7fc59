// Stand-in for the FMOD Studio API (not FMOD): results, vectors, GUIDs and event, bus and VCA handles that keep their values; nothing is played.
using System.Collections.Generic;

namespace FMOD
{
    /// <summary>
    /// Only three result codes exist here; the FMOD API has many more.
    /// </summary>
    public enum RESULT { OK, ERR_INVALID_HANDLE, ERR_EVENT_NOTFOUND }

    public struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }

    public struct ATTRIBUTES_3D
    {
        public VECTOR position;
        public VECTOR forward;
        public VECTOR up;
    }

    public struct GUID
    {
        public int Data1;
        public int Data2;
        public int Data3;
        public int Data4;
    }
}

namespace FMOD.Studio
{
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    /// <summary>
    /// Only two states exist here: start() goes straight to PLAYING and stop() straight to STOPPED,
    /// where FMOD also passes through STARTING and STOPPING.
    /// </summary>
    public enum PLAYBACK_STATE { PLAYING, STOPPED }

    internal class EventState
    {
        public string path;
        public PLAYBACK_STATE state = PLAYBACK_STATE.STOPPED;
        public bool released;
        public ATTRIBUTES_3D attributes;
        public UnityEngine.Transform attachedTo;
        public readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
    }

    public struct EventInstance
    {
        internal EventState handle;

        public bool isValid() => handle != null && !(handle.released && handle.state == PLAYBACK_STATE.STOPPED);

        public RESULT start()
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            handle.state = PLAYBACK_STATE.PLAYING;
            return RESULT.OK;
        }

        /// <summary>
        /// The mode is ignored, so ALLOWFADEOUT stops at once here, while FMOD lets the event fade
        /// out.
        /// </summary>
        public RESULT stop(STOP_MODE mode)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            handle.state = PLAYBACK_STATE.STOPPED;
            return RESULT.OK;
        }

        public RESULT release()
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            handle.released = true;
            return RESULT.OK;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            state = isValid() ? handle.state : PLAYBACK_STATE.STOPPED;
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            handle.parameters[name] = value;
            return RESULT.OK;
        }

        public RESULT getParameterByName(string name, out float value)
        {
            value = 0f;
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            return handle.parameters.TryGetValue(name, out value) ? RESULT.OK : RESULT.ERR_EVENT_NOTFOUND;
        }

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            handle.attributes = attributes;
            return RESULT.OK;
        }

        public RESULT getDescription(out EventDescription description)
        {
            description = new EventDescription { path = handle?.path };
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }

    public struct EventDescription
    {
        internal string path;

        public bool isValid() => !string.IsNullOrEmpty(path);

        public RESULT getPath(out string path)
        {
            path = this.path;
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }

    internal class MixerState
    {
        public float volume = 1f;
        public bool paused;
    }

    public struct Bus
    {
        internal MixerState handle;

        public RESULT setVolume(float volume)
        {
            if (handle == null) return RESULT.ERR_INVALID_HANDLE;
            handle.volume = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume)
        {
            volume = handle?.volume ?? 0f;
            return handle == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        public RESULT setPaused(bool paused)
        {
            if (handle == null) return RESULT.ERR_INVALID_HANDLE;
            handle.paused = paused;
            return RESULT.OK;
        }

        public RESULT getPaused(out bool paused)
        {
            paused = handle?.paused ?? false;
            return handle == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }
    }

    public struct VCA
    {
        internal MixerState handle;

        public RESULT setVolume(float volume)
        {
            if (handle == null) return RESULT.ERR_INVALID_HANDLE;
            handle.volume = volume;
            return RESULT.OK;
        }

        /// <summary>
        /// finalvolume only repeats the set volume here.
        /// </summary>
        public RESULT getVolume(out float volume, out float finalvolume)
        {
            volume = finalvolume = handle?.volume ?? 0f;
            return handle == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }
    }

    public class StudioSystem
    {
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            parameters[name] = value;
            return RESULT.OK;
        }

        public RESULT getParameterByName(string name, out float value)
        {
            return parameters.TryGetValue(name, out value) ? RESULT.OK : RESULT.ERR_EVENT_NOTFOUND;
        }

        /// <summary>
        /// Any non-empty path gives a valid description here, while FMOD returns ERR_EVENT_NOTFOUND
        /// for a path that is not in the loaded banks.
        /// </summary>
        public RESULT getEvent(string path, out EventDescription description)
        {
            description = new EventDescription { path = path };
            return description.isValid() ? RESULT.OK : RESULT.ERR_EVENT_NOTFOUND;
        }
    }
}
