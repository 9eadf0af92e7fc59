/*
 * Info panel for an online player store. Init fills thumbnails from the scene's shop item
 * locations and shows the owner's creator code. InteractStart and Close open and close the panel,
 * swapping it with the HUD and the cursor.
 */
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.UICore;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Dallalor.Online
{
    public class UI_PlayerStoreInfo : MonoBehaviour
    {
        [SerializeField] private GameObject ui;
        [SerializeField] private List<RawImage> itemThumbs;
        [SerializeField] private TextMeshProUGUI creatorCode;
        private void Awake()
        {
            ui.SetActive(false);
        }

        public void Init()
        {
            OnlineShopItemLocation[] locations = FindObjectsOfType<OnlineShopItemLocation>();
            // Slot i shows location i's thumbnail and is hidden when that location has none.
            // itemThumbs needs at least as many entries as there are locations; extra slots keep
            // their earlier state. FindObjectsOfType has no guaranteed order.
            for (var i=0; i < locations.Length; i++)
            {
                itemThumbs[i].gameObject.SetActive(true);
                if (locations[i].itemThumbnail)
                {
                    itemThumbs[i].texture = locations[i].itemThumbnail;
                }
                else
                {
                    itemThumbs[i].gameObject.SetActive(false);
                }
            }
            string playerID = FindObjectOfType<OnlineShopController>().playerID;
            // The owner id "local" stands for the current player, so it is replaced with their
            // LootLocker id before being converted to the shown code.
            if (playerID == "local")
                playerID = Globals.lootLocker.playerID;
            creatorCode.text = Globals.ConvertLootLockerID(playerID);
        }
        
        public void InteractStart()
        {
            ui.SetActive(true);
            ui.GetComponent<AppearAnimation>().Show();
            Avatar.player0.hud.SetActive(false, true);
            if(!Globals.gamePadMode)
                Globals.gameCursor.visible = true;
        }
        
        public void Close()
        {
            ui.SetActive(false);
            Avatar.player0.hud.SetActive(true, true);
            Avatar.player0.StopAllInteraction();
            // The cursor is hidden here even in gamepad mode, where InteractStart leaves it
            // unchanged.
            Globals.gameCursor.visible = false;
        }
    }
}
