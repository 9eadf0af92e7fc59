using System.Collections;
using TMPro;
using UnityEngine;

namespace Dallalor.UI
{
    /// <summary>
    /// A single-use popup: it scales in, stays for two seconds, then destroys its own GameObject.
    /// </summary>
    public class Message:MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI text;

        [SerializeField]
        private GameObject panel;

        [SerializeField]
        private AnimationCurve appearCurve;

        [Header("Audio")][SerializeField][FMODUnity.EventRef]
        private string showMessageAudio;

        /// <summary>
        /// Show a simple message to the user. This populates the UI and then
        /// begins the appear coroutine animation
        /// </summary>
        /// <param name="message"></param>
        public void Show(string message)
        {
            text.text=message;
            StartCoroutine(ShowAnim());
            // The sound is optional; an empty event reference plays nothing.
            if(!string.IsNullOrEmpty(showMessageAudio))
            {
                Core.Globals.audioManager.PlaySound(showMessageAudio,base.transform.position);
            }
        }

        /// <summary>
        /// Animate this message onscreen and keep it there for two seconds before dismissing it
        /// </summary>
        /// <returns></returns>
        private IEnumerator ShowAnim()
        {
            float t=0f;
            while(t<1f)
            {
                panel.transform.localScale=new Vector3(appearCurve.Evaluate(t),appearCurve.Evaluate(t),appearCurve.Evaluate(t));
                // Time runs at double speed, so the scale-in takes 0.5 s; t reaches 1 after 0.5 s.
                t+=Time.deltaTime*2f;
                yield return new WaitForEndOfFrame();
            }
            // The last curve sample can fall short of 1, so the scale is set exactly.
            panel.transform.localScale=new Vector3(1f,1f,1f);
            yield return new WaitForSeconds(2f);
            Destroy(base.gameObject);
        }
    }
}
