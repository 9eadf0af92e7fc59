/*
 * Runs an avatar's emote menu and plays the chosen emote. Emote looks up a named Emote, puts away
 * the avatar's tool, sets the emote's animator bool, optionally spawns a reaction bubble tied to
 * this object, then asks for the menu to close. SetVisible opens or closes the menu through the
 * AnimateUI coroutine: opening starts an avatar interaction and scales the panel along a pulse
 * curve, while closing ends the interaction and fades the panel out. While that coroutine runs,
 * further SetVisible calls are ignored. Once the menu is open, the cursor shows and the first
 * button is selected for navigation; ConfirmPressed clicks the selected button.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Dallalor.Core;
using Dallalor.Player;

namespace Dallalor.Character
{
    public class AvatarEmotes : MonoBehaviour
    {
        [SerializeField]
        Avatar avatar;

        [SerializeField]
        List<Emote> emotes;
        /// <summary>
        /// Built in Start from emotes by name; duplicate names make Start throw.
        /// </summary>
        Dictionary<string, Emote> lookup;

        [Header("UI")]
        [SerializeField]
        RectTransform ui;
        [SerializeField]
        CanvasGroup uiGroup;
        [SerializeField]
        AnimationCurve pulseCurve;

        [SerializeField]
        Transform buttonHolder;

        EventSystem _eventSystem;
        /// <summary>
        /// Non-null only while AnimateUI runs; AnimateUI sets it back to null when the animation
        /// ends.
        /// </summary>
        Coroutine uiAnimRoutine;

        void Start()
        {
            lookup = new Dictionary<string, Emote>();
            foreach (var emote in emotes)
            {
                lookup.Add(emote.name, emote);
            }

            ui.gameObject.SetActive(false);
            _eventSystem = FindObjectOfType<EventSystem>();
        }

        public void Emote(string emoteName)
        {
            if (!lookup.ContainsKey(emoteName))
            {
                WSDebug.LogWarning("Couldn't find emote: " + emoteName);
                return;
            }

            avatar.PutAwayTool(true);

            var emote = lookup[emoteName];

            avatar.animator.SetBool(emote.animParameter, true);
            if (emote.reactionBubblePrefab)
                Instantiate(emote.reactionBubblePrefab, transform.position, Quaternion.identity).GetComponent<WaveBubble>().sender = gameObject;

            SetVisible(false);
        }

        public void SetVisible(bool visible)
        {
            if (uiAnimRoutine != null)
                return;

            // Every toggle first asks the current state behaviour to interrupt, which changes
            // state only when that state is interruptable.
            if (avatar.animator.GetStateBehaviour() != null)
            {
                avatar.animator.GetStateBehaviour().Interrupt();
            }

            // The closing path runs only when the panel is active in the hierarchy and false is
            // requested.
            if (ui.gameObject.activeInHierarchy && !visible)
            {
                avatar.StopInteraction(gameObject);
                _eventSystem.SetSelectedGameObject(null);
                _eventSystem.sendNavigationEvents = false;
                Globals.gameCursor.visible = false;
                uiAnimRoutine = StartCoroutine(AnimateUI(false));
            }
            else
            {

                // Opening is refused while the current state behaviour forbids movement.
                var behaviour = avatar.animator.GetStateBehaviour();
                if (behaviour && !behaviour.allowMovement)
                    return;
                else
                    //Can't emote while doing another interaction
                uiAnimRoutine = StartCoroutine(AnimateUI(true));
            }
        }

        IEnumerator AnimateUI(bool visible)
        {
            if (visible)
            {
                avatar.SetInteractObject(gameObject);
                avatar.StartInteraction();
                ui.gameObject.SetActive(true);
                uiGroup.alpha = 1;
            }

            var wait = new WaitForEndOfFrame();
            var duration = 0.2f;
            var t = 0f;
            // x is the normalised progress 0..1 used to sample pulseCurve when opening.
            float x = visible ? 0 : 1;
            var y = 1f;

            while (t < duration)
            {
                if (visible)
                {
                    // With duration 0.2 and t 0.05, x is 0.25 and the panel scale becomes
                    // pulseCurve(0.25) on all axes.
                    x = (t / duration);
                    y = pulseCurve.Evaluate(x);
                    ui.localScale = new Vector3(y, y, y);
                }
                else
                {
                    // Linear fade: at t 0.1 of 0.2 seconds the alpha is 0.5.
                    uiGroup.alpha = 1 - (t / duration);
                }

                t += Time.deltaTime;
                yield return wait;
            }

            // t advances by deltaTime and can pass duration, so the final scale, alpha and active
            // state are set exactly after the loop.
            ui.localScale = Vector3.one;
            uiGroup.alpha = visible ? 1 : 0;
            ui.gameObject.SetActive(visible);
            uiAnimRoutine = null;

            if (visible)
            {
                Globals.gameCursor.visible = true;
                // Focuses the first child of buttonHolder so controller navigation has a starting
                // button.
                _eventSystem.SetSelectedGameObject(buttonHolder.GetChild(0).gameObject);
                _eventSystem.sendNavigationEvents = true;
            }
        }

        public void ConfirmPressed()
        {
            if (_eventSystem.currentSelectedGameObject)
            {
                // Simulates a click with null event data; the selected object must carry an
                // EventTrigger.
                _eventSystem.currentSelectedGameObject.GetComponent<EventTrigger>().OnPointerClick(null);
            }
        }

    }
}
