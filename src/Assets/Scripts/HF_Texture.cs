/*
 * Serializable pairing of a text string with a two-dimensional texture.
 */
using UnityEngine;
using Dallalor.Core;
using Dallalor.Core.DataObjects;

namespace Dallalor.Core.DataObjects
{
	[System.Serializable]
	public struct StringTexture
	{
		public string text;
		public Texture2D texture;
	}
}
