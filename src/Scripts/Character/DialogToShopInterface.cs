/*
 * Opens a named shop or the sell view for the avatar held in interactor, always after a 0.1 second
 * coroutine delay. Shop resolves the shop object by name, including inactive scene objects, then
 * activates it and moves the avatar's interaction onto it. Sell only opens the backpack in selling
 * mode. interactor must be assigned before Shop or Sell is called, since both read its Avatar
 * component straight away.
 */
using System.Collections;
using UnityEngine;
using Dallalor.Shopping;
using Dallalor.Player;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Character
{
    public class DialogToShopInterface : MonoBehaviour
    {
        [HideInInspector]
        public GameObject interactor;

        public void Shop(string shopName)
        {

            Avatar avatar = interactor.GetComponent<Avatar>();

            // An empty name does nothing: no lookup and no coroutine.
            if (shopName != "")
            {
                GameObject shop = FindShop(shopName);
                StartCoroutine(DelayShop(shop, avatar));
            }
        }

        public void Sell()
        {
            Avatar avatar = interactor.GetComponent<Avatar>();
            StartCoroutine(DelaySell(avatar));
        }

        /// <summary>
        /// GameObject.Find only sees active objects, so inactive shops are found by the fallback
        /// scan of every loaded GameObject. The scene.IsValid check drops prefabs and assets that
        /// are not in a scene. The first name match wins, and null comes back when nothing matches.
        /// </summary>
        private static GameObject FindShop(string shopName)
        {
            GameObject shop = GameObject.Find(shopName);
            if (shop != null)
            {
                return shop;
            }

            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (go.name == shopName && go.scene.IsValid())
                {
                    return go;
                }
            }

            return null;
        }

        IEnumerator DelayShop(GameObject shop, Avatar avatar)
        {
            yield return new WaitForSeconds(0.1f);

            // The shop is activated before InteractWith, so the avatar's previous interaction is
            // stopped and the new one starts on an active object.
            shop.SetActive(true);
            avatar.StopInteraction(null, true);
            avatar.InteractWith(shop);
        }

        IEnumerator DelaySell(Avatar avatar)
        {
            yield return new WaitForSeconds(0.1f);
            avatar.OpenBackpackForSelling();
        }

        public void UnlockShopLocations()
        {
            ShopController s = FindObjectOfType<ShopController>();

            // With no ShopController in the scene this does nothing.
            if (s)
            {
                s.UnlockLocations();
            }
        }
    }
}
