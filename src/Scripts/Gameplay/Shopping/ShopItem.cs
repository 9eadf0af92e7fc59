/*
 * A MonoBehaviour that holds a shop controller reference and an item prefab, and defines no
 * behaviour of its own.
 */
using UnityEngine;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;

namespace Dallalor.Shopping
{
    public class ShopItem : MonoBehaviour
    {
        public ShopController shop;
        public GameObject myItem;
        private GameObject spawnedItem;
    }
}
