/*
 * Asset holding a brush shape texture and a flag for red-channel-only stamping.
 */
using UnityEngine;

namespace Dallalor.Painting
{
	[CreateAssetMenu(fileName = "Brush", menuName = "Paintbrush", order = 1)]
	public class Brush : ScriptableObject
	{
		public Texture2D texture;

		public bool redChannelOnly = true;
	}
}
