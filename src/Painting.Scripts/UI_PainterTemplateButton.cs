/*
 * On click, if the painter's paint check passes, starts a new pattern on the clothing area when a
 * wearable prefab is set, otherwise on the serialized area, then hides the pattern choices.
 */
using Dallalor.Core.DataObjects;
using Dallalor.UICore;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Dallalor.Painting;

public class UI_PainterTemplateButton : UI_Item
{
	[SerializeField]
	private PatternType area;

	[HideInInspector]
	public GameObject wearablePrefab;

	public PainterTool painter;

	public override void Clicked(BaseEventData data)
	{
		if (!painter.CheckPaints())
		{
			return;
		}
		if (wearablePrefab)
		{
			painter.SetAreaAsClothing();
		}
		else
		{
			painter.SetArea(area);
		}
		painter.SetAsNewPattern();
		// The prefab is passed even when unset, which is the case where the serialized area was
		// chosen.
		painter.painter.SetMesh(wearablePrefab);
		painter.SetPatternChoiceVisibility(visible: false);
		HoverExit();
	}

	public override void Init(GameObject correspondingObj, string guid, ItemSelectorBase selector, UI_ItemSelector ui)
	{
		base.Init(correspondingObj, guid, selector, ui);
		SetTexture(correspondingObj.GetComponent<ItemBase>().thumbnail);
	}
}
