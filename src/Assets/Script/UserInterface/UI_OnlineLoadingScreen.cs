using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.UICore
{
	public class UI_OnlineLoadingScreen : MonoBehaviour
	{
		private List<GameObject> waitingObjects;

		[SerializeField] private Image blackPanel;
		[SerializeField] private GameObject loadingBar;
		[SerializeField] private Image loadingBarImage;
		[SerializeField] private GameObject loadingInfo;

		// If we're waiting for anything at all
		[SerializeField]
		private bool waitForObjectRegistration = false;

		private void Awake()
		{
			// Only the first loading screen survives. Later copies destroy themselves before
			// creating the waiting list.
			if (FindObjectsOfType<UI_OnlineLoadingScreen>().Count() > 1)
			{
				Destroy(gameObject);
				return;
			}

			waitingObjects = new List<GameObject>();
			blackPanel.color = Color.black;
			blackPanel.gameObject.SetActive(true);
			loadingBar.SetActive(false);
		}

		private void Start()
		{
			StartCoroutine(WaitForComplete());
		}

		public void ShowLoadingBar()
		{
			loadingBarImage.fillAmount = 0;
			loadingBar.SetActive(true);
		}

		public void SetLoadingBarProgress(float progress)
		{
			loadingBarImage.fillAmount = progress;
		}

		public void RegisterWaitingObject(GameObject sender)
		{
			// Duplicate registrations are ignored, so a single RemoveWaitingObject call always
			// clears a sender.
			if (!waitingObjects.Contains(sender))
			{
				waitingObjects.Add(sender);
			}
		}
		public void RemoveWaitingObject(GameObject sender)
		{
			if (waitingObjects.Contains(sender))
			{
				waitingObjects.Remove(sender);
			}
		}

		// destroy after waiting for all objects to complete
		private IEnumerator WaitForComplete()
		{
			// wait for a first object to register so we don't accidentally destroy immediately
			if (waitForObjectRegistration)
			{
				// With this flag set, the screen stays up for as long as nothing registers.
				while (waitingObjects.Count == 0)
				{
					yield return null;
				}
			}

			// wait another short while so we don't accidentally destroy immediately
			yield return new WaitForSeconds(0.2f);

			// Destroyed senders compare equal to null, so the screen also closes once every
			// remaining sender has been destroyed without being removed.
			while (waitingObjects.Count > 0 && waitingObjects.Where(ob => ob != null).Count() > 0)
			{
				yield return null;
			}

			loadingInfo.SetActive(false);
			Destroy(gameObject);
		}
	}
}
