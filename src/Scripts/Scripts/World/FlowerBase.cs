/*
 * Tracks a plant's growth by game days and lets a grown, pickable plant be harvested, then allows
 * picking again after a refresh interval. The growth stage is the share of growTime elapsed since
 * planting, mapped onto the meshes list so that one mesh is active at a time. Plant and Picked
 * store planted_day and picked_day through ItemSettings, and SettingsLoaded reads them back and
 * reapplies the stage through SetupFlower. DugUp copies age and picked state onto a pickup object,
 * and Placed fills any Hole below.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using Dallalor.Gardening;
using Dallalor.Player;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace Dallalor.World
{
	public class FlowerBase : Plantable
	{
		[SerializeField]
		public int growTime = 0;
		private int plantedDay;

		[SerializeField]
		private List<GameObject> meshes;

		//Thumbnails
		[Header("Thumbnails")]
		public Texture2D pickedThumb;
		public Texture2D infantThumb;

		//Picking
		[Header("Picking")]
		private InputReceiver _inputReceiver;

		[SerializeField]
		private bool isPickable;

		[SerializeField]
		private GameObject pickedObject;

		[SerializeField]
		private GameObject noPetalsMesh;

		public int pickableRefreshInterval = 3;
		private int pickedDay = -1;
		private bool picked = false;

		private void Awake()
		{
			foreach (var mesh in meshes)
			{
				mesh.SetActive(false);
			}

			// Until Plant or SettingsLoaded runs, the last mesh, the full-growth stage, is the one
			// shown.
			meshes[meshes.Count - 1].SetActive(true);

			_inputReceiver = GetComponent<InputReceiver>();
			plantedDay = -100;
		}

		public void SettingsLoaded()
		{
			var tree = GetComponent<TreeComponent>();

			var settings = GetComponent<ItemSettings>();
			var pickedDayStr = settings.GetComponentSetting(this, "picked_day");

			if (pickedDayStr != null)
			{
				pickedDay = int.Parse(pickedDayStr);
			}

			var plantedDayStr = settings.GetComponentSetting(this, "planted_day");
			if (plantedDayStr != null)
			{
				plantedDay = int.Parse(plantedDayStr);
				// A chopped tree keeps its current look instead of being reset to a growth stage.
				if (!tree || (tree && !tree.chopped))
				{
					SetupFlower();
				}
			}


			// A saved picked_day alone also triggers setup, and plantedDay then keeps the value
			// set in Awake.
			if (pickedDayStr != null)
				SetupFlower();

			// Indoors the plant behaves as furniture: its picking and prompt components are
			// removed and it offers a move prompt.
			if (FindObjectOfType<GameLocation>().locationData.indoors)
			{
				gameObject.layer = LayerMask.NameToLayer("Furniture");
				Destroy(GetComponent<InputReceiver>());
				Destroy(GetComponent<InteractPrompt>());
				GetComponent<PlaceableItem>().showMovePrompt = true;
			}
		}

		public void SetData(InventoryItemDataFlower data)
		{
			// Ages past growTime are capped, so an older plant is simply fully grown.
			Plant(Mathf.Min(data.age, growTime), data.isPicked);
		}

		public override void Plant(int startingAge = 0, bool picked = false)
		{
			foreach (var mesh in meshes)
			{
				mesh.SetActive(false);
			}

			meshes[0].SetActive(true);
			var currentTime = FindObjectOfType<GameManager>().worldTime.GetPlaytimeGameDays();
			// Back-dates planting by the starting age, e.g. on day 10 with age 3 plantedDay
			// becomes 7.
			plantedDay = currentTime - startingAge;
			this.picked = picked;
			if (picked)
				pickedDay = currentTime;
			else
				pickedDay = -1;
			SetupFlower();

			GetComponent<ItemSettings>()
				.SetComponentSetting(this, "planted_day", plantedDay.ToString(CultureInfo.InvariantCulture));
			GetComponent<ItemSettings>()
				.SetComponentSetting(this, "picked_day", pickedDay.ToString(CultureInfo.InvariantCulture));
		}

		public void Placed()
		{
			// Casts from 2 units above the pivot straight down for 1.9 units, so only hits between
			// 2 and 0.1 units above it count.
			foreach (var hit in Physics
				.RaycastAll(transform.position + new Vector3(0, 2, 0), -Vector3.up, 1.9f)
				.Where(ob => ob.collider.gameObject.GetComponent<Hole>()))
			{
				hit.collider.gameObject.GetComponent<Hole>().Fill();
			}
		}

		private void SetupFlower()
		{
			int currentTime = FindObjectOfType<GameManager>().worldTime.GetPlaytimeGameDays();
			float normalizedTime = (currentTime - plantedDay) / (float)growTime;
			normalizedTime = Mathf.Clamp01(normalizedTime);
			// Example: growTime 4, 2 days elapsed and 5 meshes give 0.5 * 4 = 2, the third mesh;
			// only a clamped value of 1 reaches the last mesh.
			int age = Mathf.FloorToInt(normalizedTime * (meshes.Count - 1));
			for (int i = 0; i < meshes.Count; i++)
			{
				meshes[i].SetActive(age == i);
			}

			// A plant at stage zero does not block navigation.
			if (normalizedTime == 0)
			{
				NavMeshObstacle eachNavMeshObstacle = GetComponent<NavMeshObstacle>();
				if (eachNavMeshObstacle)
					eachNavMeshObstacle.enabled = false;
			}

			if (noPetalsMesh)
				noPetalsMesh.SetActive(false);

			// Picking input is removed when the plant is not pickable, not fully grown, or picked
			// too recently; with an interval of 3 and pickedDay 10, days 10 to 12 are blocked and
			// day 13 is not.
			if (!isPickable || normalizedTime < 1 || isPickable && currentTime - pickableRefreshInterval < pickedDay)
			{
				Destroy(_inputReceiver);
			}

			// pickedDay > 0 excludes the -1 used for never picked, so only a real recent pick
			// shows the petal-less mesh.
			if (isPickable && normalizedTime >= 1 && currentTime - pickableRefreshInterval < pickedDay && pickedDay > 0)
			{
				if (noPetalsMesh)
					noPetalsMesh.SetActive(true);
				meshes[meshes.Count - 1].SetActive(false);
				picked = true;
			}
		}

		public void DugUp(GameObject pickupObject)
		{
			// The age is not capped here; SetData caps it when the item is planted again.
			var age = FindObjectOfType<GameManager>().worldTime.GetPlaytimeGameDays() - plantedDay;
			var itemSettings = pickupObject.GetComponent<ItemSettings>();
			itemSettings.Set("age", age.ToString(CultureInfo.InvariantCulture));
			itemSettings.Set("item_type", "flower");
			if (picked)
			{
				itemSettings.Set("picked", "true");
			}
		}

		public void Picked()
		{
			Dallalor.Player.Avatar avatar = GetComponent<InputReceiver>().avatar;
			avatar.StopInteraction(gameObject, true);

			// While carried equipment is active, the interaction ends without picking anything.
			if (avatar.carriedEquipment && avatar.carriedEquipment.activeInHierarchy)
			{
				return;
			}

			var worldTime = FindObjectOfType<GameManager>().worldTime;
			avatar.inventory.AddWithPrompt(new ObjectAmount(pickedObject, 1), avatar, true, false);
			GetComponent<ItemSettings>()
				.SetComponentSetting(this, "picked_day",
					worldTime.GetPlaytimeGameDays().ToString(CultureInfo.InvariantCulture));
			pickedDay = worldTime.GetPlaytimeGameDays();
			picked = true;
			if (noPetalsMesh)
				noPetalsMesh.SetActive(true);
			meshes[meshes.Count - 1].SetActive(false);
			Destroy(_inputReceiver);
		}
	}
}
