/*
 * A ScriptableObject asset holding a list of item prefabs. It can find an entry by GameObject name
 * or by the guid on its ItemBase component, add without duplicates, remove, or pick an entry at
 * random.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Dallalor.Core
{

	[CreateAssetMenu(fileName = "ItemList", menuName = "Wonderville/Items/Item List", order = 1)]
	public class ItemList : ScriptableObject
	{
		public List<GameObject> items;
		
		public bool checkUnlocked = false;
		
		[System.NonSerialized]
		private List<GameObject> _versionAdjustedItems;
		
		public GameObject FindByName(string search)
		{
			foreach(var v in items)
			{
				if(v.name == search){
					return v;
				}
			}
			return null;
		}
		
		public GameObject FindByItemID(string search)
		{
			foreach(var v in items)
			{
				// Entries without an ItemBase component are skipped.
				var itemBase = v.GetComponent<DataObjects.ItemBase>();
				if(itemBase)
				{
					if(itemBase.guid == search)
						return v;
				}
			}
			return null;
		}
		
		public void Add(GameObject newItem)
		{
			if(items == null)
			{
				items = new List<GameObject>();
			}
			if(!items.Contains(newItem))
				items.Add(newItem);
		}
		
		public void Remove(GameObject toRemove)
		{
			if(items.Contains(toRemove))
				items.Remove(toRemove);
		}
		public GameObject GetRandom()
		{
			// The integer Random.Range excludes its maximum, so the index runs from 0 to Count-1;
			// an empty list throws.
			return items[Random.Range(0, items.Count)];	
		}
	}	
}
