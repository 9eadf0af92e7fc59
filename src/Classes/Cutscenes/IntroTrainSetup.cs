/*
 * Sets up the train cutscene scene. It tells the audio manager about the level and loads the saved
 * player customization. After that it shows the scene for ten seconds and then loads the town
 * scene asynchronously. While the scene runs, Update pushes the public blink and look values into
 * the head material each frame, so anything that changes those fields changes the avatar's face.
 */
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.UICore;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dallalor.Cutscenes
{
    public class IntroTrainSetup : MonoBehaviour
    {
        #region Variables
        
        [SerializeField] private PlayerCustomization _playerCustomization;
        [SerializeField] private SaveObject customizationSave;
        [SerializeField] private bool dontLoadCustomization; // for debugging
        
        [SerializeField] private GameLocationData townData;
        [SerializeField] private GameLocationData cutsceneLevelData;

        [Header("Avatar")]
        [SerializeField] private Material headMaterial;
        
        public float blinkAmount;
        public Vector2 lookAngle;
        
        #endregion

        private void Awake()
        {
            StartCoroutine(SetupCutscene());
        }

        System.Collections.IEnumerator SetupCutscene()
        {
            Globals.audioManager.LevelLoaded(cutsceneLevelData);
            
            Shader.SetGlobalFloat("_GlobalFresnelMultiplier", 0.2f);
            
            var wait = new WaitForEndOfFrame();

            // When loading is skipped, none of the later steps run, and the scene stays loaded
            // with no move to the town.
            if (dontLoadCustomization == false)
            {
                customizationSave.Load();
                
                while (customizationSave.loaded == false)
                {
                    yield return wait;
                }
                yield return new WaitForSeconds(0.5f);
                
                _playerCustomization.Init();
                
                var loadingScreen = FindObjectOfType<UI_LoadingScreen>();
                if (loadingScreen)
                {
                    loadingScreen.Transition(true, false);
                    loadingScreen.StopSnapshot();
                }

                // After the loading screen transition, the cutscene plays for a fixed ten seconds.
                // The loading screen is then reset and shown again before the town scene starts
                // loading.
                yield return new WaitForSeconds(10);
                
                if (loadingScreen)
                {
                    loadingScreen.Reset();
                    loadingScreen.gameObject.SetActive(true);
                }
                
                Globals.audioManager.LevelExit(townData);

                // The town data asset's name is used as the scene name, so the two must match.
                SceneManager.LoadSceneAsync(townData.name);
            }
        }

        /// <summary>
        /// Writes the fields every frame without checking for change, so the material always shows
        /// their current values.
        /// </summary>
        private void Update()
        {
            headMaterial.SetFloat("_Blinking", blinkAmount);
            headMaterial.SetVector("_LookAngle", lookAngle);
        }
    }
}
