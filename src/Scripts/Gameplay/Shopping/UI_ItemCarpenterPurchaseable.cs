/*
 * A UI_Item that adds an unlocked sticker object and a price label.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;


namespace Dallalor.Shopping
{
using Dallalor.UICore;
    public class UI_ItemCarpenterPurchaseable : UI_Item
    {
        public GameObject unlockedSticker;
        public TextMeshProUGUI priceLabel;
    }
}
