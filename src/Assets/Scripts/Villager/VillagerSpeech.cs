/*
 * Plays a short vowel sound from the speaker object for each character passed in, finding the
 * AudioManager once on first use and reusing it after that.
 */
using UnityEngine;
using FMODUnity;
using Dallalor.Core;

namespace Dallalor.Character
{
    public class VillagerSpeech : MonoBehaviour
    {
        [EventRef] [SerializeField] private string soundI;
        [EventRef] [SerializeField] private string soundEh;
        [EventRef] [SerializeField] private string soundOh;
        [EventRef] [SerializeField] private string soundAh;

        private AudioManager audioManager;

        public GameObject speaker;
        
        public void StartAudio(char character)
        {
            if (audioManager == null)
            {
                audioManager = FindObjectOfType<AudioManager>();
            }
            string sound = "";

            // Matching ignores case. The letter u shares the oh sound, and any other character,
            // including consonants and spaces, stays silent.
            switch (char.ToLowerInvariant(character))
            {
                case 'i':
                    sound = soundI;
                    break;
                case 'o':
                    sound = soundOh;
                    break;
                case 'a':
                    sound = soundAh;
                    break;
                case 'e':
                    sound = soundEh;
                    break;
                case 'u':
                    sound = soundOh;
                    break;
            }
            // An empty result, from an unmapped character or an unassigned event, skips playback.
            if (sound != "")
            {
                audioManager.PlaySound(sound, speaker, true);
            }
        }
    }
}
