/*
 * Holds an amount of an item inside a box. Init stores the item's guid and amount as
 * invariant-culture strings in the box's ItemSettings, and SettingsLoaded rebuilds the contents
 * from those strings. Open gives the contents to the first player's inventory, then takes the box
 * out of the level and destroys it.
 */
using System.Globalization;
using Dallalor.Core.DataObjects;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Core
{
	public class ContainerBox : MonoBehaviour
	{
		[SerializeField] private ItemSettings settings;
		private ObjectAmount contents;

		public void Init(ObjectAmount toContain)
		{
			contents = new ObjectAmount(toContain);
			settings.Set("contents", toContain.item.GetComponent<ItemBase>().guid);
			settings.Set("contents_amount", toContain.amount.ToString(CultureInfo.InvariantCulture));
		}

		public void Init(GameObject prefab)
		{
			Init(new ObjectAmount(prefab, 1));
		}

		public void SettingsLoaded()
		{
			string guid = settings.Get("contents");
			// With no saved guid, the contents are left as they were.
			if (guid != null)
			{
				contents = new ObjectAmount(ContentManager.manager.Search(guid), int.Parse(settings.Get("contents_amount"), CultureInfo.InvariantCulture));
			}
		}

		public void Open()
		{
			Avatar avatar = Avatar.player0;
			avatar.StopAllInteraction();
			if (contents != null && contents.item)
			{
				avatar.inventory.AddWithPrompt(contents, avatar, false, false);
			}
			Globals.levelManager.RemoveFromLevelContents(gameObject);
			Destroy(gameObject);
		}
	}
}
