/*
 * Debug helper with one mode, villager-interaction selection: VillagerInteractWith stores a
 * villager and turns the tool on, each left-click release raycasts from the main camera into
 * HandleClick, which clears the selection, and an on-screen Cancel button turns the tool off.
 */
using Dallalor.Character;
using Dallalor.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dallalor.DebugTools
{
    public class DebugTool : MonoBehaviour
    {
        private enum Mode
        {
            VillagerInteractSelect
        }

        Mode currentMode;

        GameObject selected;

        public bool active;

        public void VillagerInteractWith(GameObject villager)
        {
            currentMode = Mode.VillagerInteractSelect;
            selected = villager;
            active = true;
        }

        private void LateUpdate()
        {
            // Without a main camera there is no ray to cast, so clicks are ignored.
            if (!Camera.main)
                return;

            if (Input.GetMouseButtonUp(0))
            {
                RaycastHit hit;

                // Only hits within 300 units on the listed layers are passed on.
                if (Physics.Raycast(
                    Camera.main.ScreenPointToRay(Input.mousePosition),
                    out hit, 300, LayerMask.GetMask("Interactable", "Character", "Furniture", "Pickup", "Ground")))
                {
                    HandleClick(hit.collider.gameObject);
                }
            }
        }

        private void HandleClick(GameObject onObject)
        {
            // LateUpdate raycasts even when the tool is inactive; clicks do nothing here unless a
            // villager is selected.
            if (!selected)
                return;

            switch (currentMode)
            {
                case Mode.VillagerInteractSelect:
                    selected = null;
                    break;
            }
        }

        private void OnGUI()
        {
            if(!active)
                return;

            if(GUI.Button(new Rect(10,10,150,100), "Cancel"))
            {
                active = false;
                selected = null;
            }
        }
    }
}
