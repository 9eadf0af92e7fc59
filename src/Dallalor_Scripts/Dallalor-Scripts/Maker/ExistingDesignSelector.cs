/*
 * Lists saved designs as buttons and lets the player pick one to edit. Show fills the list on
 * first use or when it is not returning from an edit, then reselects the last chosen button.
 * Selected remembers the focused button before asking the chooser to edit the design with that
 * guid. ConfirmPressed clicks whichever button has focus.
 */
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UICore;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Dallalor.Maker {
    public class ExistingDesignSelector : MonoBehaviour {
        [SerializeField] GameObject itemUIPrefab;
        [SerializeField] Transform itemPanel;
        [SerializeField] RawImage previewImage;

        MakerChooser chooser;
        List<UI_ItemExistingCreation> buttons = new List<UI_ItemExistingCreation>();
        GameObject lastSelected;
        EventSystem _eventSystem;

        public void Show(MakerChooser chooser, bool returningFromEdit) {
            this.chooser = chooser;
            _eventSystem = FindObjectOfType<EventSystem>();

            // Returning from an edit keeps the existing buttons and focus; an empty list is
            // rebuilt anyway.
            if (!returningFromEdit || buttons.Count == 0) {
                Fill();
                // The first button gets focus, or nothing when there are no designs.
                lastSelected = buttons.Count > 0 ? buttons[0].gameObject : null;
            }

            // A null lastSelected clears the focus.
            _eventSystem.SetSelectedGameObject(lastSelected);
            _eventSystem.sendNavigationEvents = true;
        }

        // The player's own designs, then the bundled ones
        void Fill() {
            foreach (UI_ItemExistingCreation b in buttons) {
                Destroy(b.gameObject);
            }
            buttons.Clear();

            ContentManager contentManager = ContentManager.manager;
            foreach (bool bundled in new[] { false, true }) {
                foreach (GameObject design in contentManager.customContentLookup.GetItemsList(bundled).items) {
                    UI_ItemExistingCreation ui = Instantiate(itemUIPrefab, itemPanel).GetComponent<UI_ItemExistingCreation>();
                    // Each design must carry an ItemBase; its guid is what Selected later
                    // receives.
                    ui.Init(design.GetComponent<ItemBase>().guid, contentManager.GetThumbnail(design), this);
                    buttons.Add(ui);
                }
            }
        }

        public void NewSelection(Texture2D tex) {
            previewImage.texture = tex;
        }

        public void Selected(string fileGuid) {
            // Remembered before the hand-off, so returning from the edit refocuses the same
            // button.
            lastSelected = _eventSystem.currentSelectedGameObject;
            chooser.EditObject(ContentManager.manager.Search(fileGuid), false);
        }

        public void ConfirmPressed() {
            GameObject current = _eventSystem.currentSelectedGameObject;
            // With nothing focused, or focus on a control that is not a design button, confirm
            // does nothing.
            UI_ItemExistingCreation ui = current ? current.GetComponent<UI_ItemExistingCreation>() : null;
            if (ui) ui.Clicked();
        }
    }
}
