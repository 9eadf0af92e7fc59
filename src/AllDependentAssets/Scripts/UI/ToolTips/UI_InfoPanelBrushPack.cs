/*
 * Shows an unlock pack's contents as a row of piece thumbnails on top of the base item panel. It
 * marks the pack as unlocked when the avatar has unlocked it or it is unlocked from the start, and
 * it shows the item's plain price.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Maker;

namespace Dallalor.UICore
{
    public class UI_InfoPanelBrushPack : UI_InfoPanel
    {
        [SerializeField] RawImage piecePrefab;
        [SerializeField] Transform piecesArea;
        [SerializeField] RawImage materialUsed;
        [SerializeField] GameObject mixedResourceMessage;

        /// <summary>
        /// Thumbnails made by the last Show. They are destroyed on the next call so rows do not
        /// pile up.
        /// </summary>
        List<GameObject> uis = new List<GameObject>();

        public override void Show(GameObject selected, Player.Avatar avatar)
        {
            base.Show(selected, avatar);

            ItemUnlockPack pack = selected.GetComponent<ItemUnlockPack>();

            if (unlockedTag)
            {
                unlockedTag.SetActive(avatar.HasUnlocked(selected) || pack.unlockedFromStart);
            }

            foreach (GameObject go in uis)
            {
                Destroy(go);
            }
            uis = new List<GameObject>();

            // The template is enabled only while cloning, so the copies start active, and is then
            // hidden again.
            piecePrefab.gameObject.SetActive(true);

            foreach (GameObject pieceGO in pack.pieces)
            {
                RawImage im = Instantiate(piecePrefab, piecesArea);
                ItemBase base2 = pieceGO.GetComponent<ItemBase>();
                im.texture = base2.thumbnail;

                uis.Add(im.gameObject);
            }

            piecePrefab.gameObject.SetActive(false);

            // force layout builder to fix layout
            LayoutRebuilder.ForceRebuildLayoutImmediate(piecesArea as RectTransform);

            if (priceText)
            {
                // Shows the item's price field, replacing the sale price written by the base Show.
                priceText.text = $"{Loc.GetSpriteCodeFor("currency_normal")} {selected.GetComponent<ItemBase>().price}";
            }
        }
    }
}
