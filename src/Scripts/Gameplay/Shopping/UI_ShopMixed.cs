/*
 * Shows a shop whose list is the first item list plus every craftable whose AvailableForUnlock
 * returns true. Instantiate copies both ScriptableObjects, so the AddRange and Clear calls change
 * the copies and not the assets. Any item lists after the first are left out of the view.
 */
using Dallalor.Core;
using Dallalor.Crafting;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dallalor.Shopping
{
    public class UI_ShopMixed : UI_Shop
    {
        [SerializeField]
        private ItemList craftables;

        public override void Show(GameObject sender, ItemListCollection itemCollections, List<string> types = null)
        {
            var modifiedItems = Instantiate(itemCollections.itemLists[0]);
            modifiedItems.items.AddRange(craftables.items.Where(i => i.GetComponent<CraftableInfo>().AvailableForUnlock()).ToList());
            var modifiedCollections = Instantiate(itemCollections);
            modifiedCollections.itemLists.Clear();
            modifiedCollections.itemLists.Add(modifiedItems);
            
            base.Show(sender, modifiedCollections, types);
        }
    }
}
