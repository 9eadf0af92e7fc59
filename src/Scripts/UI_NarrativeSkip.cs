/*
 * Presents a choice, opened by InteractStart, between wiping the saved game to start over and
 * upgrading the current save by applying preset settings, tutorial flags, quest completions and
 * unlocks. StartAgain and Upgrade each open one warning panel and do nothing while either panel is
 * already open. ConfirmChoice then runs the action for whichever panel is showing, and
 * CancelPressed just closes it. Every confirming path, DebugSkip included, hides all three panels
 * and then starts MainMenu's AnimateToGame coroutine. Awake hides the panels, and it hides the
 * skip button unless one particular command-line argument was passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Quests;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace Dallalor.UI
{
    public class UI_NarrativeSkip : MonoBehaviour
    {
        [SerializeField] private SettingsList instanceSettings;
        [SerializeField] private SettingsList progressTracker;
        [SerializeField] private SettingsList unlocks;
        [SerializeField] private QuestList questList;
        
        [SerializeField] private List<SettingChange> upSettings;
        [SerializeField] private List<Quest> upCompleteQuests;
        [SerializeField] private List<TutorialStep> upTutorials;
        [SerializeField] private List<GameObject> upUnlocks;
        [SerializeField] private List<StringValue> upCreationUnlocks;
        [SerializeField] private MainMenu mainMenu;

        [SerializeField] private GameObject warningUpgrade;
        [SerializeField] private GameObject warningErase;
        [SerializeField] private GameObject ui;
        [SerializeField] private GameObject skipButton;
        
        /// <summary>
        /// Shows the panel, stops the EventSystem from sending move, submit and cancel events, and
        /// clears the current selection. In gamepad mode it also hides the game cursor.
        /// </summary>
        public void InteractStart()
        {
            ui.SetActive(true);
            var es = FindObjectOfType<EventSystem>();
            es.sendNavigationEvents = false;
            es.SetSelectedGameObject(null);
            if (Globals.gamePadMode)
            {
                Globals.gameCursor.visible = false;
            }
        }


        private void Awake()
        {
            warningErase.SetActive(false);
            warningUpgrade.SetActive(false);
            ui.SetActive(false);
            
            var args = Environment.GetCommandLineArgs();
            // The skip button stays visible only when the exact argument string is among the
            // process's command-line arguments.
            if(!args.Contains("Dev29WERFi£$"))
                skipButton.SetActive(false);
        }

        /// <summary>
        /// Writes the upgrade data into three settings lists and the quest list, then saves all
        /// four. The Set calls in this file are always followed by ProcessQueue on the same list
        /// before it is handed to SaveAndCompress, and this method keeps that order for every list.
        /// </summary>
        private void ConfirmUpgrade()
        {
            foreach (var setting in upSettings)
            {
                instanceSettings.Set(setting);
            }

            foreach (var tutorial in upTutorials)
            {
                // Each tutorial is marked done under a key built from its id, so a tutorialID of 4
                // gives the key "tutorial_4_complete".
                instanceSettings.Set("tutorial_"+tutorial.tutorialID+"_complete", "true");
            }

            // The quest list is reloaded before any stage is written, so the completed stages are
            // set on the list as it stands after the reload.
            questList.loaded = false;
            questList.Load();
            
            foreach (var quest in upCompleteQuests)
            {
                // A quest counts as finished when its stage equals its stage count, one past the
                // last index: a quest with 3 stages gets stage 3.
                quest.stage = quest.stages.Count;
            }
            
            progressTracker.loaded = false;
            progressTracker.Load();

            foreach (var unlock in upUnlocks)
            {
                // Each item's guid is recorded as "true" in the progress tracker here and again in
                // the unlocks list below, after each list has been reloaded.
                progressTracker.Set(unlock.GetComponent<Item>().guid, "true");
            }
            unlocks.loaded = false;
            unlocks.Load();
            foreach (var unlock in upUnlocks)
            {
                unlocks.Set(unlock.GetComponent<Item>().guid, "true");
            }
            foreach (var unlock in upCreationUnlocks)
            {
                // Creation unlocks are plain string keys rather than item guids.
                unlocks.Set(unlock.value, "true");
            }
            
            instanceSettings.ProcessQueue();
            progressTracker.ProcessQueue();
            unlocks.ProcessQueue();
            Globals.saveManager.SaveAndCompress(instanceSettings);
            Globals.saveManager.SaveAndCompress(questList);
            Globals.saveManager.SaveAndCompress(unlocks);
            Globals.saveManager.SaveAndCompress(progressTracker);

            warningErase.SetActive(false);
            warningUpgrade.SetActive(false);
            ui.SetActive(false);
            
            mainMenu.StartCoroutine(mainMenu.AnimateToGame());
        }

        /// <summary>
        /// Deletes save files and player content, resets the save and content managers, and sends
        /// the menu into a brand-new game.
        /// </summary>
        private void ConfirmStartAgain()
        {
            var files = System.IO.Directory.GetFiles(Globals.savePath);
            foreach(var file in files)
            {
                // Only files directly inside savePath are checked, not subfolders. A file is kept
                // when its name without the extension starts with "cust" in any letter case, so
                // "Custom_01.sav" survives and "settings.dat" is deleted.
                if (!System.IO.Path.GetFileNameWithoutExtension(file).ToLowerInvariant()
                    .StartsWith("cust"))
                {
                    try
                    {
                        System.IO.File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        // The exception is logged and then rethrown, so a file that cannot be
                        // deleted stops the whole method and the remaining steps never run.
                        throw;
                    }
                }
            }

            if (System.IO.Directory.Exists(ContentManager.manager.playerContentPath))
            {
                try
                {
                    // The player content folder is removed recursively along with everything
                    // inside it.
                    System.IO.Directory.Delete(ContentManager.manager.playerContentPath, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    throw;
                }
            }

            Globals.saveManager.ResetSaveDataLoadState();
            Globals.saveManager.ResetLevelSaveData();
            Globals.contentManager.Wipe();
            mainMenu.LoadSettings();
            mainMenu.brandNewGame = true;
            // Only instanceSettings has its queue processed here, and nothing is saved explicitly.
            instanceSettings.ProcessQueue();
            
            warningErase.SetActive(false);
            warningUpgrade.SetActive(false);
            ui.SetActive(false);
            
            mainMenu.StartCoroutine(mainMenu.AnimateToGame());
        }

        public void StartAgain()
        {
            // Only one warning can be open at a time, so a second press cannot stack the erase and
            // upgrade prompts.
            if (warningErase.activeInHierarchy || warningUpgrade.activeInHierarchy)
                return;
            warningErase.SetActive(true);
        }

        public void Upgrade()
        {
            if (warningErase.activeInHierarchy || warningUpgrade.activeInHierarchy)
                return;
            warningUpgrade.SetActive(true);
        }

        public void ConfirmChoice()
        {
            // Erase is checked first. Both confirm methods hide both warnings, so the upgrade
            // check that follows fails and only one action runs per press.
            if (warningErase.activeInHierarchy) ConfirmStartAgain();
            if (warningUpgrade.activeInHierarchy) ConfirmUpgrade();
        }

        public void CancelPressed()
        {
            if(warningErase.activeInHierarchy) warningErase.SetActive(false);
            if(warningUpgrade.activeInHierarchy) warningUpgrade.SetActive(false);
        }

        // Debug feature
        public void DebugSkip()
        {
            // Only the narrative version setting is changed and saved. Quests, unlocks and other
            // save files are left as they are.
            instanceSettings.Set("narrative_version", "2");
            instanceSettings.ProcessQueue();

            Globals.saveManager.SaveAndCompress(instanceSettings);
            
            warningErase.SetActive(false);
            warningUpgrade.SetActive(false);
            ui.SetActive(false);
            
            mainMenu.StartCoroutine(mainMenu.AnimateToGame());
        }
    }
}
