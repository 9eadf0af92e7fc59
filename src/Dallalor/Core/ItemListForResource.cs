/*
 * An ItemList asset that also references one resource GameObject.
 */
using UnityEngine;

namespace Dallalor.Core
{
	[CreateAssetMenu(fileName = "ResourceItemList", menuName = "Wonderville/Resource Item List", order = 1)]
	public class ItemListForResource : ItemList
	{
		public GameObject resource;
	}	
}
