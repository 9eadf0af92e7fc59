/*
 * Preview row for a mailbox letter showing the sender, a one-line excerpt of the body and a read
 * marker. Clicking opens the letter through the mailbox, and selecting in gamepad mode scrolls the
 * row to the centre.
 */
using Dallalor.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.Online
{
    public class UI_LetterPreview : MonoBehaviour
    {
        [SerializeField] TextMeshProUGUI senderName;
        [SerializeField] TextMeshProUGUI contentPreview;
        private Mailbox mailbox;
        
        [HideInInspector] public LetterBase letter;
        [SerializeField] private Sprite readIconSprite;
        [SerializeField] private Image readIcon;

        public void Init(LetterBase letter, Mailbox mailbox)
        {
            this.mailbox = mailbox;
            this.letter = letter;

            senderName.text = letter.sender;
            // Newlines become two spaces and the text is cut to 80 characters, with ... always
            // appended. A 30-character body stays whole plus the ....
            contentPreview.text = letter.contents.Replace("\n", "  ").Substring(0, Mathf.Min(letter.contents.Length, 80)) + "...";

            if(letter.read)
            {
                SetRead();
            }
        }

        public void Clicked()
        {
            mailbox.ViewMessage(letter);
        }

        /// <summary>
        /// Only swaps the sprite in; nothing here sets it back.
        /// </summary>
        public void SetRead()
        {
            readIcon.sprite = readIconSprite;
        }

        public void Selected()
        {
            if (Globals.gamePadMode)
            {
                mailbox.scrollRect.ScrollToCenter(gameObject);
            }
        }
    }
}
