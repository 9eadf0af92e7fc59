/*
 * Runs a placement command on whichever BuildingPlacementHelper is in the scene, picked by the
 * request string from the constructor: "place" stamps the building, "cancel" cancels and "show"
 * shows it. The helper is looked up again on each run, and result is never set.
 */
using System.Collections;
using Dallalor.Building;
using UnityEngine;

namespace Dallalor.Dialog
{
    public class DialogActionBuildingPlacement : DialogAction
    {
        private string request;

        public DialogActionBuildingPlacement(string request)
        {
            this.request = request;
        }
        
        public override IEnumerator Perform(DialogPoint point, DialogUI dialog)
        {
            // Matching is exact and case-sensitive, so any other string does nothing and the
            // action just ends.
            switch (request)
            {
                case "place":
                    Object.FindObjectOfType<BuildingPlacementHelper>().StampBuilding();
                    break;
                case "cancel":
                    Object.FindObjectOfType<BuildingPlacementHelper>().Cancel();
                    break;
                case "show":
                    Object.FindObjectOfType<BuildingPlacementHelper>().Show();
                    break;
            }
            yield break;
        }
    }
}
