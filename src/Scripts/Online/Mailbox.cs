/*
 * Drives the in-world mailbox screen over a shared MailInbox. StartInteration opens the panel,
 * hides the avatar HUD and calls Refresh, which rebuilds one preview per visible letter with
 * unread letters first. ViewMessage shows a letter, spawns its attachment entries, marks it read
 * and remembers the preview's position. CloseMessage uses that position to put the selection back.
 * ConfirmPressed and CancelPressed map controller buttons onto these actions. Delete flags the
 * open letter and refreshes. The preview dictionary, openMessage and openLetterIndex are shared
 * between these calls, so a letter can only be viewed after a Refresh that showed it.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Dallalor.Building;
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.UICore;
using LootLocker.Requests;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Dallalor.Online {
    public class Mailbox : MonoBehaviour {
        [SerializeField] private WorldTime _worldTime;
        /// <summary>
        /// Shared letter store; supplies the letters and the newMail flag.
        /// </summary>
        [SerializeField] MailInbox inbox;
        /// <summary>
        /// Taken from the InputReceiver in StartInteration; Close uses it, so Close expects
        /// StartInteration to have run first.
        /// </summary>
        [HideInInspector] public Avatar avatar;
        [SerializeField] GameObject ui;
        [SerializeField] GameObject letterPrefab;
        [SerializeField] Transform lettersArea;
        [SerializeField] Slider scrollbar;

        [Header("Message View")]
        [SerializeField] GameObject messageView;
        [SerializeField] TextMeshProUGUI mvSenderName;
        [SerializeField] TextMeshProUGUI mvMessageContent;
        [SerializeField] Transform mvAttachmentsArea;
        [SerializeField] GameObject mvAttachmentPrefab;

        /// <summary>
        /// Rebuilt by each Refresh, mapping each shown letter to its preview; ViewMessage requires
        /// the letter to be present here.
        /// </summary>
        Dictionary<LetterBase, UI_LetterPreview> lookup;
        LetterBase openMessage;
        EventSystem _eventSystem;
        /// <summary>
        /// Sibling index under lettersArea of the preview last opened; CloseMessage selects it
        /// again.
        /// </summary>
        int openLetterIndex;

        public ScrollRect scrollRect;
       
        [SerializeField] TextMeshProUGUI mailboxHeader;

        /// <summary>
        /// Markers that SetNotificationVisible shows while the inbox has unread letters.
        /// </summary>
        [SerializeField] private List<GameObject> newMailNotifications;

        [Header("Audio")] 
        [SerializeField, FMODUnity.EventRef] private string openMailboxAudioEvent;
        [SerializeField, FMODUnity.EventRef] private string letterOpenAudioEvent;
        [SerializeField, FMODUnity.EventRef] private string letterCloseAudioEvent;

        /// <summary>
        /// Everything starts hidden; the markers only appear after SetNotificationVisible.
        /// </summary>
        void Awake() {
            foreach(var not in newMailNotifications)
                not.SetActive(false);

            ui.SetActive(false);
            messageView.SetActive(false);
            _eventSystem = FindObjectOfType<EventSystem>(); 
        }

        public void SetNotificationVisible() {
            foreach(var not in newMailNotifications)
                not.SetActive(inbox.newMail);
        }

        /// <summary>
        /// Takes the avatar from the InputReceiver on this object, hides its HUD, shows the cursor
        /// and plays the open sound when an event is assigned.
        /// </summary>
        public void StartInteration() {
            ui.SetActive(true);
            Refresh();
            avatar = GetComponent<InputReceiver>().avatar;
            avatar.hud.SetActive(false, true);
            Globals.gameCursor.visible = true;
            GetComponent<AppearAnimation>().Show();
            
            if (!string.IsNullOrEmpty(openMailboxAudioEvent)) {
                Globals.audioManager.PlaySound(openMailboxAudioEvent, transform.position, false);
            }
        }

        /// <summary>
        /// Previews made by Refresh, which destroys them at the start of its next run.
        /// </summary>
        List<GameObject> letterObjects = new List<GameObject>();
        void Refresh() {
            foreach(var o in letterObjects) {
                Destroy(o);
            }
            lookup = new Dictionary<LetterBase, UI_LetterPreview>();
            
            int lettersCount = 0;
            // OrderBy on a bool puts false before true, so unread letters come first. The sort is
            // stable, so each group keeps inbox order.
            var letterList = inbox.GetLetters().OrderBy(l => l.read == true);

            GameObject lastLetter = null;

            foreach(LetterBase l in letterList) {
                // A deliverDay of -1 or less shows the letter at once. Otherwise it stays hidden
                // until the playtime day reaches it: deliverDay 40 is hidden on day 39 and shown
                // on day 40. Hidden letters are also left out of the header count.
                if (l.deliverDay > -1 && _worldTime.GetPlaytimeGameDays() < l.deliverDay)
                    continue;

                GameObject tempLetter = Instantiate(letterPrefab, lettersArea);
                // Keeps the first preview created, which is the one selected below.
                if (!lastLetter) {
                    lastLetter = tempLetter;
                }
                UI_LetterPreview previewScript = tempLetter.GetComponent<UI_LetterPreview>();
                letterObjects.Add(tempLetter);
                previewScript.Init(l, this);
                lookup.Add(l, previewScript);
                lettersCount++;
            }

            // With no previews, nothing is selected and navigation is left as it was.
            if (lettersCount > 0) {
                _eventSystem.SetSelectedGameObject(lastLetter);
                //set cursor to the first letter in the list
                _eventSystem.sendNavigationEvents = true;
            }

            // RebuildLayout() will not run until the next frame, so wait for it
            // call coroutine to delay this by a frame
            StartCoroutine(DelayScrollUp());

            // The translated title is followed by the number of shown letters in parentheses.
            mailboxHeader.text = Loc.Translate("mailbox") + "   (" + lettersCount + ")";
        }

        IEnumerator DelayScrollUp() {
            yield return new WaitForEndOfFrame();
            scrollbar.value = 1;
        }

        /// <summary>
        /// Undoes StartInteration, then updates the new-mail markers, since viewing may have read
        /// the last unread letter.
        /// </summary>
        public void Close() {
            ui.SetActive(false);
            avatar.hud.SetActive(true, true);
            GetComponent<InputReceiver>().avatar.StopAllInteraction();
            Globals.gameCursor.visible = false;

            _eventSystem.sendNavigationEvents = false;
            _eventSystem.SetSelectedGameObject(null);

            SetNotificationVisible();
        }

        /// <summary>
        /// Relies on the preview order under lettersArea being unchanged since ViewMessage stored
        /// openLetterIndex.
        /// </summary>
        public void CloseMessage() {
            openMessage = null;
            messageView.SetActive(false);
            _eventSystem.SetSelectedGameObject(lettersArea.GetChild(openLetterIndex).gameObject);
            Globals.gameCursor.visible = true;

            _eventSystem.sendNavigationEvents = true;
        }

        /// <summary>
        /// Clears the previous attachments and spawns one entry per attachment id, passing this so
        /// an entry can call RemoveAttachment.
        /// </summary>
        public void ViewMessage(LetterBase message) {
            openMessage = message;

            messageView.SetActive(true);
            mvSenderName.text = message.sender;
            mvMessageContent.text = message.contents;

            foreach(Transform trans in mvAttachmentsArea) {
                Destroy (trans.gameObject);
            }

            GameObject firstAttachment = null;
            if (message.attachments != null) {
                foreach(string attachment in message.attachments) {
                    var attachmentObj = Instantiate(mvAttachmentPrefab, mvAttachmentsArea);
                    UI_LetterAttachment script = attachmentObj.GetComponent<UI_LetterAttachment>();
                    script.Init(attachment, this);
                    if (firstAttachment == null) {
                        firstAttachment = script.gameObject;
                    }
                    
                    if (!string.IsNullOrEmpty(letterOpenAudioEvent)) {
                        Globals.audioManager.PlaySound(letterOpenAudioEvent, transform.position, false);
                    }
                }
            }

            // The preview is updated before the flag is set; lookup[message] throws if the letter
            // was not in the last Refresh.
            lookup[message].SetRead();

            // mark message as read, and update preview
            if (message.read != true)
                message.read = true;

            // attempt to set cursor to first attachment if one exists
            if (message.attachments != null && message.attachments.Length > 0) {
                // With attachments, the selection goes to the first one; otherwise nothing is
                // selected and the cursor is hidden in gamepad mode.
                _eventSystem.SetSelectedGameObject(firstAttachment.gameObject);
            }
            else {
                _eventSystem.SetSelectedGameObject(null);
                if (Globals.gamePadMode) {
                    Globals.gameCursor.visible = false;
                }
            }

            // Stored for CloseMessage to restore the selection.
            openLetterIndex = lookup[message].transform.GetSiblingIndex();
        }

        /// <summary>
        /// Forwards to the open letter, so a letter must be open.
        /// </summary>
        public void RemoveAttachment(string id) {
            openMessage.RemoveAttachment(id);
        }

        #region Inputs

        /// <summary>
        /// Acts only when the selection is a letter preview or an attachment. It simulates a click
        /// through that object's EventTrigger with null event data, so the object must carry an
        /// EventTrigger.
        /// </summary>
        public void ConfirmPressed() {
            var selectedButton = _eventSystem.currentSelectedGameObject;

            if (!selectedButton)
                return;

            if (!selectedButton.GetComponent<UI_LetterPreview>() && !selectedButton.GetComponent<UI_LetterAttachment>()) 
                return;

            selectedButton.GetComponent<EventTrigger>().OnPointerClick(null);    
        }

        /// <summary>
        /// The first press closes an open letter; a press with no letter open closes the mailbox.
        /// </summary>
        public void CancelPressed() {
            if (messageView.activeInHierarchy) {
                CloseMessage();
                
                if (!string.IsNullOrEmpty(letterCloseAudioEvent)) {
                    Globals.audioManager.PlaySound(letterCloseAudioEvent, transform.position, false);
                }
            }
            else {
                Close();
            }
        }

        /// <summary>
        /// Deletion only sets a flag: the letter stays in the inbox and is saved with it, while
        /// GetLetters leaves it out. CloseMessage runs before Refresh so that openLetterIndex still
        /// points into the previews it was taken from.
        /// </summary>
        public void Delete() {
            if (openMessage == null) 
                return;

            openMessage.deleted = true;
            CloseMessage();
            Refresh();
        }
        #endregion
    }
    
}
