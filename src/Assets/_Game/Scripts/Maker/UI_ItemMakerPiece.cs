/*
 * Drives the highlight and zoom of one piece button in the maker, and tells the owning
 * MakerPieceSelector to show or hide the piece's stats on hover.
 */
using UnityEngine;
using UnityEngine.UI;
using Dallalor.Core;
using Dallalor.UICore;
using TMPro;
using UnityEngine.EventSystems;
using Dallalor.Player;

namespace Dallalor.Maker
{
	public class UI_ItemMakerPiece : UI_Item
    {
        /// <summary>
        /// The cast requires the selector to be a MakerPieceSelector.
        /// </summary>
        public override void HoverEnter()
        {
            SetSelectionGraphics(true);
            (this.selector as MakerPieceSelector).ShowPieceStats(this);
        }

        public override void HoverExit()
        {
            SetSelectionGraphics(false);
            (this.selector as MakerPieceSelector).HidePieceStats();
        }

        /// <summary>
        /// With a gamepad, the scroll view moves so that the newly selected button is centred.
        /// </summary>
        public override void Select(bool on_off)
        {
            if (on_off && Globals.gamePadMode)
            {
                this.ui.scrollRect.ScrollToCenter(this.myRect);
            }
            SetSelectionGraphics(true);
        }

        public virtual void SetSelectionGraphics(bool on_off)
        {
            // Resetting animP restarts the zoom animation in Update.
            this.animP = 0;
            if (on_off == true)
            {
                // The hover sprite is swapped in only when the button isn't already marked
                // selected, and the normal sprite is restored only when it is.
                if (this.image && !this.selected && this.overSprite)
                {
                    this.image.sprite = this.overSprite;
                }

                if (this.fillArea)
                {
                    this.fillArea.color = this.highlightColor_Button;
                }

                if (this.buttonText)
                {
                    this.buttonText.color = this.highlightColor_Text;
                }
            }
            else
            {
                if (this.image && selected && this.normalSprite)
                {
                    this.image.sprite = this.normalSprite;
                }

                if (this.fillArea)
                {
                    this.fillArea.color = this.originalColor_Button;
                }

                if (this.buttonText)
                {
                    this.buttonText.color = this.originalColor_Text;
                }

                // Turning off undoes the zoom scale, on scaleItem if one is set, otherwise on the
                // button itself.
                if (this.scaleItem)
                {
                    this.scaleItem.transform.localScale = new Vector3(1, 1, 1);
                }
                else
                {
                    this.transform.localScale = new Vector3(1, 1, 1);
                }
            }

            foreach (GameObject go in this.hoverVisible)
            {
                go.SetActive(on_off);
            }

            this.selected = on_off;
        }

        void Update()
        {
            // animP rises by 4 per second and stops at 1, so the zoom curve plays over a quarter
            // of a second after each selection change.
            this.animP += Time.deltaTime * 4;
            this.animP = Mathf.Min(this.animP, 1);

            if (selected && this.zoomOnSelect)
            {
                float z = this.zoomCurve.Evaluate(this.animP);
                if (this.scaleItem)
                {
                    this.scaleItem.transform.localScale = new Vector3(z, z, z);
                }
                else
                {
                    this.transform.localScale = new Vector3(z, z, z);
                }
            }
        }
    }
}
