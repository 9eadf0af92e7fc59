/*
 * A ScriptableObject asset grouping ItemList assets; Add creates the list on first use and, unlike
 * ItemList.Add, does not reject duplicates.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Dallalor.Core
{
	[CreateAssetMenu(fileName="ItemListCollection", menuName="Wonderville/Items/Item List Collection", order=1)]
	public class ItemListCollection : ScriptableObject
	{
		public List<ItemList> itemLists;
		
		public void Add(ItemList toAdd)
		{
			if(itemLists == null)
			{
				itemLists = new List<ItemList>();
			}
			itemLists.Add(toAdd);
		}
	}
}
