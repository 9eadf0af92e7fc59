/*
 * Fills the swatch with the pattern's main color, ignoring the given texture, and copies that
 * color into both button color fields.
 */
using Dallalor.Core.DataObjects;
using Dallalor.UICore;
using UnityEngine;

namespace Dallalor.Painting;

public class UI_ItemPaintSwatch : UI_Item
{
	public override void SetTexture(Texture2D tex)
	{
		fillArea.color = myObject.GetComponent<Pattern>().mainColor;
		highlightColor_Button = fillArea.color;
		originalColor_Button = fillArea.color;
	}
}
