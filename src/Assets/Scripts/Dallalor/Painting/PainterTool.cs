/*
 * Runs the in-game painting screen: it takes the player from choosing what to paint, through
 * picking paints and brushes, to saving a finished pattern. InteractStart opens the session. It
 * resets the selectors, recent-item slots, sliders and room materials, starts a fresh WUserPattern
 * and shows the pattern choice panel. Modal panels share one pattern: opening one disables all
 * input maps, enables "Menu" and sets painter.inUI. Closing one restores the InputReceiver map
 * category and the left-click override. Cancel and ConfirmPressed route gamepad buttons to
 * whichever modal is topmost. ShowSaveUI captures the thumbnail that the Save coroutine writes to
 * disk. Save then stores the pattern, reloads it into the content lookup and removes the paints it
 * used from the inventory.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using FMODUnity;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.UICore;
using PaintIn3D;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;
using Item = Dallalor.Core.DataObjects.Item;
using Pattern = Dallalor.Core.DataObjects.Pattern;

namespace Dallalor.Painting
{
	/// <summary>
	/// Selection callbacks from the paint and brush selectors arrive through the ItemSelectorBase
	/// overrides. The rest of the methods are wired to UI buttons and input.
	/// </summary>
	public class PainterTool : ItemSelectorBase
	{
		[SerializeField]
		private UI_ItemSelector paintSelector;
		[SerializeField]
		private UI_ItemSelector brushesSelector;
		[SerializeField]
		private ItemList brushList;

		public Painter painter;
		private Avatar avatar;
		private EventSystem _eventSystem;
		/// <summary>
		/// Pattern being built; NewPattern replaces it, and Save and WaitForEditChoice fill in its
		/// data before it is written.
		/// </summary>
		private WUserPattern pattern;
		[HideInInspector]
		public PatternType area;
		private BrushGameObject currentBrush;
		private Pattern currentPaint;
		/// <summary>
		/// Read when the pattern choice panel closes; if it is still false, the tool quits instead
		/// of entering painting.
		/// </summary>
		public bool hasChosenPattern = false;
		private Color[] maskPixels;
		[SerializeField]
		private GameObject noPaintsUI;
		[SerializeField]
		private CanvasGroup toolsGroup;
		[SerializeField]
		private GameObject defaultSelectedToolButton;
		/// <summary>
		/// Tool button that had focus when the tool menu last closed, so the next ToggleSelectTool
		/// reopens on it.
		/// </summary>
		private GameObject selectedToolButton;
		/// <summary>
		/// True while the tool buttons own gamepad navigation; Cancel and ConfirmPressed check it
		/// after the panels.
		/// </summary>
		private bool isSelectingTool;

		[Header("Pattern choice screen")]
		[SerializeField]
		private GameObject patternChoicePanel;
		[SerializeField]
		private GameObject selectionStartButton;

		[SerializeField]
		private UI_ItemBrushThumb[] recentBrushes;
		[SerializeField]
		private UI_ItemPaintSwatch[] recentPaints;
		/// <summary>
		/// Cycling positions into recentBrushes and recentPaints; they wrap to 0 at the array end
		/// or at the first empty slot.
		/// </summary>
		private int currentRecentBrush;
		private int currentRecentPaint;

		/// <summary>
		/// Left-click action name set on the game cursor while painting; cleared whenever a menu
		/// takes input, restored when it closes.
		/// </summary>
		[SerializeField]
		private string leftMouseButtonOverride = "paint brush down";

		[SerializeField]
		public RawImage currentBrushThumb;
		/// <summary>
		/// Thumbnail texture made from the current brush; SetBrush destroys the previous one before
		/// making a new one.
		/// </summary>
		private Texture2D brushTex;
		[SerializeField]
		private Slider brushScaleSlider;
		[SerializeField]
		private Slider brushRotationSlider;
		[SerializeField]
		private GameObject brushScaleUI;
		[SerializeField]
		private GameObject brushRotationUI;
		[SerializeField]
		private Slider brushScaleSliderPopup;
		[SerializeField]
		private Slider brushRotationSliderPopup;
		[SerializeField]
		private CanvasGroup panelCanvasGroup;
		[SerializeField]
		private RectTransform panel;
		[SerializeField]
		private AnimationCurve panelAppearCurve;
		[SerializeField]
		private List<GameObject> hideOnPanelVisible;
		[SerializeField]
		private Image panelColor;
		[SerializeField]
		private Image panelGradientColor;
		[SerializeField]
		private Color brushesPanelColor;
		[SerializeField]
		private Color brushesPanelGradientColor;
		[SerializeField]
		private Color paintsPanelColor;
		[SerializeField]
		private Color paintsPanelGradientColor;
		[SerializeField]
		private GameObject brushesButtonHighlight;
		[SerializeField]
		private GameObject paintsButtonHighlight;

		[Header("Quit Confirmation")]
		[SerializeField]
		private GameObject quitConfirmationUI;

		[Header("Saving")]
		[SerializeField]
		private WUserCreation.Version saveVersion;
		[SerializeField]
		private GameObject saveUI;
		[SerializeField]
		private RawImage savePreview;
		[SerializeField]
		private TextMeshProUGUI patternNameText;
		[SerializeField]
		private TextMeshProUGUI creatorNameText;
		[SerializeField]
		private GameObject renameUI;
		[SerializeField]
		private UI_TextInputPrompt renameInputPrompt;
		[SerializeField]
		private GameObject savingProgressUI;
		/// <summary>
		/// Running Save coroutine; SaveScreenConfirm starts a save only while this is null, so a
		/// second confirm cannot start a second save.
		/// </summary>
		private Coroutine saveRoutine;
		/// <summary>
		/// Set at the start of Save; while true, the save, cancel and rename handlers do nothing.
		/// </summary>
		private bool saving;
		[SerializeField]
		private Camera thumbnailCamera;

		[Header("Room Preview")]
		[SerializeField]
		private GameObject canvas;
		[SerializeField]
		private GameObject roomPreviewUI;
		[SerializeField]
		private GameObject roomPreviewButton;
		[SerializeField]
		private List<Renderer> wallRenderers;
		[SerializeField]
		private List<Renderer> floorRenderers;
		[SerializeField]
		private Material defaultWallMaterial;
		[SerializeField]
		private Material defaultFloorMaterial;
		[SerializeField]
		private Transform cameraLocator;
		/// <summary>
		/// Readable copy of the canvas made for the room preview, destroyed with previewMaterial in
		/// CancelRoomPreview.
		/// </summary>
		private Texture2D roomPreviewTempTexture;
		private float camStartRotation;
		private Material previewMaterial;
		private float previewPanelHeightTShirt;
		/// <summary>
		/// Blocks brush and paint cycling, undo and tool toggling while the room preview is on
		/// screen.
		/// </summary>
		private bool previewingInRoom;
		/// <summary>
		/// Camera default distance for wall and floor designs; other areas use 0.75 in ResetCamera.
		/// </summary>
		[SerializeField]
		private float wallFloorCameraScale = 0.7f;

		/// <summary>
		/// GameManager play time when the pattern began; Save subtracts it and divides by 60 to
		/// store minutes spent.
		/// </summary>
		private float timeStarted;

		[SerializeField]
		private ItemList allPaints;
		/// <summary>
		/// Maps each paint's mainColor to its database object, so Save can tell which paints appear
		/// in the exported pixels.
		/// </summary>
		private Dictionary<Color, GameObject> paintColorLookup;
		/// <summary>
		/// Clothing thumbnail read back in ShowSaveUI; Save encodes it to PNG, so ShowSaveUI must
		/// run first for non-room areas.
		/// </summary>
		private Texture2D thumbnailTexture;

		[Header("Pattern Select")]
		[SerializeField]
		private List<GameObject> paintMeshes;

		[SerializeField]
		private Transform hatContainer;
		[SerializeField]
		private Transform upperContainer;
		[SerializeField]
		private Transform lowerContainer;
		[SerializeField]
		private Transform shoesContainer;
		[SerializeField]
		private GameObject templateButtonPrefab;
		[SerializeField]
		private GameObject waitingForItemOverlay;
		[SerializeField]
		private GameObject confirmDesignChangePrompt;


		/// <summary>
		/// Hides overlays that must not show before a session starts or an edit request is made.
		/// </summary>
		private void Awake()
		{
			noPaintsUI.SetActive(false);
			roomPreviewUI.SetActive(false);
			waitingForItemOverlay.SetActive(false);
		}

		/// <summary>
		/// Builds the colour-to-paint lookup from every paint in allPaints. Dictionary.Add throws
		/// if two paints share the same mainColor, so each paint colour must be unique. It then
		/// creates one template button per paint mesh under the container for its wearable
		/// location. Head and Upper both go to upperContainer, and any other location throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		private void Start()
		{
			// set up paint color lookup. look through ALL paints in the database
			paintColorLookup = new Dictionary<Color, GameObject>();
			foreach (GameObject paintObj in allPaints.items) {
				Pattern paint = paintObj.GetComponent<Pattern>();
				paintColorLookup.Add(paint.mainColor, paintObj);
			}

			// set up pattern selection menu
			foreach (GameObject patternMesh in paintMeshes) {
				PlayerWearableFromMesh patternWearable = patternMesh.GetComponent<PlayerWearableFromMesh>();
				Transform container;
				switch (patternWearable.location) {
					case PlayerWearable.Location.Head:  container = upperContainer;  break;
					case PlayerWearable.Location.Upper: container = upperContainer;  break;
					case PlayerWearable.Location.Lower: container = lowerContainer;  break;
					case PlayerWearable.Location.Shoes: container = shoesContainer;  break;
					case PlayerWearable.Location.Hat:   container = hatContainer;    break;
					default:                            throw new System.ArgumentOutOfRangeException();
				}
				UI_PainterTemplateButton button = Instantiate(templateButtonPrefab, container).GetComponent<UI_PainterTemplateButton>();
				button.painter = this;
				button.wearablePrefab = patternMesh;
				button.Init(patternWearable.gameObject, patternWearable.guid, null, null);
			}
		}

		/// <summary>
		/// Entry point for a painting session. The painter and avatar are fetched before the
		/// inventory check because QuitConfirm uses both. With a full inventory, the session ends
		/// at once with a message.
		/// </summary>
		public void InteractStart()
		{
			_eventSystem = FindObjectOfType<EventSystem>();

			painter = GetComponent<Painter>();
			painter.inUI = true;
			saving = false;
			avatar = GetComponent<InputReceiver>().avatar;
			painter._avatar = avatar;
			// check for space in inventory
			if (!avatar.inventory.HasSpace()) {
				avatar.hud.ShowMessage(Loc.Translate("maker_needs_space"));
				QuitConfirm();
				return;
			}

			Globals.gameCursor.SetLeftClickAction(leftMouseButtonOverride);

			// The root stays active while the item panel starts hidden; ShowList sets the paints
			// list as the one to appear first.
			gameObject.SetActive(true);
			panel.gameObject.SetActive(false);
			ShowList("paints");
			hasChosenPattern = false;

			// populate the palette UI with stuff
			brushRotationSlider.value = 0.5f;
			// Both sliders start at their midpoint for each session.
			brushScaleSlider.value = 0.5f;
			painter.StartPainting();
			saveUI.SetActive(false);
			quitConfirmationUI.SetActive(false);
			renameUI.SetActive(false);
			savingProgressUI.SetActive(false);
			noPaintsUI.SetActive(false);
			confirmDesignChangePrompt.SetActive(false);

			// contentManager is a field inherited from ItemSelectorBase.
			contentManager = FindObjectOfType<ContentManager>();

			// clear out recent items, set up
			foreach (UI_ItemBrushThumb thumb in recentBrushes) {
				thumb.Init(null, "", this, brushesSelector);
				thumb.gameObject.SetActive(false);
			}
			foreach (UI_ItemPaintSwatch swatch in recentPaints) {
				swatch.Init(null, "", this, paintSelector);
				swatch.gameObject.SetActive(false);
			}

			// The first brush, and the first owned paint if any, are applied with cycle false.
			// This sets the painter up without pushing them into the recent lists.
			brushesSelector.Show(gameObject, brushList);
			GameObject firstBrush = brushesSelector.GetSelectedButton().GetComponent<UI_Item>().GetObject();
			Selected(firstBrush, false);

			paintSelector.Show(gameObject, avatar.inventory.GetList(), Item.Type.Paint);
			// With no paint items, paintSelector has no selected button to read, so the paint is
			// left unset and CheckPaints reports it later.
			if (avatar.inventory.GetCountByType(Item.Type.Paint) > 0) {
				GameObject firstItem = paintSelector.GetSelectedButton().GetComponent<UI_Item>().GetObject();
				Selected(firstItem, false);
			}

			// Starts a blank pattern and the play-time clock before the player picks a template.
			NewPattern();

			SetPatternChoiceVisibility(true);

			// Panel and tool buttons stay non-interactable until ShowPanel or ToggleSelectTool
			// enables them.
			panelCanvasGroup.interactable = false;
			toolsGroup.interactable = false;

			// reset materials
			foreach (Renderer wallRenderer in wallRenderers) {
				// Renderer.materials returns an array, so slot 0 is replaced and the whole array
				// is assigned back to take effect.
				Material[] materials = wallRenderer.materials;
				materials[0] = defaultWallMaterial;
				wallRenderer.materials = materials;
			}
			foreach (Renderer floorRenderer in floorRenderers) {
				Material[] materials = floorRenderer.materials;
				materials[0] = defaultFloorMaterial;
				floorRenderer.materials = materials;
			}

			// reset stuff
			brushScaleUI.SetActive(false);
			brushRotationUI.SetActive(false);
			avatar.hud.SetActive(false, true);
			Globals.painting = true;
		}

		/// <summary>
		/// Returns false and shows the no-paints notice when the inventory holds zero paint items.
		/// It also blocks painter input and stops UI navigation so only the notice responds. The
		/// cursor stays hidden in gamepad mode.
		/// </summary>
		public bool CheckPaints()
		{
			if (avatar.inventory.GetCountByType(Item.Type.Paint) == 0) {
				Globals.gameCursor.visible = !Globals.gamePadMode;
				painter.inUI = true;
				noPaintsUI.SetActive(true);
				_eventSystem.sendNavigationEvents = false;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Closes the no-paints notice and gives input back to the painter. The cursor is shown in
		/// every input mode.
		/// </summary>
		public void HideNoPaintsUI()
		{
			Globals.gameCursor.visible = true;
			painter.inUI = false;
			noPaintsUI.SetActive(false);
			_eventSystem.sendNavigationEvents = true;
		}

		/// <summary>
		/// The new pattern is sized painter.resolution by painter.resolution. The mesh is cleared
		/// so nothing from a previous design remains.
		/// </summary>
		public void NewPattern()
		{
			pattern = new WUserPattern(painter.resolution, painter.resolution);
			timeStarted = FindObjectOfType<GameManager>().playTime;
			painter.ClearMesh();
		}

		/// <summary>
		/// Closes one layer per press, in a fixed priority. The order is design-change prompt,
		/// brush size, brush rotation, no-paints notice, pattern choice, quit prompt, item panel,
		/// tool menu, then room preview. With nothing open, it asks to quit only if there is
		/// something to undo; otherwise it quits at once. Moving a check changes which layer a
		/// press closes when several are open.
		/// </summary>
		public void Cancel()
		{
			if (confirmDesignChangePrompt.activeInHierarchy) {
				HideDesignChangeConfirmPanel();
				return;
			}
			if (brushScaleUI.activeInHierarchy) {
				SetBrushSizeUIVisible(false);
				painter.lockCursor = false;
				return;
			}
			if (brushRotationUI.activeInHierarchy) {
				SetBrushRotationUIVisible(false);
				painter.lockCursor = false;
				return;
			}
			if (noPaintsUI.activeInHierarchy) {
				HideNoPaintsUI();
				return;
			}
			if (patternChoicePanel.activeInHierarchy) {
				SetPatternChoiceVisibility(false);
				return;
			}
			if (quitConfirmationUI.activeInHierarchy) {
				SetQuitConfirmVisible(false);
				return;
			}
			if (panel.gameObject.activeInHierarchy) {
				HidePanel();
				return;
			}
			if (isSelectingTool) {
				ToggleSelectTool();
				return;
			}
			if (roomPreviewUI.activeInHierarchy) {
				CancelRoomPreview();
				return;
			}
			if (P3dStateManager.CanUndo) {
				SetQuitConfirmVisible(true);
			}
			else {
				QuitConfirm();
			}
		}

		/// <summary>
		/// Ends the session and hands control back to the avatar and HUD. It also restores the
		/// default left-click action.
		/// </summary>
		public void QuitConfirm()
		{
			Globals.painting = false;
			gameObject.SetActive(false);
			avatar.StopAllInteraction();
			painter.StopPainting();
			Globals.gameCursor.visible = false;
			avatar.hud.SetActive(true, true);
			Globals.gameCursor.ResetLeftClickAction();
		}

		public override void NewSelection(Object selection)
		{
		}

		/// <summary>
		/// Selector callback; the one-argument form always cycles the chosen item into the recent
		/// lists.
		/// </summary>
		public override void Selected(Object selection)
		{
			Selected(selection, true);
		}

		/// <summary>
		/// A Pattern component means a paint and a BrushGameObject means a brush. Anything else
		/// only closes the panel. The cast assumes selection is a GameObject; the panel is hidden
		/// in every branch.
		/// </summary>
		public override void Selected(Object selection, bool cycle = true)
		{
			GameObject gameObject = selection as GameObject;
			if (gameObject.GetComponent<Pattern>()) {
				SetPaint(gameObject);
				if (cycle) {
					ShiftRecentPaints();
				}
				HidePanel();
			}
			else if (gameObject.GetComponent<BrushGameObject>()) {
				SetBrush(gameObject);
				if (cycle) {
					ShiftRecentBrushes();
				}
				HidePanel();
			}
			else {
				HidePanel();
			}
		}

		/// <summary>
		/// Closes only the first brush popup found open, size before rotation, and unlocks the
		/// cursor.
		/// </summary>
		public void HidePopups()
		{
			if (brushScaleUI.activeInHierarchy) {
				SetBrushSizeUIVisible(false);
				painter.lockCursor = false;
				return;
			}
			if (brushRotationUI.activeInHierarchy) {
				SetBrushRotationUIVisible(false);
				painter.lockCursor = false;
			}
		}

		/// <summary>
		/// Called when the confirm button is pressed on a paint menu.
		/// </summary>
		public override void ConfirmPressed()
		{
			// Mirrors Cancel's priority, but confirms instead. On the pattern choice panel and the
			// item panel, it fakes a pointer click on the focused button's EventTrigger. That
			// button must carry an EventTrigger.
			if (confirmDesignChangePrompt.activeInHierarchy) {
				ConfirmDesignChange();
				return;
			}
			if (noPaintsUI.activeInHierarchy) {
				HideNoPaintsUI();
				return;
			}
			if (patternChoicePanel.activeInHierarchy) {
				_eventSystem.currentSelectedGameObject.GetComponent<EventTrigger>().OnPointerClick(default);
				return;
			}
			if (quitConfirmationUI.activeInHierarchy) {
				QuitConfirm();
				return;
			}
			if (panel.gameObject.activeInHierarchy) {
				_eventSystem.currentSelectedGameObject.GetComponent<EventTrigger>().OnPointerClick(default);
			}
			else if (isSelectingTool) {
				ToggleSelectTool();
				// The tool menu is closed first so selectedToolButton holds the focused button
				// before the click is sent to it.
				selectedToolButton.GetComponent<EventTrigger>().OnPointerClick(default);
			}
		}

		/// <summary>
		/// While a brush popup is open, the horizontal paint-cursor axis drives its slider and the
		/// popup copy. At full deflection, the value moves one unit per second; Slider clamps it to
		/// its own range.
		/// </summary>
		private void Update()
		{
			if (brushScaleUI.activeInHierarchy) {
				float movement = avatar.rewiredPlayer.GetAxis("paint cursor horizontal") * Time.deltaTime;
				float value = brushScaleSlider.value + movement;
				brushScaleSlider.value = value;
				brushScaleSliderPopup.value = value;
			}
			if (brushRotationUI.activeInHierarchy) {
				float movement = avatar.rewiredPlayer.GetAxis("paint cursor horizontal") * Time.deltaTime;
				float value = brushRotationSlider.value + movement;
				brushRotationSlider.value = value;
				brushRotationSliderPopup.value = value;
			}
		}

		/// <summary>
		/// Applies the brush to the painter and builds a thumbnail from the brush texture. Each
		/// pixel becomes white, with alpha taken from the source red channel. For example, a pixel
		/// with r 0.5 becomes (1,1,1,0.5), so the RawImage colour set in UpdateRecentBrushesColor
		/// tints only the brush shape. The brush texture must be readable for GetPixels.
		/// </summary>
		public void SetBrush(GameObject fromObject)
		{
			if (!fromObject) {
				return;
			}
			currentBrush = fromObject.GetComponent<BrushGameObject>();
			painter.SetBrush(currentBrush.brush);

			if (brushTex) {
				Destroy(brushTex);
			}
			brushTex = new Texture2D(currentBrush.brush.texture.width, currentBrush.brush.texture.height, TextureFormat.ARGB32, false);
			Color[] pix = currentBrush.brush.texture.GetPixels();
			Color[] pix2 = new Color[pix.Length];
			for (int i = 0 ; i < pix.Length ; i++) {
				pix2[i] = new Color(1, 1, 1, pix[i].r);
			}
			brushTex.SetPixels(pix2);
			brushTex.Apply();
			currentBrushThumb.texture = brushTex;
			// Focus is cleared and navigation stopped so the gamepad goes back to painting after a
			// pick.
			_eventSystem.SetSelectedGameObject(null);
			_eventSystem.sendNavigationEvents = false;
		}

		/// <summary>
		/// Null input, such as an empty recent slot, is ignored. Otherwise the paint goes to the
		/// painter and the painter's resulting colour tints every brush thumbnail.
		/// </summary>
		public void SetPaint(GameObject fromObject)
		{
			if (!fromObject) {
				return;
			}
			currentPaint = fromObject.GetComponent<Pattern>();
			painter.SetPattern(currentPaint);
			UpdateRecentBrushesColor(painter.paintColor);
			_eventSystem.sendNavigationEvents = false;
		}

		/// <summary>
		/// Pushes the current paint to the front of a three-slot recent list and moves the others
		/// back. Slot 2's old entry is overwritten, and a paint already in any slot leaves the
		/// order unchanged. Expects recentPaints to hold at least three swatches. Slot 1 is copied
		/// to slot 2 before slot 0 moves into slot 1, so nothing is lost.
		/// </summary>
		void ShiftRecentPaints()
		{
			// do nothing if this paint button is already in the list
			foreach (UI_ItemPaintSwatch swatch in recentPaints) {
				if (swatch.GetObject() == currentPaint.gameObject) {
					return;
				}
			}

			// else, plunk down the current paint and shift the &*)@# around
			// move back paint 1 to paint 2
			GameObject recentPaint1 = recentPaints[1].GetObject();
			if (recentPaint1) {
				recentPaints[2].SetObject(recentPaint1, recentPaint1.GetComponent<ItemBase>().guid);
				recentPaints[2].gameObject.SetActive(true);
				recentPaints[2].SetTexture(null);
			}
			// move back paint 0 to paint 1
			GameObject recentPaint0 = recentPaints[0].GetObject();
			if (recentPaint0) {
				recentPaints[1].SetObject(recentPaint0, recentPaint0.GetComponent<ItemBase>().guid);
				recentPaints[1].gameObject.SetActive(true);
				recentPaints[1].SetTexture(null);
			}
			// set up paint 0
			recentPaints[0].SetObject(currentPaint.gameObject, currentPaint.guid);
			recentPaints[0].gameObject.SetActive(true);
			recentPaints[0].SetTexture(null);
		}

		/// <summary>
		/// Same three-slot shift as ShiftRecentPaints, applied to brushes, with the same
		/// precondition of at least three thumbs.
		/// </summary>
		void ShiftRecentBrushes()
		{
			// do nothing if this brush button is already in the list
			foreach (UI_ItemBrushThumb thumb in recentBrushes) {
				if (thumb.GetObject() == currentBrush.gameObject) {
					return;
				}
			}

			// else, plunk down the current brush and shift the &*)@# around
			// move back brush 1 to brush 2
			GameObject recentPaintButton1 = recentBrushes[1].GetObject();
			if (recentPaintButton1) {
				recentBrushes[2].SetObject(recentPaintButton1, recentPaintButton1.GetComponent<ItemBase>().guid);
				recentBrushes[2].SetTexture(null);
				recentBrushes[2].gameObject.SetActive(true);
			}
			// move back brush 0 to brush 1
			GameObject recentPaintButton0 = recentBrushes[0].GetObject();
			if (recentPaintButton0) {
				recentBrushes[1].SetObject(recentPaintButton0, recentPaintButton0.GetComponent<ItemBase>().guid);
				recentBrushes[1].SetTexture(null);
				recentBrushes[1].gameObject.SetActive(true);
			}
			// set up brush 0
			recentBrushes[0].SetObject(currentBrush.gameObject, currentBrush.guid);
			recentBrushes[0].SetTexture(null);
			recentBrushes[0].gameObject.SetActive(true);
		}

		/// <summary>
		/// Advances to the next filled recent brush and closes both brush popups even during the
		/// room preview. With three slots and only slot 0 filled, the index goes 0 to 1, finds it
		/// empty and returns to 0. So the cycle never lands on a gap.
		/// </summary>
		public void CycleRecentBrush()
		{
			brushRotationUI.SetActive(false);
			brushScaleUI.SetActive(false);
			if (previewingInRoom) {
				return;
			}
			currentRecentBrush++;
			if (currentRecentBrush == recentBrushes.Length) {
				currentRecentBrush = 0;
			}
			if (recentBrushes[currentRecentBrush].GetObject() == null) {
				currentRecentBrush = 0;
			}
			SetBrush(recentBrushes[currentRecentBrush].GetObject());
		}

		/// <summary>
		/// Same cycling as CycleRecentBrush for paints; if slot 0 is also empty, SetPaint receives
		/// null and does nothing.
		/// </summary>
		public void CycleRecentPaint()
		{
			brushRotationUI.SetActive(false);
			brushScaleUI.SetActive(false);
			if (previewingInRoom) {
				return;
			}
			currentRecentPaint++;
			if (currentRecentPaint == recentPaints.Length) {
				currentRecentPaint = 0;
			}
			if (recentPaints[currentRecentPaint].GetObject() == null) {
				currentRecentPaint = 0;
			}
			SetPaint(recentPaints[currentRecentPaint].GetObject());
		}

		/// <summary>
		/// Includes hidden children so thumbs in inactive slots already carry the colour when they
		/// are shown.
		/// </summary>
		void UpdateRecentBrushesColor(Color color)
		{
			foreach (UI_ItemBrushThumb thumb in recentBrushes) {
				thumb.GetComponentInChildren<RawImage>(true).color = color;
			}
			currentBrushThumb.color = color;
		}

		/// <summary>
		/// Saves the current design over several frames, each yield spreading the work out. It
		/// encodes the canvas to PNG and fills in name, area, version and creator code. A pattern
		/// being edited keeps its guid; a clothing pattern records the clothing guid. It then works
		/// out which paints were used, saves the file and writes the clothing thumbnail. It reloads
		/// the pattern into the content lookup and updates stats and inventory.
		/// </summary>
		IEnumerator Save()
		{
			// wait frame
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			saving = true;
			yield return wait;
			// grab texture from canvas
			Texture2D exportTexture = painter.paintableTexture.GetReadableCopy(false);
			Color[] pixels = exportTexture.GetPixels();
			// set up pattern object
			pattern.customName = painter.creationName;
			pattern.data.bytes = exportTexture.EncodeToPNG();
			yield return wait;
			pattern.area = (int)area;
			pattern.data.version = saveVersion;
			// assign creator code number
			yield return StartCoroutine(Globals.lootLocker.AssignCreatorCode(pattern));
			if (painter.editingPattern) {
				pattern.data.guid = painter.editingPattern.GetComponent<Item>().guid;
			}
			if (area != PatternType.Floor && area != PatternType.Wall) {
				pattern.clothingGUID = painter.wearable.GetComponent<Item>().guid;
			}
			// Play time is in seconds, so 300 seconds between start and save stores 5 minutes.
			pattern.timeSpent = (FindObjectOfType<GameManager>().playTime - timeStarted) / 60f;

			// consume paints
			List<GameObject> paintsConsumed = new List<GameObject>();
			// Each pixel colour is compared as an RGBA vector against every paint colour, within a
			// distance under 0.05. For example, pixel (1,0,0,1) against paint (0.98,0.02,0,1)
			// gives about 0.028, so that paint is counted. Each paint is listed once, however many
			// pixels match.
			foreach (Color c in pixels) {
				foreach (KeyValuePair<Color, GameObject> pair in paintColorLookup) {
					if (Vector4.Distance(c, pair.Key) < 0.05f) {
						if (!paintsConsumed.Contains(pair.Value)) {
							paintsConsumed.Add(pair.Value);
						}
					}
				}
			}
			pattern.SetPaints(paintsConsumed);
			
			// save to disk
			string path = pattern.Save();
			yield return wait;

			// save thumbnail for clothing, pattern, etc
			if (area != PatternType.Wall && area != PatternType.Floor) {

				byte[] thumbnailBytes = thumbnailTexture.EncodeToPNG();
				yield return wait;

				// save to disk
				File.WriteAllBytes(path.Replace(ContentManager.manager.customPatternExtension, ContentManager.manager.customObjectThumbExtension), thumbnailBytes);
				yield return wait;
			}
			
			// load back into database
			ContentManager.manager.customContentLookup.LoadCustomPattern(path, true);

			HideSaveUI();
			painter.StopPainting();
			avatar.StopAllInteraction();

			// stats
			GameStats.IncrementStat("minutes_painting", Mathf.RoundToInt(painter.timeSpentPainting / 60f));
			GameStats.IncrementStat("paintings_made", 1);

			// decrease consumed paints from inventory
			foreach (GameObject p in paintsConsumed) {
				if (!painter.editingDesignPaints.Contains(p)) {
					avatar.inventory.DecreaseItem(p, 1);
				}
			}

			// add the finished pattern back into the user's inventory, but ONLY if they created it - nobody has time for duplicates
			if (!painter.editingPattern) {
				avatar.inventory.Add(pattern.guid, 1);
			}

			// clean up
			Destroy(exportTexture);
			saveRoutine = null;
			savingProgressUI.SetActive(false);
			gameObject.SetActive(false);
			avatar.hud.SetActive(true, true);
			Globals.gameCursor.visible = false;
		}

		/// <summary>
		/// Enter on the save screen either confirms the rename field, if it is open, or starts the
		/// save.
		/// </summary>
		public void SaveScreenConfirm()
		{
			if (saving) {
				return;
			}
			if (renameUI.activeInHierarchy) {
				HideSaveRenamePanel(true);
				return;
			}
			if (saveRoutine == null) {
				savingProgressUI.SetActive(true);
				saveRoutine = StartCoroutine(Save());
			}
		}

		/// <summary>
		/// Closes the rename field if open, otherwise leaves the save screen; both are ignored
		/// during a save.
		/// </summary>
		public void SaveScreenCancel()
		{
			if (saving) {
				return;
			}
			if (renameUI.activeInHierarchy) {
				HideSaveRenamePanel(false);
				return;
			}
			HideSaveUI();
		}

		/// <summary>
		/// Only Floor and Wall set a default creation name; other values keep the current name. The
		/// camera is then reset for the new area.
		/// </summary>
		public void SetArea(PatternType area)
		{
			this.area = area;
			switch (this.area) {
				case PatternType.Floor:
					painter.creationName = Loc.Translate("custom_floor");
					break;
				case PatternType.Wall:
					painter.creationName = Loc.Translate("custom_wall");
					break;
			}
			ResetCamera();
		}

		public void SetAreaAsClothing()
		{
			area = PatternType.Custom;
			painter.creationName = Loc.Translate("pattern_custom_clothing");
			ResetCamera();
		}

		/// <summary>
		/// Wall and floor designs get a locked camera at wallFloorCameraScale and the room preview
		/// button. Other areas get a free camera at distance 0.75. Both paths reset the camera and
		/// focus it.
		/// </summary>
		void ResetCamera()
		{
			if (area == PatternType.Wall || area == PatternType.Floor) {
				roomPreviewButton.SetActive(true);
				painter.cameraController.cameraLocked = true;
				painter.cameraController.camDefaultDistance = wallFloorCameraScale;
				painter.cameraController.ResetCamera();
				painter.cameraController.Focus();
			}
			else {
				roomPreviewButton.SetActive(false);
				painter.cameraController.cameraLocked = false;
				painter.cameraController.camDefaultDistance = 0.75f;
				painter.cameraController.ResetCamera();
				painter.cameraController.Focus();
			}
		}

		/// <summary>
		/// Showing the panel switches input to menus, shows the cursor and focuses the start
		/// button. Hiding it restores painting input and quits the session unless hasChosenPattern
		/// is set. So a pattern must be chosen before this is called with false.
		/// </summary>
		public void SetPatternChoiceVisibility(bool visible)
		{
			painter.inUI = visible;
			isSelectingTool = false;

			patternChoicePanel.SetActive(visible);
			if (visible) {
				avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
				avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Menu");
				Globals.gameCursor.ResetLeftClickAction();
				Globals.gameCursor.visible = true;
				_eventSystem.SetSelectedGameObject(selectionStartButton);
				_eventSystem.sendNavigationEvents = true;
				patternChoicePanel.GetComponent<AppearAnimation>().Show();
			}
			else {
				avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
				avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, GetComponent<InputReceiver>().rewiredMapCategory);
				Globals.gameCursor.SetLeftClickAction(leftMouseButtonOverride);
				_eventSystem.sendNavigationEvents = false;
				_eventSystem.SetSelectedGameObject(null);
				// painting wasn't chosen, exit if not in edit mode
				if (!hasChosenPattern) {
					QuitConfirm();
				}
			}
		}

		/// <summary>
		/// Shows or hides the quit prompt with the usual input switch. While it is shown, the
		/// cursor is hidden in gamepad mode and navigation stays off.
		/// </summary>
		public void SetQuitConfirmVisible(bool visible)
		{
			painter.inUI = visible;
			isSelectingTool = false;

			quitConfirmationUI.SetActive(visible);
			if (visible) {
				avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
				avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Menu");
				Globals.gameCursor.ResetLeftClickAction();
				_eventSystem.SetSelectedGameObject(null);
				_eventSystem.sendNavigationEvents = false;
				if (Globals.gamePadMode) {
					Globals.gameCursor.visible = false;
				}
				else {
					Globals.gameCursor.visible = true;
				}
			}
			else {
				avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
				avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, GetComponent<InputReceiver>().rewiredMapCategory);
				Globals.gameCursor.SetLeftClickAction(leftMouseButtonOverride);
				_eventSystem.sendNavigationEvents = false;
				Globals.gameCursor.visible = true;
			}
		}

		/// <summary>
		/// For clothing areas, it turns on the thumbnail camera and renders it once into its target
		/// RenderTexture. It copies the pixels into thumbnailTexture for Save, then turns the
		/// camera off. RenderTexture.active is set before ReadPixels and cleared after, because
		/// ReadPixels reads from the active target. Wall and floor designs preview a readable copy
		/// of the canvas instead.
		/// </summary>
		public void ShowSaveUI()
		{
			Globals.gameCursor.ResetLeftClickAction();
			if (Globals.gamePadMode) {
				Globals.gameCursor.visible = false;
			}
			brushRotationUI.SetActive(false);
			brushScaleUI.SetActive(false);
			painter.inUI = true;
			if (area != PatternType.Wall && area != PatternType.Floor) {
				thumbnailCamera.gameObject.SetActive(true);
				RenderTexture outputTexture = thumbnailCamera.targetTexture;
				thumbnailTexture = new Texture2D(outputTexture.width, outputTexture.height, TextureFormat.ARGB32, false);
				RenderTexture.active = outputTexture;
				thumbnailCamera.Render();
				thumbnailTexture.ReadPixels(new Rect(0, 0, outputTexture.width, outputTexture.height), 0, 0);
				thumbnailTexture.Apply();
				RenderTexture.active = null;
				savePreview.texture = thumbnailCamera.targetTexture;
				thumbnailCamera.gameObject.SetActive(false);
			}
			else {
				savePreview.texture = painter.paintableTexture.GetReadableCopy(false);
			}

			// creatorName
			creatorNameText.text = Globals.username;

			// pattern name
			patternNameText.text = painter.creationName;

			saveUI.SetActive(true);
			avatar.SetInteractObject(saveUI);
			avatar.StartInteraction();
		}

		/// <summary>
		/// Restores painting input and ends the avatar's interaction with the save screen.
		/// </summary>
		public void HideSaveUI()
		{
			avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
			avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, GetComponent<InputReceiver>().rewiredMapCategory);
			Globals.gameCursor.SetLeftClickAction(leftMouseButtonOverride);
			painter.inUI = false;
			saveUI.SetActive(false);
			avatar.StopInteraction(saveUI, true);
			Globals.gameCursor.SetLeftClickAction(leftMouseButtonOverride);
		}

		public void ShowSaveRenamePanel()
		{
			if (saving) {
				return;
			}
			renameUI.SetActive(true);
			renameInputPrompt.Text = painter.creationName;
			Globals.gameCursor.visible = true;
		}

		/// <summary>
		/// A save request is refused while the prompt is not validated or its text is empty, and
		/// the field stays open. A cancel reverts the shown name to painter.creationName.
		/// </summary>
		public void HideSaveRenamePanel(bool save)
		{
			if (save && !renameInputPrompt.validated) {
				return;
			}
			if (save && string.IsNullOrEmpty(renameInputPrompt.Text)) {
				return;
			}
			if (save) {
				painter.creationName = renameInputPrompt.Text;
			}
			patternNameText.text = painter.creationName;

			renameUI.SetActive(false);
			if (Globals.gamePadMode) {
				Globals.gameCursor.visible = false;
			}
		}

		/// <summary>
		/// Copies the canvas and puts it on slot 0 of every wall or floor renderer through a new
		/// material. _MainTex_ST holds tiling in xy. A negative x scale mirrors the texture, and
		/// floors also get a negative y. Any area other than Wall is treated as floor. The camera
		/// move runs as a coroutine while the UI switches at once.
		/// </summary>
		public void PreviewInRoom()
		{
			if (isSelectingTool) {
				ToggleSelectTool();
			}
			roomPreviewTempTexture = painter.paintableTexture.GetReadableCopy(false);
			if (area == PatternType.Wall) {
				previewMaterial = new Material(Shader.Find("Taldelin/ProjectionWalls"));
				previewMaterial.name = "Preview Material";
				previewMaterial.SetTexture("_MainTex", roomPreviewTempTexture);
				previewMaterial.SetColor("_Color", Color.white);
				previewMaterial.SetVector("_MainTex_ST", new Vector4(-0.4f, 0.4f, 0, 0));
				foreach (Renderer wallRenderer in wallRenderers) {
					Material[] materials = wallRenderer.materials;
					materials[0] = previewMaterial;
					wallRenderer.materials = materials;
				}
			}
			else {
				previewMaterial = new Material(Shader.Find("Taldelin/ProjectionFloors"));
				previewMaterial.name = "Preview Material";
				previewMaterial.SetTexture("_MainTex", roomPreviewTempTexture);
				previewMaterial.SetColor("_Color", Color.white);
				previewMaterial.SetVector("_MainTex_ST", new Vector4(-0.4f, -0.4f, 0, 0));
				foreach (Renderer floorRenderer in floorRenderers) {
					Material[] materials = floorRenderer.materials;
					materials[0] = previewMaterial;
					floorRenderer.materials = materials;
				}
			}
			avatar.hud.SetActive(false, true);
			StartCoroutine(MoveToHouseScene());
			Globals.gameCursor.visible = true;
			_eventSystem.sendNavigationEvents = true;
			painter.inUI = true;
			previewingInRoom = true;
		}

		/// <summary>
		/// Moves the game camera to cameraLocator and waits out its transition. It then records the
		/// camera rotation, turns it by 15, and after 0.15 seconds hides the painter canvas and
		/// shows the preview UI.
		/// </summary>
		IEnumerator MoveToHouseScene()
		{
			GameCameraFollow cam = FindObjectOfType<GameCameraFollow>();
			cam.SetMoveActive(false);
			cam.FocusOn(cameraLocator.position, 8f, 0.1f);
			while (cam.transitioning) {
				yield return new WaitForEndOfFrame();
			}
			camStartRotation = cam.GetRotation();
			cam.Rotate(15, 0.1f);
			yield return new WaitForSeconds(0.15f);
			canvas.SetActive(false);
			roomPreviewUI.SetActive(true);
		}

		/// <summary>
		/// Undoes PreviewInRoom: shows the canvas, returns the camera and restores the default
		/// materials. It then destroys the temporary texture and material. Area is tested the same
		/// way as in PreviewInRoom, so the renderers changed there are the ones restored here.
		/// </summary>
		public void CancelRoomPreview()
		{
			roomPreviewUI.SetActive(false);
			canvas.SetActive(true);
			FindObjectOfType<GameCameraBase>().ReturnCamera(2f);
			_eventSystem.sendNavigationEvents = false;
			if (area == PatternType.Wall) {
				foreach (Renderer wallRenderer in wallRenderers) {
					Material[] materials = wallRenderer.materials;
					materials[0] = defaultWallMaterial;
					wallRenderer.materials = materials;
				}
			}
			else {
				foreach (Renderer floorRenderer in floorRenderers) {
					Material[] materials = floorRenderer.materials;
					materials[0] = defaultFloorMaterial;
					floorRenderer.materials = materials;
				}
			}
			Destroy(roomPreviewTempTexture);
			Destroy(previewMaterial);
			painter.inUI = false;
			previewingInRoom = false;
		}

		/// <summary>
		/// Opens or closes the tool button menu and does nothing during the room preview. Opening
		/// closes the item panel and focuses the remembered or default tool button. Closing saves
		/// the focused button, hides its tooltip and gives input back to the painter.
		/// </summary>
		public void ToggleSelectTool()
		{
			if (previewingInRoom) {
				return;
			}
			isSelectingTool = !isSelectingTool;
			if (isSelectingTool) {
				HidePanel();
				toolsGroup.interactable = true;
				if (!selectedToolButton) {
					selectedToolButton = defaultSelectedToolButton;
				}
				avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
				avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Menu");
				Globals.gameCursor.ResetLeftClickAction();
				_eventSystem.SetSelectedGameObject(selectedToolButton);
				_eventSystem.sendNavigationEvents = true;
				painter.inUI = true;
			}
			else {
				avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
				avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, GetComponent<InputReceiver>().rewiredMapCategory);
				Globals.gameCursor.SetLeftClickAction(leftMouseButtonOverride);
				selectedToolButton = _eventSystem.currentSelectedGameObject;
				Globals.HideTooltip(selectedToolButton);
				_eventSystem.sendNavigationEvents = false;
				painter.inUI = false;
				_eventSystem.SetSelectedGameObject(null);
				toolsGroup.interactable = false;
			}
		}

		/// <summary>
		/// Ignored while the pattern choice panel is up, so the tool menu cannot open over it.
		/// </summary>
		public void UtilitiesButtonPressed()
		{
			if (patternChoicePanel.activeInHierarchy) {
				return;
			}
			ToggleSelectTool();
		}

		/// <summary>
		/// Closes the brush popups even during the room preview, but only undoes when no preview is
		/// showing.
		/// </summary>
		public void Undo()
		{
			brushRotationUI.SetActive(false);
			brushScaleUI.SetActive(false);
			if (previewingInRoom) {
				return;
			}
			painter.Undo();
		}

		/// <summary>
		/// Hides the objects that must not show under the panel and switches input to menus. It
		/// starts the panel fully transparent so PanelAppearAnimation fades it in.
		/// </summary>
		public void ShowPanel()
		{
			foreach (GameObject g in hideOnPanelVisible) {
				g.SetActive(false);
			}
			avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
			avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Menu");
			Globals.gameCursor.ResetLeftClickAction();
			panelCanvasGroup.interactable = true;
			_eventSystem.sendNavigationEvents = true;
			panelCanvasGroup.alpha = 0f;
			painter.inUI = true;
			panel.gameObject.SetActive(true);
			StartCoroutine(PanelAppearAnimation());
			brushRotationUI.SetActive(false);
			brushScaleUI.SetActive(false);
		}

		/// <summary>
		/// Returns early when the panel is already hidden, so Selected can call it freely without
		/// switching input maps.
		/// </summary>
		public void HidePanel()
		{
			if (!panel.gameObject.activeInHierarchy) {
				return;
			}
			avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
			avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, GetComponent<InputReceiver>().rewiredMapCategory);
			Globals.gameCursor.SetLeftClickAction(leftMouseButtonOverride);
			panelCanvasGroup.interactable = false;
			_eventSystem.sendNavigationEvents = false;
			_eventSystem.SetSelectedGameObject(null);
			foreach (GameObject g in hideOnPanelVisible) {
				g.SetActive(true);
			}
			panel.gameObject.SetActive(false);
			painter.inUI = false;
		}

		/// <summary>
		/// Fades alpha linearly and scales the panel by panelAppearCurve over 0.2 seconds. It then
		/// snaps both to their final values, because the last frame can stop short of t equal to
		/// duration. Only after the animation is the first item in the visible list selected.
		/// </summary>
		IEnumerator PanelAppearAnimation()
		{
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			float duration = 0.2f;
			float t = 0f;
			while (t < duration) {
				panelCanvasGroup.alpha = t / duration;
				panel.localScale = Vector3.one * panelAppearCurve.Evaluate(t / duration);
				t += Time.deltaTime;
				yield return wait;
			}
			panelCanvasGroup.alpha = 1f;
			panel.localScale = Vector3.one;
			// select first item
			if (paintSelector.gameObject.activeInHierarchy) {
				paintSelector.SelectFirstItem();
			}
			else {
				brushesSelector.SelectFirstItem();
			}
		}

		/// <summary>
		/// Any value other than "paints" shows the brushes list. Each call switches the panel
		/// colours, highlights and selected first item.
		/// </summary>
		public void ShowList(string list)
		{
			if (list == "paints") {
				panelColor.color = paintsPanelColor;
				panelGradientColor.color = paintsPanelGradientColor;
				brushesSelector.gameObject.SetActive(false);
				paintSelector.gameObject.SetActive(true);
				paintSelector.SelectFirstItem();
				brushesButtonHighlight.SetActive(false);
				paintsButtonHighlight.SetActive(true);
			}
			else {
				panelColor.color = brushesPanelColor;
				panelGradientColor.color = brushesPanelGradientColor;
				brushesSelector.gameObject.SetActive(true);
				paintSelector.gameObject.SetActive(false);
				brushesSelector.SelectFirstItem();
				brushesButtonHighlight.SetActive(true);
				paintsButtonHighlight.SetActive(false);
			}
		}

		/// <summary>
		/// Opens the panel if hidden; if already open, swaps between the paints and brushes lists.
		/// </summary>
		public void ShowToolsPressed()
		{
			if (panel.gameObject.activeInHierarchy) {
				if (paintSelector.gameObject.activeInHierarchy) {
					ShowList("brushes");
				}
				else {
					ShowList("paints");
				}
			}
			else {
				ShowPanel();
			}
		}

		/// <summary>
		/// The cursor lock follows the popup's state after the toggle, so it locks when the popup
		/// opens.
		/// </summary>
		public void ToggleBrushSizeUI()
		{
			SetBrushSizeUIVisible(!brushScaleUI.activeInHierarchy);
			painter.lockCursor = brushScaleUI.activeInHierarchy;
		}

		/// <summary>
		/// The size and rotation popups are mutually exclusive, so showing one hides the other
		/// first. The camera lock is only changed for clothing, because wall and floor cameras stay
		/// locked from ResetCamera.
		/// </summary>
		public void SetBrushSizeUIVisible(bool visible)
		{
			if (visible) {
				SetBrushRotationUIVisible(false);
			}
			brushScaleUI.SetActive(visible);
			painter.inUI = visible;
			if (area != PatternType.Wall && area != PatternType.Floor) {
				painter.cameraController.cameraLocked = visible;
			}
			painter.SetChangingBrushProperties(visible);
		}

		public void ToggleBrushRotationUI()
		{
			SetBrushRotationUIVisible(!brushRotationUI.activeInHierarchy);
			painter.lockCursor = brushRotationUI.activeInHierarchy;
		}

		/// <summary>
		/// Mirror of SetBrushSizeUIVisible for the rotation popup.
		/// </summary>
		public void SetBrushRotationUIVisible(bool visible)
		{
			if (visible) {
				SetBrushSizeUIVisible(false);
			}
			brushRotationUI.SetActive(visible);
			painter.inUI = visible;
			if (area != PatternType.Wall && area != PatternType.Floor) {
				painter.cameraController.cameraLocked = visible;
			}
			painter.SetChangingBrushProperties(visible);
		}

		public void SetAsNewPattern()
		{
			pattern.data.isOriginal = true;
		}

		public void EditExisting()
		{
			StartCoroutine(WaitForEditChoice());
		}

		/// <summary>
		/// Asks the avatar for one Pattern or Clothing item. If nothing is received, it returns to
		/// the pattern choice panel. A design whose version is NotSet is refused with a message.
		/// Otherwise the design is loaded and its downloaded flag and creator history carry over,
		/// with the current user added. Closing the choice panel quits unless hasChosenPattern is
		/// true by then.
		/// </summary>
		IEnumerator WaitForEditChoice()
		{
			waitingForItemOverlay.SetActive(true);
			List<ObjectAmount> received = new List<ObjectAmount>();
			List<Item.Type> types = new List<Item.Type>();
			types.Add(Item.Type.Pattern);
			types.Add(Item.Type.Clothing);
			yield return StartCoroutine(avatar.RequestItem(new TypeListInt(1, types), received, false, true));
			if (!Globals.gamePadMode) {
				Globals.gameCursor.visible = true;
			}
			waitingForItemOverlay.SetActive(false);
			if (received.Count == 0) {
				_eventSystem.SetSelectedGameObject(selectionStartButton);
				Globals.gameCursor.visible = true;
				SetPatternChoiceVisibility(true);
				yield break;
			}
			WUserPattern originalPattern = ContentManager.manager.customContentLookup.FindPattern(received[0].item.GetComponent<Item>().guid);
			if (originalPattern.data.version == WUserCreation.Version.NotSet) {
				avatar.hud.ShowMessage(Loc.Translate("painter_old_design"));
				SetPatternChoiceVisibility(true);
				yield break;
			}
			// set up pattern creation state
			painter.LoadDesign(received[0].item);
			pattern.data.downloadedItem = originalPattern.data.downloadedItem;
			// write over creator history with the original one, and add this creator to the end
			pattern.data.creatorHistory = originalPattern.data.creatorHistory;
			pattern.data.AddNewCreator(Globals.username);
			// hide panel
			SetPatternChoiceVisibility(false);
		}

		/// <summary>
		/// Adds the edited design's paints to the paint selector and selects the first. Expects a
		/// non-empty list, since paints[0] is read.
		/// </summary>
		public void AddEditingPaints(List<GameObject> paints)
		{
			foreach (GameObject p in paints) {
				paintSelector.AddItem(p);
			}
			Selected(paints[0]);
		}

		/// <summary>
		/// Shows the design-change prompt over painting, switches to menu input, and hides the
		/// cursor in gamepad mode.
		/// </summary>
		public void ShowDesignChangeConfirm()
		{
			if (Globals.gamePadMode) {
				Globals.gameCursor.visible = false;
			}
			confirmDesignChangePrompt.SetActive(true);
			confirmDesignChangePrompt.GetComponent<AppearAnimation>().Show();
			painter.inUI = true;
			avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
			avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Menu");
			Globals.gameCursor.ResetLeftClickAction();
		}

		public void HideDesignChangeConfirmPanel()
		{
			Globals.gameCursor.visible = true;
			confirmDesignChangePrompt.SetActive(false);
			painter.inUI = false;
			avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
			avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, GetComponent<InputReceiver>().rewiredMapCategory);
			Globals.gameCursor.SetLeftClickAction(leftMouseButtonOverride);
		}

		/// <summary>
		/// Reopens the pattern choice panel; the current pattern is not reset here.
		/// </summary>
		public void ConfirmDesignChange()
		{
			confirmDesignChangePrompt.SetActive(false);
			SetPatternChoiceVisibility(true);
		}
	}
}
