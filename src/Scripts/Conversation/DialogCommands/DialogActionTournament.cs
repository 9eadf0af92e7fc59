/*
 * Ends the scene's FishingTournamentController event when one exists. It always finishes at once
 * and leaves the result as it was.
 */
using System.Collections;
using Dallalor.Script.Seasonal;
using UnityEngine;

namespace Dallalor.Dialog
{
    public class DialogActionEndFishingTournament : DialogAction
    {
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // Ends the fishing tournament if one is running.
            var fishingTournament = Object.FindObjectOfType<FishingTournamentController>();
            // When no controller is in the scene, the action does nothing and raises no error.
            if (fishingTournament)
            {
                fishingTournament.EndEvent();
            }
            yield break;
        }
    }
}
