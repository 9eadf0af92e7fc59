/*
 * An item card for user-created content in the selector. After the base UI_Item setup, it looks up
 * the object's guid in the ContentManager's custom content and shows the creator, card colour and
 * custom name. Configure can also be called on its own; both paths find the ContentManager once
 * and cache it.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UICore;


using TMPro;
using UnityEngine;

namespace Dallalor.UI
{
    public class UI_CreationCard : UI_Item
    {
        [SerializeField] RectTransform panel;
        [SerializeField] TextMeshProUGUI creatorName;
        private WUserCreatedObject itemInfo;
        private ContentManager contentManager;

        public override void Init(GameObject correspondingObj, string guid, ItemSelectorBase selector, UI_ItemSelector ui)
        {
            if (!contentManager)
            {
                contentManager = FindObjectOfType<ContentManager>();
            }

            base.Init(correspondingObj, guid, selector, ui);

            GameObject obj = correspondingObj;
            Configure(obj);
        }

        public void Configure(GameObject go)
        {
            if (!contentManager)
            {
                contentManager = FindObjectOfType<ContentManager>();
            }
            // The guid comes from the given object's ItemBase, not from the guid argument that
            // Init received.
            itemInfo = contentManager.customContentLookup.Find(go.GetComponent<ItemBase>().guid);
            creatorName.text = itemInfo.data.creator;

            fillArea.color = itemInfo.data.cardColor.ToColor();
            originalColor_Button = itemInfo.data.cardColor.ToColor();
            // Highlight is set equal to the card colour, so hovering doesn't change the button's
            // colour.
            highlightColor_Button = originalColor_Button;
            SetNameText(itemInfo.data.customName);
        }
    }
}
