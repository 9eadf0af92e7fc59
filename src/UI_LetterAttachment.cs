/*
 * One attachment slot in a mailbox letter. Init stores the attachment id and mailbox, shows the
 * thumbnail and hides the progress image. Clicked moves one of the item into the mailbox avatar's
 * inventory, then has the mailbox remove the attachment and shows the downloaded icon. Clicks
 * before Init, after a successful grab, or without inventory space are ignored.
 */
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Player;
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.Online
{
    public class UI_LetterAttachment : MonoBehaviour
    {
        #region Variables

        private ContentManager contentManager;
        private Mailbox mailbox;
        private string id;
        
        private bool loading = true;
        private bool isAvailable = true;
        
        private bool onlineObject = false;
        
        [SerializeField] private RawImage itemThumb;
        [SerializeField] private Image progressImage;
        [SerializeField] private Color errorColor;
    
        /// <summary>
        /// Set once the item is taken so that further clicks can't add it again.
        /// </summary>
        private bool clicked;
        [SerializeField] private GameObject downloadedIcon;
        [SerializeField] private GameObject errorIcon;

        #endregion

        private void Awake()
        {
            downloadedIcon.SetActive(false);
            errorIcon.SetActive(false);
        }

        public void Init(string id, Mailbox mailbox)
        {
            this.id = id;
            this.mailbox = mailbox;
            
            // Looks up the scene's ContentManager on every Init.
            contentManager = FindObjectOfType<ContentManager>(); 

            progressImage.fillAmount = 0;

            var thumbnail = contentManager.GetThumbnail(id, false);
            if(onlineObject && !isAvailable)
            {
                progressImage.fillAmount = 1;
                progressImage.color = errorColor;
                errorIcon.SetActive(true);
            }
            else
            {
                progressImage.gameObject.SetActive(false);
            }

            itemThumb.texture = thumbnail;
            loading = false;
        }

        public void Clicked()
        {
            if(loading)
                return;

            if(clicked)
                return;

            if(onlineObject && !isAvailable)
                return;


            Inventory playerInventory = mailbox.avatar.inventory;
            List<string> itemGuids = new List<string>();
            itemGuids.Add(id);

            // With no room the click returns before clicked is set, so the player can retry after
            // freeing space.
            if (!playerInventory.HasSpace(itemGuids))
                return;
            
            clicked = true;
            GrabItem();
        }

        private void GrabItem()
        {
            // Space is checked again by guid, and here a failed check shows the inventory_full
            // message when a GameHUD exists.
            if (!mailbox.avatar.inventory.HasSpace(id))
            {
                GameHUD gameHUD = FindObjectOfType<GameHUD>();
                if (gameHUD)
                    gameHUD.ShowMessage(Loc.Translate("inventory_full"));
                return;
            }

            // The item is added before the attachment is removed from the mailbox.
            mailbox.avatar.inventory.Add(id, 1);

            mailbox.RemoveAttachment(id);
            downloadedIcon.SetActive(true);
        }
    }
}
