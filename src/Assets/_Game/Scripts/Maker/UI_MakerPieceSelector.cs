/*
 * Builds and runs the maker's piece browser: a pack panel for each unlocked piece pack, filter
 * tabs for each resource those packs use, and section panels switched by index, among them the
 * pieces, paints and fabrics panels. Show prepares the data and calls ShowPieces, which builds the
 * pack panels, the resource-to-panel map and the tabs. Filter hides packs that use none of the
 * chosen resource, and RefreshResource updates tabs and piece availability as the inventory
 * changes. ShowList, CyclePanel, CycleFilter and Focus move between sections and tabs for mouse
 * and gamepad, and drag events go to the MakerPieceSelector.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UICore;
using UnityEngine.EventSystems;
using Dallalor.Player;
using TMPro;
using Dallalor.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Maker
{
    public class UI_MakerPieceSelector : UI_ItemSelector
    {
        [Header("Pieces selector")]
        [SerializeField] private MakerUI makerUI;
        [SerializeField] private GameObject tabPrefab;
        [SerializeField] private Transform tabContainer;
        /// <summary>
        /// The resource tabs, without the all-pieces tab.
        /// </summary>
        private List<UI_MakerPiecesFilterButton> filterTabs;
        private int filterTabIndex;
        private UI_MakerPiecesFilterButton currentFilterButton;
        private Dictionary<GameObject, List<UI_Item>> resourceButtonList;
        [SerializeField] private Transform container;
        [SerializeField] private GameObject piecePackUIPrefab;
        private List<UI_MakerPieceSelectorPack> packUIs;
        /// <summary>
        /// Maps each resource to every pack panel containing a piece that costs it; a pack using
        /// several resources appears in several lists.
        /// </summary>
        private Dictionary<GameObject, List<GameObject>> materialPanelLookup = new Dictionary<GameObject, List<GameObject>>();
        [SerializeField] private UI_MakerPiecesFilterButton showAllFilterButton;
        [SerializeField] private GameObject piecesPanel;
        [SerializeField] private GameObject paintsPanel;
        [SerializeField] private GameObject fabricsPanel;
        private int panelIndex;
        /// <summary>
        /// panels, sectionButtons, modeTitles, panelColors, panelGradientColors and
        /// panelAudioEvents share one index, so they need matching lengths and order.
        /// </summary>
        [SerializeField] private List<GameObject> panels;
        [SerializeField] private TextMeshProUGUI shownResourceNameText;
        [SerializeField] private RawImage shownResourceIcon;
        [SerializeField] private Texture2D allPiecesIcon;
        [SerializeField] private List<UI_MakerPiecesFilterButton> sectionButtons;

        [SerializeField] private TextMeshProUGUI modeHeaderText;
        [SerializeField] private List<string> modeTitles;

        [SerializeField] private Image panelColor, panelGradientColor;
        [SerializeField] private List<Color> panelColors;
        [SerializeField] private List<Color> panelGradientColors;

        [SerializeField] private List<string> panelAudioEvents;

        private void Awake()
        {
            this.shownResourceIcon.texture = this.allPiecesIcon;
        }

        private void ShowPieces()
        {
            this.packUIs = new List<UI_MakerPieceSelectorPack>();

            // Only the first item list is read; a pack is shown if the avatar has unlocked it or
            // it is unlocked from the start.
            foreach (GameObject pack in this.thingsToShow.itemLists[0].items)
            {
                if (this.avatar.HasUnlocked(pack) || pack.GetComponent<ItemUnlockPack>().unlockedFromStart)
                {
                    GameObject obj = Instantiate(piecePackUIPrefab, container);
                    UI_MakerPieceSelectorPack packUI = obj.GetComponent<UI_MakerPieceSelectorPack>();
                    packUI.Init(pack, this.selector, this, this.avatar);
                    packUIs.Add(packUI);
                    foreach (GameObject go in packUI.resources)
                    {
                        if (!materialPanelLookup.ContainsKey(go))
                        {
                            materialPanelLookup.Add(go, new List<GameObject> { obj });
                        }
                        else
                        {
                            materialPanelLookup[go].Add(obj);
                        }
                    }
                }
            }
            
            // The all-pieces tab passes a null resource, which Filter treats as showing every
            // pack, and it starts selected.
            GameObject allTab = Instantiate(tabPrefab, tabContainer);
            allTab.GetComponent<UI_MakerPiecesFilterButton>().Init(null, this);
            currentFilterButton = allTab.GetComponent<UI_MakerPiecesFilterButton>();
            currentFilterButton.SetSelected(true);
            filterTabs = new List<UI_MakerPiecesFilterButton>();
            foreach (GameObject resource in materialPanelLookup.Keys)
            {
                GameObject obj = Instantiate(tabPrefab, tabContainer);
                UI_MakerPiecesFilterButton button = obj.GetComponent<UI_MakerPiecesFilterButton>();
                button.Init(resource, this);
                filterTabs.Add(button);
            }
            // tabPrefab is hidden after cloning; CycleFilter skips it if it sits among
            // tabContainer's children.
            tabPrefab.SetActive(false);
            // Opens the first section panel.
            ShowList(0);
            // Forces the layout to update now, so the new panels have their sizes this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.GetComponent<RectTransform>());
        }

        public override void Show(GameObject sender, ItemList pieces, List<string> types = null)
        {
            this.avatar = Avatar.player0;
            this.selector = sender.GetComponent<ItemSelectorBase>();
            this.contentManager = FindObjectOfType<ContentManager>();
            this.thingsToShow = ItemListCollection.CreateInstance<ItemListCollection>();
            this.thingsToShow.Add(pieces);
            this.ShowPieces();
            // Set after ShowPieces; it counts children of tabContainer, as CycleFilter does.
            this.filterTabIndex = 1;
        }

        public void RefreshResource(GameObject resource = null)
        {
            this.filterTabs.ForEach(f => f.RefreshResource());
            // Counts above 1 return early and leave piece buttons as they are. At 0, pieces
            // costing the resource are disabled, and at 1 they are enabled, so spending the last
            // unit disables them and gaining the first enables them again.
            var count = avatar.inventory.GetCount(resource);
            if(count > 1) return;

            foreach (UI_MakerPieceSelectorPack p in packUIs)
            {
                p.RefreshResource(resource, count >= 1);
            }
        }

        public void StartDrag(GameObject sender)
        {
            (this.selector as MakerPieceSelector).Dragged(sender);
        }

        public void EndDrag()
        {
            (this.selector as MakerPieceSelector).Dropped();;
        }

        public void Filter(GameObject resource, UI_MakerPiecesFilterButton fromButton)
        {
            this.currentFilterButton.SetSelected(false);
            fromButton.SetSelected(true);
            this.currentFilterButton = fromButton;
            if (resource == null)
            {
                // A null resource shows every pack and resets the header to the all-pieces name
                // and icon.
                this.materialPanelLookup.Values.ToList().ForEach(l => l.ForEach(p => p.SetActive(true)));
                this.shownResourceNameText.text = Loc.Translate("maker_all_pieces");
                this.shownResourceIcon.texture = this.allPiecesIcon;
                return;
            }

            List<GameObject> shownPanels = new List<GameObject>();
            
            // Matching packs are recorded before being shown, and other packs are hidden only if
            // not recorded. A pack that also uses the chosen resource may be hidden while an
            // earlier key is visited, then turned back on when the matching key comes up.
            foreach (KeyValuePair<GameObject, List<GameObject>> pair in this.materialPanelLookup)
            {
                if (pair.Key == resource)
                {
                    pair.Value.ForEach(p =>
                    {
                        shownPanels.Add(p);
                        p.SetActive(true);
                    });
                    continue;
                }

                pair.Value.ForEach(p =>
                {
                    if (!shownPanels.Contains(p)) p.SetActive(false);
                });
            }

            this.shownResourceNameText.text = Loc.Translate(resource);
            this.shownResourceIcon.texture = this.contentManager.GetThumbnail(resource);
            LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.GetComponent<RectTransform>());
        }

        public void ShowList(int index)
        {
            // The paints panel opens only when the instance setting reads exactly "true";
            // otherwise nothing changes.
            if (panels[index] == this.paintsPanel && Globals.instanceSettings.Get("maker_painting_unlocked") != "true")
            {
                return;
            }

            if (panels[index] == this.fabricsPanel)
            {
                // The fabrics panel needs the paint quest past stage 1 and at least one Pattern
                // item in the inventory.
                if (makerUI.maker.paintItemQuest.stage <= 1 || Avatar.player0.inventory.GetCountByType(Item.Type.Pattern) == 0)
                {
                    return;
                }
            }

            for (int i = 0; i < panels.Count; i++)
            {
                panels[i].SetActive(i == index);
                sectionButtons[i].SetSelected(i == index);
            }

            // On the pieces panel, the first pack still visible under the current filter gets
            // focus; if none is visible, the filter resets to all so packUIs[0] can take focus.
            if (panels[index] == this.piecesPanel)
            {
                var activePacks = this.packUIs.Where(p => p.gameObject.activeInHierarchy);
                if (activePacks.Count() > 0)
                {
                    activePacks.ToList()[0].SelectFirstItem();
                }
                else
                {
                    this.Filter(null, this.showAllFilterButton);
                    this.packUIs[0].SelectFirstItem();
                }
            }
            else
            {
                panels[index].GetComponent<UI_ItemSelector>().SelectFirstItem();
                if (panels[index] == this.paintsPanel)
                {
                    // The tutorial message fires each time the paints panel is shown.
                    TutorialManager.instance.Message("design_tool_paints_panel_shown");
                }
            }

            this.makerUI.PlayAudio(this.panelAudioEvents[index]);
            this.modeHeaderText.text = Loc.Translate(this.modeTitles[index]);
            this.panelColor.color = this.panelColors[index];
            this.panelGradientColor.color = this.panelGradientColors[index];
            // Stats and tooltips left over from the previous section are hidden.
            makerUI.HidePieceStats();
            Globals.HideTooltip();
        }

        public void CyclePanel(int direction)
        {
            // Wraps at both ends: with three panels, index 2 plus 1 gives 0, and 0 minus 1 gives
            // 2. The index still moves when ShowList refuses a locked panel.
            this.panelIndex += direction;
            if (this.panelIndex == this.panels.Count) this.panelIndex = 0;
            if (this.panelIndex < 0) this.panelIndex = this.panels.Count - 1;

            ShowList(this.panelIndex);
        }

        public void CycleFilter(int direction)
        {
            // Acts only when the first active section panel is the pieces panel.
            var activePanels = this.panels.Where(p => p.activeInHierarchy).ToList();
            GameObject panel = activePanels[0];
            if (panel != this.piecesPanel) return;

            this.filterTabIndex += direction;
            if (this.filterTabIndex == this.tabContainer.childCount) this.filterTabIndex = 0;
            if (this.filterTabIndex < 0) this.filterTabIndex = this.tabContainer.childCount - 1;

            if (this.tabContainer.GetChild(this.filterTabIndex).gameObject != this.tabPrefab)
            {
                // Simulates a click on the tab's EventTrigger, which runs the tab's click entries,
                // then focuses the first visible piece.
                this.tabContainer.GetChild(this.filterTabIndex).GetComponent<EventTrigger>().OnPointerClick(null);
                this.SelectFirstPiece();
            }
            else
            {
                // Stepping again in the same direction skips the template tab; this ends as long
                // as tabContainer has another child.
                this.CycleFilter(direction);
            }
        }

        public void Focus()
        {
            // Gives gamepad focus to the first item of the first active section panel.
            var activePanels = this.panels.Where(p => p.activeInHierarchy).ToList();
            GameObject panel = activePanels[0];
            if (panel == this.piecesPanel)
            {
                this.SelectFirstPiece();
            }
            else
            {
                panel.GetComponent<UI_ItemSelector>().SelectFirstItem();
            }
        }

        private void SelectFirstPiece()
        {
            // With no active pack, the index throws ArgumentOutOfRangeException.
            var activeItems = this.packUIs.Where(u => u.gameObject.activeInHierarchy).ToList();
            activeItems[0].SelectFirstItem();
        }
    }
}
