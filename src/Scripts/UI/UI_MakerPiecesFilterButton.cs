/*
 * A button in the maker piece selector that either filters by one resource or switches to a panel.
 * Init shows the resource's thumbnail and owned count, or the show-all icon with the amount area
 * hidden when resource is null. Clicked calls selector.Filter when panelIndex is -1 and ShowList
 * otherwise. RefreshResource reads the inventory count again.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Dallalor.Core.DataObjects;
using TMPro;
using PaintIn3D;

namespace Dallalor.Maker
{
    public class UI_MakerPiecesFilterButton : MonoBehaviour
    {
        [SerializeField] UI_MakerPieceSelector selector;
        /// <summary>
        /// -1 marks a filter button; any other value is the panel index passed to ShowList.
        /// </summary>
        [SerializeField] int panelIndex = -1;
        GameObject resource;
        [SerializeField] RawImage materialThumb;
        [SerializeField] Texture2D showAllIcon;
        [SerializeField] GameObject amountArea;
        [SerializeField] TextMeshProUGUI amountText;
        [SerializeField] GameObject selectedItem;

        void Awake()
        {
            // The selected highlight starts hidden until SetSelected turns it on.
            selectedItem.SetActive(false);
        }

        public void Init(GameObject resource, UI_MakerPieceSelector selector)
        {
            this.resource = resource;
            this.selector = selector;
            // A null resource stands for the show-all filter.
            if (resource != null)
            {
                materialThumb.texture = resource.GetComponent<Dallalor.Core.DataObjects.ItemBase>().thumbnail;
                // The count text is optional; without it only the thumbnail shows.
                if (amountText)
                    amountText.text = selector.avatar.inventory.GetCount(resource).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                materialThumb.texture = showAllIcon;
            }

            amountArea.SetActive(resource != null);
        }

        public void Clicked()
        {
            if (panelIndex == -1)
                selector.Filter(resource, this);
            else
                selector.ShowList(panelIndex);
        }

        public void SetSelected(bool selected)
        {
            selectedItem.SetActive(selected);
        }

        public void RefreshResource()
        {
            // The show-all button has no count to refresh.
            if (!resource)
                return;
            if (amountText)
                amountText.text = selector.avatar.inventory.GetCount(resource).ToString(CultureInfo.InvariantCulture);
        }
    }
}
