/*
 * Shows the town rating broken down by area. Start makes one copy of ratingPrefab per
 * TownRatingArea value under uiHolider, and OnGUI refreshes each copy's score, label and fill bar
 * from TownRating.GetScore.
 */
using UnityEngine;
using Dallalor.Core;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;
using System;

namespace Dallalor.DebugTools
{
    public class TownRatingView : MonoBehaviour
    {
        [SerializeField]
        GameObject ratingPrefab;

        [SerializeField]
        Transform uiHolider;

        Dictionary<TownRating.TownRatingArea, GameObject> infoSectionLookup;

        private void Start()
        {
            infoSectionLookup = new Dictionary<TownRating.TownRatingArea, GameObject>();
            foreach (TownRating.TownRatingArea area in Enum.GetValues(typeof(TownRating.TownRatingArea)))
            {
                GameObject ratingGo = Instantiate(ratingPrefab, uiHolider);
                // Each enum value gets exactly one UI copy; OnGUI relies on every value having an
                // entry.
                infoSectionLookup.Add(area, ratingGo);

            }
            // The template is hidden only after cloning, so the copies keep their active state
            // while the template itself no longer shows.
            ratingPrefab.SetActive(false);
        }

        private void OnGUI()
        {
            // The AllAreas score is the denominator for every other area's bar.
            int total = TownRating.GetScore(TownRating.TownRatingArea.AllAreas);

            foreach (TownRating.TownRatingArea area in Enum.GetValues(typeof(TownRating.TownRatingArea)))
            {
                int subRating = TownRating.GetScore(area);

                // Children are found by name on each OnGUI call, which can happen several times
                // per frame.
                var scoreText = infoSectionLookup[area].transform.Find("ScoreText").GetComponent<TextMeshProUGUI>();
                var labelText = infoSectionLookup[area].transform.Find("HeaderText").GetComponent<TextMeshProUGUI>();

                scoreText.text = subRating.ToString();
                labelText.text = area.ToString();

                // E.g. an area score of 15 with a total of 60 fills its bar to 0.25; the AllAreas
                // entry hides its own bar.
                if (area != TownRating.TownRatingArea.AllAreas)
                    infoSectionLookup[area].transform.Find("ScoreBar").GetComponent<Image>().fillAmount = (float)subRating / (float)total;
                else
                    infoSectionLookup[area].transform.Find("ScoreBar").gameObject.SetActive(false);
            }
        }
    }
}
