/*
 * Acts as one entry in the save slot list, passing its click or delete to the owning UI_SaveSlots
 * together with its slotName. In gamepad mode it asks the list to scroll to it when selected, and
 * it shows its own delete button only outside gamepad mode.
 */
using Dallalor.Core;
using TMPro;
using UnityEngine;

namespace Dallalor.UI
{
    public class UI_SaveSlot : MonoBehaviour
    {
        /// <summary>
        /// Both fields are filled in by UI_SaveSlots.RefreshList when the entry is created.
        /// </summary>
        [HideInInspector] public UI_SaveSlots saveSlotUI;
        [HideInInspector] public string slotName;
        
        [SerializeField] private GameObject deleteButton;

        public TextMeshProUGUI slotNameText;
        public TextMeshProUGUI slotModifyInfo;
        
        public GameObject currentSlotMarker;
        
        public void Clicked()
        {
            saveSlotUI.SwitchSlot(slotName);
        }

        public void Selected()
        {
            if(Globals.gamePadMode)
            {
                saveSlotUI.FocusOn(gameObject);
            }
        }

        /// <summary>
        /// Checked every frame, so the button follows mode switches at once. The list-level delete
        /// button in UI_SaveSlots does the opposite, which leaves exactly one delete control for
        /// each mode.
        /// </summary>
        private void Update()
        {
            if (Globals.gamePadMode && deleteButton.activeInHierarchy)
            {
                deleteButton.SetActive(false);
            }
            else if(!Globals.gamePadMode && !deleteButton.activeInHierarchy)
            {
                deleteButton.SetActive(true);
            }
        }

        public void Delete()
        {
            saveSlotUI.Delete(slotName);
        }
    }
}
