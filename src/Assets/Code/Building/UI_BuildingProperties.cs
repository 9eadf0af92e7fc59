/*
 * Runs a house's properties menu. InteractStart shows the resident or a list of move-in
 * candidates, frames the camera, and reveals the canvas after a delay, while a profile camera
 * captures the avatar for the player's button. Button handlers change patterns, evict, move the
 * player or a villager in, demolish or move the house, and each reads or writes string flags in
 * SettingsList. The sub-panels disable the main canvas group while they are open, and
 * ConfirmPressed and CancelPressed route input to whichever panel is open. Cancel works only once
 * canClose is set, and it destroys this object.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using Dallalor.Character;
using Dallalor.Cutscenes;
using Dallalor.Player;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UI;
using Dallalor.UICore;
using Dallalor.World;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Building
{
	public class UI_BuildingProperties : MonoBehaviour
	{
		private Avatar interactor;
		/// <summary>
		/// Must be assigned before InteractStart, because almost every handler reads its building
		/// ID, patterns or cutscene flag.
		/// </summary>
		[HideInInspector] public House house;

		[SerializeField] private GameObject residentInfo;
		[SerializeField] private GameObject moveInButton;
		[SerializeField] private GameObject evictButton;
		[SerializeField] private GameObject demolishButton;
		[SerializeField] private GameObject demolishPrompt;
		[SerializeField] private GameObject moveButton;
		[SerializeField] private RawImage residentPortait;
		[SerializeField] private TextMeshProUGUI residentName;

		[SerializeField] private VillagerManager villagerManager;
		[SerializeField] private SettingsList instanceSettings;
		[FormerlySerializedAs("uiBox")] [SerializeField] private GameObject customizationPanel;
		[SerializeField] private Canvas uiCanvas;
		[SerializeField] private RawImage wallPatternThumb;
		[SerializeField] private RawImage roofPatternThumb;
		private ContentManager contentManager;
		private VillagerData movedInVillager;

		[SerializeField] private GameObject changeWallButton;
		[SerializeField] private GameObject changeRoofButton;
		private UnityEngine.EventSystems.EventSystem _eventSystem;

		[SerializeField] private GameObject residentButtonPrefab;
		[SerializeField] private Transform residentButtonHolder;
		/// <summary>
		/// Rebuilt for each empty-house opening; a null value marks the player's own button, which
		/// SelectResident checks to choose the player move-in path.
		/// </summary>
		private Dictionary<GameObject, VillagerData> residentButtonLookup;
		[SerializeField] private GameObject pendingResidentsPanel;
		[SerializeField] private CanvasGroup mainCanvasGroup;
		/// <summary>
		/// Becomes true only when ShowUI reveals the canvas, so pattern, evict and move-in requests
		/// are ignored during the 0.25 second opening delay.
		/// </summary>
		private bool canInteract;
		
		[SerializeField] private GameObject evictPanel;
		private List<House.ContentsRequirement> moveInRequirements;
		[SerializeField] private GameObject requirementsPanel;
		/// <summary>
		/// Only CheckHouseContents sets this, and that runs only for an empty house;
		/// EvictMoveInPressed needs it before opening the candidate list.
		/// </summary>
		private bool canMoveIn;

		[Header("Player Profile")]
		[SerializeField] private GameObject playerProfileCameraObject;
		[SerializeField] private Camera playerProfileCamera;
		[SerializeField] private RenderTexture playerCamTexture;

		[Header("Audio")]
		[FMODUnity.EventRef][SerializeField] private string menuInAudioEvent;
		[FMODUnity.EventRef][SerializeField] private string menuOutAudioEvent;
		[FMODUnity.EventRef][SerializeField] private string evictAudioEvent;
		[FMODUnity.EventRef][SerializeField] private string moveInAudioEvent;
		[FMODUnity.EventRef][SerializeField] private string buildAudioEvent;
		[FMODUnity.EventRef][SerializeField] private string confirmClickAudioEvent;
		
		[Header("Tutorial")]
		[SerializeField] private TutorialStep firstTimeTutorial;

		[SerializeField] private float cameraDistance = 10;
		[SerializeField] private float cameraHeight = 2;

		/// <summary>
		/// Everything starts hidden; ShowUI and the panel handlers reveal the parts that are
		/// needed.
		/// </summary>
		private void Awake()
		{
			uiCanvas.enabled = false;
			customizationPanel.SetActive(false);
			pendingResidentsPanel.SetActive(false);
			evictPanel.SetActive(false);
		}

		/// <summary>
		/// Used only for an empty house. It permits move-in, frames the camera on the house unless
		/// a cutscene controls it, and then waits for the close delay.
		/// </summary>
		private IEnumerator CheckHouseContents()
		{
			canMoveIn = true;

			if (instanceSettings.Get("player_home") != house.buildingID)
			{
				moveInButton.SetActive(canMoveIn);
			}

			if (!house.inCutscene)
			{
				FindObjectOfType<GameCameraBase>().FocusOn(house.gameObject.transform.position + new Vector3(-1f, cameraHeight, 0f), cameraDistance);
				FindObjectOfType<GameCameraBase>().Rotate(-16f);
			}

			yield return StartCoroutine(WaitForCanClose());
		}
		
		/// <summary>
		/// Reset at each opening so that Cancel does nothing until WaitForCanClose or
		/// SelectResident sets it.
		/// </summary>
		bool canClose = false;
		public void InteractStart()
		{
			canClose = false;
			requirementsPanel.SetActive(false);
			demolishPrompt.SetActive(false);
			interactor = GetComponent<InputReceiver>().avatar;
			movedInVillager = villagerManager.GetResidentForBuilding(house.buildingID);
			bool nobodyHome = false;

			// Only the exact string "true" shows the move and demolish buttons.
			if (instanceSettings.Get("house_demolishing_unlocked") != "true")
			{
				moveButton.SetActive(false);
				demolishButton.SetActive(false);
			}
			else
			{
				moveButton.SetActive(true);
				demolishButton.SetActive(true);
			}
			
			// Three cases follow: a villager lives here, the house is the player's home, or it is
			// empty and a candidate list is built.
			if (movedInVillager != null)
			{
				residentPortait.texture = movedInVillager.portrait;
				residentName.text = Loc.Translate(movedInVillager.name);
				residentInfo.SetActive(true);
				moveInButton.SetActive(false);
				// Eviction of a villager stays hidden until the builders hut setting is "true".
				if (instanceSettings.Get("builders_hut_complete") != "true")
				{
					evictButton.SetActive(false);
				}
			}
			else if (instanceSettings.Get("player_home") == house.buildingID) // Players Home
			{
				residentName.text = Globals.username;
				residentInfo.SetActive(true);
				moveInButton.SetActive(false);
			}
			else // Can move in
			{
				nobodyHome = true;
				StartCoroutine(CheckHouseContents());
				residentButtonLookup = new Dictionary<GameObject, VillagerData>();
				GameObject button = null;

				// The player is offered as a candidate only while homeless ("null") or staying at
				// "izakaya", which is the value Evict writes when the player leaves.
				if (Globals.instanceSettings.Get("player_home") == "null" ||
				    Globals.instanceSettings.Get("player_home") == "izakaya")
				{
					playerProfileCamera.gameObject.SetActive(true);
					button = Instantiate(residentButtonPrefab, residentButtonHolder);
					button.GetComponent<UI_Button>().SetText(Globals.username);
					button.transform.Find("CharacterThumb").GetComponent<RawImage>().texture = playerCamTexture;
					// A null villager value is what later identifies this button as the player's
					// own.
					residentButtonLookup.Add(button, null);
				}

				foreach (var res in villagerManager.GetPendingResidents())
				{
					button = Instantiate(residentButtonPrefab, residentButtonHolder);
					button.GetComponent<UI_Button>().SetText(Loc.Translate(res.name));
					button.transform.Find("CharacterThumb").GetComponent<RawImage>().texture = res.portrait;
					residentButtonLookup.Add(button, res);
				}

				residentInfo.SetActive(false);
				residentButtonPrefab.SetActive(false);

				evictButton.SetActive(false);
			}

			// Occupied houses frame the camera and start the close timer here; for empty houses
			// CheckHouseContents already does this.
			if (!nobodyHome)
			{
				FindObjectOfType<GameCameraBase>().FocusOn(house.gameObject.transform.position + new Vector3(-1f, cameraHeight, 0f), cameraDistance);
				FindObjectOfType<GameCameraBase>().Rotate(-16f);
				StartCoroutine(WaitForCanClose());
			}

			// Fetched before SetPatternThumbs, which needs it to look up thumbnails.
			contentManager = FindObjectOfType<ContentManager>();

			interactor.hud.SetActive(false, true);
			SetPatternThumbs();
			StartCoroutine(ShowUI());
			StartCoroutine(SetupCamera());
			_eventSystem = FindObjectOfType<UnityEngine.EventSystems.EventSystem>();
			// Gives controller navigation a starting button on the main panel.
			_eventSystem.SetSelectedGameObject(changeWallButton);
			_eventSystem.sendNavigationEvents = true;
			
			TutorialManager.instance.ShowStep(firstTimeTutorial);
		}

		/// <summary>
		/// Blocks Cancel for 0.6 seconds after opening. During a cutscene canClose stays false
		/// here, so the menu can then close only after SelectResident moves a villager in.
		/// </summary>
		private IEnumerator WaitForCanClose()
		{
			yield return new WaitForSeconds(0.6f);
			if (!house.inCutscene)
			{
				canClose = true;
			}
		}

		/// <summary>
		/// Detaches the profile camera and waits a frame before and after moving it. It is placed
		/// at the avatar's head joint facing the avatar's yaw, and is deactivated after one more
		/// frame.
		/// </summary>
		private IEnumerator SetupCamera()
		{
			yield return new WaitForEndOfFrame();
			Avatar avatar = GetComponent<InputReceiver>().avatar;
			LookAround lookAround = avatar.GetComponent<LookAround>();
			playerProfileCameraObject.transform.SetParent(null);
			yield return new WaitForEndOfFrame();
			playerProfileCameraObject.transform.position = lookAround.headJoint.transform.position;
			playerProfileCameraObject.transform.eulerAngles = new Vector3(0f, avatar.transform.eulerAngles.y, 0f);
			yield return new WaitForEndOfFrame();
			playerProfileCameraObject.SetActive(false);
		}

		private IEnumerator ShowUI()
		{
			// The canvas and interaction are enabled only after this delay, together with the
			// camera move started in InteractStart.
			yield return new WaitForSeconds(0.25f);
			uiCanvas.enabled = true;
			customizationPanel.SetActive(true);
			Globals.gameCursor.visible = true;
			customizationPanel.GetComponent<AppearAnimation>().Show();
			canInteract = true;
			if(!string.IsNullOrEmpty(menuInAudioEvent))
				Globals.audioManager.PlaySound(menuInAudioEvent, transform.position, false);
		}

		/// <summary>
		/// Outside a cutscene, closing restores the HUD and returns the camera over 0.3 seconds;
		/// inside one, the signpost's collider is disabled instead. The sound after Destroy still
		/// plays because Unity destroys objects at the end of the frame.
		/// </summary>
		public void Cancel()
		{
			if (!canClose) return;
			if (!house.inCutscene)
			{
				interactor.hud.SetActive(true, true);
				FindObjectOfType<GameCameraBase>().ReturnCamera(0.3f);
			}

			if (house.inCutscene)
			{
				house.signPost.GetComponent<BoxCollider>().enabled = false;
			}
			interactor.StopAllInteraction();
			Globals.gameCursor.visible = false;
			_eventSystem.sendNavigationEvents = false;
			_eventSystem.SetSelectedGameObject(null);
			TutorialManager.instance.Message("building_properties_closed");
			Destroy(playerProfileCameraObject);
			Destroy(gameObject);
			if(!string.IsNullOrEmpty(menuOutAudioEvent))
				Globals.audioManager.PlaySound(menuOutAudioEvent, transform.position, false);
		}

		/// <summary>
		/// Ignored until the UI is shown, while renovation is locked, or while any cutscene
		/// template exists in the scene.
		/// </summary>
		public void ChangePattern(string area)
		{
			if (!canInteract) return;
			if (Globals.instanceSettings.Get("building_renovation_unlocked") != "true") return;
			if (FindObjectOfType<CutsceneTemplate>()) return;

			StartCoroutine(SelectPattern(area));
			if(!string.IsNullOrEmpty(confirmClickAudioEvent))
				Globals.audioManager.PlaySound(confirmClickAudioEvent, transform.position, false);
		}

		/// <summary>
		/// The canvas is hidden while RequestItem asks the player for one Pattern item of this
		/// area; an empty result list means nothing was chosen, so the house stays unchanged.
		/// </summary>
		private IEnumerator SelectPattern(string area)
		{
			mainCanvasGroup.interactable = false;
			uiCanvas.enabled = false;
			List<ObjectAmount> pattern = new List<ObjectAmount>();
			yield return interactor.RequestItem(new TypeVariantInt(1, Item.Type.Pattern, area), pattern, true, false);
			uiCanvas.enabled = true;
			mainCanvasGroup.interactable = true;
			if (pattern.Count != 0)
			{
				Pattern p = pattern[0].item.GetComponent<Pattern>();
				house.SetPattern(p, interactor);
				house.SaveCustomization(p);

				// Any area name containing "roof" updates the roof thumbnail; every other area
				// updates the wall thumbnail.
				if (area.Contains("roof"))
				{
					roofPatternThumb.texture = contentManager.GetThumbnail(p.guid);
				}
				else
				{
					wallPatternThumb.texture = contentManager.GetThumbnail(p.guid);
				}
				if(!string.IsNullOrEmpty(buildAudioEvent))
					Globals.audioManager.PlaySound(buildAudioEvent, transform.position, false);
			}

			GameObject buttonToSelect = area == "roof" ? changeRoofButton : changeWallButton;
			_eventSystem.SetSelectedGameObject(buttonToSelect);
			_eventSystem.sendNavigationEvents = true;
			Globals.gameCursor.visible = true;
		}

		/// <summary>
		/// Thumbnails show the house's current pattern, or its starting pattern when none has been
		/// set.
		/// </summary>
		private void SetPatternThumbs()
		{
			if (house.wallPattern)
			{
				wallPatternThumb.texture = contentManager.GetThumbnail(house.wallPattern.gameObject);
			}
			else
			{
				wallPatternThumb.texture = contentManager.GetThumbnail(house.startingWallPattern.gameObject);
			}

			if (house.roofPattern)
			{
				roofPatternThumb.texture = contentManager.GetThumbnail(house.roofPattern.gameObject);
			}
			else
			{
				roofPatternThumb.texture = contentManager.GetThumbnail(house.startingRoofPattern.gameObject);
			}
		}

		/// <summary>
		/// The player's own home sets the player's home to "izakaya", sets the catalog flag to
		/// "homeless" and removes the mailbox; a villager resident is evicted through its own data.
		/// Either way the menu then tries to close.
		/// </summary>
		public void Evict()
		{
			if (!canInteract) return;
			if (instanceSettings.Get("player_home") == house.buildingID)
			{
				//player
				instanceSettings.Set("player_home", "izakaya");
				instanceSettings.Set("catalog_unlocked", "homeless");
				house.RemoveMailbox();
			}
			else if (movedInVillager)
			{
				movedInVillager.Evict();
			}
			if(!string.IsNullOrEmpty(confirmClickAudioEvent))
				Globals.audioManager.PlaySound(confirmClickAudioEvent, transform.position, false);
			if(!string.IsNullOrEmpty(evictAudioEvent))
				Globals.audioManager.PlaySound(evictAudioEvent, transform.position, false);
			Cancel();
		}

		/// <summary>
		/// Focuses the first candidate button in the dictionary's enumeration order, then opens the
		/// candidate panel over a non-interactable main panel.
		/// </summary>
		public void MoveIn()
		{
			if (!canInteract) return;
			if (residentButtonLookup.Keys.Count > 0)
			{
				_eventSystem.SetSelectedGameObject(residentButtonLookup.Keys.ToList()[0]);
			}
			pendingResidentsPanel.SetActive(true);
			pendingResidentsPanel.GetComponent<AppearAnimation>().Show();
			mainCanvasGroup.interactable = false;
			if(!string.IsNullOrEmpty(confirmClickAudioEvent))
				Globals.audioManager.PlaySound(confirmClickAudioEvent, transform.position, false);
			if(!string.IsNullOrEmpty(menuInAudioEvent))
				Globals.audioManager.PlaySound(menuInAudioEvent, transform.position, false);
			
			TutorialManager.instance.Message("building_properties_move_in_clicked");
		}

		/// <summary>
		/// Returns focus to the wall button so navigation resumes on the main panel.
		/// </summary>
		public void CloseResidentChoice()
		{
			pendingResidentsPanel.SetActive(false);
			mainCanvasGroup.interactable = true;
			_eventSystem.SetSelectedGameObject(changeWallButton);
			if(!string.IsNullOrEmpty(menuOutAudioEvent))
				Globals.audioManager.PlaySound(menuOutAudioEvent, transform.position, false);
		}

		public void ShowEvictChoice()
		{
			_eventSystem.SetSelectedGameObject(null);
			evictPanel.SetActive(true);
			evictPanel.GetComponent<AppearAnimation>().Show();
			mainCanvasGroup.interactable = false;
			if(!string.IsNullOrEmpty(confirmClickAudioEvent))
				Globals.audioManager.PlaySound(confirmClickAudioEvent, transform.position, false);
			if(!string.IsNullOrEmpty(menuInAudioEvent))
				Globals.audioManager.PlaySound(menuInAudioEvent, transform.position, false);
		}

		public void CloseEvictChoice()
		{
			evictPanel.SetActive(false);
			mainCanvasGroup.interactable = true;
			_eventSystem.SetSelectedGameObject(changeWallButton);
			if(!string.IsNullOrEmpty(menuOutAudioEvent))
				Globals.audioManager.PlaySound(menuOutAudioEvent, transform.position, false);
		}
		
		/// <summary>
		/// Confirm acts on the evict panel first, then on the demolish prompt; otherwise it clicks
		/// the selected button through its EventTrigger with null event data.
		/// </summary>
		public void ConfirmPressed()
		{
			if (evictPanel.activeInHierarchy)
			{
				Evict();
			}
			else if (demolishPrompt.activeInHierarchy)
			{
				ConfirmDemolish();
			}
			else
				_eventSystem.currentSelectedGameObject.GetComponent<UnityEngine.EventSystems.EventTrigger>().OnPointerClick(null);
		}

		/// <summary>
		/// Cancel closes the open sub-panel in the order candidates, evict, demolish; the whole
		/// menu closes only when none of them is open.
		/// </summary>
		public void CancelPressed()
		{
			if (pendingResidentsPanel.activeInHierarchy)
			{
				CloseResidentChoice();
			}
			else if (evictPanel.activeInHierarchy)
			{
				CloseEvictChoice();
			}
			else if (demolishPrompt.activeInHierarchy)
			{
				CloseDemolishChoice();
			}
			else
				Cancel();
		}

		/// <summary>
		/// A single input that closes the candidate list, or otherwise (unless the demolish prompt
		/// is open) opens eviction for an occupied house once the builders hut is complete. In an
		/// empty, movable house it opens the move-in list instead.
		/// </summary>
		public void EvictMoveInPressed()
		{
			if (pendingResidentsPanel.activeInHierarchy)
			{
				CloseResidentChoice();
			}
			else if(!demolishPrompt.activeInHierarchy)
			{
				if ((instanceSettings.Get("player_home") == house.buildingID || movedInVillager != null)
				    && instanceSettings.Get("builders_hut_complete") == "true")
				{
					ShowEvictChoice();
				}
				else if (movedInVillager == null && canMoveIn)
				{
					MoveIn();
				}
			}
		}

		public void SelectResident(GameObject button)
		{
			// Player path: it removes the mailbox from the house that currently holds the player's
			// home ID, if there is one, then records this house and its interior guid as the
			// player's home.
			if (residentButtonLookup[button] == null)
			{
				//move player in
				IEnumerable<House> houses = FindObjectsOfType<House>().Where(h => h.buildingID == instanceSettings.Get("player_home"));
				if (houses.Any())
				{
					houses.ToList()[0].RemoveMailbox();
				}
				instanceSettings.Set("player_home", house.buildingID);
				instanceSettings.Set("player_home_interior", house.interiorPrefab.GetComponent<ItemBase>().guid);
				house.PlayerMoveIn();
				if(!string.IsNullOrEmpty(moveInAudioEvent))
					Globals.audioManager.PlaySound(moveInAudioEvent, transform.position, false);
				Cancel();
			}
			else
			{
				// During a cutscene canClose is otherwise never set, so it is forced here to let
				// the following Cancel close the menu.
				if(house.inCutscene)
					canClose = true;
				TutorialManager.instance.Message("building_properties_moved_in_villager");
				//move villager in
				villagerManager.MoveVillagerInToHome(residentButtonLookup[button], house.buildingID);
				Cancel();
			}
		}

		/// <summary>
		/// Opens the prompt only when demolishing is unlocked and no other sub-panel is open;
		/// navigation is turned off until CloseDemolishChoice.
		/// </summary>
		public void DemolishHouse()
		{
			if (instanceSettings.Get("house_demolishing_unlocked") != "true") return;
			if (demolishPrompt.activeInHierarchy || evictPanel.activeInHierarchy || pendingResidentsPanel.activeInHierarchy) return;
			
			demolishPrompt.SetActive(true);
			demolishPrompt.GetComponent<AppearAnimation>().Show();
			mainCanvasGroup.interactable = false;
			_eventSystem.sendNavigationEvents = false;
		}

		public void CloseDemolishChoice()
		{
			demolishPrompt.SetActive(false);
			mainCanvasGroup.interactable = true;
			_eventSystem.sendNavigationEvents = true;
			_eventSystem.SetSelectedGameObject(changeWallButton);
			if(!string.IsNullOrEmpty(menuOutAudioEvent))
				Globals.audioManager.PlaySound(menuOutAudioEvent, transform.position, false);
		}

		/// <summary>
		/// Evicts the occupant before demolishing, so the player's home flag or the villager's home
		/// is cleared first. The interactor is handed to the house before Demolish runs.
		/// </summary>
		public void ConfirmDemolish()
		{
			Evict();
			interactor.StopAllInteraction();
			house.avatar = interactor;
			house.Demolish();
			Cancel();
		}

		/// <summary>
		/// Hands the house to the avatar's placement mode with moving flagged, then destroys the
		/// menu directly, so the canClose guard and Cancel's HUD and camera restore are bypassed.
		/// </summary>
		public void MoveHouse()
		{
			if (instanceSettings.Get("house_demolishing_unlocked") != "true") return;
			Globals.gameCursor.visible = false;
			interactor.StopAllInteraction();
			house.avatar = interactor;
			house.beingRepositioned = true;
			interactor.EnterPlacementMode(house.gameObject).movingHouse = true;
			Destroy(gameObject);
		}
	}
}
