/*
 * Pairs an action icon with a translated description for one action. Refresh passes actionID to
 * the icon only when the icon has no ID of its own, and it uses the custom description key instead
 * of the action name when one is set.
 */
using System;
using UnityEngine;
using TMPro;
using Dallalor.Core;
using Dallalor.UICore;

namespace Dallalor.UI
{
    public class UI_ButtonPrompt : MonoBehaviour
    {
        [SerializeField] private UI_ActionIcon _actionIcon;
        
        public string actionID;

        [Tooltip("By default we get the name of the action from the translation we use for Rewired rebinding. This loc id is for anything else we want to write")]
        [SerializeField] private string customDescriptionLocID;
        [SerializeField] private TextMeshProUGUI _descriptionText;

        private void Start()
        {
            // In case the prefab is set up weird
            if(actionID == "")
            {
                // An empty actionID leaves the prompt untouched. Code that creates prompts, such
                // as the filler, sets the ID afterwards and calls Refresh itself.
                return;
            }

            Refresh();
        }

        public void Refresh()
        {
            if(_actionIcon && _actionIcon.actionID == "")
            {
                _actionIcon.actionID = actionID;
                _actionIcon.Refresh();
            }

            if(_descriptionText)
            {
                // With no custom key, spaces become underscores, so an action "Open Map" is looked
                // up as "Open_Map".
                _descriptionText.text = string.IsNullOrEmpty(customDescriptionLocID) ? Loc.Translate(actionID.Replace(" ", "_")) : Loc.Translate(customDescriptionLocID);
            }
        }
    }
}
