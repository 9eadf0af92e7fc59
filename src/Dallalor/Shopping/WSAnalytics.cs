/*
 * Sends named custom events through Unity Analytics. WSAnalytics reports each item purchase or
 * unlock as one event with a single "item" parameter.
 */
using System.Collections.Generic;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.UI.Analytics
{
	public class Event
	{
		public string name;
		public Dictionary<string, object> parameters;

		public Event(string name, Dictionary<string, object> parameters)
		{
			this.name = name;
			this.parameters = parameters;
		}

		public void Send()
		{
			UnityEngine.Analytics.Analytics.CustomEvent(name, parameters);
		}
	}

	public static class WSAnalytics
	{
		public static void ItemPurchased(GameObject item)
		{
			ItemEvent("item_purchased", item);
		}

		public static void ItemUnlocked(GameObject item)
		{
			ItemEvent("item_unlocked", item);
		}

		private static void ItemEvent(string eventName, GameObject item)
		{
			ItemBase itemBase = item.GetComponent<ItemBase>();
			// Items with an ItemBase are reported by guid, anything else by its GameObject name.
			new Event(eventName, new Dictionary<string, object> { { "item", itemBase ? itemBase.guid : item.name } }).Send();
		}
	}
}
