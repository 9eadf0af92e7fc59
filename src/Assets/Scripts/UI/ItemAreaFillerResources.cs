/*
 * Fills the grid with crafting-stat entries for a list of item amounts, optionally showing how
 * many of each item an avatar holds and resizing a panel to fit the rows. The Fill overloads store
 * the list, the ContentManager and the avatar before calling the base Fill, because the base calls
 * Created once per index and Created reads those fields. Dictionary inputs are first turned into
 * an ObjectAmount list in enumeration order.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Dallalor.Core.DataObjects;
using Dallalor.Core;
using Dallalor.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.UICore
{
    public class ItemAreaFillerResources : ItemAreaFiller
    {
        private ContentManager contentManager;
        private List<ObjectAmount> resources;
        private Avatar avatar;
        [SerializeField] private bool showAvatarAmount;
        [Tooltip("Don't show avatar quantity, but still colour the ui to say it's unavailable")]
        [SerializeField] private bool colourAmountOnly;
        [SerializeField] private bool disableTooltips;
        [SerializeField] RectTransform resizePanel;
        [SerializeField] float resizePanelMinSize;
        [SerializeField] float resizePanelPadding;

        public void Fill(List<ObjectAmount> resources, Avatar avatar)
        {
            this.resources = resources;
            this.contentManager = FindObjectOfType<ContentManager>();
            this.avatar = avatar;
            Fill(resources.Count);
            
            if(resizePanel)
            {
                // The height grows by one row of size plus padding for each started row: 5
                // resources in 2 columns with the default size give ceil(2.5) = 3 rows and 3 × 50
                // = 150. resizePanelPadding is added to that, and the result is raised to
                // resizePanelMinSize if it is smaller.
                float newHeight = Mathf.Max(resizePanelMinSize, resizePanelPadding + (Mathf.Ceil((float)resources.Count / columns) * (uiSize.y + padding.y)));
                resizePanel.sizeDelta = new Vector2(resizePanel.sizeDelta.x, newHeight);
            }
        }

        public void Fill(List<ObjectAmount> resources)
        {
            this.resources = resources;
            this.contentManager = FindObjectOfType<ContentManager>();
            avatar = null;
            // This overwrites the serialized flag, and nothing here sets it true again, so later
            // Fill calls with an avatar also skip avatar amounts.
            showAvatarAmount = false;
            Fill(resources.Count);
        }

        public void Fill(Dictionary<GameObject, int> resources, Avatar avatar)
        {
            this.resources = new List<ObjectAmount>();
            foreach (KeyValuePair<GameObject, int> keyValuePair in resources)
            {
                this.resources.Add(new ObjectAmount(keyValuePair.Key, keyValuePair.Value));
            }
            Fill(this.resources, avatar);
        }

        public void Fill(Dictionary<GameObject, int> resources)
        {
            this.resources = new List<ObjectAmount>();
            foreach (KeyValuePair<GameObject, int> keyValuePair in resources)
            {
                this.resources.Add(new ObjectAmount(keyValuePair.Key, keyValuePair.Value));
            }
            Fill(this.resources);
        }

        protected override void Created(GameObject newObject, int index)
        {
            UI_CraftingStat stat = newObject.GetComponent<UI_CraftingStat>();
            // With showAvatarAmount set, the avatar must be non-null; the prefab must carry
            // UI_CraftingStat and Image.
            if (showAvatarAmount)
            {
                stat.Init(resources[index].item, resources[index].amount, avatar.inventory.GetCountWithVariations(resources[index].item), contentManager, colourAmountOnly);
            }
            else
            {
                stat.Init(resources[index].item, resources[index].amount, contentManager);
            }

            newObject.GetComponent<Image>().raycastTarget = !disableTooltips;
        }
    }
}
