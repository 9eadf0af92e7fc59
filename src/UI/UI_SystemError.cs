using Dallalor.Core;
using TMPro;
using UnityEngine;

namespace Dallalor.UI
{
    public class UI_SystemError : MonoBehaviour
    {

        [SerializeField] private TextMeshProUGUI uiErrorMessage;

        private void Awake()
        {
            //If an error occurs during the awake function of the first built in scene, nothing in the template scenes has
            //the chance to awake properly, so this object will be instantiated during the awake function of the first built in scene
            //instead of as a prefab in the scene
            DontDestroyOnLoad(gameObject);
            // Requires a GameManager in the scene; marks loading as failed.
            FindObjectOfType<GameManager>().loadingFailed = true;
        }

        public void QuitApplication()
        {
            Application.Quit();
        }

        public void SetError(string errorMessage)
        {
            // Messages build up, one per line.
            uiErrorMessage.text += $"\n{errorMessage}";
        }
    }
}
