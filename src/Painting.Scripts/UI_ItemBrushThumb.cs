/*
 * Shows the brush's own texture as the thumbnail and ignores the passed texture; red-channel-only
 * brushes are rebuilt as a white image whose alpha comes from red.
 */
using Dallalor.Core.DataObjects;
using Dallalor.UICore;
using UnityEngine;

namespace Dallalor.Painting;

public class UI_ItemBrushThumb : UI_Item
{
	public override void SetTexture(Texture2D tex)
	{
		Brush brush = myObject.GetComponent<BrushGameObject>().brush;
		if (!brush.redChannelOnly)
		{
			iconImage.texture = brush.texture;
		}
		else
		{
			Texture2D texture = brush.texture;
			Texture2D texture2D = new Texture2D(texture.width, texture.height, TextureFormat.ARGB32, mipChain: false, linear: false);
			Color[] pixels = texture.GetPixels();
			Color[] alphaPixels = new Color[pixels.Length];
			for (int i = 0; i < pixels.Length; i++)
			{
				// For example, a red value of 0.5 becomes white at half opacity, so the brush
				// shape reads as a mask.
				alphaPixels[i] = new Color(1f, 1f, 1f, pixels[i].r);
			}
			texture2D.SetPixels(alphaPixels);
			texture2D.Apply();
			iconImage.texture = texture2D;
		}
	}
}
