/*
 * An ItemBase subclass that carries a reference to a Brush asset.
 */
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Painting
{
	public class BrushGameObject : ItemBase
	{
		public Brush brush;
	}
}
