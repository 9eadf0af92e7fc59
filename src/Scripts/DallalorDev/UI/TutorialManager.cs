using System;
using UnityEngine;
using UnityEngine.Events;

using Dallalor.UICore;
using Dallalor.Player;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Quests;
using TMPro;
using Febucci.UI;
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.UI
{
    /// <summary>
    /// Persistent singleton that shows one TutorialStep at a time, follows the step chain, and
    /// records completion in instance settings under "tutorial_&lt;tutorialID&gt;_complete".
    /// </summary>
    public class TutorialManager : MonoBehaviour
    {
        public static TutorialManager instance;

        /// <summary>
        /// Tutorial step that is currently shown
        /// </summary>
        private TutorialStep currentStep;

        /// <summary>
        /// True if the current step is the gamepad variant of the next step
        /// </summary>
        private bool stepIsGamepad;

        /// <summary>
        /// Last tutorial step that showed up
        /// </summary>
        private TutorialStep lastStep;

        /// <summary>
        /// ID that we write to instance settings to know whether we have run this tutorial before
        /// </summary>
        private string tutorialID;

        /// <summary>
        /// True if the player has waited a short while before moving on with the tutorial
        /// </summary>
        private bool canProgress = false;

        [SerializeField] private InputReceiver _inputReceiver;
        [SerializeField] private SettingsList _instanceSettings;

        [Header("UI")]
        [SerializeField] private Canvas _uiCanvas;
        [SerializeField] private RectTransform panel;
        [SerializeField] private TextMeshProUGUI _header;
        [SerializeField] private TextMeshProUGUI _message;
        [SerializeField] private UI_ActionIcon _actionIcon;
        [SerializeField] private AppearAnimation _appearAnimation;
        [SerializeField] private Image spriteImage;
        [SerializeField] private Sprite defaultSprite;
        [SerializeField] private GameObject clickCatcher;
        [SerializeField] private TextAnimator textAnimator;
        private float timeStepShown;

        [Header("Tutorial Design Objects")]
        public StringValue spruceUpItemGUID;
        public StringValue reworkItemGUID;
        public StringValue paintItemGUID;

        /// <summary>
        /// Whether the tutorial UI is up right now
        /// </summary>
        public bool showingTutorial { get { return currentStep != null; } }

        private void Awake()
        {
            // The search counts this object too, so a length above one means another manager
            // already exists. This copy removes itself before touching the canvas or replacing
            // instance.
            if (FindObjectsOfType<TutorialManager>().Length > 1)
            {
                Destroy(gameObject);
                return;
            }

            // Make sure to start off closed
            _uiCanvas.enabled = false;
            // Survives scene loads, so a step that is showing stays current across a load.
            DontDestroyOnLoad(gameObject);
            instance = this;
        }

        /// <summary>
        /// Steps that watch a setting only advance from Update, so confirm input is ignored for
        /// them.
        /// </summary>
        public void ConfirmPressed()
        {
            // If for some reason we get onclicked somewhere, but we are set to hide on setting, stop
            if(!string.IsNullOrEmpty(currentStep.hideOnSettingChange))
            {
                return;
            }

            ShowNextStep();    
        }

        /// <summary>
        /// Advances to nextStep, or to nextStepGamepad in gamepad mode when one is set. With no
        /// nextStep the tutorial ends and is marked complete. The gamepad variant is only looked at
        /// when nextStep is set.
        /// </summary>
        private void ShowNextStep()
        {
            // Don't let the player skip a step too quickly
            if(!canProgress)
            {
                return;
            }

            // If there is no next step, we are done
            if (currentStep.nextStep)
            {
                // Remembered so ControllerSwitch can pick the other variant of the same
                // transition.
                lastStep = currentStep;
                stepIsGamepad = false;
                if (Globals.gamePadMode)
                {
                    if (!currentStep.nextStepGamepad)
                    {
                        currentStep = currentStep.nextStep;
                    }
                    else
                    {
                        currentStep = currentStep.nextStepGamepad;
                        stepIsGamepad = true;
                    }
                }
                else
                {
                    currentStep = currentStep.nextStep;
                }
                
                // Passing null keeps the tutorialID from the first step, so the whole chain shares
                // one completion key.
                ShowStep((TutorialStep)null);
            }
            else
            {
                EndTutorial();
            }
        }

        public void ShowStep(string id)
        {
            
        }

        /// <summary>
        /// Switch the current tutorial step to a the new one and show it.
        /// </summary>
        public void ShowStep(TutorialStep step = null)
        {
            // Only a non-null step replaces currentStep and tutorialID. Null re-shows currentStep
            // under the current ID.
            if (step != null)
            {
                currentStep = step;
                tutorialID = step.tutorialID;

                // Error check if for some reason we forgot to write a tutorialID
                if(string.IsNullOrEmpty(tutorialID))
                {
                    Debug.LogError("Tutorial is missing ID. Aborting");
                    EndTutorial();
                    return;
                }
            }
            // Every step shown, including a re-show, has to wait the minimum time or the text fill
            // again before it can advance.
            canProgress = false;
            timeStepShown = 0;

            // Show tutorial only once
            if (_instanceSettings.Get("tutorial_" + tutorialID + "_complete") == "true")
            {
                // This runs after the ID is known, so a step from an already finished tutorial
                // closes straight away. EndTutorial writes the same flag again.
                EndTutorial();
                return;
            }

            // Lock the player in place
            if (!_inputReceiver.avatar && !currentStep.dontTakeInteractFocus)
            {
                // Taking interact focus is what makes EndTutorial later restore the cursor and HUD
                // and stop the interaction.
                Avatar.player0.InteractWith(gameObject);
            }

            _header.text = Loc.Translate(currentStep.headerLocID);
            _message.text = Loc.Translate(currentStep.messageLocID);

            #region Inline manipulations
            // Placeholders are replaced after translation, so translated text must keep the tags
            // literally. The first-resident setting holds a loc ID, which is translated in turn.
            _message.text = _message.text.Replace("<villager_carpenter>", Loc.Translate("carpenter"));
            _message.text = _message.text.Replace("<villager_firstresident>", Loc.Translate(Globals.instanceSettings.Get("first_house_resident")));
            #endregion

            // Display prompt
            if (!string.IsNullOrEmpty(currentStep.actionName))
            {
                _actionIcon.actionID = currentStep.actionName;
                _actionIcon.Refresh();
                _actionIcon.gameObject.SetActive(true);
            }
            else
            {
                _actionIcon.gameObject.SetActive(false);
            }

            // By default, make the change required when the window appears
            if(!string.IsNullOrEmpty(currentStep.changeOnComplete.settingName))
            {
                // Written as "true", the same value Update compares hideOnSettingChange against.
                // This lets one step release another.
                _instanceSettings.Set(currentStep.changeOnComplete.settingName, "true");
            }

            // Display cursor if not in gamepad mode
            if (!Globals.gamePadMode && !currentStep.dontTakeInteractFocus)
            {
                Globals.gameCursor.visible = true;
            }

            // Hide the hud?
            if(currentStep.hideHUD)
            {
                // The HUD comes back in EndTutorial only if this manager holds the player's
                // interaction.
                Avatar.player0.hud.SetActive(false, true);
            }

            _uiCanvas.enabled = true;

            // The click catcher is active only for steps that take interact focus.
            clickCatcher.SetActive(!currentStep.dontTakeInteractFocus);

            // Move UI position depending on the step's preferences
            if(currentStep.bottomScreen)
            {
                // Bottom layout: anchored bottom-centre, 250 units up. Top layout: anchored
                // top-centre, 150 units down.
                panel.anchorMin = new Vector2(0.5f, 0f);
                panel.anchorMax = new Vector2(0.5f, 0f);
                panel.anchoredPosition = new Vector2(0, 250f);
            }
            else
            {
                panel.anchorMin = new Vector2(0.5f, 1f);
                panel.anchorMax = new Vector2(0.5f, 1f);
                panel.anchoredPosition = new Vector2(0, -150f);
            }

            if(currentStep.sprite)
            {
                spriteImage.sprite = currentStep.sprite;
            }
            else
            {
                spriteImage.sprite = defaultSprite;
            }

            _appearAnimation.Show();
        }


        /// <summary>
        /// Ends the tutorial and allows input again
        /// </summary>
        public void EndTutorial(bool setCompleted = true)
        {
            _uiCanvas.enabled = false;

            // Cursor, HUD and interaction are restored only when this object is the player's
            // interaction. Steps with dontTakeInteractFocus therefore leave them alone.
            if(Avatar.player0.currentInteractObject == gameObject)
            {
                Globals.gameCursor.visible = false;
                Avatar.player0.hud.SetActive(true, true);
                Avatar.player0.StopInteraction(gameObject, true);
            }

            // Cutscenes might be listening for the end of the tutorial
            if(NarrativeManager.instance.activeCutscene && currentStep.tellCutsceneToContinue)
            {
                NarrativeManager.instance.activeCutscene.Continue();
            }

            if(setCompleted)
            {
                // tutorialID still holds the chain's ID. With setCompleted false the tutorial can
                // show again later.
                _instanceSettings.Set("tutorial_" + tutorialID + "_complete", "true");
            }

            // Clearing this makes showingTutorial false and stops Update and Message from acting.
            currentStep = null;

            // Reveals all characters so a pending text animation does not carry over to the next
            // show.
            textAnimator.ShowAllCharacters(true);
        }

        private void Update()
        {
            // The timer keeps running with no step shown. ShowStep resets it.
            timeStepShown += Time.deltaTime;
            // After 0.2 s a step may advance, unless it waits for TextFilled instead.
            if(timeStepShown > 0.2f && currentStep && !currentStep.waitForFillToContinue)
            {
                canProgress = true;
            }

            // Move on once the watched setting turns true
            if (currentStep && !string.IsNullOrEmpty(currentStep.hideOnSettingChange))
            {
                if(_instanceSettings.Get(currentStep.hideOnSettingChange) == "true")
                {
                    // Still gated by canProgress, so a setting that is already "true" advances
                    // after 0.2 s, not on the first frame.
                    ShowNextStep();
                }
            }

            // Auto-tick automatically after some time
            if(currentStep && currentStep.hideAfterTime > 0)
            {
                // One second of grace is added. hideAfterTime 3 advances once 4 s have passed, and
                // only if canProgress is set by then.
                if(timeStepShown - 1.0f >= currentStep.hideAfterTime)
                {
                    ShowNextStep();
                }
            }
        }

        /// <summary>
        /// Something the player did in game is trying to close the tutorial
        /// </summary>
        /// <param name="message"></param>
        public void Message(string message)
        {
            // A matching message that arrives before canProgress is dropped, not queued.
            if (currentStep && currentStep.hideAfterMessage.Count > 0 && currentStep.hideAfterMessage.Contains(message) && canProgress)
            {
                ShowNextStep();
            }

            // Some actions end the tutorial straight away and mark it complete
            if (currentStep && currentStep.killOnActions.Contains(message))
            {
                // This runs after any advance above, so it tests the step that is now current,
                // possibly the next one.
                EndTutorial();
            }

            // Other actions close the tutorial without marking it complete
            if (currentStep && currentStep.closeActions.Contains(message))
            {
                EndTutorial(false);
            }
        }

        /// <summary>
        /// Called when typed text finishes. It only releases steps flagged waitForFillToContinue;
        /// the others use the timer.
        /// </summary>
        public void TextFilled()
        {
            if(currentStep && currentStep.waitForFillToContinue)
            {
                canProgress = true;
            }
        }

        /// <summary>
        /// On an input device change, re-shows the other variant of the last transition. It relies
        /// on lastStep, so the first step of a chain is never swapped. Showing a step this way also
        /// takes that step's tutorialID.
        /// </summary>
        public void ControllerSwitch()
        {
            if(!Globals.gamePadMode)
            {
                if(stepIsGamepad && lastStep)
                {
                    ShowStep(lastStep.nextStep);
                }
            } else
            {
                if(!stepIsGamepad && lastStep && lastStep.nextStepGamepad)
                {
                    ShowStep(lastStep.nextStepGamepad);
                }
            }
        }
    }
}
