/*
 * A single catalog button, shown either for a built-in item or for a player-made creation from
 * LootLocker. The built-in Init fills thumbnail, translated name and price from ContentManager,
 * and clears userCreation. The creation Init takes a given thumbnail, the creator's converted ID
 * and the custom name, and shows no price. Clicked sends the click to the Selected overload that
 * matches whichever Init was used. Hover reports only the pointer entering, which UI_Catalog uses
 * for its preview and stored price.
 */
using LootLocker;
using LootLocker.Requests;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Online;
using Dallalor.Player;

namespace Dallalor.Shopping
{
    public class UI_CatalogItem : MonoBehaviour
    {
        private UI_Catalog catalog;
        [HideInInspector]
        public ItemBase itemInfo;
        [HideInInspector]
        public WUserCreationBase userCreation;
        [HideInInspector]
        public LootLockerCommonAsset lootLockerAsset;
        [SerializeField]
        private RawImage itemImage;
        [SerializeField]
        private TextMeshProUGUI itemNameText;
        [SerializeField]
        private TextMeshProUGUI creatorName;
        [SerializeField]
        private TextMeshProUGUI priceText;
        [HideInInspector]
        public Texture2D imageThumb;
        [HideInInspector]
        public string itemName;
        public void Init(UI_Catalog catalog, ItemBase itemInfo)
        {
            this.catalog = catalog;
            this.itemInfo = itemInfo;
            // The same thumbnail is stored in imageThumb so that UI_Catalog can show it in its
            // hover preview.
            itemImage.texture = imageThumb = ContentManager.manager.GetThumbnail(itemInfo.guid, false);
            creatorName.text = "";
            itemNameText.text = itemName = Loc.Translate(ContentManager.manager.Search(itemInfo.guid));
            priceText.text = Loc.GetSpriteCodeFor("currency_normal") + " " + itemInfo.price.ToString();
            userCreation = null;
        }
        public void Init(UI_Catalog catalog, WUserCreationBase userCreation, LootLockerCommonAsset lootLockerAsset, Texture2D thumbnail)
        {
            this.catalog = catalog;
            this.userCreation = userCreation;
            this.lootLockerAsset = lootLockerAsset;
            itemImage.texture = imageThumb = thumbnail;
            creatorName.text = Globals.ConvertLootLockerID(lootLockerAsset.asset_candidate.created_by_player_uid);
            // The name is set only for user-created objects or patterns; any other creation type
            // keeps the existing name text.
            var userObject = userCreation as WUserCreatedObject;
            if (userObject != null)
            {
                itemNameText.text = itemName = userObject.data.customName;
            }
            var userPattern = userCreation as WUserPattern;
            if (userPattern != null)
            {
                itemNameText.text = itemName = userPattern.data.customName;
            }

            priceText.text = "";
        }

        public void Clicked()
        {
            // A non-null userCreation means the creation Init was used, because the built-in Init
            // always sets it to null.
            if (userCreation != null)
            {
                catalog.Selected(lootLockerAsset, userCreation);
            }
            else
            {
                catalog.Selected(itemInfo.guid);
            }
        }

        /// <summary>
        /// Only the pointer entering matters; leaving does not clear the catalog's selection.
        /// </summary>
        public void Hover(bool over)
        {
            if (over)
            {
                catalog.NewSelection(this);
            }
        }
    }
}
