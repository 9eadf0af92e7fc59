/*
 * Donation box for a house. The amount donated for each item is stored as a string in the parent
 * ItemSettings, under a key built from the item's guid. The UI shows one row per house
 * requirement, written as donated/required. Donate moves from player 0's inventory only as much as
 * each requirement still lacks, then calls FixRuin once every requirement is met. The house comes
 * from a parent at Placed or from the linked_building setting. SettingsLoaded waits for the
 * GameLocation to finish loading before building the UI.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.World
{
    public class DonationBox : MonoBehaviour
    {
        [SerializeField] private Transform resourcesUIHolder;
        [SerializeField] private GameObject resourceUIPrefab;

        private House house;
        private ItemSettings settings;

        public void Placed()
        {
            // If there is no parent House, LinkedHouse looks one up later by id.
            house = GetComponentInParent<House>();
            settings = GetComponentInParent<ItemSettings>();
        }

        public void SettingsLoaded()
        {
            settings = GetComponentInParent<ItemSettings>();
            StartCoroutine(SetupWhenLevelLoaded());
        }

        private IEnumerator SetupWhenLevelLoaded()
        {
            GameLocation location = FindObjectOfType<GameLocation>();
            // Polls once per frame, and needs a GameLocation in the scene.
            while (!location.loaded)
                yield return null;

            SetupResourcesUI();
        }

        public void SetupResourcesUI()
        {
            // Old rows are removed before rebuilding, so this can be called again after every
            // donation.
            foreach (Transform child in resourcesUIHolder)
                Destroy(child.gameObject);

            foreach (ObjectAmount requirement in LinkedHouse().donationRequirements)
            {
                GameObject ui = Instantiate(resourceUIPrefab, resourcesUIHolder);
                ui.GetComponentInChildren<RawImage>().texture = Globals.contentManager.GetThumbnail(requirement.item);
                ui.GetComponentInChildren<TextMeshProUGUI>().text = Donated(requirement) + "/" + requirement.amount;
            }
        }

        public void Donate()
        {
            Avatar avatar = Avatar.player0;
            foreach (ObjectAmount requirement in LinkedHouse().donationRequirements)
            {
                // Example: need 10, already donated 4, holding 3 gives 3; holding 8 gives 6. A
                // requirement that is already met, or an item the player does not hold, gives 0 or
                // less and is skipped.
                int given = Mathf.Min(requirement.amount - Donated(requirement), avatar.inventory.GetCount(requirement.item));
                if (given <= 0)
                    continue;

                avatar.inventory.DecreaseItem(requirement.item, given);
                // The stored count is read again and written in invariant culture so that Donated
                // parses it back the same way.
                settings.Set(DonatedKey(requirement), (Donated(requirement) + given).ToString(CultureInfo.InvariantCulture));
            }
            avatar.StopAllInteraction();

            // The house field was filled by the LinkedHouse call above when a match was found.
            if (house.donationRequirements.All(r => Donated(r) >= r.amount))
                house.FixRuin(this);
            else
                SetupResourcesUI();
        }

        private House LinkedHouse()
        {
            if (!house)
            {
                string buildingID = settings.Get("linked_building");
                // Takes the first House whose buildingID matches. Once one is found it is cached
                // in house and later calls skip the search.
                house = FindObjectsOfType<House>().FirstOrDefault(h => h.buildingID == buildingID);
            }
            return house;
        }

        private int Donated(ObjectAmount requirement)
        {
            string value = settings.Get(DonatedKey(requirement));
            // A key that is not set counts as 0 donated.
            return value == null ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
        }

        private static string DonatedKey(ObjectAmount requirement)
        {
            // One key per item guid, so each item keeps its own count.
            return "donated_" + requirement.item.GetComponent<ItemBase>().guid;
        }
    }
}
