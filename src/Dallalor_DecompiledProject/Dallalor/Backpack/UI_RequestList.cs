/*
 * Shows one row per villager that has a request, rebuilding the whole list each time it is enabled
 * and after elapsed requests are cleared.
 */
using System.Linq;
using Dallalor.Character;
using Dallalor.Core;
using TMPro;
using UnityEngine;

namespace Dallalor.Backpack
{
	public class UI_RequestList : MonoBehaviour
	{
		[SerializeField]
		private RequestManager requestManager;

		[SerializeField]
		private VillagerManager villagerManager;

		[SerializeField]
		private WorldTime worldTime;

		[SerializeField]
		private Transform listHolder;

		[SerializeField]
		private GameObject requestUIPrefab;

		private void OnEnable()
		{
			Refresh();
		}

		public void ClearElapsed()
		{
			requestManager.ClearElapsed();
			Refresh();
		}

		private void Refresh()
		{
			foreach (Transform child in listHolder)
			{
				// Destroy takes effect only at the end of the frame, so the old rows sit beside
				// the new ones until then.
				Destroy(child.gameObject);
			}
			foreach (VillagerData villager in villagerManager.villagers.Where(v => v.request != null))
			{
				Request request = villager.request;
				string text = Loc.Translate(villager.name);
				if (request.startDay != -1)
				{
					// Days left: a request started on day 3 with duration 5 shows (2) on day 6,
					// never below 0; a startDay of -1 shows no count.
					text += " (" + Mathf.Max(0, request.startDay + request.duration - worldTime.GetPlaytimeGameDays()) + ")";
				}
				Instantiate(requestUIPrefab, listHolder).GetComponentInChildren<TextMeshProUGUI>().text = text;
			}
		}
	}
}
