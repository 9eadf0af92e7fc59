/*
 * A HUD button for one inventory item. Init looks up the item's prefab to choose between showing a
 * count and hiding it, sets the icon, and for a fishing rod with bait attached shows the bait icon
 * and bait amount. Clicked passes the item to the HUD; Hover and HoverExit show or hide the
 * hoverVisible objects, and Hover also sets the translated prefab name.
 */
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Gardening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.Player
{
public class UI_EquipmentSwitchButton : MonoBehaviour
{
	[SerializeField]
	private GameObject itemCountArea;

	[SerializeField]
	private TextMeshProUGUI itemCount;

	[SerializeField]
	protected RawImage itemIcon;

	[SerializeField]
	protected RawImage attachment0Icon;

	private InventoryItem _item;

	private EquipmentHUD _hud;

	public TextMeshProUGUI hoverText;

	[SerializeField]
	private List<GameObject> hoverVisible;

	private GameObject prefab;

	private void Awake()
	{
		// Hover elements start hidden until Hover is called.
		foreach (GameObject item in hoverVisible)
		{
			item.SetActive(false);
		}
	}

	public void Init(EquipmentHUD hud, InventoryItem item, ContentManager contentManager)
	{
		_item = item;
		_hud = hud;
		attachment0Icon.gameObject.SetActive(false);
		prefab = contentManager.Search(item.id);
		// Only seeds and fertilizer show their amount; every other item hides the count area.
		if (prefab.GetComponent<Seed>() || prefab.GetComponent<PlantFertilizer>())
		{
			itemCount.text = item.amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
		else
		{
			itemCountArea.SetActive(value: false);
		}
		itemIcon.texture = contentManager.GetThumbnail(item.id);
		if (item.itemData == null)
		{
			return;
		}
		InventoryItemDataFishingRod inventoryItemDataFishingRod = item.itemData as InventoryItemDataFishingRod;
		// A rod's bait replaces the count with the bait amount and shows the count area even when
		// it was hidden above.
		if (inventoryItemDataFishingRod != null && inventoryItemDataFishingRod.attachedBait != "")
		{
			attachment0Icon.gameObject.SetActive(value: true);
			attachment0Icon.texture = contentManager.GetThumbnail(inventoryItemDataFishingRod.attachedBait);
			itemCount.text = inventoryItemDataFishingRod.attachedBaitAmount.ToString(System.Globalization.CultureInfo.InvariantCulture);
			itemCountArea.SetActive(value: true);
		}
	}

	public void Clicked()
	{
		_hud.ChangeEquipment(_item);
	}

	public void Hover()
	{
		// Before Init, prefab is null and only the hover elements change.
		if (prefab)
		{
			hoverText.text = Loc.Translate(prefab);
		}
		foreach (GameObject item in hoverVisible)
		{
			item.SetActive(value: true);
		}
	}

	public void HoverExit()
	{
		foreach (GameObject item in hoverVisible)
		{
			item.SetActive(value: false);
		}
	}
}
}
