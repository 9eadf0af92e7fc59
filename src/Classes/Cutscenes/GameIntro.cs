/*
 * Runs the opening cutscene when the quest and settings show a new game, or restores the
 * after-intro weather once the morning chat is done. PlayIntro waits for world time to load and
 * sets the evening scene. It places the avatar with HUD, camera follow and navigation taken over,
 * plays a lightning flash and then waits. Finally it restores control, saves and clears the active
 * flag. Init also grants the fisher setting once enough game days have passed since fishing was
 * unlocked.
 */
using System.Collections;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.Quests;
using Dallalor.UICore;
using Dallalor.World;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Dallalor.Cutscenes
{
    public class GameIntro : MonoBehaviour
    {
        #region Variables

        [SerializeField] private SettingsList instanceSettings;
        [FormerlySerializedAs("playerWalkToTransform")] [SerializeField] private Transform playerStartLocation;
        [SerializeField] private int startHour = 20;
        [SerializeField] private Image blackFadeImage;

        [SerializeField] private float lightningFlashDuration = 0;
        [SerializeField] private Image lightningFlashImage;
        [SerializeField] private AnimationCurve lightningFlashAnimation;

        [SerializeField] private float introAnimationLength = 4;

        [SerializeField] private GameObject train;
        
        [HideInInspector] public bool active;

        [SerializeField] private WorldInfo _worldInfo;
        [SerializeField] private WorldTime _worldTime;
        [SerializeField] private WeatherData introWeather;
        [SerializeField] private WeatherData sunnyDayAfter;
        [SerializeField] private Quest introQuest;
        
        [Header("Audio")]
        [SerializeField][FMODUnity.EventRef] private string lightningFlashAudioEvent;
        
        #endregion
        
        /// <summary>
        /// Only one branch runs. The sunny-day branch returns early and so skips the fishing check
        /// below. The intro branch sets active, which stays true until PlayIntro finishes.
        /// </summary>
        public void Init()
        {
            if (instanceSettings.Get("intro_morning_chat_done") == "true"
                && introQuest.stage == 2)
            {
                _worldInfo.currentWeather = sunnyDayAfter;
                FindObjectOfType<Weather>().SetWeather(sunnyDayAfter, true);
                FindObjectOfType<Weather>().SetLighting(7);
                return;
            }
            else if (introQuest.stage == 0 && instanceSettings.Get("visited_izakaya") == "null")
            {
                active = true;
                StartCoroutine(PlayIntro());
            }
            else
            {
                lightningFlashImage.gameObject.SetActive(false);
            }

            // The stored value is a game day number. If it is "3", fisher_unlocked is set from
            // playtime day 4 onward. A value that is not an integer makes int.Parse throw.
            string unlockedFishing = instanceSettings.Get("unlocked_fishing");
            if (unlockedFishing != "null")
            {
                if (_worldTime.GetPlaytimeGameDays() >= int.Parse(unlockedFishing) + 1)
                {
                    instanceSettings.Set("fisher_unlocked", "true");
                }
            }
        }
        
        IEnumerator PlayIntro()
        {
            var wait = new WaitForEndOfFrame();
            // Time and weather are only set after WorldTime reports loaded, because setting them
            // earlier could be overwritten.
            while (_worldTime.loaded == false)
            {
                yield return wait;
            }
            _worldTime.SetTime(startHour);
            // With the default startHour of 20, the intro starts at 20:30.
            _worldTime.SkipMinutes(30);
            _worldInfo.currentWeather = introWeather;
            FindObjectOfType<Weather>().SetWeather(introWeather, true);
            FindObjectOfType<Weather>().SetLighting(startHour);
            
            var lights = FindObjectsOfType<LightOnOff>();

            foreach (var l in lights)
            {
                l.On();
            }

            FindObjectOfType<GameCameraFollow>().followTransform = playerStartLocation;
            
            blackFadeImage.gameObject.SetActive(true);
            blackFadeImage.color = Color.black;
            
            Dallalor.Player.Avatar avatar = Dallalor.Player.Avatar.player0;
            NavMeshAgent avatarNavMesh = avatar.GetComponent<NavMeshAgent>();

            FindObjectOfType<GameHUD>().SetActive(false, true);
            avatar.animator.Play("Idle");
            
            avatar.transform.rotation = playerStartLocation.rotation;
            avatar.transform.position = playerStartLocation.position;

            // The agent is disabled so it cannot move the avatar away from the placed start
            // position during the cutscene. It is turned back on at the end.
            avatarNavMesh.enabled = false;
            
            var loadingScreen = FindObjectOfType<UI_LoadingScreen>();
            if (loadingScreen)
            {
                // The loop checks loadingScreen again on each pass because the object can be
                // destroyed while the coroutine waits.
                while (loadingScreen && loadingScreen.transitioning)
                {
                    yield return wait;
                }
            }

            // This checks whether the flash Image component is enabled, not whether its object is
            // active; the object is only activated on the next line.
            if (lightningFlashImage.enabled && !string.IsNullOrEmpty(lightningFlashAudioEvent))
            {
                Globals.audioManager.PlaySound(lightningFlashAudioEvent, avatar.transform.position, false);
            }
            
            lightningFlashImage.gameObject.SetActive(true);
            Color flashColor = lightningFlashImage.color = Color.white;
            blackFadeImage.gameObject.SetActive(false);

            // Alpha follows the curve over normalized time t divided by duration. With the default
            // duration of 0 the loop never runs and the flash is hidden at once.
            float t = 0;
            while (t < lightningFlashDuration)
            {
                flashColor.a = lightningFlashAnimation.Evaluate(t / lightningFlashDuration);
                lightningFlashImage.color = flashColor;
                
                t += Time.deltaTime;
                yield return wait;
            }
            lightningFlashImage.color = new Color(1,1,1,0);
            lightningFlashImage.gameObject.SetActive(false);

            // The camera stays on the start location for this many seconds before following the
            // avatar again.
            yield return new WaitForSeconds(introAnimationLength);

            FindObjectOfType<GameCameraFollow>().followTransform = avatar.transform;
            avatar.GetComponent<NavMeshAgent>().enabled = true;

            instanceSettings.Set("intro_cutscene_played", "true");
            // The flag is saved right away so a later load does not replay the intro.
            Globals.saveManager.SaveAndCompress(instanceSettings);

            FindObjectOfType<GameHUD>().SetActive(true, true);
            active = false;
        }
    }
}
