using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Fishing;
using Dallalor.Player;
using Dallalor.World;
using UnityEngine;
using UnityEngine.UI;
using static Dallalor.Core.GameLocationData;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.UI
{
	// World object which can be clicked on to show the collection book
	public class CollectionBook : MonoBehaviour
	{
		//for Toggling sections
		[SerializeField] private GameObject fishSection, insectSection;
		[SerializeField] private GameObject fishToggleHighlight, insectToggleHighlight;

		//tracking save and state
		[SerializeField] private CollectionSave collectionSave;
		private GameObject waitingObject;
		private bool waitingObjectHasSticker;
		[HideInInspector] public Avatar avatar;

		//content
		[SerializeField] private ItemList allFish, allInsects;

		//prefab used for creating entries
		[SerializeField] private GameObject stickerPrefab;

		//UI transforms and containers
		[SerializeField] private List<FishAreaTransform> fishContainers; //contains the areaTransform which will hold sections
		[SerializeField] private List<ButterflyAreaTransform> insectContainers;

		// stores all the fishies
		[SerializeField] private ScrollRect fishScrollView;
		// stores all the insies
		[SerializeField] private ScrollRect insectScrollView;
		// Self explanitory
		[SerializeField] private GameObject ui;
		// stores all the UI in the archive for purchasing the unlocked content
		[SerializeField] private List<GameObject> fullUIElements;

		private Dictionary<string, CollectionBookSticker> objectLookup;

		[System.Serializable]
		public struct FishAreaTransform
		{
			public FishingArea.LocationType areaType;
			public RectTransform transform;
			public RectTransform backgroundArea;
		}

		[System.Serializable]
		public struct ButterflyAreaTransform
		{
			public LocationType areaType;
			public RectTransform transform;
			public RectTransform backgroundArea;
		}
		//load from state, hides object if needing to collect
		private void Load()
		{
			//reset this
			objectLookup = new Dictionary<string, CollectionBookSticker>();

			//Make sure the fish sections can be used
			fishSection.SetActive(true);

			//Go through the different types of areas to check for the fish that spawn there
			foreach (FishAreaTransform area in fishContainers)
			{
				// Every entry in allFish must carry a FishVariant, or this query throws.
				List<GameObject> fishInArea = allFish.items.Where(fish => fish.GetComponent<FishVariant>().spawnCriteria.location == area.areaType).ToList();

				//if there are fish in the area
				if (fishInArea.Any())
				{
					//sort them by spawn chance
					fishInArea = fishInArea.OrderByDescending(fish => fish.GetComponent<FishVariant>().baseProbability).ToList();

					//create a window for them
					foreach (GameObject fish in fishInArea)
					{
						CollectionBookSticker entry = Instantiate(stickerPrefab, area.transform).GetComponent<CollectionBookSticker>();
						entry.Init(fish);
						string guid = fish.GetComponent<ItemBase>().guid;
						// Fish and insects share this lookup, and Dictionary.Add throws on a
						// repeated key, so each guid may appear only once across both lists.
						objectLookup.Add(guid, entry);

						//if the player has collected it, show the record. otherwise show redacted version
						CollectionSave.CollectedItem data = collectionSave.GetCollectionData(guid);
						if (data != null)
						{
							// Invariant culture keeps a dot as the decimal separator whatever the
							// player's locale.
							entry.GetComponent<CollectionBookSticker>().record = data.sizeRecord.ToString(CultureInfo.InvariantCulture);
							// The item being collected stays hidden here so that AnimateSticker
							// can reveal it. Every other collected item is shown at once.
							if (waitingObject && waitingObject.GetComponent<ItemBase>().guid == guid)
							{
								SetSectionVisibility(0);
								StartCoroutine(AnimateSticker(entry.gameObject));
								waitingObjectHasSticker = true;
							}
							else
							{
								entry.visible = true;
							}
						}
					}

					//resize backgroundarea
					Canvas.ForceUpdateCanvases();
					Vector2 newSize = area.backgroundArea.sizeDelta;
					newSize.y = area.transform.sizeDelta.y;
					area.backgroundArea.sizeDelta = newSize;
				}
			}

			// Same for insects now
			insectSection.SetActive(true);
			foreach (ButterflyAreaTransform area in insectContainers)
			{
				IEnumerable<Insect> insectIEnu = allInsects.items.Where(insect => insect.GetComponent<Insect>().spawnLocationType == area.areaType)
					.Select(insect => insect.GetComponent<Insect>());
				if (insectIEnu.Count() > 0)
				{
					List<Insect> insectInArea = insectIEnu.OrderByDescending(insect => insect.spawnProbability).ToList();

					foreach (Insect insect in insectInArea)
					{
						CollectionBookSticker entry = Instantiate(stickerPrefab, area.transform).GetComponent<CollectionBookSticker>();
						entry.Init(insect.gameObject);

						string guid = insect.GetComponent<ItemBase>().guid;
						objectLookup.Add(guid, entry);
						CollectionSave.CollectedItem data = collectionSave.GetCollectionData(guid);
						if (data != null)
						{
							entry.GetComponent<CollectionBookSticker>().record = data.sizeRecord.ToString(CultureInfo.InvariantCulture);
							if (waitingObject && waitingObject.GetComponent<ItemBase>().guid == guid)
							{
								SetSectionVisibility(1);
								StartCoroutine(AnimateSticker(entry.gameObject));
								waitingObjectHasSticker = true;
							}
							else
							{
								entry.visible = true;
							}
						}
					}

					Canvas.ForceUpdateCanvases();
					Vector2 newSize = area.backgroundArea.sizeDelta;
					newSize.y = area.transform.rect.height;
					area.backgroundArea.sizeDelta = newSize;
				}
			}

			// Picks the section that holds the collected item, or fish when nothing is being
			// collected. This overrides any section chosen inside the loops.
			if (!waitingObject)
			{
				SetSectionVisibility(0);
			}
			else
			{
				SetSectionVisibility(waitingObject.GetComponent<Insect>() ? 1 : 0);
			}


			// The item being collected has no sticker when it is in neither list or has no save
			// entry yet. In that case the book logs an error and closes.
			if (waitingObject && !waitingObjectHasSticker)
			{
				Debug.LogError("Trying to show collection for: " + waitingObject + " but there's no corresponding sticker");
				avatar.StopAllInteraction();
				Destroy(gameObject);
			}

			loaded = true;
		}
		bool loaded;

		//bring up UI
		public void Show(bool fullUI = true)
		{
			//hides pricey elements so they don't double up on costs.
			if (!fullUI)
			{
				// Hidden elements are never re-enabled, because the book is destroyed when it
				// closes.
				foreach (GameObject go in fullUIElements)
					go.SetActive(false);
			}

			// Load runs synchronously, so loaded is already true when WaitForLoad first checks it.
			loaded = false;
			Load();
			StartCoroutine(WaitForLoad());
		}

		//waits for load, shows UI at the end
		private IEnumerator WaitForLoad(bool waitingToAnimate = false)
		{
			while (!loaded)
			{
				yield return null;
			}

			ShowUI();
		}

		private void ShowUI()
		{
			ui.SetActive(true);
		}

		public void ShowCollecting(GameObject item, Avatar avatar)
		{
			this.avatar = avatar;
			waitingObject = item;
			Show(true);
		}

		public void Close()
		{
			avatar.StopAllInteraction();
			Destroy(gameObject);
		}

		//Animates a specific sticker
		private IEnumerator AnimateSticker(GameObject sticker)
		{
			// This coroutine starts from inside Load. It waits until loading finishes so the
			// scroll sees the fully built layout.
			while (!loaded)
			{
				yield return null;
			}

			//scrolls to center the section of whatever the collected object is in
			if (fishSection.activeInHierarchy)
			{
				fishScrollView.ScrollToCenter(sticker);
			}
			else
			{
				insectScrollView.ScrollToCenter(sticker);
			}

			//animates it (see the gameObject script)
			CollectionBookSticker componentReference = sticker.GetComponent<CollectionBookSticker>();
			componentReference.visible = true;
			yield return StartCoroutine(componentReference.AnimateCollect());

			//waits 2 seconds, then destroys
			yield return new WaitForSeconds(2);
			// The book closes itself after the animation, so nothing else needs to call Close.
			avatar.StopAllInteraction();
			Destroy(gameObject);
		}

		public void CycleSection()
		{
			if (fishSection.activeInHierarchy)
				SetSectionVisibility(1);
			else
				SetSectionVisibility(0);
		}

		/// <summary>
		/// 0 shows fish and 1 shows insects. Any other value hides both sections.
		/// </summary>
		public void SetSectionVisibility(int section)
		{
			fishSection.SetActive(section == 0);
			fishToggleHighlight.SetActive(section == 0);
			insectSection.SetActive(section == 1);
			insectToggleHighlight.SetActive(section == 1);
		}
	}

}
