/*
 * Handles use of the crafting table. While the table is locked, InteractStart ends the interaction
 * and starts a forced carpenter dialog. Otherwise it spawns the crafting menu and passes itself
 * in, so the menu calls back into Close. Close destroys the menu and restores the HUD. At one
 * intro-quest stage, it also starts a follow-up dialog once every required object of another stage
 * is flagged as crafted.
 */
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.Quests;
using Dallalor.UI;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Crafting
{
	public class CraftingInteractable : MonoBehaviour
	{
		[SerializeField]
		private GameObject recipeUIPrefab;

		private GameObject recipeUI;

		private Avatar avatar;

		[SerializeField]
		private SettingsList instanceSettings;

		[Header("Intro flow"), SerializeField]
		private string afterFirstCraftDialog;

		[SerializeField]
		private TutorialStep firstUseTutorial;

		[SerializeField]
		private Quest introQuest;

		/// <summary>
		/// The intro-quest stage at which Close checks for the follow-up dialog.
		/// </summary>
		[SerializeField]
		private int stageForPostCraftChat;

		/// <summary>
		/// Index into introQuest.stages whose requiredObjects must all be flagged as crafted.
		/// </summary>
		[SerializeField]
		private int stageRequirementsCheck;

		[SerializeField]
		private SettingsList progressTracker;

		[SerializeField]
		private VillagerData carpenterData;

		public void InteractStart()
		{
			avatar = GetComponent<InputReceiver>().avatar;
			avatar.hud.SetActive(false);
			if (instanceSettings.Get("crafting_table_unlocked") != "true")
			{
				GameObject gameObject = GameObject.Find("Carpenter");
				// Picks a different dialog node once the carpenter has been talked to.
				string nodeName = ((instanceSettings.Get("talked_to_carpenter") == "true") ? "dont_touch_friend" : "dont_touch");
				avatar.StopInteraction(base.gameObject);
				gameObject.GetComponent<Villager>().StartForcedDialog(avatar, nodeName);
				return;
			}
			recipeUI = Object.Instantiate(recipeUIPrefab);
			avatar.InteractWith(recipeUI);
			// Passing this table routes the menu's Close back here.
			recipeUI.GetComponent<CraftablesList>().Show(avatar, this);
			if (instanceSettings.Get("used_crafting_table") != "true")
			{
				TutorialManager.instance.ShowStep(firstUseTutorial);
			}
		}

		public void Close()
		{
			if (recipeUI)
			{
				Object.Destroy(recipeUI);
			}
			avatar.hud.SetActive(true);
			avatar.StopAllInteraction();
			// The follow-up dialog is only considered at this stage.
			if (introQuest.stage == stageForPostCraftChat)
			{
				bool allRequiredCrafted = true;
				foreach (ObjectAmount requiredObject in introQuest.stages[stageRequirementsCheck].requiredObjects)
				{
					// One missing flag blocks the dialog. The loop keeps going but can't change
					// the result.
					if (progressTracker.Get(requiredObject.item.GetComponent<Item>().guid) != "true")
					{
						allRequiredCrafted = false;
					}
				}
				if (allRequiredCrafted)
				{
					GameObject.Find(carpenterData.name).GetComponent<Villager>().StartForcedDialog(avatar, afterFirstCraftDialog);
				}
			}
		}
	}
}
