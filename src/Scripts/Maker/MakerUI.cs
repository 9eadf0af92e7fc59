/*
 * Drives the maker's on-screen interface: the animated pieces panel, the insufficient-resource
 * hint, the tool switcher menu with creation info and blueprint rules, the rules reminder, and the
 * switch between maker and menu input. It reads and changes state on the shared Maker (its avatar,
 * controls, transform widget and creation) and sends UI sounds through an audio event lookup.
 * ResetUI sets the starting mode and which buttons are visible from unlock settings.
 * ShowToolSwitcher and HideToolSwitcher work as a pair, because opening locks the maker, changes
 * the mouse action name and hands navigation to the EventSystem. Start must run before
 * SetToolSelection or the tool switcher methods, since they use the EventSystem it caches.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.UICore;
using TMPro;
using Rewired;
using Rewired.Components;
using Item = Dallalor.Core.DataObjects.Item;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Maker
{
	public class MakerUI : MonoBehaviour
	{
		public enum Mode
		{
			Normal,
			PieceSelection
		}

		[SerializeField] private Canvas canvas;
		[SerializeField] public Maker maker;
		[SerializeField] private GameObject snapOnIcon;

		[Header("PiecesPanel")]
		[SerializeField] private RectTransform piecesPanel;
		[SerializeField] private CanvasGroup pieceCanvasGroup;
		[SerializeField] private AnimationCurve panelAnimationCurve;
		/// <summary>
		/// Non-null while AnimatePanel runs; ShowPiecePanel will not start a second animation until
		/// the coroutine clears it at the end.
		/// </summary>
		private Coroutine panelAnimationRoutine = null;
		/// <summary>
		/// Objects hidden while the pieces panel is open and shown again when it closes.
		/// </summary>
		[SerializeField] private List<GameObject> hideOnPiecePanelVisible;
		[SerializeField] private GameObject undoButton;
		/// <summary>
		/// True while menu navigation is active for tool selection; ToggleTools reads it to decide
		/// which way SetToolSelection switches.
		/// </summary>
		[HideInInspector] public bool isSelectingTool;
		
		private EventSystem _eventSystem;
		
		[FormerlySerializedAs("statTooltipUI")] [Header("Insufficient Popup")]
		[SerializeField] private RectTransform insufficientResourceHint;

		[Header("Rules Icon")] [SerializeField] private GameObject rulesIcon;

		/// <summary>
		/// Compared in SwitchUI to skip redundant switches; its default value is Normal.
		/// </summary>
		private Mode currentMode;

		[Header("Modes UI")]
		[SerializeField] private List<GameObject> normalUIElements;

		[Header("Information")]
		[SerializeField] private TextMeshProUGUI infoCreationName;
		[SerializeField] private TextMeshProUGUI infoBlueprintName;
		[SerializeField] private GameObject blueprintRuleUIPrefab;
		[SerializeField] private Transform  infoRulesContainer;
		[SerializeField] private ItemAreaFillerResources infoResourceFiller = null;
		[SerializeField] private GameObject changeBlueprintButton;

        [Header("Rules Reminder")] 
        [SerializeField] private Transform reminderContainer;
        [SerializeField] private GameObject reminderUI;

		[Header("Tool Switcher")]
		[SerializeField] private GameObject      toolSwitcherUI;
		[SerializeField] private GameObject      toolSwitcherDefaultButton;
		[SerializeField] private TextMeshProUGUI toolSwithcerToolTip;
		[SerializeField] private List<string>    toolSwitcherLocIDs;
		[SerializeField] private GameObject      paintsButton;
		[SerializeField] private GameObject      fabricsButton;
		[SerializeField] private GameObject      toolsButton;
		[SerializeField] private GameObject      backButton;
		private bool fabricChecked;
		
		
		[Header("Audio")] 
		[SerializeField] private AudioEventLookup audioEvents;

		private void Start()
		{
			insufficientResourceHint.gameObject.SetActive(false);

			_eventSystem = FindObjectOfType<EventSystem>();
		}

		/// <summary>
		/// Returns early if the panel is already visible (alpha above zero) or is still animating
		/// in.
		/// </summary>
		public void ShowPiecePanel()
		{
			if (pieceCanvasGroup.alpha > 0)
				return;
			
			if (panelAnimationRoutine != null)
				return;

			foreach (GameObject go in hideOnPiecePanelVisible)
				go.SetActive(false);

			PlayAudio("design_add");
			
			// The coroutine is hosted by the avatar, so its lifetime follows the avatar's
			// GameObject, not this one.
			panelAnimationRoutine = maker.avatar.StartCoroutine(AnimatePanel());
			TutorialManager.instance.Message("design_tool_pieces_panel_opened");
			// The fabric tutorial step appears only when the piece set has fabrics, the unlock
			// progress setting is exactly "5", and the paint quest has reached stage 2 or later.
			if (maker.pieceSelector.hasFabrics && Globals.instanceSettings.Get("making_unlock_progress") == "5" && maker.paintItemQuest.stage >= 2)
			{
				TutorialManager.instance.ShowStep(maker.fabricTutorial);
			}
		}

		/// <summary>
		/// Hides the panel at once with no animation, and turns off interaction and raycasts so
		/// hidden buttons cannot be clicked.
		/// </summary>
		public void HidePiecesPanel()
		{
			if (pieceCanvasGroup.alpha <= 0)
				return;
			
			foreach (GameObject go in hideOnPiecePanelVisible)
				go.SetActive(true);
			
			pieceCanvasGroup.alpha          = 0;
			pieceCanvasGroup.interactable   = false;
			pieceCanvasGroup.blocksRaycasts = false;
		}

		/// <summary>
		/// Over 0.2 seconds, scales the panel by the curve at normalized time a and fades alpha in
		/// twice as fast, so it is fully opaque halfway through; for example t = 0.1 gives a = 0.5
		/// and alpha 1. Input is enabled only after the final scale at curve(1) is applied.
		/// </summary>
		IEnumerator AnimatePanel()
		{
			float t        = 0;
			float duration = 0.2f;

			piecesPanel.localScale = Vector3.one * panelAnimationCurve.Evaluate(0);

			WaitForEndOfFrame wait = new WaitForEndOfFrame();

			while (t < duration)
			{
				float a = t / duration;
				piecesPanel.localScale        = Vector3.one * panelAnimationCurve.Evaluate(a);
				pieceCanvasGroup.alpha        = Mathf.Clamp01(a * 2);
				t                             += Time.deltaTime;
				yield return wait;
			}
			
			piecesPanel.localScale          = Vector3.one * panelAnimationCurve.Evaluate(1);
			panelAnimationRoutine           = null;
			pieceCanvasGroup.interactable   = true;
			pieceCanvasGroup.blocksRaycasts = true;
		}

		/// <summary>
		/// Places the hint at the item's lower-right corner. The item's position is converted into
		/// canvas-local space with a null camera, then shifted by half the item's width to the
		/// right and half its height down; a 100x50 item gives an offset of (+50, -25). The hint
		/// shows only when the avatar holds none of the piece's resource.
		/// </summary>
		public void ShowPieceStats(UI_Item item)
		{
			GameObject          prefab        = item.GetObject();
			RectTransform       itemRect      = item.GetComponent<RectTransform>();
			RectTransform       parentRect    = canvas.transform as RectTransform;

			Vector2 localPoint;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, item.gameObject.transform.position, null, out localPoint);
			Vector2 size = item.GetComponent<RectTransform>().sizeDelta;
			localPoint += new Vector2(size.x /2f, -size.y /2f);

			insufficientResourceHint.anchoredPosition = localPoint;
			
			GameObject resource = prefab.GetComponent<ItemBase>().GetResourceCost();

			insufficientResourceHint.gameObject.SetActive(maker.avatar.inventory.GetCount(resource) == 0);
		}

		public void HidePieceStats()
		{
			insufficientResourceHint.gameObject.SetActive(false);
		}

		public void UpdateRuleUI()
		{

		}

		/// <summary>
		/// When active, the undo button is selected, navigation is turned on and only the "Menu"
		/// maps stay enabled. When inactive, the selection is cleared, navigation is turned off and
		/// only the "Maker" maps are enabled, with the cursor optionally snapped to a piece. All
		/// maps are disabled first so that only one of the two categories is ever left on.
		/// </summary>
		public void SetToolSelection(bool active, bool snapToPiece = false)
		{
			if (active)
			{
				_eventSystem.SetSelectedGameObject(undoButton);
				_eventSystem.sendNavigationEvents = true;

				maker.avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
				maker.avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Menu");

				isSelectingTool = true;
			}
			else
			{
				_eventSystem.SetSelectedGameObject(null);
				_eventSystem.sendNavigationEvents = false;

				maker.avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
				maker.avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Maker");

				if (snapToPiece)
				{
					maker.controls.SnapCursorToPiece();
				}

				isSelectingTool = false;
			}
		}

		public void ToggleTools()
		{
			SetToolSelection(!isSelectingTool);
		}

		/// <summary>
		/// Does nothing if the mode is unchanged. Normal elements are turned off when leaving
		/// Normal and turned on when entering it; PieceSelection shows nothing of its own here.
		/// </summary>
		public void SwitchUI(Mode mode)
		{
			if (mode == currentMode)
				return;
			
			if (currentMode == Mode.Normal)
			{
				foreach (GameObject go in normalUIElements)
					go.SetActive(false);
			}

			if (mode == Mode.Normal)
			{
				foreach (GameObject go in normalUIElements)
					go.SetActive(true);
            }

			currentMode = mode;
		}

		public void ResetUI()
		{
			rulesIcon.SetActive(false);
			reminderUI.SetActive(false);
			// Setting the mode to PieceSelection first gets past SwitchUI's early return, so the
			// normal elements are turned back on even if the mode was already Normal.
			currentMode = Mode.PieceSelection;
			SwitchUI(Mode.Normal);
			HidePiecesPanel();
			HidePieceStats();
			toolSwitcherUI.SetActive(false);
			
			
			// Progress "1" hides the paint, fabric, tools and undo buttons, while "2" and "3" hide
			// the first three. Any other value leaves them as they are.
			switch (Globals.instanceSettings.Get("making_unlock_progress"))
			{
				case "1":
					paintsButton.SetActive(false);
					fabricsButton.SetActive(false);
					toolsButton.SetActive(false);
					undoButton.SetActive(false);
					break;
				case "2":
					paintsButton.SetActive(false);
					fabricsButton.SetActive(false);
					toolsButton.SetActive(false);
					
					break;
				case "3":
					paintsButton.SetActive(false);
					fabricsButton.SetActive(false);
					toolsButton.SetActive(false);
					break;
				default:
					break;
			}
			// The paints button is then set from its own setting, whatever the switch above did.
			// The fabrics button is shown only when the paint quest is past stage 1 and the player
			// owns at least one Pattern item.
			paintsButton.SetActive(Globals.instanceSettings.Get("maker_painting_unlocked") == "true");
			if (maker.paintItemQuest.stage > 1 && Avatar.player0.inventory.GetCountByType(Item.Type.Pattern) > 0)
			{
				fabricsButton.SetActive(true);
			}
			else
			{
				fabricsButton.SetActive(false);
			}
		}

		/// <summary>
		/// Destroy takes effect at the end of the frame, so old rule rows can be destroyed while
		/// their parent's children are iterated. Each rule gets one new row. The Init overload is
		/// picked by the rule's subtype using as-casts, and every row, even one for a rule of none
		/// of the three types, then marks its completion against the current creation.
		/// </summary>
		public void ShowRulesReminder()
		{
			maker.HoverUI(true, toolSwitcherUI);
			foreach (Transform rule in reminderContainer)
			{
				Destroy(rule.gameObject);
			}

			foreach (BlueprintRule rule in maker.creation.blueprint.GetComponent<MakerBlueprint>().rules)
			{
				UI_BlueprintRule blueprintRuleUI = Instantiate(blueprintRuleUIPrefab, reminderContainer).GetComponent<UI_BlueprintRule>();

				BlueprintRuleSize sizeRule = rule as BlueprintRuleSize;
				if (sizeRule)
				{
					blueprintRuleUI.Init(sizeRule, true);
				}

				BlueprintRulePiece pieceRule = rule as BlueprintRulePiece;
				if (pieceRule)
				{
					blueprintRuleUI.Init(pieceRule, 0, true);
				}

				BlueprintRuleResource resourceRule = rule as BlueprintRuleResource;
				if (resourceRule)
				{
					blueprintRuleUI.Init(resourceRule, 0, true);
				}

				blueprintRuleUI.ShowCompleted(maker.creation);
			}

			reminderUI.SetActive(true);
		}

		public void HideRulesReminder()
		{
			reminderUI.SetActive(false);
			maker.HoverUI(false, toolSwitcherUI);
		}

		public FMOD.Studio.EventInstance PlayAudio(string id)
		{
			return Globals.audioManager.PlaySound(audioEvents.GetEvent(id), maker.cameraController.cam);
		}

		/// <summary>
		/// Plays the sound and discards the returned instance.
		/// </summary>
		public void PlayAudioAndForget(string id)
		{
			PlayAudio(id);
		}
		
		/// <summary>
		/// Keeps the snap icon in step with grid snapping. OnGUI can run several times a frame, so
		/// the icon is toggled only when its state differs.
		/// </summary>
		void OnGUI()
		{
			if (maker.transformWidget.gridSnap && !snapOnIcon.activeInHierarchy)
				snapOnIcon.SetActive(true);
			if (!maker.transformWidget.gridSnap && snapOnIcon.activeInHierarchy)
				snapOnIcon.SetActive(false);
		}
		
		public void ShowToolSwitcher()
		{
			// The switcher never opens while the controls disable every transform type.
			if (maker.controls.disabledModes.Contains(TransformType.All))
				return;

			MakerCreation c = maker.creation;

			string customName = c.objectData.data.customName;
			// Falls back to a generated name when the creation has no custom name.
			if ( string.IsNullOrEmpty(customName) )
				customName = maker.creation.GetCustomName();
			
			infoCreationName.text = customName;
			// The blueprint title is localized from the key "bp_" followed by the blueprint id.
			infoBlueprintName.text = Loc.Translate("bp_" + c.blueprint.GetComponent<MakerBlueprint>().id);

			foreach (Transform child in infoRulesContainer)
				Destroy(child.gameObject);

			foreach (BlueprintRule rule in c.blueprint.GetComponent<MakerBlueprint>().rules)
			{
				UI_BlueprintRule blueprintRuleUI = Instantiate(blueprintRuleUIPrefab, infoRulesContainer).GetComponent<UI_BlueprintRule>();

				BlueprintRuleSize sizeRule = rule as BlueprintRuleSize;
				if (sizeRule)
				{
					blueprintRuleUI.Init(sizeRule, true);
				}

				BlueprintRulePiece pieceRule = rule as BlueprintRulePiece;
				if (pieceRule)
				{
					blueprintRuleUI.Init(pieceRule, 0, true);
				}

				BlueprintRuleResource resourceRule = rule as BlueprintRuleResource;
				if (resourceRule)
				{
					blueprintRuleUI.Init(resourceRule, 0, true);
				}

				blueprintRuleUI.ShowCompleted(c);
			}
			
			infoResourceFiller.Fill(c.GetObjectCosts());
			
			// This method only ever hides the change-blueprint button; it never shows it again.
			if (maker.instanceSettings.Get("making_unlocked") == "1")
				changeBlueprintButton.SetActive(false);

			toolSwitcherUI.SetActive(true);

			maker.avatar.InteractWith(toolSwitcherUI);

			// Mouse left clicks are mapped to the menu action while the switcher is open;
			// HideToolSwitcher restores the maker action.
			FindObjectOfType<PlayerMouse>().leftButton.actionName = "menu left click";
			
			_eventSystem.SetSelectedGameObject(toolSwitcherDefaultButton);
			_eventSystem.sendNavigationEvents = true;

			maker.SetLock(true);

			PlayAudio("ui_submenu_in");
		}

		public void HideToolSwitcher()
		{
            maker.avatar.StopInteraction(toolSwitcherUI);

            FindObjectOfType<PlayerMouse>().leftButton.actionName = "maker click left";
			
			maker.SetLock(false);

			toolSwitcherUI.SetActive(false);

			_eventSystem.SetSelectedGameObject(null);
			_eventSystem.sendNavigationEvents = false;
		}

		/// <summary>
		/// Button indices must match the order of toolSwitcherLocIDs.
		/// </summary>
		public void HoverToolSwitcher(int buttonIndex)
		{
			toolSwithcerToolTip.text = Loc.Translate(toolSwitcherLocIDs[buttonIndex]);
		}

		/// <summary>
		/// The switcher is hidden and the maker unlocked before the action runs: 0 toggles snap, 1
		/// calls SelectMultiple with null, 2 toggles guides, 3 opens blueprint selection. Any other
		/// index only closes the switcher.
		/// </summary>
		public void ToolSwitcherButtonClick(int buttonIndex)
		{
			HideToolSwitcher();
			
			switch (buttonIndex)
			{
				case 0:
					maker.transformWidget.ToggleSnap();
					break;
				case 1:
					maker.transformWidget.SelectMultiple(null);
					break;
				case 2:
					maker.ToggleGuides();
					break;
				case 3:
                    maker.ShowBlueprintSelection();
					break;
			}
		}
		
		/// <summary>
		/// Simulates a click on the selected object's EventTrigger, passing null event data, and
		/// only when an input module is active.
		/// </summary>
		public void ToolSwitcherConfirm()
		{
			if (_eventSystem.currentInputModule)
			{
				_eventSystem.currentSelectedGameObject.GetComponent<EventTrigger>().OnPointerClick(null);
			}
		}

		public void SetActive(bool active)
		{
			canvas.enabled = active;
		}

		/// <summary>
		/// When the input device changes while the switcher is open, it closes the switcher,
		/// recenters the cursor and unlocks the maker.
		/// </summary>
		public void InputSwitched()
		{
			if (toolSwitcherUI.activeInHierarchy)
			{
				HideToolSwitcher();
				maker.controls.CenterCursor();
				maker.SetLock(false);
			}
		}
	}
}
