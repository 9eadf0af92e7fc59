/*
 * Builds a stacked list of input prompts from UIInputBinding pairs and destroys the previous set
 * on each Show. Every prompt is a child of this object, so Attach moves the whole list at once and
 * SetPosition places it in world space.
 */
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.UI
{
    public class UI_InteractPromptList : MonoBehaviour
    {
        [SerializeField] private GameObject inputPromptPrefab;

        /// <summary>
        /// Lets the next Show destroy the prompts this one created.
        /// </summary>
        private List<GameObject> currentPrompts = new List<GameObject>();

        [SerializeField] float promptHeight = 60f; // Height in pixels of each UI prompt

        [SerializeField] bool lightMode = false; // light-coloured UI for pickups

        public void Show(List<UIInputBinding> bindings)
        {
            // Clear old prompts
            foreach (var prompt in currentPrompts)
            {
                Destroy(prompt);
            } 
            currentPrompts.Clear();

            // Create new ones
            int i = 1;
            foreach (var binding in bindings)
            {
                GameObject prompt = Instantiate(inputPromptPrefab);
                currentPrompts.Add(prompt);
                prompt.transform.SetParent(transform, false);
                // i starts at 1, so the first prompt sits at y 0 and the next ones at 60 and 120
                // with the default height, stacking upward.
                prompt.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, (i - 1) * promptHeight);

                // This is the prompt just added, because the list was cleared before the loop.
                SetupPrompt(currentPrompts[i - 1], binding);

                i++;   
            }
        }

        private void SetupPrompt(GameObject ui, UIInputBinding binding)
        {
            // The prefab needs children named ButtonText and PromptText with legacy UI Text
            // components; the button label is the InputButton enum name.
            ui.transform.Find("ButtonText").GetComponent<UnityEngine.UI.Text>().text = binding.btn.ToString();
            ui.transform.Find("PromptText").GetComponent<UnityEngine.UI.Text>().text = Loc.Translate(binding.locString);
            if(lightMode)
                ui.transform.Find("PromptText").GetComponent<UnityEngine.UI.Text>().color = Color.white;
        }

        public void Attach(Transform newParent)
        {
            // Passing false keeps the local position and scale instead of the world placement.
            transform.SetParent(newParent, false);
        }

        public void SetPosition(Vector3 worldPosition)
        {
            transform.position = worldPosition;
        }
    }
}
