/*
 * An asset of weighted entries, each an item prefab with an amount. GetRandom picks an item with a
 * chance in proportion to its amount, and Contains checks for an entry by GameObject or by the
 * guid on its Item component.
 */
using Dallalor.Core.DataObjects;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;

namespace Dallalor.Core
{
	[CreateAssetMenu(fileName = "ItemListWeighted", menuName = "Wonderville/Items/Item List Weighted", order = 0)]
	public class ItemListWeighted : ScriptableObject
	{
		[SerializeField]
		private List<ObjectRange> items;

		public GameObject GetRandom()
		{
			items.Shuffle();
			float an = items.Sum(item => item.amount);
			for (int i = 0; i < 10; i++)
			{
				// Example with amounts 2, 3 and 5 (sum 10) and val 6.2: 6.2 is not below 2, giving
				// 4.2; 4.2 is not below 3, giving 1.2; 1.2 is below 5, so the third entry is
				// picked.
				float val = Random.Range(0.0f, an);
				for (int j = 0; j < items.Count; j++)
				{
					if (val < items[j].amount)
					{
						return items[j].item;
					}
					else
					{
						val -= items[j].amount;
					}
				}
			}

			WSDebug.LogWarning("Failed to get a random item from list " + name);
			return items[0].item;
		}


		public bool Contains(GameObject search)
		{
			return items.Where(item => item.item == search).Any();
		}

		public bool Contains(string search)
		{
			return items.Where(item => item.item.GetComponent<Item>().guid == search).Any();
		}
	}
}
