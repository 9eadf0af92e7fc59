/*
 * Scores the town in several areas, each from weighted game stats plus optional per-collection
 * points, capped per area. TownRatingObject asset holds the weights and caps and does the sums.
 * The static TownRating class finds that asset through the scene's GameManager and caches it. It
 * maps each enum area to a calculation, picks the weakest eligible area, and checks whether an
 * area has reached its cap.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dallalor.Core
{
	public static class TownRating
	{
		private static TownRatingObject _townRatingObject;
		/// <summary>
		/// Found on first use from the GameManager in the scene and cached. Unity's overloaded null
		/// check makes a destroyed asset be fetched again.
		/// </summary>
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



	    /// <summary>
	    /// Returns -1 only for a value outside the enum, since every defined area has a case.
	    /// UniqueFish and HouseCount return raw counts, not capped scores.
	    /// </summary>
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

		/// <summary>
		/// Picks the area with the strictly lowest score, so on a tie the earlier enum value wins.
		/// If every area is skipped, AllAreas is returned. Farming and the two raw counts are never
		/// chosen, and Painting and Online count only once their setting equals "true".
		/// </summary>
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
					case TownRatingArea.UniqueFish:
					case TownRatingArea.HouseCount:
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

	    /// <summary>
	    /// AllAreas, UniqueFish and HouseCount have no cap here, so max stays 0 and any
	    /// non-negative score returns true.
	    /// </summary>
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

	/// <summary>
	/// Pairs an area with the score needed in it.
	/// </summary>
	[Serializable]
	public class TownRatingUnlock
    {
		public TownRating.TownRatingArea area;
		public int requiredScore;
	}

	[CreateAssetMenu(fileName = "TownRatingObject", menuName = "Wonderville/One-Time/Town Rating Object")]
	public class TownRatingObject : ScriptableObject
	{
		[SerializeField] private CollectionSave collectionSave;
		[SerializeField] private BuildingsList buildingsList;
		[SerializeField] private int pointsPerUniqueFish = 1;
		[SerializeField] private int pointsPerUniqueBug = 1;
		[SerializeField] private int pointsPerHouse = 1;

		[Header("Points per count of each stat")]
		[SerializeField] private List<StringValueInt> fishingStats;
		[SerializeField] private List<StringValueInt> farmingStats;
		[SerializeField] private List<StringValueInt> bugCatchingStats;
		[SerializeField] private List<StringValueInt> makingStats;
		[SerializeField] private List<StringValueInt> paintingStats;
		[SerializeField] private List<StringValueInt> townStats;
		[SerializeField] private List<StringValueInt> onlineStats;
		[SerializeField] private List<StringValueInt> townCenterStats;
		[SerializeField] private List<StringValueInt> houseStats;
		[SerializeField] private List<StringValueInt> requestStats;
		[SerializeField] private List<StringValueInt> craftingStats;

		[Header("Caps")]
		public int capFishing = 100;
		public int capFarming = 100;
		public int capBugCatching = 100;
		public int capMaking = 100;
		public int capPainting = 100;
		public int capTown = 100;
		public int capOnline = 100;
		public int capTownCenter = 100;
		public int capHouses = 100;
		public int capRequests = 100;
		public int capCrafting = 100;

		/// <summary>
		/// Sums the eleven capped area scores. Unique fish and house counts are already included in
		/// the fishing and house scores, so with all caps at 100 the total tops out at 1100.
		/// </summary>
		public int CalculateTotalScore()
		{
			return CalculateFishingScore() + CalculateFarmingScore() + CalculateBugCatchingScore() + CalculateMakingScore() +
				CalculatePaintingScore() + CalculateTownScore() + CalculateOnlineScore() + CalculateTownCenterScore() +
				CalculateHouseScore() + CalculateRequestScore() + CalculateCraftingScore();
		}

		/// <summary>
		/// Fishing starts from unique fish times their points, then adds the weighted stats before
		/// the cap is applied. Bug catching and houses work the same way.
		/// </summary>
		public int CalculateFishingScore() => Score(fishingStats, capFishing, UniqueFishCaught() * pointsPerUniqueFish);
		public int CalculateFarmingScore() => Score(farmingStats, capFarming);
		public int CalculateBugCatchingScore() => Score(bugCatchingStats, capBugCatching, UniqueCaught(collectionSave.allBugs) * pointsPerUniqueBug);
		public int CalculateMakingScore() => Score(makingStats, capMaking);
		public int CalculatePaintingScore() => Score(paintingStats, capPainting);
		public int CalculateTownScore() => Score(townStats, capTown);
		public int CalculateOnlineScore() => Score(onlineStats, capOnline);
		public int CalculateTownCenterScore() => Score(townCenterStats, capTownCenter);
		public int CalculateHouseScore() => Score(houseStats, capHouses, HouseCount() * pointsPerHouse);
		public int CalculateRequestScore() => Score(requestStats, capRequests);
		public int CalculateCraftingScore() => Score(craftingStats, capCrafting);

		public int UniqueFishCaught() => UniqueCaught(collectionSave.allFish);

		public int HouseCount() => buildingsList.buildingCount;

		private int UniqueCaught(ItemList items)
		{
			// Counts non-null entries whose ItemBase guid has collection data, meaning the item
			// has been caught at least once.
			return items.items.Count(i => i && collectionSave.GetCollectionData(i.GetComponent<ItemBase>().guid) != null);
		}

		/// <summary>
		/// Adds stat value times weight for each listed key and skips stats that are not found,
		/// then clamps to the cap. With a base of 4, weights 2 and 5 and stat values 10 and 3, the
		/// sum is 4+20+15=39, which stays under a cap of 100; a sum of 120 would return 100.
		/// </summary>
		private int Score(List<StringValueInt> stats, int cap, int points = 0)
		{
			foreach (StringValueInt s in stats)
			{
				GameStat stat = GameStats.GetStat(s.key.value);
				if (stat != null)
					points += stat.value * s.value;
			}
			return Mathf.Min(points, cap);
		}
	}
}
