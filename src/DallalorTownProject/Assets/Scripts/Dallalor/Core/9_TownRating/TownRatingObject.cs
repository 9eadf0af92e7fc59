using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Gates;
using Dallalor.Placement;
using Dallalor.Placement.Requests;
using Dallalor.Player;
using Dallalor.UI.PauseMenu;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using System;
using UnityEngine;

namespace Dallalor.Core
{
	public static class TownRating
	{
		private static TownRatingObject _townRatingObject;
		private static TownRatingObject townRatingObject
	    {
	        get
	        {
				if (_townRatingObject == null)
	            {
					_townRatingObject = GameObject.FindObjectOfType<GameManager>().townRatingObject;
	            }
				return _townRatingObject;
	        }
	    }



	    public static int GetScore(TownRatingArea area)
	    {
	        switch (area)
	        {
	            case TownRatingArea.AllAreas:
	                return townRatingObject.CalculateTotalScore();
	            case TownRatingArea.Fishing:
	                return townRatingObject.CalculateFishingScore();
	            case TownRatingArea.Farming:
	                return townRatingObject.CalculateFarmingScore();
	            case TownRatingArea.BugCatching:
	                return townRatingObject.CalculateBugCatchingScore();
	            case TownRatingArea.Making:
	                return townRatingObject.CalculateMakingScore();
	            case TownRatingArea.Painting:
	                return townRatingObject.CalculatePaintingScore();
	            case TownRatingArea.TownDecoration:
	                return townRatingObject.CalculateTownScore();
	            case TownRatingArea.Online:
	                return townRatingObject.CalculateOnlineScore();
	            case TownRatingArea.TownCenter:
	                return townRatingObject.CalculateTownCenterScore();
	            case TownRatingArea.Houses:
	                return townRatingObject.CalculateHouseScore();
	            case TownRatingArea.Requests:
	                return townRatingObject.CalculateRequestScore();
	            case TownRatingArea.UniqueFish:
	                return townRatingObject.UniqueFishCaught();
	            case TownRatingArea.HouseCount:
	                return townRatingObject.HouseCount();
	            case TownRatingArea.Crafting:
	                return townRatingObject.CalculateCraftingScore();
	            default:
	                return -1;
			}
	    }

		public static TownRatingArea GetLowestScore()
	    {
			TownRatingArea lowest = TownRatingArea.AllAreas;
			int lowestScore = 999999999;
	        foreach (TownRatingArea area in Enum.GetValues(typeof(TownRatingArea)))
	        {
				switch (area)
	            {
					case TownRatingArea.AllAreas:
						break;
					case TownRatingArea.Farming:
						break;
	                case TownRatingArea.Painting when Globals.instanceSettings.Get("painter_moved_in") != "true":
	                case TownRatingArea.Online when Globals.instanceSettings.Get("online_welcome_shown") != "true":
						break;
	                default:
	                {
	                    int areaScore = GetScore(area);
	                    if (areaScore < lowestScore)
	                    {
	                        lowest = area;
	                        lowestScore = areaScore;
	                    }
	                    break;
	                }
				}
	        }
			return lowest;
		}

	    public static bool IsScoreMax(TownRatingArea area)
	    {
			int max = 0;
			switch (area)
	        {
	            case TownRatingArea.Fishing:
	                max = townRatingObject.capFishing;
	                break;
	            case TownRatingArea.Farming:
	                max = townRatingObject.capFarming;
	                break;
	            case TownRatingArea.BugCatching:
	                max = townRatingObject.capBugCatching;
	                break;
	            case TownRatingArea.Making:
	                max = townRatingObject.capMaking;
	                break;
	            case TownRatingArea.Painting:
	                max = townRatingObject.capPainting;
	                break;
	            case TownRatingArea.TownDecoration:
	                max = townRatingObject.capTown;
	                break;
	            case TownRatingArea.Online:
	                max = townRatingObject.capOnline;
	                break;
	            case TownRatingArea.TownCenter:
	                max = townRatingObject.capTownCenter;
	                break;
	            case TownRatingArea.Houses:
	                max = townRatingObject.capHouses;
	                break;
	            case TownRatingArea.Requests:
	                max = townRatingObject.capRequests;
	                break;
	            case TownRatingArea.Crafting:
	                max = townRatingObject.capCrafting;
	                break;
	            default:
	                break;
	        }
			return GetScore(area) >= max;
	    }

		public enum TownRatingArea
	    {
	        AllAreas = 0,
	        Fishing = 1,
	        Farming = 2,
	        BugCatching = 3,
	        Making = 4,
	        Painting = 5,
	        TownDecoration = 6,
	        Online = 7,
	        TownCenter = 8,
	        Houses = 9,
	        Requests = 10,
	        UniqueFish = 11,
	        HouseCount = 12,
	        Crafting = 13
	    }
	}

	[Serializable]
	public class TownRatingUnlock
    {
		public TownRating.TownRatingArea area;
		public int requiredScore;
	}
}
