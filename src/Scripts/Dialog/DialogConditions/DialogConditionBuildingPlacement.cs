/*
 * Answers questions about building placement, chosen by a string given at construction. "showing"
 * asks whether the scene's BuildingPlacementHelper is currently showing. "can_build_houses" reads
 * the current location's placingHousesEnabled flag. Invert flips each answer.
 */
using Dallalor.Building;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Dialog
{
    /// <summary>
    /// Checks building placement conditions. 
    /// </summary>
    public class DialogConditionBuildingPlacement : DialogCondition
    {
        private string condition = "";
        
        public DialogConditionBuildingPlacement(string condition)
        {
            this.condition = condition;
        }
        
        public override bool Check(DialogPoint point, Villager villager, Avatar avatar)
        {
            switch (condition)
            {
                case "showing":
                    // When there is no helper in the scene, this counts as not showing instead of
                    // failing.
                    var placementHelper = Object.FindObjectOfType<BuildingPlacementHelper>();
                    if (placementHelper && placementHelper.showing)
                    {
                        if (!invert)
                            return true;
                        return false;
                    }
                    else
                    {
                        if (!invert)
                            return false;
                        return true;
                    }
                case "can_build_houses":
                    // Assumes a GameLocation exists in the scene.
                    var location = Object.FindObjectOfType<GameLocation>();
                    if (!invert)
                        return location.locationData.placingHousesEnabled;
                    return !location.locationData.placingHousesEnabled;
                // An unknown condition string reads as false, or as true when inverted.
                default:
                    if (!invert)
                        return false;
                    return true;
            }
        }
    }
}
