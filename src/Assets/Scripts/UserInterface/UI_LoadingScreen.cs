using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

namespace Dallalor.UICore
{
	// Inherits from UI_ScreenTransition and handles Reset and Exit
	public class UI_LoadingScreen : UI.UI_ScreenTransition
	{
		[SerializeField] private GameObject loadingIcon;

		// Our loading snapshot, to feel more atmospheric. No sense in having a distracting sonic backdrop for loading.
		[SerializeField]
		[EventRef] private string loadingSnapshot;
		private FMOD.Studio.EventInstance loadingSnapshotEvent;

		// How many seconds to delay the transition away from the loading screen. Useful for showing animations etc.
		[SerializeField]
		private float transitionDelay = 0;

		// If multiple loading screens, destroy the second one
		private void Awake()
		{
			// Duplicates are destroyed before DontDestroyOnLoad, so only the first screen persists
			// across scenes.
			if (FindObjectsOfType<UI_LoadingScreen>().Length > 1)
			{
				Destroy(gameObject);
				return;
			}

			DontDestroyOnLoad(gameObject);

			// Default the loading icon to invisible since we have a delay
			loadingIcon.SetActive(false);

			Cursor.visible = false;

			Reset();
		}

		public override void Reset()
		{
			base.Reset();

			// Any previous snapshot is stopped first, so repeated Reset calls never leave an
			// earlier instance playing.
			StopSnapshot();
			loadingSnapshotEvent = RuntimeManager.CreateInstance(loadingSnapshot);
			loadingSnapshotEvent.start();
		}

		private void Start()
		{
			StartCoroutine(LoadingTicker());
		}

		private IEnumerator LoadingTicker()
		{
			// The icon appears only when loading takes longer than 10 seconds of scaled time.
			yield return new WaitForSeconds(10);
			loadingIcon.SetActive(true);
		}

		public void StopSnapshot()
		{
			if (!loadingSnapshotEvent.isValid())
				return;

			loadingSnapshotEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			loadingSnapshotEvent.release();
		}

		public void Transition()
		{
			// A positive delay also postpones hiding the icon and stopping the snapshot until the
			// transition runs.
			if (transitionDelay > 0)
			{
				StartCoroutine(DelayedTransition());
				return;
			}

			Transition(false, true);
			loadingIcon.SetActive(false);
			loadingSnapshotEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			loadingSnapshotEvent.release();
		}

		private IEnumerator DelayedTransition()
		{
			yield return new WaitForSeconds(transitionDelay);
			Transition(false, true);
			loadingIcon.SetActive(false);
			loadingSnapshotEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			loadingSnapshotEvent.release();
		}
	}
}
