/*
 * Plays a staggered pop animation on the objects in toUpdate once the maker's loading screen stops
 * transitioning, then destroys its own GameObject. Callers fill toUpdate and set maker before
 * calling Wait. Each object within 60 units of the camera gets a RefreshTimer whose start time is
 * its index times separation. Skipped far objects still count toward the index, so gaps remain
 * where they were.
 */
using System.Collections;
using System.Collections.Generic;
using Dallalor.Core;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

namespace Dallalor.Maker
{
	public class MakerWorldRefreshUI : MonoBehaviour
	{
		public GameObject refreshParticlePrefab;

		[HideInInspector]
		public List<GameObject> toUpdate;

		[Header("Animation")]
		[SerializeField] private AnimationCurve refreshScaleAnim;
		[SerializeField] private float          separation    = 0.2f;
		[SerializeField] private float          animDuration = 0.5f;
		[SerializeField] private float          scaleAmount = 0.5f;
		[HideInInspector]
		public Maker maker;

		private class RefreshTimer
		{
			public GameObject gObj;
			public float      startTime;
			public float      time;
			public Vector3    startPosition;
			public GameObject particles;
			private bool      particlesSpawned;

			public RefreshTimer(GameObject gObj, float startTime)
			{
				this.gObj          = gObj;
				this.startTime     = startTime;
				this.startPosition = gObj.transform.position;
			}

			public void PlayParticles(GameObject prefab)
			{
				// Particles are spawned at the object's starting position on the first call only
				// and are destroyed two seconds later.
				if (!particlesSpawned)
					particles = Instantiate(prefab, startPosition, Quaternion.identity);
				Destroy(particles, 2);
				particlesSpawned = true;
			}
		}

		private List<RefreshTimer> animTimers = new List<RefreshTimer>();

		public void Wait()
		{
			StartCoroutine(WaitForRefresh());
		}

		IEnumerator WaitForRefresh()
		{
			// First, wait until the loading screen transition is over
			WaitForEndOfFrame wait = new WaitForEndOfFrame();

			while (maker.loadingScreen.transitioning)
			{
				yield return wait;
			}

			GameCameraBase cam = FindObjectOfType<GameCameraBase>();
			
			// Then, refresh them one by one
			float sep = 0;
			foreach (GameObject child in toUpdate)
			{
				// Only start the animation for objects that are close to the camera
				if (Vector3.Distance(child.transform.position, cam.transform.position) < 60)
				{
					animTimers.Add(new RefreshTimer(child, sep));
				}
				sep += separation;
			}

			// Total length is count times (animDuration + separation); three timers with the
			// defaults give 3 × 0.7 = 2.1 seconds.
			float totalDuration = animTimers.Count * animDuration + animTimers.Count * separation;

			float t = 0;
			while (t < totalDuration)
			{
				foreach (RefreshTimer timer in animTimers)
				{
					if (t >= timer.startTime)
					{
						timer.PlayParticles(refreshParticlePrefab);
						// Timer time is clamped to 1 second, so the curve input time/animDuration
						// runs from 0 up to 1/animDuration, which is 2 with the default 0.5.
						timer.time             = Mathf.Clamp01(timer.time                    += Time.deltaTime);
						timer.gObj.transform.localScale = new Vector3(1 + refreshScaleAnim.Evaluate(timer.time / animDuration)*scaleAmount,
														 1 + refreshScaleAnim.Evaluate(timer.time / animDuration)*scaleAmount,
														 1 + refreshScaleAnim.Evaluate(timer.time / animDuration)*scaleAmount);
					}
				}

				t += Time.deltaTime;
				yield return wait;
			}

			foreach (RefreshTimer timer in animTimers)
			{
				// Every animated object ends at unit scale, whatever its scale was before.
				timer.gObj.transform.localScale = new Vector3(1, 1, 1); 
			}

			Destroy(gameObject);
		}
	}
}
