/*
 * Fills one pack panel with a button for each piece in the pack, records which resources those
 * pieces cost, and switches the buttons' availability as resource counts change.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UICore;
using TMPro;
using UnityEngine.EventSystems;
using Dallalor.Player;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Maker
{
    public class UI_MakerPieceSelectorPack : MonoBehaviour
    {
        [SerializeField] private GameObject itemUIPrefab;
        private List<UI_ItemMakerPiece> uis;
        public List<GameObject> resources = new List<GameObject>();

        public void Init(GameObject pack, ItemSelectorBase selector, UI_ItemSelector uiSelector, Avatar avatar)
        {
            var items = pack.GetComponent<ItemUnlockPack>().pieces;

            uis = new List<UI_ItemMakerPiece>();
            foreach (GameObject go in items)
            {
                var obj = Instantiate(this.itemUIPrefab, this.transform);
                // Each button is named after its piece so it can be told apart in the hierarchy.
                obj.name = "UI_Piece_" + go.name;
                UI_ItemMakerPiece ui = obj.GetComponent<UI_ItemMakerPiece>();
                var itemBase = go.GetComponent<ItemBase>();
                ui.Init(go, itemBase.guid, selector, uiSelector);
                var res = itemBase.GetResourceCost();
                var c = avatar.inventory.GetCount(res);
                // A piece whose resource the avatar has none of starts unavailable; a thumbnail is
                // applied only if one exists.
                if (c == 0) ui.SetAvailable(false);
                Texture2D tex = uiSelector.contentManager.GetThumbnail(go);
                if(tex) ui.SetTexture(tex);
                // resources holds each distinct cost once; the piece selector reads it to build
                // its resource filters.
                if (!this.resources.Contains(itemBase.GetResourceCost()))
                {
                    this.resources.Add(itemBase.GetResourceCost());
                }
                uis.Add(ui);
            }
        }

        public void RefreshResource(GameObject resource, bool enable)
        {
            if (!resource) return;
            // Only buttons for pieces costing this resource change; a null resource does nothing.
            foreach (var pieceUI in this.uis.Where(i => i.GetObject().GetComponent<ItemBase>().GetResourceCost() == resource))
            {
                pieceUI.SetAvailable(enable);
            }
        }

        public void SelectFirstItem()
        {
            // Selects the first piece button through the EventSystem, so the pack needs at least
            // one piece.
            FindObjectOfType<EventSystem>().SetSelectedGameObject(this.uis[0].gameObject);
        }
    }
}
