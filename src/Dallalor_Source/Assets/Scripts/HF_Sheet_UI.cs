/*
 * Enumerates six equipment kinds: axe, pickaxe, shovel, fishing rod, bug net and sickle.
 */
using Dallalor.Core;
using Dallalor.Quests;
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.Equipment
{
	public enum EquipmentType
	{
		Axe,
		Pickaxe,
		Shovel,
		FishingRod,
		BugNet,
		Sickle,
	}
}
