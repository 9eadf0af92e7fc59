/*
 * Defines a shop entry that, when bought, either writes a settings change (backpack level) or adds
 * a stack of one item to the buyer's inventory. IsUnlocked reports whether the backpack setting
 * already holds the purchased value. It always returns false for item packs, so those never report
 * as unlocked.
 */
using UnityEngine;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Shopping
{
    public class ShopSpecialItem : MonoBehaviour
    {
        [SerializeField]
        private SettingsList instanceSettings;
        public enum Type {SetBackPackLevel,AddItemPack}
        public Type itemType;

        // Add item data
        [Header("Add Item Settings")]
        [SerializeField]
        private GameObject itemToAdd;
        [SerializeField]
        private int itemAmount = 6;

        [Header("Settings Change on Purchase")]
        [SerializeField]
        private SettingChange change;

        public bool removeFromShopOnPurchase = true;
        
        public void Purchased(Avatar avatar)
        {
            switch (itemType)
            {
                case Type.SetBackPackLevel: // Set backpack level
                    instanceSettings.Set(change);
                    break;
                case Type.AddItemPack: // Add a pack of items to the backpack
                    avatar.inventory.Add(itemToAdd, itemAmount);
                    break;
            }
        }

        public bool IsUnlocked()
        {
            if (itemType == Type.SetBackPackLevel)
            {
                // The setting is checked against change.value parsed as an int, so that value must
                // be an integer string.
                return instanceSettings.Check(new SettingCheck(){setting = change.settingName, value = int.Parse(change.value)});
            }

            return false;
        }
    }
}
