/*
 * Keeps one of several info panel variants visible for a selected object and routes each Show to
 * the right one by the components the object carries. The checks run in a fixed order: seed,
 * blueprint, unlock pack, recipe, then plain item. An object that matches more than one goes to
 * the first. currentUI is the shared state. ShowSalePrice and SetUnlockedVisibleOnActive act on
 * it, and Awake and Clear both reset it to the plain item panel.
 */
using UnityEngine;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Gardening;
using Dallalor.Maker;

namespace Dallalor.UICore
{
    public class UI_InfoPanelHolder : MonoBehaviour
    {
        [SerializeField] GameObject seedUI;
        [SerializeField] GameObject craftableUI;
        [SerializeField] GameObject itemUI;
        [SerializeField] GameObject blueprintUI;
        [SerializeField] GameObject piecePackUI;
        [SerializeField] GameObject brushPackUI;
        [SerializeField] bool showRecipe = false;

        /// <summary>
        /// The panel in use. It starts as the plain item panel.
        /// </summary>
        UI_InfoPanel currentUI = null;

        /// <summary>
        /// All panels start hidden. Clear repeats the same steps.
        /// </summary>
        private void Awake()
        {
            seedUI.SetActive(false);
            craftableUI.SetActive(false);
            blueprintUI.SetActive(false);
            piecePackUI.SetActive(false);
            brushPackUI.SetActive(false);
            itemUI.SetActive(false);
            currentUI = itemUI.GetComponent<UI_InfoPanel>();
        }

        public void Clear()
        {
            seedUI.SetActive(false);
            craftableUI.SetActive(false);
            blueprintUI.SetActive(false);
            piecePackUI.SetActive(false);
            brushPackUI.SetActive(false);
            itemUI.SetActive(false);
            currentUI = itemUI.GetComponent<UI_InfoPanel>();
        }

        /// <summary>
        /// Each branch reuses currentUI when its exact runtime type already matches, otherwise it
        /// hides currentUI and switches. The exact GetType comparison matters for the last branch:
        /// a subclass panel is not treated as the plain item panel, so moving from a variant back
        /// to a plain item switches panels.
        /// </summary>
        public void Show(GameObject selected, Player.Avatar avatar, InventoryItem inventoryItem = null)
        {
            if(selected.GetComponent<Seed>())
            {
                if(currentUI.GetType() == typeof(UI_InfoPanelSeed))
                {
                    currentUI.Show(selected, avatar);
                    currentUI.gameObject.SetActive(true);
                    return;
                }

                currentUI.gameObject.SetActive(false);
                currentUI = seedUI.GetComponent<UI_InfoPanelSeed>();
                currentUI.Show(selected, avatar);
                currentUI.gameObject.SetActive(true);
            }
            else if (selected.GetComponent<MakerBlueprint>())
            {
                if (currentUI.GetType() == typeof(UI_InfoPanelBlueprint))
                {
                    currentUI.Show(selected, avatar);
                    currentUI.gameObject.SetActive(true);
                    return;
                }

                currentUI.gameObject.SetActive(false);
                currentUI = blueprintUI.GetComponent<UI_InfoPanelBlueprint>();
                currentUI.Show(selected, avatar);
                currentUI.gameObject.SetActive(true);
            }
            else if (selected.GetComponent<ItemUnlockPack>())
            {
                // PIECES packs get the piece pack panel, and every other pack type gets the brush
                // pack panel.
                if(selected.GetComponent<ItemUnlockPack>().packType == ItemUnlockPack.PackType.PIECES)
                {
                    if (currentUI.GetType() == typeof(UI_InfoPanelPiecePack))
                    {
                        currentUI.Show(selected, avatar);
                        currentUI.gameObject.SetActive(true);
                        return;
                    }

                    currentUI.gameObject.SetActive(false);
                    currentUI = piecePackUI.GetComponent<UI_InfoPanelPiecePack>();
                    currentUI.Show(selected, avatar);
                    currentUI.gameObject.SetActive(true);
                }
                else
                {
                    if (currentUI.GetType() == typeof(UI_InfoPanelBrushPack))
                    {
                        currentUI.Show(selected, avatar);
                        currentUI.gameObject.SetActive(true);
                        return;
                    }

                    currentUI.gameObject.SetActive(false);
                    currentUI = brushPackUI.GetComponent<UI_InfoPanelBrushPack>();
                    currentUI.Show(selected, avatar);
                    currentUI.gameObject.SetActive(true);
                }
            }
            else if(showRecipe && selected.GetComponent<ItemBase>().costs.Count > 0)
            {
                // items with a recipe get the craftable panel
                if (currentUI.GetType() == typeof(UI_InfoPanelCraftable))
                {
                    currentUI.Show(selected, avatar);
                    currentUI.gameObject.SetActive(true);
                    return;
                }

                // The recipe branch needs showRecipe set and at least one cost. Otherwise the item
                // falls through to the plain panel.
                currentUI.gameObject.SetActive(false);
                currentUI = craftableUI.GetComponent<UI_InfoPanelCraftable>();
                currentUI.Show(selected, avatar);
                currentUI.gameObject.SetActive(true);
            }
            else
            {
                // Only the plain item panel receives inventoryItem, so flower growth and storage
                // markers appear only there. inventoryItem defaults to null.
                if (currentUI.GetType() == typeof(UI_InfoPanel))
                {
                    currentUI.Show(selected, avatar, inventoryItem);
                    currentUI.gameObject.SetActive(true);
                    return;
                }

                currentUI.gameObject.SetActive(false);
                currentUI = itemUI.GetComponent<UI_InfoPanel>();
                currentUI.Show(selected, avatar, inventoryItem);
                currentUI.gameObject.SetActive(true);
            }
        }

        public void ShowSalePrice()
        {
            // Acts on whichever panel was shown last.
            currentUI.ShowSaleInfo();
        }

        public void SetUnlockedVisibleOnActive(bool visible)
        {
            // unlockedTag is optional on each panel, so the toggle is skipped where none is
            // assigned.
            if(currentUI.unlockedTag)
            {
                currentUI.unlockedTag.SetActive(visible);
            }
        }
    }
}
