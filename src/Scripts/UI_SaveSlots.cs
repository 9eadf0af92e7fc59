/*
 * Builds one UI_SaveSlot entry for each subfolder of Globals.saveRoot and lets the player switch
 * to a slot, create one or delete one. Switching or creating writes the slot name to
 * Globals.saveGame and to the "save_slot" system setting, saves it, and reloads the MainMenu
 * scene. Deleting takes two steps: Delete records the name and opens a confirm prompt, and
 * ConfirmDelete removes the folder. After that it either reloads the scene, if the current slot
 * was removed, or rebuilds the list. A failed create or delete shows a translated error, and
 * closing that error loads the Boot scene.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Dallalor.UI
{
    public class UI_SaveSlots : MonoBehaviour
    {
        [SerializeField] private SettingsList systemSettings;
        
        [SerializeField] private GameObject saveSlotPrefab;
        [SerializeField] private Transform saveSlotContainer;
        [SerializeField] private ScrollRect _scrollRect;

        /// <summary>
        /// Holds the entries built by RefreshList. NewSlot also uses the count to choose the next
        /// slot name.
        /// </summary>
        private List<GameObject> slotUIs;
        private EventSystem _eventSystem;
        private string saveSlotDirectory;
        
        [HideInInspector] public GameObject mainMenuStartButton;
        [HideInInspector] public GameObject mainMenu;
        [SerializeField] private GameObject deleteButton;
        /// <summary>
        /// An empty string means no delete is pending.
        /// </summary>
        private string slotDeleteName;
        [SerializeField] private GameObject deleteConfirmPrompt;
        [SerializeField] private GameObject errorMessage;
        [SerializeField] private TextMeshProUGUI errorMessageText;


        private void Awake()
        {
            _eventSystem = FindObjectOfType<EventSystem>();
            deleteConfirmPrompt.SetActive(false);
            errorMessage.SetActive(false);
        }

        private void Start()
        {
            RefreshList();
        }

        /// <summary>
        /// Destroys any entries from an earlier build before creating new ones, so refreshing never
        /// duplicates rows.
        /// </summary>
        private void RefreshList()
        {
            // Clean out existing ones
            if (slotUIs != null)
            {
                foreach (var slotUI in slotUIs)
                {
                    Destroy(slotUI);
                }
            }
            
            // Rebuild list of save games
            slotUIs = new List<GameObject>();
            saveSlotDirectory = Globals.saveRoot;
            var tempSlotUI = (GameObject)null;
            var i = 0;
            
            foreach (var directory in System.IO.Directory.GetDirectories(saveSlotDirectory))
            {            
                tempSlotUI = Instantiate(saveSlotPrefab, saveSlotContainer);
                slotUIs.Add(tempSlotUI);
                var tempSlotScript = tempSlotUI.GetComponent<UI_SaveSlot>();
                tempSlotScript.slotName = Path.GetFileName(directory);
                var directoryInfo = new DirectoryInfo(directory);
                tempSlotScript.saveSlotUI = this;
                tempSlotScript.slotNameText.text = Path.GetFileName(directory);
                tempSlotScript.slotModifyInfo.text =
                    directoryInfo.LastWriteTime.ToString(CultureInfo.CurrentCulture);
                // The current-slot marker shows only on the entry whose folder name equals
                // Globals.saveGame exactly.
                tempSlotScript.currentSlotMarker.SetActive(Path.GetFileName(directory) == Globals.saveGame);
                i++;
            }
            
            // Selects the first entry and turns navigation back on, because the delete prompt and
            // error popup may have left it off.
            _eventSystem.SetSelectedGameObject(slotUIs[0]);
            Globals.gameCursor.visible = true;
            _eventSystem.sendNavigationEvents = true;
            // A normalized y of 1 is the top of a ScrollRect, so the list opens scrolled to the
            // top.
            _scrollRect.normalizedPosition = new Vector2(0, 1);
        }

        /// <summary>
        /// An empty name means "use the selected entry", which lets a gamepad button call this
        /// without an argument.
        /// </summary>
        public void SwitchSlot(string slotName = "")
        {
            if(slotName == "")
            {
                slotName = _eventSystem.currentSelectedGameObject.GetComponent<UI_SaveSlot>().slotName;
            }

            SetSlot(slotName);
        }

        public void NewSlot()
        {
            // Names are two-digit numbers starting at the entry count plus one. With folders 01,
            // 02 and 04, the count is 3 and "04" is tried first. The first retry recomputes "04"
            // again, and the next one gives "05", which is free.
            var newSlot = (slotUIs.Count + 1).ToString("00", CultureInfo.InvariantCulture);
            var add = 1;
            while (System.IO.Directory.Exists(System.IO.Path.Combine(saveSlotDirectory, newSlot)))
            {
                newSlot = (slotUIs.Count + add).ToString("00", CultureInfo.InvariantCulture); 
                add++;
            }

            try
            {
                // If creating the folder fails, an error is shown and the method returns without
                // switching slot.
                Directory.CreateDirectory(Path.Combine(saveSlotDirectory, newSlot));
            }
            catch (System.Exception e)
            {
                ShowError("menu_new_save_failed");
                Debug.Log(e);
                return;
            }

            if (Directory.Exists(Path.Combine(saveSlotDirectory, newSlot)))
            {
                SetSlot(newSlot);
            }
        }

        /// <summary>
        /// Order matters here: the global and the setting are updated and saved before MainMenu
        /// reloads its settings, and only then is the MainMenu scene reloaded.
        /// </summary>
        private void SetSlot(string slotName)
        {
            Globals.saveGame = slotName;
            systemSettings.Set("save_slot", slotName);
            systemSettings.ProcessQueue();
            systemSettings.Save();
            mainMenu.GetComponent<MainMenu>().LoadSettings();
            SceneManager.LoadScene("MainMenu");
        }

        /// <summary>
        /// Gives focus and the avatar's interaction back to the main menu and re-enables its
        /// buttons. Unity's Destroy takes effect at the end of the frame, so the line after it
        /// still runs.
        /// </summary>
        public void Close()
        {
            _eventSystem.SetSelectedGameObject(mainMenuStartButton);
            GetComponent<InputReceiver>().avatar.InteractWith(mainMenu);
            Destroy(gameObject);
            mainMenu.GetComponent<MainMenu>().SetButtonsActive(true);
        }
        
        public void FocusOn(GameObject listItem)
        {
           _scrollRect.ScrollToCenter(listItem);
        }

        /// <summary>
        /// In gamepad mode this single button deletes whichever entry is selected, in place of the
        /// per-entry buttons that UI_SaveSlot hides.
        /// </summary>
        private void Update()
        {
            if (Globals.gamePadMode && !deleteButton.activeInHierarchy)
            {
                deleteButton.SetActive(true);
            }
            else if(!Globals.gamePadMode && deleteButton.activeInHierarchy)
            {
                deleteButton.SetActive(false);
            }
        }
        
        /// <summary>
        /// The same empty-name rule as SwitchSlot applies. The name is only stored here, and
        /// nothing is deleted until ConfirmDelete.
        /// </summary>
        public void Delete(string slotName = "")
        {
            if(slotName == "")
            {
                slotName = _eventSystem.currentSelectedGameObject.GetComponent<UI_SaveSlot>().slotName;
            }

            slotDeleteName = slotName;
            ShowDeleteConfirm();
        }

        private void ShowDeleteConfirm()
        {
            deleteConfirmPrompt.SetActive(true);
            var avatar = GetComponent<InputReceiver>().avatar;
            // The prompt becomes the avatar's interaction target, so input goes to it rather than
            // to the list behind it.
            avatar.SetInteractObject(deleteConfirmPrompt);
            avatar.StartInteraction();
            if (Globals.gamePadMode)
            {
                Globals.gameCursor.visible = false;
            }
        }

        public void ConfirmDelete()
        {
            if (slotDeleteName != "")
            {
                var tempFolder = slotDeleteName;
                try
                {
                    // If the folder cannot be deleted, an error is shown and the method returns
                    // with the prompt still open.
                    Directory.Delete(Path.Combine(Globals.saveRoot, tempFolder), true);
                }
                catch (System.Exception e)
                {
                    ShowError("menu_delete_save_failed");
                    Debug.Log(e);
                    return;
                }
            }
            
            // When the deleted slot was the one in use, the setting moves to the first remaining
            // folder after sorting: deleting "01" while "02" and "05" remain selects "02".
            var currentlyPlaying = slotDeleteName == Globals.saveGame;
            var allFolders = System.IO.Directory.GetDirectories(Globals.saveRoot);
            System.Array.Sort(allFolders);
            if (currentlyPlaying && allFolders.Length > 0)
            {
                Globals.saveGame = Path.GetFileName(allFolders[0]);
                systemSettings.Set("save_slot", Path.GetFileName(allFolders[0]));
            }
            else if (currentlyPlaying)
            {
                // We've deleted everything so re-set default slot
                systemSettings.Set("save_slot", "01");
            }
            systemSettings.ProcessQueue();
            systemSettings.Save();

            // Deleting the active slot reloads the whole scene instead of just rebuilding the
            // list.
            if (currentlyPlaying)
            {
                mainMenu.GetComponent<MainMenu>().LoadSettings();
                SceneManager.LoadScene("MainMenu");
                return;
            }
            
            deleteConfirmPrompt.SetActive(false);
            slotDeleteName = "";

            GetComponent<InputReceiver>().avatar.StopInteraction(deleteConfirmPrompt, true);
            
            Globals.gameCursor.visible = true;
            RefreshList();
        }

        public void CancelDelete()
        {
            // Clears the pending name and puts the selection back on the first entry before hiding
            // the prompt.
            slotDeleteName = "";
            GetComponent<InputReceiver>().avatar.StopInteraction(deleteConfirmPrompt, true);
            
            _eventSystem.SetSelectedGameObject(slotUIs[0]);
            Globals.gameCursor.visible = true;
            deleteConfirmPrompt.SetActive(false);
        }

        private void ShowError(string messageText)
        {
            errorMessageText.text = Loc.Translate(messageText);
            errorMessage.SetActive(true);
            GetComponent<InputReceiver>().avatar.InteractWith(errorMessage);
            // Navigation is switched off while the error shows. RefreshList turns it back on.
            _eventSystem.sendNavigationEvents = false;
        }

        /// <summary>
        /// This executes when closing Save Slot error popup. It will escape to boot.
        /// </summary>
        public void ErrorClose()
        {
            SceneManager.LoadScene("Boot");
        }
    }
}
