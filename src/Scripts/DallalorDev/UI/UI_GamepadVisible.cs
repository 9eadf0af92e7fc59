/*
 * Shows or hides a list of objects by input mode. Start applies the two flags, InputChanged
 * applies them again and fires the event for the new mode, and SetVisible forces a state
 * regardless of the flags. UIInputBinding pairs a button with a localisation key, as used by
 * UI_InteractPromptList.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Core;
using UnityEngine.Events;

namespace Dallalor.UI
{
    [Serializable]
    public class UIInputBinding
    {
        public InputButton btn;
        public string locString;
    }

    public class UI_GamepadVisible : MonoBehaviour
    {
        public bool visibleOnGamepad;

        public bool visibleOnKBM;

        [SerializeField] private UnityEvent triggerOnGamePadSwitch;
        [SerializeField] private UnityEvent triggerOnKBMPadSwitch;

        public bool shouldBeVisible
        {
            get
            {
                // For example, with visibleOnGamepad true and visibleOnKBM false, this is true
                // only while gamePadMode is on.
                return (visibleOnGamepad && Globals.gamePadMode) || (visibleOnKBM && !Globals.gamePadMode);
            }
        }

        [SerializeField] private List<GameObject> visibleObjects;

        private void Start()
        {
            foreach(GameObject go in visibleObjects)
            {
                go.SetActive(((visibleOnGamepad && Globals.gamePadMode) || (visibleOnKBM && !Globals.gamePadMode)));
            }
        }

        /// <summary>
        /// The flags are ignored until Start or InputChanged applies them again.
        /// </summary>
        public void SetVisible(bool visible)
        {
            foreach (GameObject go in visibleObjects)
            {
                go.SetActive(visible);
            }
        }

        public void InputChanged()
        {
            foreach (GameObject go in visibleObjects)
            {
                go.SetActive(((visibleOnGamepad && Globals.gamePadMode) || (visibleOnKBM && !Globals.gamePadMode)));
            }

            // Only the event for the mode now active fires; Start fires neither.
            if(Globals.gamePadMode)
            {
                triggerOnGamePadSwitch.Invoke();
            }
            else
            {
                triggerOnKBMPadSwitch.Invoke();
            }
        }
    }
}
