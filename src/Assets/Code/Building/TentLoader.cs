/*
 * Outlives a scene load and remembers the location that was active when it woke. If activated when
 * the level loads, it points the new scene's Door at that location and destroys itself.
 */
using Dallalor.Core;
using Dallalor.World;
using UnityEngine;

namespace Dallalor.Building
{
	public class TentLoader : MonoBehaviour
	{
		[HideInInspector] public GameLocationData enterLocation;
		[HideInInspector] public bool activated;

		private void Awake()
		{
			DontDestroyOnLoad(gameObject);
			if (FindObjectOfType<GameLocation>())
			{
				enterLocation = FindObjectOfType<GameLocation>().locationData;
			}
		}

		public void LevelLoaded()
		{
			if (!activated) return;
			FindObjectOfType<Door>().location = enterLocation;
			Destroy(gameObject);
		}
	}
}
