/*
 * Shows an item thumbnail with an optional amount text and sends hover events to the global
 * tooltip with the item's translated name. Init must run before hovering, because the tooltip
 * reads the item set there.
 */
using UnityEngine;
using TMPro;
using Dallalor.Core;
using Dallalor.UICore;

namespace Dallalor.UI
{
    public class UI_ItemSimple : MonoBehaviour
    {
        [HideInInspector]
        public GameObject item;

        [SerializeField] private UnityEngine.UI.RawImage thumb;

        public TextMeshProUGUI amountText;

        public void Init(GameObject item)
        {
            this.item = item;
            thumb.texture = FindObjectOfType<ContentManager>().GetThumbnail(item);
        }

        public void Init(GameObject item, string amountText)
        {
            Init(item);
            // The amount string is shown exactly as passed in.
            this.amountText.text = amountText;
        }

        public void HoverEnter()
        {
            Globals.ShowTooltip(Loc.Translate(item), gameObject);
        }

        public void HoverExit()
        {
            Globals.HideTooltip(gameObject);
        }
    }
}
