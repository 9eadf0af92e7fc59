/*
 * Runs every camera frame: blits the rendered image through the material, passing this object's
 * world position as _CameraPos.
 */
using UnityEngine;

namespace Dallalor.Painting
{
	public class ApplyImageEffect : MonoBehaviour
	{
		public Material material;

		private void OnRenderImage(RenderTexture source, RenderTexture destination)
		{
			material.SetVector("_CameraPos", base.transform.position);
			Graphics.Blit(source, destination, material);
		}
	}
}
