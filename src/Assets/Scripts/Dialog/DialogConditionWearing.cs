/*
 * Dialog condition that searches the avatar's clothing action history for any entry in a given
 * wearable location, optionally narrowed to a variant. The constructor takes "location" or
 * "location,variant". The location name is parsed into PlayerWearable.Location each time the check
 * runs, not at construction.
 */
using Dallalor.Character;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using System.Linq;
using Dallalor.Core;
using UnityEngine;
using System.Collections.Generic;

namespace Dallalor.Dialog
{
    // <summary>
    /// e.g. wear top,colour, if left blank will just check type of item
    /// </summary>
    public class DialogConditionWearing : DialogCondition
    {
        private string clothingArea;
        private string variant;

        public DialogConditionWearing(string itemCombo)
        {

            //split

            if(itemCombo.Contains(","))
            {
                // Text after the first comma becomes the variant; anything after a second comma is
                // ignored.
                var combo = itemCombo.Split(',');
                clothingArea = combo[0];
                variant = combo[1];

                return;
            }

            clothingArea = itemCombo;
        }

        public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
        {


            PlayerWearable.Location location;

            var playerHistory = avatar.actionHistory.clothingActions;

            // An empty history counts as not wearing, so only the inverted form passes.
            if(playerHistory.Count == 0)
            {
                return invert ? true : false;
            }

            List<PlayerAction> lastCheck = null; //last action in the type specified


            // Location names match case-insensitively. An unknown name logs a warning and counts
            // as not wearing.
            if(!System.Enum.TryParse(clothingArea, true, out location))
            {
                WSDebug.LogWarning("Couldn't do a history check on clothing area: " + clothingArea + ", no matching enum");
                return invert ? true : false;
            }

            // Each action's subType is compared with the lower-cased enum name.
            lastCheck = playerHistory.Where(a => a.subType == location.ToString().ToLowerInvariant()).ToList();
           

            // With no variant, any entry in the location counts. The variant is lower-cased here
            // but the stored variant is not, so it matches only stored values that are already
            // lower case.
            if(!string.IsNullOrEmpty(variant) && lastCheck.Any())
            {
                lastCheck = lastCheck.Where(a => a.variant == variant.ToLowerInvariant()).ToList();   
            }

            // Any matching entry in the history counts, not only the most recent one.
            if(lastCheck.Any())
            {

                return invert ? false : true;
            }
            else
            {

                return invert ? true : false;
            }
        }
    }
}
