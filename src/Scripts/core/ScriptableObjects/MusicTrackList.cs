/*
 * Holds four FMOD event references, one per time of day, in an asset created from the editor's
 * create-asset menu.
 */
using UnityEngine;

namespace Dallalor.Core
{
    [CreateAssetMenu(fileName = "MusicTrackList", menuName = "Lansanor/Audio/Music Track List", order = 0)]
    public class MusicTrackList : ScriptableObject
    {
        [FMODUnity.EventRef]
        public string morningTrack;
        [FMODUnity.EventRef]
        public string dayTrack;
        [FMODUnity.EventRef]
        public string eveningTrack;
        [FMODUnity.EventRef]
        public string nightTrack;
    }
}
