/*
 * At Start, creates one button prompt per listed action ID under the container and assigns each ID
 * before refreshing it. The prefab's root must carry a UI_ButtonPrompt.
 */
using System.Collections.Generic;
using UnityEngine;

using Dallalor.Core;
using Dallalor.UICore;

namespace Dallalor.UI
{
    public class UI_ButtonPromptFiller : MonoBehaviour
    {
        [SerializeField] private List<string> actionIDs;
        [SerializeField] private Transform promptContainer;
        [SerializeField] private GameObject buttonPromptPrefab;

        private void Start()
        {
            foreach(string id in actionIDs)
            {
                UI_ButtonPrompt prompt = Instantiate(buttonPromptPrefab, promptContainer).GetComponent<UI_ButtonPrompt>();
                // Because the ID is now non-empty, the prompt's own Start will refresh it again
                // later.
                prompt.actionID = id;
                prompt.Refresh();
            }
        }
    }
}
