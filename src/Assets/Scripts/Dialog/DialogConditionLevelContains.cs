/*
 * Dialog condition that loads a saved location's contents and passes if any object there resolves,
 * through the content manager, to an item whose guid matches the target. The constructor takes the
 * text "locationID,guid".
 */
using System;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.Script.Seasonal;
using UnityEngine;
using Dallalor.Character;

namespace Dallalor.Dialog
{
	public class DialogConditionLevelContains : DialogCondition
	{
		private string guidToCheck, locationID;
		public override bool Check (DialogPoint point, Dallalor.Character.Villager villager, Dallalor.Player.Avatar avatar)
		{
			var levelData = new GameLocationContents();

            var result = Globals.saveManager.GetLevelData(locationID);

            // A failed load counts as not found, so the check passes only when inverted.
            if (result.Item1 != SaveManager.LoadingStatus.Success)
            {

                return  invert ? true : false;
            }

            levelData = result.Item2;

			GameObject obj = null; 
			
            ItemBase itemComponent = null;
			foreach(var gamelocationObject in levelData.contents)
            {

                // Entries that the content manager cannot resolve, or that have no ItemBase, are
                // skipped.
                obj = Globals.contentManager.Search(gamelocationObject.guid);
				
                
				if(obj)
                {
					itemComponent = obj.GetComponent<ItemBase>();
					if(itemComponent && itemComponent.guid == guidToCheck)
					{
						return invert ? false : true;
					}
				
                }
			}

            return invert ? true : false;
        }
		public DialogConditionLevelContains(string info)
		{

			// Expects a comma: text before the first comma is the location ID, and text between
			// the first and any second comma is the guid.
			guidToCheck = info.Split(',')[1];
			locationID = info.Split(',')[0];
		}
	}
}
