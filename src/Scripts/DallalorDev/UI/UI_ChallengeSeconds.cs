/*
 * Fills the info panel of a timed collecting challenge from the CollectingChallengeTimer passed to
 * SetupUI: the rule text, the target's thumbnail and the time limit. The public texts and objects
 * are left for other code to drive.
 */
using System;
using UnityEngine;
using TMPro;
using Dallalor.Core;
using Dallalor.Collecting;
using Dallalor.UICore;

namespace Dallalor.UI
{
    public class UI_ChallengeSeconds : MonoBehaviour
    {
        public Color timeCloseOverColor;

        public TextMeshProUGUI progressText; //yellow text
        public TextMeshProUGUI timerText; // green text
        
        public GameObject activeUI;
        public GameObject infoUI;

        [SerializeField] TextMeshProUGUI ruleText;      // white text
        [SerializeField] TextMeshProUGUI timeLimitText; // white text

        [SerializeField] UnityEngine.UI.RawImage catchIcon; //small image of your catch

        public Canvas canvas;

        public void SetupUI(CollectingChallengeTimer challenge)
        {
            // Defaults to "any fish" for fish challenges and "any insect" for every other collect
            // type, then is replaced below when a specific item is set.
            string catchString = Loc.Translate((challenge.collectType == Core.DataObjects.Item.Type.Fish) ? "challenge_any_fish" : "challenge_any_insect");
            if (challenge.toCatch.item)
            {
                catchString = Loc.Translate(challenge.toCatch.item);
                catchIcon.texture = FindObjectOfType<ContentManager>().GetThumbnail(challenge.toCatch.item);
            }
            else
            {
                // With no specific item the thumbnail is hidden, and SetupUI never shows it again.
                catchIcon.gameObject.SetActive(false);
            }
            // For example, an amount of 3 gives "<catch> <item> x 3", with both words translated.
            ruleText.text = string.Format("{0} {1} x {2}", Loc.Translate("challenge_catch"), catchString, challenge.toCatch.amount);

            // Formats as minutes:seconds, so 90 seconds shows "01:30". Hours are dropped: 3700
            // seconds also shows "01:40".
            timeLimitText.text = TimeSpan.FromSeconds(challenge.deadlineSeconds).ToString(@"mm\:ss");
        }
    }
}
