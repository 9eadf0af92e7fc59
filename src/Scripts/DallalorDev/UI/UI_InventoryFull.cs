using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using Dallalor.UICore;
using Dallalor.Player;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.UI
{
    /// <summary>
    /// Popup for an item the player is being given (toAdd): replace an inventory item, drop it, or
    /// destroy it.
    /// </summary>
    public class UI_InventoryFull : MonoBehaviour
    {
        private Avatar _avatar;

        // Flag handled from the parent Avatar layer
        // (because otherwise we destroy this object before we finish all our checks on it...)
        [HideInInspector]
        public bool finished = false;

        [SerializeField] private GameObject _firstSelectButton;

        [SerializeField] private GameObject destroyButton;

        // We wait to see if the callbacks to replace an item are finished
        private Coroutine swapRoutine;

        // Header
        [SerializeField] private RawImage itemIcon;
        [SerializeField] private TextMeshProUGUI amountUI;

        // Item we want to give the player
        private ObjectAmount toAdd;

        // We have given the player this item directly, remove the original
        bool removeOriginal = false;

        [Header("Audio")]
        [SerializeField] [FMODUnity.EventRef] private string buttonClickAudio;

        #region Open and Close
        public void Show(Avatar avatar, ObjectAmount toAdd, bool allowDestroy, bool removeOriginal)
        {
            this._avatar = avatar;
            this.toAdd = toAdd;
            this.removeOriginal = removeOriginal;

            // The cursor stays visible while open because Update forces it back. Done hides it
            // again.
            Globals.gameCursor.visible = true;
            destroyButton.SetActive(allowDestroy);
            itemIcon.texture = FindObjectOfType<ContentManager>().GetThumbnail(toAdd.item);
            amountUI.text = toAdd.amount.ToString(System.Globalization.CultureInfo.InvariantCulture);

            GetComponent<AppearAnimation>().Show();
        }

        // Give controller focus back to the first button
        public void RegainFocus()
        {
            if (Globals.gamePadMode)
            {
                FindObjectOfType<EventSystem>().SetSelectedGameObject(_firstSelectButton);
                Globals.gameCursor.SnapCursorTo(_firstSelectButton);
            }
        }
        #endregion

        private void Update()
        {
            // If cursor times out, bring it back
            if (!Globals.gameCursor.visible)
            {
                Globals.gameCursor.visible = true;
            }
        }

        private IEnumerator SwapItem()
        {
            List<ObjectAmount> received = new List<ObjectAmount>();
            // RequestSwapItem fills received. Waiting on the coroutine means the list is final
            // before it is read.
            Coroutine routine = StartCoroutine(_avatar.RequestSwapItem(received));
            yield return routine;
            
            // We didn't swap, drop item instead
            if (received.Count == 0)
            {
                // An empty result means nothing was swapped out, so toAdd is dropped and the popup
                // closes.
                DropItem();
                swapRoutine = null;
                yield break;
            }

            // removeOriginal comes from Show and is passed through unchanged.
            _avatar.inventory.Add(toAdd.item, toAdd.amount, removeOriginal);
            swapRoutine = null;
            Done();
        }

        public void Done()
        {
            Globals.gameCursor.visible = false;
            // finished is set before Destroy. Destroy is deferred to the end of the frame, so the
            // avatar can still read the flag.
            _avatar.StopInteraction(gameObject, true);
            finished = true;
            Destroy(gameObject);
        }

        public void Replace()
        {
            // A second press while a swap is pending is ignored, so only one swap runs at a time.
            if (swapRoutine == null)
            {
                swapRoutine = StartCoroutine(SwapItem());
            }
        }

        public void DestroyItem()
        {
            // Closes without adding or dropping, so the item is discarded.
            Done();
        }

        public void DropItem()
        {
            _avatar.DropPickup(toAdd, false);
            Done();
        }

        public void ConfirmPressed()
        {
            // Simulate a click event
            FindObjectOfType<EventSystem>().currentSelectedGameObject.GetComponent<EventTrigger>().OnPointerClick(null);

            if (!string.IsNullOrEmpty(buttonClickAudio))
            {
                Globals.audioManager.PlaySound(buttonClickAudio, transform.position, false);
            }
        }
    }
}
