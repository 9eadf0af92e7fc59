/*
 * An empty marker component that butterflies search for to choose landing spots.
 */
using Dallalor.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Dallalor.World
{
	public class InsectLandLocator : MonoBehaviour
	{
	}
}
