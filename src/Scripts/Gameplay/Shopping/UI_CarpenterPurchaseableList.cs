/*
 * Item selector for the carpenter list; its Show only passes every argument straight to the base
 * UI_ItemSelector.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using FMODUnity;
using Dallalor.UICore;

namespace Dallalor.Shopping
{
    public class UI_CarpenterPurchaseableList : UI_ItemSelector
    {
        public override void Show(GameObject sender, ItemListCollection itemCollections, List<string> types = null)
        {
            base.Show(sender, itemCollections, types);
        }
    }
}
