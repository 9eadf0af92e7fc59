/*
 * Shows the tournament standings when the player uses the board. Before the start hour it shows
 * only the hours and a not-started panel. Otherwise it fills in the medal thresholds, the fish
 * thumbnail and one row per rival sorted high to low, then adds the player's row. Rows are rebuilt
 * each time, and the player's row is moved into rank order after layout. Close hides the panel and
 * ends the avatar's interaction.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Script.Seasonal;

namespace Dallalor.Script.Seasonal
{
	public class FishingTournamentLeaderboard : MonoBehaviour
	{
		[SerializeField] private WorldTime _worldTime;

		[SerializeField] private GameObject uiObject;

		/// <summary>
		/// Rows made by the last InteractStart, destroyed on the next one.
		/// </summary>
		private List<GameObject> scoreObjects = new List<GameObject>();

		[SerializeField] private GameObject scoreContainer;

		[SerializeField] private GameObject scoreUIPrefab;

		[SerializeField] private RawImage fishImage;

		[SerializeField] private TextMeshProUGUI bronzeScoreAmount;
		[SerializeField] private TextMeshProUGUI silverScoreAmount;
		[SerializeField] private TextMeshProUGUI goldScoreAmount;

		[SerializeField] private TextMeshProUGUI hoursInfo;

		[SerializeField] private GameObject notStartedUI;

		private void Awake()
		{
			uiObject.SetActive(false);
		}

		public void InteractStart()
		{
			FishingTournamentController controller = FindObjectOfType<FishingTournamentController>();
			if (!controller)
			{
				Debug.LogError("Interacting with fishing leaderboard, but no tournament");
				return;
			}

			// With no current event, the start-hour check is skipped and scores show at any hour.
			if (Globals.currentEvent != null)
			{
				hoursInfo.text = Globals.currentEvent.startTime + " - " + Globals.currentEvent.endTime;

				if (_worldTime.GetHour() < Globals.currentEvent.startTime)
				{
					notStartedUI.SetActive(true);
					scoreUIPrefab.SetActive(false);
					uiObject.GetComponent<UICore.AppearAnimation>().Show();
					return;
				}
			}

			notStartedUI.SetActive(false);

			bronzeScoreAmount.text = controller.fishToCatch.bronzeAmount.ToString();
			silverScoreAmount.text = controller.fishToCatch.silverAmount.ToString();
			goldScoreAmount.text = controller.fishToCatch.goldAmount.ToString();

			fishImage.texture = Globals.contentManager.GetThumbnail(controller.fishToCatch.fish.gameObject);

			// Sorting works on a copy, so the controller's dictionary is only read.
			Dictionary<VillagerData, FishingTournamentController.FishingCompetitorScore> tempScores = new Dictionary<VillagerData, FishingTournamentController.FishingCompetitorScore>(controller.scores);

			var sortedScores = tempScores.OrderByDescending(p => p.Value.score);

			foreach (GameObject go in scoreObjects)
			{
				Destroy(go);
			}

			// The template is active only while clones are made, so each clone starts active and
			// the template stays hidden afterwards.
			scoreUIPrefab.SetActive(true);
			int lowestScoreIndex = -1;
			int index = 0;
			foreach (var score in sortedScores)
			{
				GameObject newRow = Instantiate(scoreUIPrefab, scoreContainer.transform);
				newRow.transform.Find("ParticipantName").GetComponent<TextMeshProUGUI>().text = Loc.Translate(score.Key.name);
				newRow.transform.Find("ParticipantScore").GetComponent<TextMeshProUGUI>().text = score.Value.score.ToString();

				// Rows run in descending order, so this ends as the index of the last rival
				// scoring strictly above the player, or -1 if none. Ties rank below the player.
				if (controller.fishCaught < score.Value.score)
				{
					lowestScoreIndex = index;
				}

				scoreObjects.Add(newRow);

				index++;
			}

			GameObject playerScoreUI = Instantiate(scoreUIPrefab, scoreContainer.transform);
			playerScoreUI.transform.Find("ParticipantName").GetComponent<TextMeshProUGUI>().text = Globals.username;
			playerScoreUI.transform.Find("ParticipantScore").GetComponent<TextMeshProUGUI>().text = controller.fishCaught.ToString();
			scoreObjects.Add(playerScoreUI);

			scoreUIPrefab.SetActive(false);

			StartCoroutine(PlacePlayerScoreAndShow(playerScoreUI, lowestScoreIndex));
		}

		private IEnumerator PlacePlayerScoreAndShow(GameObject playerUI, int lowestScoreIndex)
		{
			//wait for the container to auto-layout
			yield return new WaitForEndOfFrame();

			// With -1 the player's row goes to sibling index 1; if rivals in rows 0 to 2 beat the
			// player, it goes to index 4.
			playerUI.transform.SetSiblingIndex(Mathf.Max(lowestScoreIndex + 2, 0));

			uiObject.SetActive(true);
			uiObject.GetComponent<UICore.AppearAnimation>().Show();

			Globals.gameCursor.visible = true;
		}

		/// <summary>
		/// Also hides the cursor that PlacePlayerScoreAndShow made visible.
		/// </summary>
		public void Close()
		{
			uiObject.SetActive(false);
			GetComponent<InputReceiver>().avatar.StopInteraction(this.gameObject);
			Globals.gameCursor.visible = false;
		}
	}
}
