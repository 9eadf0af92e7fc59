/*
 * Asset type, creatable from the editor's Create menu, that holds one hidden GameLocationData
 * reference.
 */
using UnityEngine;

namespace Dallalor.Core
{
	[CreateAssetMenu(fileName = "CustomizedLevelLoader", menuName = "Wonderville/One-Time/Customized Level Loader")]
	public class CustomizedLevelLoader : ScriptableObject
	{
		[HideInInspector]
		public GameLocationData levelData;
	}
}
