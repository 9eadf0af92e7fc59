/*
 * Runs a villager conversation on screen: it focuses the speaker, runs each dialog point's
 * actions, fills placeholder tags in the point's lines, hands the lines to the text filler and
 * builds response buttons from the point's next points. StartDialog begins the chain and ShowPoint
 * drives each step: actions, waiting for the camera, content, then the bubble grow animation.
 * ClickForward, ChooseResponse or an action's redirect start the next ShowPoint until
 * FinishConversation releases the characters, camera, HUD and cursor. State such as canCancel,
 * cameraDistance, dialogRequest, additionalRequestInfo and autoNextPoint carries from point to
 * point; StartDialog resets the first three and FinishConversation clears additionalRequestInfo.
 */
using Febucci.UI;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Cutscenes;
using Dallalor.Maker;
using Dallalor.Player;
using Dallalor.Quests;
using Dallalor.Script.Seasonal;
using Dallalor.UI;
using Dallalor.UICore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Dallalor.Dialog
{
    public class DialogUI : MonoBehaviour
    {
        /// <summary>
        /// Handle of the running AnimateBubble coroutine; AnimateBubble clears it when it ends, and
        /// ShowPoint stops it if it is still set so a new point restarts the grow animation.
        /// </summary>
        private Coroutine bubbleAnim;
        [SerializeField]
        private AnimationCurve appearCurve;
        [SerializeField]
        private Canvas uiCanvas;
        [SerializeField]
        private RectTransform bubbleUI;
        /// <summary>
        /// Resting anchored position captured in Awake; Update bobs the bubble around it every
        /// frame.
        /// </summary>
        private Vector2 bubbleUIStartPos;
        [SerializeField]
        private float bobAmount;

        [SerializeField]
        private float bobSpeed;
        /// <summary>
        /// Full bubble size captured in Awake, before AnimateBubble first shrinks the bubble to
        /// zero, and used as the target of every grow animation.
        /// </summary>
        private Vector2 bubbleStartSize;
        [SerializeField]
        private GameObject textArea;

        [SerializeField]
        private DialogManager dialogManager;

        [SerializeField]
        private VillagerManager villagerManager;
        public WorldTime worldTime;

        [SerializeField]
        private WorldInfo _worldInfo;
        [SerializeField]
        private TextFiller textDisplay;
        [SerializeField]
        private TextAnimator _textAnimator;
        [SerializeField]
        private TextMeshProUGUI dialogPointDebugText;
        /// <summary>
        /// Toggled by ToggleDebug and only decides whether the debug text object is visible;
        /// ShowPoint rewrites the text on every point either way.
        /// </summary>
        private bool debugTextVisible;

        /// <summary>
        /// Camera offset override for SetSpeaker; -1, or any value not above zero, means the
        /// default offsets apply. A point with a positive cameraDistance sets it, and it stays
        /// until StartDialog resets it, so later points without a distance keep the last one.
        /// </summary>
        private float cameraDistance = -1f;

        [Header("Responses")]
        [SerializeField]
        private Transform responseHolder;
        [SerializeField]
        private GameObject responseUI;
        /// <summary>
        /// Maps each spawned response button to the dialog point it leads to; ChooseResponse looks
        /// the pressed button up here. Its Count also steers ClickForward and TextFillingDone, so
        /// DisplayPointContent rebuilds it for every point.
        /// </summary>
        private Dictionary<GameObject, DialogPoint> responses;
        [SerializeField]
        private GameObject responsePrefab;
        [SerializeField]
        private GameObject responsePrefabFunction;
        [SerializeField]
        private GameObject responsePrefabRequest;
        [SerializeField]
        private GameObject _closeButton;

        [HideInInspector]
        public Player.Avatar avatar;
        [HideInInspector]
        public Villager villager;
        [SerializeField]
        private GameObject continueIcon;
        [SerializeField]
        private TextMeshProUGUI nameText;

        /// <summary>
        /// While canSkip is false the text is still typing, so ClickForward skips the typing
        /// instead of advancing; textEnd is set once the last line has finished.
        /// </summary>
        private bool canSkip;
        private bool textEnd;
        /// <summary>
        /// Once a point with noCancel clears this, it stays false for the rest of the conversation,
        /// because only StartDialog sets it back to true; the close button and CancelPressed both
        /// follow it.
        /// </summary>
        private bool canCancel = true;

        /// <summary>
        /// Request whose values fill the request placeholder tags in PopulateLines; StartDialog
        /// sets it to null, so a value only takes effect if assigned after the conversation has
        /// started.
        /// </summary>
        [HideInInspector]
        public Request dialogRequest;
        /// <summary>
        /// Point shown when the player clicks forward after the last line of a point that has no
        /// responses.
        /// </summary>
        private DialogPoint autoNextPoint;

        [SerializeField]
        private GameObject villagerConversationPrefab;
        private VillagerConversation villagerConversation;
        [SerializeField]
        private GameObject customizePlayerItem;

        private EventSystem _eventSystem;
        /// <summary>
        /// Seconds the response list has been visible; Update counts it up, ShowPoint resets it,
        /// and ClickForward needs more than 0.3 of them before a gamepad press picks a response.
        /// </summary>
        private float _responsesVisibleTime;

        private GameCameraBase _gameCamera;
        [SerializeField]
        private float _cameraShakeDuration;

        [SerializeField]
        private float dialogBlendTime = 0.6f;

        /// <summary>
        /// Villager currently in focus; SetSpeaker can move it away from villager to another
        /// character mid-conversation, and FinishConversation sets it to null.
        /// </summary>
        private Villager currentSpeaker;

        /// <summary>
        /// Characters held in this conversation; StartDialog starts a fresh list and
        /// FinishConversation sets conversationLocked back to false on each entry.
        /// </summary>
        public List<Villager> lockedCharacters;

        /// <summary>
        /// Pause length written into the waitfor tag that PopulateLines puts in place of each
        /// underscore.
        /// </summary>
        [SerializeField]
        private float underscorePauseTime;

        /// <summary>
        /// ShowPoint coroutine still in progress; PerformPointActions stops it when an action
        /// redirects to another point, and ShowPoint clears it once its content is displayed.
        /// </summary>
        private Coroutine showPointRoutine;

        private ContentManager contentManager;

        /// <summary>
        /// Seconds since the current point started showing; ShowPoint zeroes it and ClickForward
        /// ignores input until it reaches 1.
        /// </summary>
        private float timePointShown;

        /// <summary>
        /// Copy of a point's requestAdditionalInfoLines; DisplayPointContent appends it to the text
        /// of the same or a later point that has a DialogActionRequestAccept action, and it stays
        /// until FinishConversation clears it.
        /// </summary>
        private List<string> additionalRequestInfo;

        [Header("Special Rewards")]
        [SerializeField]
        private ItemList farmShopItems;
        [SerializeField]
        private ItemList farmShopCraftables;
        [SerializeField]
        private Crafting.Craftables craftablesList;
        [SerializeField]
        private ItemList blueprintsList;
        [SerializeField]
        private VillagerData farmerCharacter;
        [SerializeField]
        private VillagerData carpenterCharacter;

        [Header("Request Popup")]
        [SerializeField]
        private CanvasGroup requestPopupGroup;

        [Header("Misc")]
        [SerializeField]
        private GameObject weedPrefab;

        private void Awake()
        {
            // The count includes this instance, so a length above one means another DialogUI
            // already exists and this one removes itself; the kept one survives scene loads
            // through DontDestroyOnLoad below.
            if (FindObjectsOfType<DialogUI>().Length > 1)
            {
                Destroy(this.gameObject);
                return;
            }

            DontDestroyOnLoad(this.gameObject);

            // Read before anything animates the bubble, because AnimateBubble and Update overwrite
            // sizeDelta and anchoredPosition from the first frame on.
            bubbleStartSize = bubbleUI.sizeDelta;
            bubbleUIStartPos = bubbleUI.anchoredPosition;

            responseUI.SetActive(false);

            _eventSystem = FindObjectOfType<EventSystem>();

            uiCanvas.enabled = false;
            // Events raised by tags inside the animated dialog text reach TextAnimatorEvent
            // through this subscription.
            _textAnimator.onEvent += TextAnimatorEvent;

            requestPopupGroup.alpha = 0;

            dialogPointDebugText.gameObject.SetActive(false);
        }

        // Update is called once per frame
        private void Update()
        {
            if (responseUI.activeInHierarchy)
            {
                _responsesVisibleTime += Time.deltaTime;
            }

            // The offset is sin(time × bobSpeed) × bobAmount, so with bobAmount 4 the bubble
            // swings between 4 units below and 4 units above its start position.
            Vector2 bubblePos = bubbleUIStartPos;
            bubblePos.y += Mathf.Sin(Time.time * bobSpeed) * bobAmount;
            bubbleUI.anchoredPosition = bubblePos;

            timePointShown += Time.deltaTime;
        }

        private void SetupCamera()
        {
            _gameCamera = FindObjectOfType<GameCameraBase>();
        }
        /// <summary>
        /// Opens a conversation with villager. A single point is shown as given; with several, the
        /// one marked isGreeting is shown first and every other point becomes one of its responses.
        /// The avatar field must already be set, since SetSpeaker and the end of this method use
        /// it.
        /// </summary>
        public void StartDialog(Villager villager, List<DialogPoint> points)
        {
            FindObjectOfType<AmbientDialog>().inCutscene = true;
            uiCanvas.enabled = false;
            GetComponent<VillagerSpeech>().speaker = villager.gameObject;
            // Must come before SetSpeaker, which calls DialogFocusOn on the camera found here.
            SetupCamera();
            this.villager = villager;

            // "original" makes SetSpeaker focus the villager passed to this method.
            SetSpeaker("original");

            lockedCharacters = new List<Villager>();
            dialogRequest = null;
            canCancel = true;
            cameraDistance = -1;
            if (points.Count == 1)
            {
                gameObject.SetActive(true);
                villager.conversationLocked = true;
                showPointRoutine = StartCoroutine(ShowPoint(points[0]));

            }
            else
            {
                DialogPoint greetingPoint;
                // ToArray()[0] throws when no point has isGreeting; the catch logs the problem and
                // returns before any point is shown.
                try
                {
                    greetingPoint = points.Where(delegate (DialogPoint p) { return p.isGreeting; }).ToArray()[0];
                }
                catch
                {
                    Debug.LogError("Missing greeting!");
                    return;
                }

                var lines = greetingPoint.lines;

                // For other languages the greeting text comes from Loc and is split on newlines
                // with empty entries dropped, so a translated "Hi\n\nHow are you?" gives two
                // lines.
                if (Loc.currentLanguage != SupportedLanguages.English)
                {
                    lines = Loc.TranslateDialogPoint(greetingPoint, villager).content.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }


                // A new point is built instead of editing the loaded greeting, so the greeting's
                // own nextPoints stay as they were; its responses are all given points that are
                // not greetings.
                DialogPoint updatedGreetingPoint = new DialogPoint("temp_greeting", "", dialogManager);
                updatedGreetingPoint.lines = lines;
                updatedGreetingPoint.type = "greeting";
                updatedGreetingPoint.nextPoints = new List<DialogPoint>(points.Where(delegate (DialogPoint p) { return !p.isGreeting; }).ToList());



                gameObject.SetActive(true);
                villager.conversationLocked = true;
                showPointRoutine = StartCoroutine(ShowPoint(updatedGreetingPoint));
            }

            // ShowPoint has only reached its first yield by now, and PerformPointActions waits
            // until the end of the frame, so the interaction, name text and HUD change are in
            // place before any action runs.
            avatar.InteractWith(gameObject);
            nameText.text = Loc.Translate(villager.gameObject);

            avatar.hud.SetActive(false, true);
            _gameCamera.PlayZoomAudio(true);
        }

        /// <summary>
        /// Looks the point up by id for this villager and opens a one-point conversation; an
        /// unknown id logs an error and nothing opens.
        /// </summary>
        public void StartDialog(Villager villager, string dialogPointId)
        {
            DialogPoint point = dialogManager.FindPoint(villager, dialogPointId);
            if (point == null)
            {
                Debug.LogError("Couldn't find dialog point with id: " + dialogPointId);
                return;
            }

            StartDialog(villager, new List<DialogPoint> { point });
        }

        /// <summary>
        /// Shows one point: runs its actions while the canvas is hidden, waits for any camera move
        /// to finish, then fills the text and responses, reveals the canvas and replays the bubble
        /// grow animation.
        /// </summary>
        public IEnumerator ShowPoint(DialogPoint point)
        {
            if (point.requestAdditionalInfoLines != null && point.requestAdditionalInfoLines.Count > 0)
            {
                // A copy is kept so the lines can be added to the text of a request-accept point
                // shown afterwards.
                additionalRequestInfo = new List<string>(point.requestAdditionalInfoLines);
            }
            requestPopupGroup.alpha = 0;
            // Only ever clears canCancel; a later point without noCancel does not turn cancelling
            // back on.
            if (point.noCancel)
            {
                canCancel = false;
            }
            if (point.cameraDistance > 0)
            {
                cameraDistance = point.cameraDistance;
            }
            _closeButton.SetActive(canCancel);
            uiCanvas.enabled = false;
            gameObject.SetActive(true);
            timePointShown = 0;
            // If an action redirects to another point, PerformPointActions stops this routine at
            // this yield, so its content is never displayed.
            yield return StartCoroutine(PerformPointActions(point));
            // Content appears only after the camera blend started by SetSpeaker or an action has
            // finished.
            while (_gameCamera.transitioning)
            {
                yield return null;
            }
            DisplayPointContent(point);
            uiCanvas.enabled = true;
            if (bubbleAnim != null)
            {
                StopCoroutine(bubbleAnim);
            }

            responseUI.SetActive(false);
            // Started on the avatar, so deactivating this object in FinishConversation does not
            // stop it the way it stops coroutines run by this component.
            bubbleAnim = avatar.StartCoroutine(AnimateBubble());

            // The cursor stays visible while a UI_InventoryFull is present in the scene.
            if (!FindObjectOfType<UI_InventoryFull>())
            {
                Globals.gameCursor.visible = false;
            }
            _responsesVisibleTime = 0;
            showPointRoutine = null;


            // The debug text lists the id with the source removed, the source, the connected point
            // ids and the condition type names; an id "farm_hello" with source "farm_" shows
            // "ID:hello".
            if (!string.IsNullOrEmpty(point.source))
            {
                dialogPointDebugText.text = $"ID:{point.id.Replace(point.source, "")}\nSource File:{point.source}\nConnected Points:";
            }
            else
            {
                dialogPointDebugText.text = $"ID:{point.id}\nConnected Points:";
            }

            foreach (DialogPoint nextPoint in point.nextPoints)
            {
                dialogPointDebugText.text += nextPoint.id + ",";
            }

            dialogPointDebugText.text += "\nConditions:";

            foreach (DialogCondition condition in point.conditions)
            {
                dialogPointDebugText.text += condition.GetType()?.ToString() + ",";
            }


        }

        /// <summary>
        /// Grows the bubble from zero to its start size over 0.2 seconds along appearCurve, keeping
        /// the text hidden meanwhile; at t 0.1 the size is bubbleStartSize × appearCurve(0.5). The
        /// size is set exactly after the loop because t rarely lands on 0.2.
        /// </summary>
        IEnumerator AnimateBubble()
        {
            bubbleUI.sizeDelta = new Vector2(0, 0);
            textArea.SetActive(false);
            float t = 0;
            float duration = 0.2f;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (t < duration)
            {
                bubbleUI.sizeDelta = bubbleStartSize * appearCurve.Evaluate(t / duration);
                t += Time.deltaTime;
                yield return wait;
            }
            bubbleUI.sizeDelta = bubbleStartSize;
            textArea.SetActive(true);
            bubbleAnim = null;
        }

        /// <summary>
        /// Moves the focus to the first villager in the scene whose lowercased data name equals
        /// characterName, where "original" means this conversation's villager. The previous speaker
        /// gets its exit animation and its gaze released; the new one faces the avatar when the
        /// avatar is in front of it, and the camera and avatar turn to it. Returns false when no
        /// villager matches, after the previous speaker has already been released.
        /// </summary>
        public bool SetSpeaker(string characterName)
        {
            // Created on first use and again after FinishConversation has destroyed the previous
            // one.
            if (!villagerConversation)
            {
                villagerConversation = Instantiate(villagerConversationPrefab).GetComponent<VillagerConversation>();
            }
            if (currentSpeaker)
            {
                villagerConversation.StopState(currentSpeaker);
                currentSpeaker.animator.SetBool("conversation_talk", false);
                currentSpeaker.animator.SetBool("conversation_exit", true);
                LookAround currLookAround = currentSpeaker.GetComponentInChildren<LookAround>();
                currLookAround.CancelLook(false);
                currLookAround.canLookAway = true;
            }

            if (characterName == "original")
            {
                characterName = villager.villagerData.name.ToLowerInvariant();
            }

            // The villager names are lowercased but characterName is not, so a caller passing
            // "Baker" matches nothing; only the "original" path lowercases for it.
            var focussables = FindObjectsOfType<Villager>().Where((Villager v) => { return v.villagerData.name.ToLowerInvariant() == characterName; });
            if (!focussables.Any())
            {
                Debug.LogError("Trying to focus on character: " + characterName + ", but no matching VillagerData found");
                return false;
            }

            currentSpeaker = focussables.ToList()[0];
            currentSpeaker.animator.Play("conversation_idle");

            LookAround speakerLook = currentSpeaker.GetComponentInChildren<LookAround>();
            // The speaker locks its gaze on the avatar only when the avatar is in front of it.
            if (speakerLook.InFrontOfMe(avatar.gameObject))
            {
                speakerLook.canLookAway = false;
                speakerLook.LookTarget(avatar.gameObject, true);
            }

            // Offset is the point's cameraDistance when positive, otherwise 0.5 for the
            // conversation's own villager and 0.8 for any other speaker.
            float cameraOffset;

            if (cameraDistance > 0)
            {
                cameraOffset = cameraDistance;
            }
            else{
                cameraOffset = characterName == villager.villagerData.name.ToLowerInvariant() ? 0.5f : 0.8f;
            }

            _gameCamera.DialogFocusOn(avatar.gameObject, currentSpeaker.gameObject, dialogBlendTime, cameraOffset);


            LookAround avatarLook = avatar.GetComponent<LookAround>();
            avatarLook.canLookAway = false;
            avatarLook.LookTarget(currentSpeaker.gameObject, true);

            villagerConversation.receiver = currentSpeaker.GetComponent<Villager>();
            nameText.text = Loc.Translate(characterName);

            return true;
        }

        /// <summary>
        /// Handles events raised by tags in the animated text. "emote-X" plays state
        /// "dialog_emote_" with X lowercased on the current speaker, so "emote-Happy" plays
        /// "dialog_emote_happy"; "shake" shakes the camera for _cameraShakeDuration; other messages
        /// do nothing.
        /// </summary>
        private void TextAnimatorEvent(string message)
        {
            if (message.StartsWith("emote-"))
            {

                villagerConversation.PlayState(currentSpeaker, "dialog_emote_" + message.Replace("emote-", "").ToLowerInvariant());
                villagerConversation.Talk(currentSpeaker);
                return;
            }

            switch (message)
            {
                case "shake":
                    _gameCamera.Shake(_cameraShakeDuration);
                    break;
            }
        }


        /// <summary>
        /// Runs the point's actions one after another, each waiting for the previous to finish. It
        /// stops early when an action returns a next point, or after an action whose type is
        /// exactly DialogActionEndConversation; subclasses of it do not stop the loop.
        /// </summary>
        private IEnumerator PerformPointActions(DialogPoint point)
        {
            // StartCoroutine runs a coroutine up to its first yield before returning, so this wait
            // lets the caller finish storing showPointRoutine before any action can cause it to be
            // stopped.
            yield return new WaitForEndOfFrame();
            foreach (DialogAction action in point.actions)
            {
                yield return StartCoroutine(action.Perform(point, this));

                DialogPoint actionNextPoint = action.GetNextPoint();
                if (actionNextPoint != null)
                {
                    // Stopping the ShowPoint that launched these actions means only the redirected
                    // point gets displayed.
                    if (showPointRoutine != null)
                    {
                        StopCoroutine(showPointRoutine);
                    }

                    showPointRoutine = StartCoroutine(ShowPoint(actionNextPoint));
                    break;
                }

                if (action.GetType() == typeof(DialogActionEndConversation))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Fills and shows the point's text, then rebuilds the response buttons and the auto-next
        /// point. The point's own line list is extended only while PopulateLines reads it.
        /// </summary>
        private void DisplayPointContent(DialogPoint point)
        {
            // Remembered so the appended request info can be cut off again and point.lines is
            // unchanged for the next showing; 2 original lines plus 3 extra gives RemoveRange(2,
            // 3).
            int originalLineCount = point.lines.Count;
            if (point.actions.Any((DialogAction a) => { return a.GetType() == typeof(DialogActionRequestAccept); }) && additionalRequestInfo != null && additionalRequestInfo.Count > 0)
            {
                point.lines.AddRange(additionalRequestInfo);
            }

            // A point with no text at all ends the conversation instead of showing an empty
            // bubble.
            if (point.lines.Count == 0)
            {
                WSDebug.LogWarning("Trying to show content of dialog point: " + point.id + ", in file: " + point.source + ". But no text to show!");
                FinishConversation();
                return;
            }

            currentSpeaker.GetComponent<FaceAnimation>().SetMouthFlapping(true);

            List<string> lines = PopulateLines(point);
            point.lines.RemoveRange(originalLineCount, point.lines.Count - originalLineCount);
            // A placeholder line keeps the text filler from receiving an empty list.
            if (lines.Count == 0)
            {
                Debug.LogError("Zero lines returned for dialogue point: " + point.id +" in file: "+point.source);
                lines.Add("Line parsing fail");
            }
            textDisplay.ShowText(lines);

            // Old buttons are removed and the map replaced, so ChooseResponse and ClickForward
            // only see this point's choices.
            foreach (Transform child in responseHolder)
            {
                Destroy(child.gameObject);
            }
            responses = new Dictionary<GameObject, DialogPoint>();
            int i = 0;
            foreach (DialogPoint responsePoint in point.nextPoints)
            {
                // Only next points whose Validate passes for this villager and avatar get a
                // button.
                if (responsePoint.Validate(villager, avatar))
                {
                    DialogUIResponse responseo = null;

                    // A non-empty requestType takes precedence over the Function visual when
                    // picking the prefab; everything else uses the plain prefab.
                    if (!string.IsNullOrEmpty(responsePoint.requestType))
                    {
                        responseo = Instantiate(responsePrefabRequest, responseHolder).GetComponent<DialogUIResponse>();
                    }
                    else if (responsePoint.buttonVisual == DialogPoint.PointButtonVisual.Function)
                    {
                        responseo = Instantiate(responsePrefabFunction, responseHolder).GetComponent<DialogUIResponse>();
                    }
                    else
                    {
                        responseo = Instantiate(responsePrefab, responseHolder).GetComponent<DialogUIResponse>();
                    }

                    if (Loc.currentLanguage != SupportedLanguages.English)
                    {
                        // The translated choice text is used unless the point builds its title, in
                        // which case optionTitle is taken as it is.
                        string translatedOption = Loc.TranslateDialogPoint(responsePoint, villager).choices;

                        if (responsePoint.constructedTitle)
                        {
                            translatedOption = responsePoint.optionTitle;
                        }

                        // A source title with a comma whose translation has none is only logged;
                        // the translation is still used.
                        if (!string.IsNullOrEmpty(translatedOption) && !translatedOption.Contains(",") && responsePoint._optionTitle.Contains(","))
                        {
                            WSDebug.Log("Incorrectly translated choice string in " + responsePoint.source + ": " + responsePoint.id);
                        }

                        if (string.IsNullOrEmpty(translatedOption))
                        {
                            Debug.LogWarning("Missing translation for choice on dialogue point: " + responsePoint.id);
                            // A missing translation becomes the language name followed by " string
                            // missing", so the button still has a label.
                            translatedOption = Loc.currentLanguage.ToString() + " string missing";
                        }
                        else if (translatedOption.Contains("<villager"))
                        {
                            translatedOption = ConvertVillagerInString(translatedOption);
                        }

                        responseo.Init(translatedOption, this);
                    }
                    else
                    {
                        // English titles go through ConvertVillagerInString only when they contain
                        // a "<villager_" tag.
                        string optionTitle = responsePoint.optionTitle;
                        if (optionTitle.Contains("<villager_"))
                        {
                            optionTitle = ConvertVillagerInString(responsePoint.optionTitle);
                        }
                        responseo.Init(optionTitle, this);
                    }



                    responses.Add(responseo.gameObject, responsePoint);
                    i++;
                }
            }

            // The auto-next point is used only when the point has no next points; a point with
            // both only logs a warning.
            if (point.autoNextPoint != null)
            {
                if (point.nextPoints.Count == 0)
                {
                    autoNextPoint = point.autoNextPoint;
                }
                else
                {
                    WSDebug.LogWarning("Dialog point has both Auto next point AND responses. Can only have one or the other");
                }
            }
            else
            {
                autoNextPoint = null;
            }
        }

        /// <summary>
        /// Replaces the first &lt;villager_…&gt; tag in an option title with a translated name,
        /// supporting random, name, starting1 and starting2, while any other suffix is translated
        /// as written. Every identical copy of that tag is replaced, but a different second tag is
        /// left in place; "Ask &lt;villager_starting2&gt;" gets the second starting villager's
        /// translated name.
        /// </summary>
        private string ConvertVillagerInString(string inputString)
        {
            int startIndex = inputString.IndexOf("<villager_", StringComparison.OrdinalIgnoreCase);
            int endIndex = inputString.IndexOf(">", startIndex);
            string subString = inputString.Substring(startIndex, endIndex - startIndex + 1);
            string value = subString.Replace("<villager_", "").Replace(">", "");
            switch (value)
            {
                case "random":
                    VillagerData character = villagerManager.GetRandomVillager(villager.villagerData.name);
                    if (character)
                    {
                        value = character.name;
                    }
                    else
                    {
                        value = "somebody";
                    }
                    break;
                case "name":
                    value = currentSpeaker.villagerData.name;
                    break;
                case "starting1":
                    value = villagerManager.GetStartingVillagers()[0].name;
                    break;
                case "starting2":
                    value = villagerManager.GetStartingVillagers()[1].name;
                    break;
            }

            inputString = inputString.Replace(subString, Loc.Translate(value));

            return inputString;
        }

        /// <summary>
        /// Returns the point's lines, translated when needed, with placeholder tags replaced and
        /// underscore and bracket markup turned into text animator tags. Request tags are filled
        /// only for non-greeting points while dialogRequest is set, and the returned list is
        /// separate from point.lines.
        /// </summary>
        private List<string> PopulateLines(DialogPoint point)
        {
            if (contentManager == null)
            {
                contentManager = FindObjectOfType<ContentManager>();
            }
            List<string> outputLines = new List<string>();
            List<string> lines = point.lines;

            // Greeting points keep point.lines here, since StartDialog already supplies translated
            // greeting lines.
            if (Loc.currentLanguage != SupportedLanguages.English && !point.isGreeting)
            {
                lines = Loc.TranslateDialogPoint(point, villager).content.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            foreach (string origLine in lines)
            {
                string currentLine = origLine;

                // Inserts a space between a closing tag and a following bracket, so "<b>[x]"
                // becomes "<b> [x]" before ApplyFormatting turns brackets into tags.
                currentLine = currentLine.Replace(">[", "> [");

                if (!point.isGreeting)
                {
                    if (dialogRequest != null)
                    {
                        switch (dialogRequest)
                        {
                            // A weed request fills the amount and item tags from the weed prefab
                            // before the item checks below run.
                            case RequestWeedPull weedRequest:
                                currentLine = currentLine.Replace("<request_amount>", weedRequest.weedsRequired.ToString(CultureInfo.InvariantCulture));
                                currentLine = currentLine.Replace("<request_item>", Loc.Translate(weedPrefab));
                                break;
                        }
                        if (currentLine.Contains("<request_item>") || currentLine.Contains("<request_item_"))
                        {
                            switch (dialogRequest)
                            {
                                case RequestItem itemRequest:
                                    currentLine = currentLine.Replace("<request_item>", Loc.Translate(contentManager.Search(itemRequest.itemGuid)));
                                    currentLine = currentLine.Replace("<request_amount>", itemRequest.amount.ToString(CultureInfo.InvariantCulture));
                                    break;
                                // The first item uses the unnumbered tags and later ones numbered
                                // tags; with items (A,3),(B,5), "<request_item>" becomes A,
                                // "<request_item_1>" B and "<request_amount_1>" 5, while
                                // "<request_amount>" is filled only when there is exactly one
                                // item.
                                case RequestItemMultiple multiItemRequest:
                                    currentLine = currentLine.Replace("<request_item>", Loc.Translate(contentManager.Search(multiItemRequest.items[0].key)));
                                    if (multiItemRequest.items.Count == 1)
                                    {
                                        currentLine = currentLine.Replace("<request_amount>", multiItemRequest.items[0].value.ToString(CultureInfo.InvariantCulture));
                                    }
                                    for (int i = 1; i < multiItemRequest.items.Count; i++)
                                    {
                                        currentLine = currentLine.Replace("<request_item_" + i + ">", Loc.Translate(contentManager.Search(multiItemRequest.items[i].key)));
                                        currentLine = currentLine.Replace("<request_amount_" + i + ">", multiItemRequest.items[i].value.ToString(CultureInfo.InvariantCulture));
                                    }
                                    break;
                            }
                        }

                        if (currentLine.Contains("<request_type>"))
                        {
                            switch (dialogRequest)
                            {
                                // Only a RequestCreation fills this tag, using the translation key
                                // "objecttype_" plus its variant.
                                case RequestCreation creationRequest:
                                    currentLine = currentLine.Replace("<request_type>", Loc.Translate("objecttype_" + creationRequest.variant));
                                    break;
                            }
                        }

                        if (currentLine.Contains("<request_recipient>"))
                        {
                            // Expects dialogRequest to be a RequestDelivery whenever a line
                            // contains this tag.
                            RequestDelivery deliveryRequest = dialogRequest as RequestDelivery;
                            currentLine = currentLine.Replace("<request_recipient>", Loc.Translate(deliveryRequest.recipient));
                        }

                        if (currentLine.Contains("<request_giver>"))
                        {
                            currentLine = currentLine.Replace("<request_giver>", Loc.Translate(dialogRequest.giver));
                        }

                        if (currentLine.Contains("<request_reward>"))
                        {
                            currentLine = currentLine.Replace("<request_reward>", Loc.Translate(contentManager.Search(dialogRequest.reward)));
                        }

                        if (currentLine.Contains("<special_reward_character>"))
                        {
                            // The reward guid is matched against the shop and crafting lists to
                            // name who gives the reward.
                            currentLine = currentLine.Replace("<special_reward_character>", GetSpecialRewardCharacter(dialogRequest.reward));
                        }
                    }

                    if (currentLine.Contains("<first_recipe_name>"))
                    {
                        // The recipe name key depends on the current season, as "intro_recipe_"
                        // plus _worldInfo.season.
                        currentLine = currentLine.Replace("<first_recipe_name>", Loc.Translate("intro_recipe_" + _worldInfo.season));
                    }
                }

                if (currentLine.Contains("<villager_"))
                {
                    // The search restarts from the start after each replacement; Replace removes
                    // every copy of the found tag, and the loop ends when no "<villager_" is left.
                    for (int startIndex = currentLine.IndexOf("<villager_", StringComparison.OrdinalIgnoreCase); startIndex != -1; startIndex = currentLine.IndexOf("<villager_", StringComparison.OrdinalIgnoreCase))
                    {
                        int endIndex = currentLine.IndexOf(">", startIndex);
                        // An unclosed tag replaces the whole line with "PARSE FAIL" and leaves the
                        // loop.
                        if (endIndex == -1)
                        {
                            WSDebug.LogWarning("Failed to close villager parameter in conversation");
                            currentLine = "PARSE FAIL";
                            break;
                        }

                        string subString = currentLine.Substring(startIndex, endIndex - startIndex + 1);
                        string value = subString.Replace("<villager_", "").Replace(">", "");
                        switch (value)
                        {
                            case "random":
                                VillagerData character = villagerManager.GetRandomVillager(villager.villagerData.name);
                                if (character)
                                {
                                    value = character.name;
                                }
                                else
                                {
                                    value = "somebody";
                                }
                                break;
                            case "name":
                                value = currentSpeaker.villagerData.name;
                                break;
                            case "starting1":
                                value = villagerManager.GetStartingVillagers()[0].name;
                                break;
                            case "starting2":
                                value = villagerManager.GetStartingVillagers()[1].name;
                                break;
                            // These three names come from stored instance settings and are then
                            // translated like the others.
                            case "firstresident":
                                value = Globals.instanceSettings.Get("first_house_resident");
                                break;
                            case "secondresident":
                                value = Globals.instanceSettings.Get("second_house_resident");
                                break;
                            case "scarf":
                                value = Globals.instanceSettings.Get("lost_scarf_villager");
                                break;

                        }

                        // A suffix not listed above is translated as written, so "<villager_x>"
                        // becomes Loc.Translate("x").
                        currentLine = currentLine.Replace(subString, Loc.Translate(value));
                    }
                }

                if (currentLine.Contains("<username>"))
                {
                    currentLine = currentLine.Replace("<username>", Globals.username);
                }

                if (currentLine.Contains("<cost_customize>"))
                {
                    currentLine = currentLine.Replace("<cost_customize>", customizePlayerItem.GetComponent<ItemBase>().price.ToString());
                }

                if (currentLine.Contains("<currentevent_"))
                {
                    // Only the first currentevent tag is handled; a startTime of 9 gives "9:00",
                    // and an unknown suffix is inserted as plain, untranslated text.
                    int startIndex = currentLine.IndexOf("<currentevent_");
                    int endIndex = currentLine.IndexOf(">", startIndex);

                    if (endIndex == -1)
                    {
                        WSDebug.LogWarning("Failed to close current event parameter in conversation");
                        currentLine = "PARSE FAIL";
                    }
                    else
                    {
                        string subString = currentLine.Substring(startIndex, endIndex - startIndex + 1);
                        string value = subString.Replace("<currentevent_", "").Replace(">", "");
                        switch (value)
                        {
                            case "starttime":
                                value = Globals.currentEvent.startTime.ToString() + ":00";
                                break;
                            case "endtime":
                                value = Globals.currentEvent.endTime.ToString() + ":00";
                                break;
                        }

                        currentLine = currentLine.Replace(subString, value);
                    }
                }

                if (currentLine.Contains("<fishingtournament_fish>"))
                {
                    FishingTournamentController tournament = FindObjectOfType<FishingTournamentController>();
                    // Without a tournament in the scene the tag is left in the line after the
                    // warning.
                    if (!tournament)
                    {
                        WSDebug.LogWarning("Trying to show dialog containing fishing tournament dialog with no tournament active");
                    }
                    else
                    {
                        currentLine = currentLine.Replace("<fishingtournament_fish>", Loc.Translate(tournament.fishToCatch.fish.gameObject));
                    }

                }

                if (currentLine.Contains("<item_"))
                {
                    // Only the first <item_…> tag is replaced, by the translation of the key after
                    // "item_".
                    int startIndex = currentLine.IndexOf("<item_");
                    int endIndex = currentLine.IndexOf(">", startIndex);

                    string subString = currentLine.Substring(startIndex, endIndex - startIndex + 1);
                    string value = subString.Replace("<item_", "").Replace(">", "");

                    currentLine = currentLine.Replace(subString, Loc.Translate(value));

                }

                // The theme tags are filled only while Globals.lootLocker is set.
                if (Globals.lootLocker)
                {
                    if (currentLine.Contains("<online_current_theme>"))
                    {
                        currentLine = currentLine.Replace("<online_current_theme>", Loc.Translate(Globals.lootLocker.currentChallengeTheme));
                    }

                    if (currentLine.Contains("<online_last_theme>"))
                    {
                        currentLine = currentLine.Replace("<online_last_theme>", Loc.Translate(Globals.lootLocker.lastChallengeTheme));
                    }
                }

                if (currentLine.Contains("<first_requests_0>"))
                {
                    currentLine = currentLine.Replace("<first_requests_0>", Loc.Translate(NarrativeManager.instance.firstRequestsItem0));
                }

                if (currentLine.Contains("<first_requests_1>"))
                {
                    currentLine = currentLine.Replace("<first_requests_1>", Loc.Translate(NarrativeManager.instance.firstRequestsItem1));
                }

                if (currentLine.Contains("<bridge_plank_count>"))
                {
                    currentLine = currentLine.Replace("<bridge_plank_count>", NarrativeManager.instance.bridgePlankAmount.ToString(CultureInfo.InvariantCulture));
                }

                if (currentLine.Contains("<tree_plant_amount>"))
                {
                    currentLine = currentLine.Replace("<tree_plant_amount>", NarrativeManager.instance.plantTreesAmount.ToString(CultureInfo.InvariantCulture));
                }

                if (currentLine.Contains("<flower_plant_amount>"))
                {
                    currentLine = currentLine.Replace("<flower_plant_amount>", NarrativeManager.instance.plantFlowersAmount.ToString(CultureInfo.InvariantCulture));
                }

                if (currentLine.Contains("<broken_chair_resource>"))
                {
                    currentLine = currentLine.Replace("<broken_chair_resource>", Loc.Translate(NarrativeManager.instance.brokenChairRequiredResource));
                }

                if (currentLine.Contains("<bench_request_amount>"))
                {
                    currentLine = currentLine.Replace("<bench_request_amount>", NarrativeManager.instance.benchQuestAmount.ToString(CultureInfo.InvariantCulture));
                }

                // Builds one line per cost of the first request item; costs of 4 wood and 2 stone
                // give "Wood x 4\nStone x 2\n" with translated names.
                if (currentLine.Contains("<first_requests_0_craftinfo>"))
                {
                    string craft0 = "";
                    foreach (var item in NarrativeManager.instance.firstRequestsItem0.GetComponent<ItemBase>().costs)
                    {
                        craft0 += Loc.Translate(item.item) + " x " + item.amount.ToString(CultureInfo.InvariantCulture) + "\n";
                    }
                    currentLine = currentLine.Replace("<first_requests_0_craftinfo>", craft0);
                }

                if (currentLine.Contains("<first_requests_1_craftinfo>"))
                {
                    string craft1 = "";
                    foreach (var item in NarrativeManager.instance.firstRequestsItem1.GetComponent<ItemBase>().costs)
                    {
                        craft1 += Loc.Translate(item.item) + " x " + item.amount.ToString(CultureInfo.InvariantCulture) + "\n";
                    }
                    currentLine = currentLine.Replace("<first_requests_1_craftinfo>", craft1);
                }

                // Runs after every tag substitution because tags such as "<request_item>" contain
                // underscores and would be broken by this replacement.
                currentLine = currentLine.Replace("_", "<waitfor=" + underscorePauseTime + ">");

                // The bracket markup is converted last, after the pause tags are in place.
                currentLine = ApplyFormatting(currentLine);

                outputLines.Add(currentLine);
            }

            return outputLines;
        }

        /// <summary>
        /// Names the character linked to a reward: the carpenter for blueprints, craftables and
        /// blueprint list items, the farmer for farm shop items and craftables, checked in that
        /// order with the first match winning. Relies on contentManager already looked up by
        /// PopulateLines; unmatched rewards give a fixed fallback text.
        /// </summary>
        private string GetSpecialRewardCharacter(string rewardGuid)
        {
            GameObject rewardObject = contentManager.Search(rewardGuid);
            if (rewardObject.GetComponent<MakerBlueprint>())
            {
                return Loc.Translate(carpenterCharacter.name);
            }
            else if (farmShopCraftables.FindByItemID(rewardGuid))
            {
                return Loc.Translate(farmerCharacter.name);
            }
            else if (farmShopItems.FindByItemID(rewardGuid))
            {
                return Loc.Translate(farmerCharacter.name);
            }
            else if (craftablesList.craftables.Contains(rewardObject))
            {
                return Loc.Translate(carpenterCharacter.name);
            }
            else if (blueprintsList.items.Contains(rewardObject))
            {
                return Loc.Translate(carpenterCharacter.name);
            }
            return "MISSING REWARD CHARACTER";
        }

        /// <summary>
        /// Removes underscores and wraps bracketed text in emphasis tags, so "Find [3 logs]"
        /// becomes "Find &lt;important&gt;&lt;b&gt;&lt;size=120%&gt;3
        /// logs&lt;/size&gt;&lt;/b&gt;&lt;/important&gt;".
        /// </summary>
        private string ApplyFormatting(string onString)
        {
            string forcewait = "_";
            string importantstart = "[";
            string importantReplacestart = "<important><b><size=120%>";
            string importantend = "]";
            string importantReplaceend = "</size></b></important>";

            return onString.Replace(forcewait, "").Replace(importantstart, importantReplacestart).Replace(importantend, importantReplaceend);
        }

        /// <summary>
        /// Runs once the last line has finished: shows the responses if there are any and stops the
        /// speaker's talking animation and mouth.
        /// </summary>
        private void TextFillingDone()
        {
            if (responses.Count > 0)
            {
                responseUI.SetActive(true);
                if (Globals.gamePadMode)
                {
                    // In gamepad mode the first button is selected so navigation starts on a
                    // choice.
                    _eventSystem.SetSelectedGameObject(responseHolder.GetChild(0).gameObject);
                }
                _eventSystem.sendNavigationEvents = true;
                Globals.gameCursor.visible = true;
            }
            textEnd = true;
            canSkip = true;
            currentSpeaker.animator.SetBool("conversation_talk", false);
            currentSpeaker.GetComponent<FaceAnimation>().SetMouthFlapping(false);
        }

        /// <summary>
        /// Resets the typing state before new text fills: hides the continue icon and the responses
        /// and blocks advancing.
        /// </summary>
        public void TestFillingPre()
        {
            continueIcon.SetActive(false);
            responseUI.SetActive(false);
            canSkip = false;
            textEnd = false;
        }

        /// <summary>
        /// A line has finished typing: shows the continue icon, allows advancing and, on the last
        /// line, also runs TextFillingDone.
        /// </summary>
        public void ContinueReady()
        {
            continueIcon.SetActive(true);
            canSkip = true;
            currentSpeaker.animator.SetBool("conversation_talk", false);
            currentSpeaker.GetComponent<FaceAnimation>().SetMouthFlapping(false);
            if (textDisplay.lastLine)
            {
                TextFillingDone();
            }
        }

        /// <summary>
        /// Restarts the speaker's talking animation and mouth as the next line begins.
        /// </summary>
        public void NextLine()
        {
            currentSpeaker.animator.SetBool("conversation_talk", true);
            currentSpeaker.GetComponent<FaceAnimation>().SetMouthFlapping(true);
        }

        /// <summary>
        /// from must be a button built by DisplayPointContent, since the dictionary lookup fails
        /// for any other object.
        /// </summary>
        public void ChooseResponse(GameObject from)
        {
            Globals.gameCursor.visible = false;
            responseUI.SetActive(false);
            showPointRoutine = StartCoroutine(ShowPoint(responses[from]));
            avatar.animator.Play("DialogNod");
        }

        /// <summary>
        /// Advances the conversation on a forward press. While text is typing it skips to the end;
        /// otherwise it finishes, follows the auto-next point, moves to the next line or, with a
        /// gamepad, picks the selected response.
        /// </summary>
        public void ClickForward()
        {
            // Input is ignored during the first second of each point.
            if (timePointShown < 1)
            {
                return;
            }

            if (!canSkip)
            {
                textDisplay.Skip();
            }
            else
            {
                currentSpeaker.faceAnim.Reset();
                // With no responses and all text shown, the conversation ends unless an auto-next
                // point is waiting.
                if (responses.Count == 0 && textEnd && autoNextPoint == null)
                {
                    FinishConversation();
                }
                else if (responses.Count == 0 && textEnd && autoNextPoint != null)
                {
                    showPointRoutine = StartCoroutine(ShowPoint(autoNextPoint));
                }
                else if (!responseUI.activeInHierarchy)
                {
                    textDisplay.NextLine();
                }
                else if (responses.Count > 0 && _responsesVisibleTime > 0.3f && Globals.gamePadMode)
                {
                    if (_eventSystem.currentSelectedGameObject)
                    {
                        ChooseResponse(_eventSystem.currentSelectedGameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the conversation unless a point with noCancel has disabled cancelling.
        /// </summary>
        public void CancelPressed()
        {
            if (!canCancel)
            {
                return;
            }

            FinishConversation();
        }

        /// <summary>
        /// Ends the conversation and undoes what StartDialog and SetSpeaker set up: locks, gazes,
        /// animations, interaction, camera, HUD, cursor and the conversation helper. It also raises
        /// the villager's relationship with the player and records the day it was last spoken to.
        /// </summary>
        public void FinishConversation()
        {
            additionalRequestInfo = null;
            uiCanvas.enabled = false;
            villager.conversationLocked = false;
            villager.noDialogOnInteract = false;
            if (currentSpeaker)
            {
                currentSpeaker.GetComponent<FaceAnimation>().SetMouthFlapping(false);
                LookAround speakerLook = currentSpeaker.GetComponentInChildren<LookAround>();
                speakerLook.canLookAway = true;
                speakerLook.CancelLook(false);
                currentSpeaker.animator.SetBool("conversation_talk", false);
                currentSpeaker.animator.SetBool("conversation_exit", true);
            }

            LookAround avatarLook = avatar.GetComponent<LookAround>();
            avatarLook.canLookAway = true;
            avatarLook.CancelLook(false);

            currentSpeaker = null;

            foreach (Villager lockedCharacter in lockedCharacters)
            {
                lockedCharacter.conversationLocked = false;
            }

            showPointRoutine = null;

            // Deactivating stops coroutines run by this component, including a ShowPoint or
            // PerformPointActions still in progress; those run on the avatar keep going.
            gameObject.SetActive(false);
            avatar.StopInteraction(gameObject, true);
            avatar.StopInteraction(villager.gameObject, true);

            // While a CutsceneTemplate is present the camera is left where it is.
            if (!FindObjectOfType<CutsceneTemplate>())
            {
                _gameCamera.ReturnCamera(0.5f);
            }
            villager.EndInteraction();

            avatar.hud.SetActive(true, true);
            FindObjectOfType<AmbientDialog>().inCutscene = false;
            Globals.gameCursor.visible = false;

            // Destroying the component makes SetSpeaker see it as missing and create a new one
            // next conversation.
            Destroy(villagerConversation);

            villager.villagerData.IncreaseRelationship("player");

            villager.villagerData.status.saveData.lastDaySpokenTo = worldTime.GetPlaytimeGameDays();
        }

        /// <summary>
        /// Shows the request popup at full opacity and fades it out on the avatar's coroutine.
        /// </summary>
        public void ShowRequestPopup()
        {
            requestPopupGroup.alpha = 1;
            avatar.StartCoroutine(FadeRequestPopup());
        }

        /// <summary>
        /// Fades linearly over 2 seconds, so at t 0.5 the alpha is 0.75; the final step sets it to
        /// exactly 0.
        /// </summary>
        IEnumerator FadeRequestPopup()
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            float t = 0;
            while (t < 2f)
            {
                requestPopupGroup.alpha = 1 - (t / 2f);
                t += Time.deltaTime;
                yield return wait;
            }
            requestPopupGroup.alpha = 0;
        }

        /// <summary>
        /// Flips visibility of the debug text that ShowPoint fills with the point id, source,
        /// connections and conditions.
        /// </summary>
        public void ToggleDebug()
        {
            debugTextVisible = !debugTextVisible;
            dialogPointDebugText.gameObject.SetActive(debugTextVisible);
        }
    }
}
