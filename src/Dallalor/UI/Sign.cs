/*
 * Shows a sign's text panel when it is interacted with. Start fills the text from a localization
 * key unless the text is set through code, hides the panel, and disables the collider while the
 * unlock check fails. Interact records the avatar from the InputReceiver and shows the panel with
 * its appear animation. ButtonPress hides the panel and ends that avatar's interaction with the
 * sign, so Interact must run before ButtonPress.
 */
using Dallalor.Player;
using TMPro;
using UnityEngine;
using Dallalor.UICore;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.UI
{
    public class Sign:MonoBehaviour
    {
        [SerializeField]
        private GameObject uiObject;

        [SerializeField]
        private TextMeshProUGUI text;

        private Avatar avatar;

        private AppearAnimation anim;

        [Tooltip("If the text on this sign is set through code enable Set Through Code")][SerializeField]
        private bool setThroughCode;

        [SerializeField]
        private SettingsList instanceSettings;

        [SerializeField]
        private SettingCheck unlockedSetting;

        public string locString="";

        /// <summary>
        /// Set the translated text, hide the UI, get the appear animation and disable interaction until unlocked
        /// </summary>
        private void Start()
        {
            if(!setThroughCode)
            {
                text.text=Loc.Translate(locString);
            }
            uiObject.SetActive(value:false);
            anim=GetComponent<AppearAnimation>();
            // An empty setting name counts as always unlocked; once disabled here, the collider is
            // never re-enabled by this class.
            if(unlockedSetting.setting!=""&&!instanceSettings.Check(unlockedSetting))
            {
                GetComponent<Collider>().enabled=false;
            }
        }

        public void Interact()
        {
            avatar=GetComponent<InputReceiver>().avatar;
            uiObject.SetActive(value:true);
            if(anim!=null)
            {
                anim.Show();
            }
        }

        public void ButtonPress()
        {
            uiObject.SetActive(value:false);
            avatar.StopInteraction(base.gameObject);
        }

        public void SetText(string text)
        {
            this.text.text=text;
        }
    }
}
