using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

using Dallalor.UICore;
using Dallalor.Player;
using Dallalor.Core;
using Dallalor.Core.DataObjects;

namespace Dallalor.UI
{
    /// <summary>
    /// One tutorial window as an asset. Steps link by nextStep or nextStepGamepad. Steps reached
    /// through the chain use the first step's tutorialID for completion, so later steps need no ID
    /// of their own.
    /// </summary>
    [CreateAssetMenu(fileName = "Tutorial_Step", menuName = "Wonderville/Tutorial Step", order = 1)]
    public class TutorialStep : ScriptableObject
    {
        /// <summary>
        /// How the manager knows the tutorial is already complete
        /// </summary>
        public string tutorialID;

        /// <summary>
        /// When set, the HUD is hidden while this step shows. EndTutorial restores it only if the
        /// manager held the player's interaction.
        /// </summary>
        public bool hideHUD;

        /// <summary>
        /// Main text at the top of the window
        /// </summary>
        public string headerLocID;

        /// <summary>
        /// Large text in the center of the window
        /// </summary>
        public string messageLocID;

        /// <summary>
        /// Used to look up visuals for what the player needs to press
        /// </summary>
        public string actionName;

        /// <summary>
        /// Another TutorialStep to play after the player agrees to progress
        /// </summary>
        public TutorialStep nextStep;

        /// <summary>
        /// Next step if input mode is gamepad
        /// </summary>
        public TutorialStep nextStepGamepad;

        /// <summary>
        /// When the tutorial step shows, we immediately mark a certain case to true.
        /// Most often you need a setting change to link cutscenes together.
        /// </summary>
        public SettingChange changeOnComplete;

        /// <summary>
        /// If true, we put this tutorial window all at the bottom of the screen.
        /// Good for when you are activating a UI element with an action and don't want to cover yourself.
        /// </summary>
        public bool bottomScreen;

        /// <summary>
        /// If the player does any of these actions, hide this window
        /// </summary>
        public List<string> hideAfterMessage;

        /// <summary>
        /// When this setting becomes "true", hide this window
        /// </summary>
        public string hideOnSettingChange;

        /// <summary>
        /// Seconds before tutorial automatically clicks next
        /// </summary>
        public float hideAfterTime;

        /// <summary>
        /// Remove the interact from the avatar
        /// </summary>
        public bool dontTakeInteractFocus;

        /// <summary>
        /// Tell the active cutscene to continue when this tutorial ends
        /// </summary>
        public bool tellCutsceneToContinue;

        /// <summary>
        /// List of actions which will instantly trigger a setting change and close the tutorial
        /// </summary>
        public List<string> killOnActions;

        /// <summary>
        /// Actions that will close a tutorial without marking it complete
        /// </summary>
        public List<string> closeActions;

        /// <summary>
        /// Part of the tutorial is typed out, so we need to wait for that
        /// </summary>
        public bool waitForFillToContinue;

        /// <summary>
        /// Optional. When unset, the manager shows its defaultSprite, so an earlier step's sprite
        /// never carries over.
        /// </summary>
        public Sprite sprite;
    }
}
