/*
 * Runs a painting session on a 3D mesh using PaintIn3D. StartPainting points the creator camera at
 * a render texture shown in a RawImage, swaps the ambient light and skybox, and resets the cursor
 * and brush; StopPainting restores the lighting and skybox and clears all undo states. SetMesh,
 * also called by LoadDesign, instantiates the target mesh under meshAttachTransform and adds a
 * collider on the MakerUI layer and a paintable texture. Each frame LateUpdate moves a virtual
 * cursor from input axes. Update then raycasts from that cursor onto the mesh to preview the
 * decal, stamps a point on press and draws lines between hits while the button is held. Fills and
 * strokes store the texture state first, so Undo can return to it.
 */
using System.Collections;
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Maker;
using Dallalor.Player;
using Dallalor.UICore;
using PaintIn3D;
using Rewired.Components;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Dallalor.Painting
{
	public class Painter : MonoBehaviour
	{
		/// <summary>
		/// Applies only to the joystick cursor axes, on top of Globals.joystickCursorSpeed.
		/// </summary>
		public float joystickCursorSpeedMultiplier = 1.4f;
		[HideInInspector]
		public Dallalor.Player.Avatar _avatar;

		/// <summary>
		/// Set in StartPainting just before it activates this object, so LateUpdate has it once a
		/// session starts that way.
		/// </summary>
		private PlayerMouse _playerMouse;

		[HideInInspector]
		public PainterTool tool;

		[SerializeField]
		private Brush defaultBrush;

		[HideInInspector]
		public Pattern pattern;

		[HideInInspector]
		public Brush brush;

		public Color paintColor;

		/// <summary>
		/// Screen-space cursor in pixels; it is clamped to the screen in LateUpdate and copied to
		/// _playerMouse.
		/// </summary>
		private Vector2 cursorPos;

		[SerializeField]
		private GameObject uiObject;

		[HideInInspector]
		public bool lockCursor;

		private bool painting;

		[SerializeField]
		private float brushMaxSize;

		[SerializeField]
		private float brushMinSize;

		[SerializeField]
		private UI_ItemSelector brushesArea;

		/// <summary>
		/// While true, Update calls PreviewBrushChange every frame; it is toggled through
		/// SetChangingBrushProperties.
		/// </summary>
		public bool changingBrushProperties;

		/// <summary>
		/// Last world hit of the current stroke; each held frame draws a segment from it to the new
		/// hit, so a stroke is a chain of segments.
		/// </summary>
		private Vector3 previousPointPos;

		/// <summary>
		/// Side length in pixels of the square paintable texture that SetMesh creates; the default
		/// gives 480 x 480.
		/// </summary>
		public int resolution = 480;

		/// <summary>
		/// While true, Update paints nothing and the paint buttons only hide the tool's popups.
		/// </summary>
		public bool inUI;

		public string creationName;

		/// <summary>
		/// Seconds counted only on held-stroke frames; the press frame and preview-only frames are
		/// not counted.
		/// </summary>
		[HideInInspector]
		public float timeSpentPainting;

		[ColorUsage(false, true)]
		[SerializeField]
		private Color paintingEnvironmentColor;

		[SerializeField]
		private Material paintingSkyboxOverride;

		/// <summary>
		/// Captured in Awake, before any session overrides it, so StopPainting can put it back.
		/// </summary>
		private Material prePaintSkyBox;

		public CreatorCameraController cameraController;

		[HideInInspector]
		public Camera renderCamera;

		[SerializeField]
		private RawImage uiRenderImage;

		/// <summary>
		/// Created once at screen size and then reused, so a later change of screen size does not
		/// resize it.
		/// </summary>
		[HideInInspector]
		public RenderTexture cameraTarget;

		[SerializeField]
		private P3dPaintDecal decalPainter;

		[SerializeField]
		private P3dPaintFill fillPainter;

		public P3dPaintableTexture paintableTexture;

		[SerializeField]
		private Transform meshAttachTransform;

		public GameObject paintingMesh;

		[Header("Meshes")]
		[SerializeField]
		private GameObject floorWallsMesh;

		[HideInInspector]
		public PlayerWearableFromMesh wearable;

		[HideInInspector]
		public GameObject editingPattern;

		/// <summary>
		/// Prefabs looked up by name from a loaded design's paint list; StartPainting clears them.
		/// </summary>
		[HideInInspector]
		public List<GameObject> editingDesignPaints = new List<GameObject>();

		/// <summary>
		/// The object deactivates itself here and stays inactive until StartPainting turns it back
		/// on.
		/// </summary>
		private void Awake()
		{
			base.gameObject.SetActive(value: false);
			tool = GetComponent<PainterTool>();
			prePaintSkyBox = RenderSettings.skybox;
		}

		public void StartPainting()
		{
			if (!cameraTarget)
			{
				cameraTarget = new RenderTexture(Screen.width, Screen.height, 32, RenderTextureFormat.ARGB32);
			}
			renderCamera = cameraController.cam.GetComponent<Camera>();
			renderCamera.targetTexture = cameraTarget;
			uiRenderImage.texture = cameraTarget;
			cameraController.rewiredPlayer = _avatar.rewiredPlayer;
			_playerMouse = Object.FindObjectOfType<PlayerMouse>();
			base.gameObject.SetActive(value: true);
			uiObject.SetActive(value: true);
			// The cursor starts at the screen centre using integer division; for example, 1920 x
			// 1080 gives (960, 540).
			cursorPos = new Vector2(Screen.width / 2, Screen.height / 2);
			_playerMouse.screenPosition = cursorPos;
			SetBrush(defaultBrush);
			timeSpentPainting = 0f;
			// Ambient light becomes a flat colour and the skybox is replaced; StopPainting
			// switches back to skybox ambient and the cached skybox.
			RenderSettings.ambientMode = AmbientMode.Flat;
			RenderSettings.ambientLight = paintingEnvironmentColor;
			RenderSettings.skybox = paintingSkyboxOverride;
			editingDesignPaints.Clear();
			editingPattern = null;
			lockCursor = false;
			Globals.gameCursor.visible = true;
		}

		public void StopPainting()
		{
			painting = false;
			RenderSettings.ambientMode = AmbientMode.Skybox;
			RenderSettings.ambientLight = Color.black;
			RenderSettings.skybox = prePaintSkyBox;
			// Drops every stored undo state, so nothing can be undone after a session ends; unused
			// assets are then unloaded and a collection is forced.
			P3dStateManager.ClearAllStates();
			Resources.UnloadUnusedAssets();
			System.GC.Collect();
			Globals.gameCursor.ResetLeftClickAction();
			uiObject.SetActive(value: false);
		}

		public void SetBrush(Brush newBrush)
		{
			// A null brush is ignored and the current brush stays.
			if (!(newBrush == null))
			{
				brush = newBrush;
				decalPainter.Shape = brush.texture;
				// Red-only brushes use the red channel as the shape and clear the decal texture;
				// other brushes take their shape from alpha and also use the texture itself.
				if (newBrush.redChannelOnly)
				{
					decalPainter.Texture = null;
					decalPainter.ShapeChannel = P3dChannel.R;
				}
				else
				{
					decalPainter.ShapeChannel = P3dChannel.A;
					decalPainter.Texture = newBrush.texture;
				}
			}
		}

		public void SetPattern(Pattern pattern)
		{
			this.pattern = pattern;
			paintColor = pattern.mainColor;
			decalPainter.Color = paintColor;
			// Brush button icons are recoloured over several frames rather than in one.
			StartCoroutine(ChangeBrushColors());
		}

		private IEnumerator ChangeBrushColors()
		{
			foreach (UI_Item allButton in brushesArea.allButtons)
			{
				if (!(allButton == null))
				{
					allButton.iconImage.color = paintColor;
					// The yield follows only non-null buttons, so null entries don't cost a frame.
					yield return null;
				}
			}
		}

		/// <summary>
		/// Per frame: the brush-property preview runs first, then either UI mode, where the paint
		/// buttons only close popups, or canvas mode, where the decal is previewed and a stroke is
		/// started, continued or ended.
		/// </summary>
		private void Update()
		{
			if (changingBrushProperties)
			{
				PreviewBrushChange();
			}
			if (inUI)
			{
				if (_avatar.rewiredPlayer.GetButtonDown("paint brush down"))
				{
					tool.HidePopups();
				}
				if (_avatar.rewiredPlayer.GetButtonDown("paint camera toggle"))
				{
					tool.HidePopups();
				}
			}
			else if (!OnMesh())
			{
				// Leaving the mesh ends the stroke; returning while still holding the button does
				// not resume it, since painting only turns on with a fresh press.
				painting = false;
			}
			else
			{
				StampCanvas(startingPoint: true, preview: true);
				if (_avatar.rewiredPlayer.GetButtonDown("paint brush down"))
				{
					// The state is stored before the first stamp, so Undo returns to how the
					// texture looked before this stroke.
					AddUndoStep();
					StampCanvas(startingPoint: true, preview: false);
					painting = true;
					// The press frame stamps only the start point; line segments begin on the next
					// frame.
					return;
				}
				else if (_avatar.rewiredPlayer.GetButtonUp("paint brush down"))
				{
					painting = false;
				}
				// Each held frame draws one segment from previousPointPos to the current hit.
				if (painting)
				{
					StampCanvas(startingPoint: false, preview: false);
					timeSpentPainting += Time.deltaTime;
				}
			}
		}

		private void LateUpdate()
		{
			if (_avatar && !lockCursor)
			{
				// Three input pairs are summed: paint and menu axes are scaled by
				// Globals.mouseSpeed, and joystick axes by joystickCursorSpeed times the
				// multiplier, so an axis value of 1 with a speed of 10 moves 14 pixels.
				cursorPos += new Vector2(_avatar.rewiredPlayer.GetAxis("paint cursor horizontal"), _avatar.rewiredPlayer.GetAxis("paint cursor vertical")) * Globals.mouseSpeed;
				cursorPos += new Vector2(_avatar.rewiredPlayer.GetAxis("menu cursor horizontal"), _avatar.rewiredPlayer.GetAxis("menu cursor vertical")) * Globals.mouseSpeed;
				cursorPos += new Vector2(_avatar.rewiredPlayer.GetAxis("paint cursor horizontal joystick"), _avatar.rewiredPlayer.GetAxis("paint cursor vertical joystick")) * Globals.joystickCursorSpeed * joystickCursorSpeedMultiplier;
			}
			// Clamping runs even while the cursor is locked; for example, x = -5 becomes 0.
			cursorPos.x = Mathf.Clamp(cursorPos.x, 0f, Screen.width);
			cursorPos.y = Mathf.Clamp(cursorPos.y, 0f, Screen.height);
			_playerMouse.screenPosition = cursorPos;
		}

		private void StampCanvas(bool startingPoint, bool preview)
		{
			// The ray starts at the cursor's world point with z 0 and runs along the camera's
			// forward axis; only MakerUI colliders within 4 units count.
			Ray ray = new Ray(renderCamera.ScreenToWorldPoint(cursorPos), renderCamera.transform.forward);
			RaycastHit hitInfo = default(RaycastHit);
			if (Physics.Raycast(ray, out hitInfo, 4f, Globals.GetLayerMaskInt("MakerUI")))
			{
				int predict = 0;
				float scale = 1f;
				int depthOffset = 0;
				Quaternion rotation = Quaternion.LookRotation(renderCamera.transform.forward);
				// Preview stamps leave previousPointPos unchanged; a starting point records it,
				// and later points draw from it and move it forward.
				if (preview)
				{
					decalPainter.HandleHitPoint(preview, predict, scale, depthOffset, hitInfo.point, rotation);
				}
				else if (startingPoint)
				{
					previousPointPos = hitInfo.point;
					decalPainter.HandleHitPoint(preview, predict, scale, depthOffset, hitInfo.point, rotation);
				}
				else
				{
					decalPainter.HandleHitLine(preview, predict, scale, depthOffset, previousPointPos, hitInfo.point, rotation);
					previousPointPos = hitInfo.point;
				}
			}
		}

		/// <summary>
		/// Uses the same ray, range and layer as StampCanvas, so a true result means a stamp would
		/// land.
		/// </summary>
		private bool OnMesh()
		{
			Ray ray = new Ray(renderCamera.ScreenToWorldPoint(cursorPos), renderCamera.transform.forward);
			RaycastHit hitInfo = default(RaycastHit);
			return Physics.Raycast(ray, out hitInfo, 4f, Globals.GetLayerMaskInt("MakerUI"));
		}

		public void FloodFill(Color color)
		{
			AddUndoStep();
			fillPainter.Color = color;
			RaycastHit hitInfo = default(RaycastHit);
			if (tool.area == PatternType.Floor || tool.area == PatternType.Wall)
			{
				// Floors and walls use one ray from 2 units in front of the mesh, cast along -Z,
				// and fill from that single hit.
				if (Physics.Raycast(paintingMesh.transform.position + new Vector3(0f, 0f, 2f), -Vector3.forward, out hitInfo, 100f, Globals.GetLayerMaskInt("MakerUI")))
				{
					fillPainter.HandleHitCoord(predict: false, 0, 1f, 0, new P3dHit(hitInfo), Quaternion.LookRotation(Vector3.up));
				}
				return;
			}
			// Other meshes get rays cast down from 10 units above, at x offsets stepping by 0.1
			// from -1 to just under 1 (about 20 rays); each hit fills from its own coordinate.
			for (float x = -1f; x < 1f; x += 0.1f)
			{
				if (Physics.Raycast(paintingMesh.transform.position + new Vector3(x, 10f, 0f), -Vector3.up, out hitInfo, 100f, Globals.GetLayerMaskInt("MakerUI")))
				{
					fillPainter.HandleHitCoord(predict: false, 0, 1f, 0, new P3dHit(hitInfo), Quaternion.LookRotation(Vector3.right));
				}
			}
		}

		public void Erase()
		{
			// Erasing is a fill with white, so it also stores an undo step.
			FloodFill(Color.white);
		}

		public void BucketFill()
		{
			FloodFill(paintColor);
		}

		public Color[] GetPixels()
		{
			// Reads from a readable copy of the paintable texture.
			return paintableTexture.GetReadableCopy().GetPixels();
		}

		private void AddUndoStep()
		{
			paintableTexture.StoreState();
		}

		public void Undo()
		{
			// UndoAll steps back every paintable texture registered with the state manager, not
			// only this one.
			if (P3dStateManager.CanUndo)
			{
				P3dStateManager.UndoAll();
			}
		}

		public void PreviewBrushChange()
		{
			// The raycast result is ignored; on a miss hitInfo stays default, so the preview is
			// placed at the world origin.
			Physics.Raycast(renderCamera.transform.position, renderCamera.transform.forward, out var hitInfo, 10f, Globals.GetLayerMaskInt("MakerUI"));
			decalPainter.HandleHitPoint(predict: true, 0, 0.1f, 0, hitInfo.point, Quaternion.LookRotation(renderCamera.transform.forward));
		}

		public void SlideBrushSize(float value)
		{
			// The slider value is interpolated between the two sizes; for example, with a minimum
			// of 0.1, a maximum of 1 and a value of 0.5, the radius is 0.55.
			decalPainter.Radius = Mathf.Lerp(brushMinSize, brushMaxSize, value);
		}

		public void SlideBrushRotation(float value)
		{
			// A value of 0 gives 180 degrees, 1 gives -180 and 0.5 gives 0; the brush thumbnail is
			// turned to match.
			decalPainter.Angle = Mathf.Lerp(180f, -180f, value);
			if (tool)
			{
				tool.currentBrushThumb.rectTransform.localRotation = Quaternion.Euler(0f, 0f, decalPainter.Angle);
			}
		}

		public void SetMesh(GameObject prefab = null)
		{
			// Any previous mesh is destroyed first; with no prefab, the floor and walls mesh is
			// used.
			if (paintingMesh)
			{
				Object.Destroy(paintingMesh);
			}
			GameObject meshPrefab = ((prefab == null) ? floorWallsMesh : prefab);
			wearable = meshPrefab.GetComponent<PlayerWearableFromMesh>();
			if (wearable)
			{
				// A wearable with a painter alternative mesh gets a bare object holding that mesh
				// and a new Standard-shader material instead of its own mesh object.
				if (wearable.meshObject.painterAlternativeMesh)
				{
					GameObject alternativeMesh = new GameObject("Painter Alternative Mesh");
					alternativeMesh.transform.SetParent(meshAttachTransform, worldPositionStays: false);
					alternativeMesh.AddComponent<MeshFilter>().sharedMesh = wearable.meshObject.painterAlternativeMesh;
					alternativeMesh.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
					paintingMesh = alternativeMesh;
				}
				else
				{
					paintingMesh = Object.Instantiate(wearable.meshObject.gameObject, meshAttachTransform);
				}
			}
			else
			{
				paintingMesh = Object.Instantiate(meshPrefab, meshAttachTransform);
			}
			GameObject paintTarget = null;
			// A MeshRenderer is preferred over a SkinnedMeshRenderer; if neither exists, the
			// method returns before a collider or paintable texture is added.
			MeshRenderer meshRenderer = paintingMesh.GetComponentInChildren<MeshRenderer>();
			if (meshRenderer)
			{
				paintTarget = meshRenderer.gameObject;
			}
			else
			{
				SkinnedMeshRenderer skinnedMeshRenderer = paintingMesh.GetComponentInChildren<SkinnedMeshRenderer>();
				if (!skinnedMeshRenderer)
				{
					Debug.LogError("Couldn't find a mesh renderer");
					return;
				}
				paintTarget = skinnedMeshRenderer.gameObject;
			}
			// The collider uses the filter's mesh or, for skinned meshes, the renderer's shared
			// mesh.
			MeshCollider meshCollider = paintTarget.AddComponent<MeshCollider>();
			MeshFilter meshFilter = paintTarget.GetComponent<MeshFilter>();
			if (meshFilter)
			{
				meshCollider.sharedMesh = meshFilter.sharedMesh;
			}
			else
			{
				meshCollider.sharedMesh = paintTarget.GetComponent<SkinnedMeshRenderer>().sharedMesh;
			}
			paintTarget.AddComponent<P3dPaintable>();
			// The MakerUI layer is what the painting and fill raycasts search.
			paintTarget.layer = LayerMask.NameToLayer("MakerUI");
			paintTarget.GetComponent<P3dPaintable>();
			paintableTexture = paintTarget.AddComponent<P3dPaintableTexture>();
			paintableTexture.Width = resolution;
			paintableTexture.Height = resolution;
			// Undo here relies on the StoreState calls in AddUndoStep.
			paintableTexture.UndoRedo = P3dPaintableTexture.UndoRedoType.LocalCommandCopy;
			paintTarget.AddComponent<P3dMaterialCloner>();
			if (wearable)
			{
				paintingMesh.transform.eulerAngles = wearable.meshObject.paintingToolRotation;
			}
			// The mesh is moved down by its collider's bounds-centre height; for example, with the
			// attach point at (0, 1, 0) and centre y 1.3, the local position becomes (0, -0.3, 0).
			paintingMesh.transform.localPosition = meshAttachTransform.position + new Vector3(0f, 0f - meshCollider.bounds.center.y, 0f);
			tool.hasChosenPattern = true;
		}

		public void ClearMesh()
		{
			if (paintingMesh)
			{
				Object.Destroy(paintingMesh);
			}
			// After this, anything that reaches paintableTexture, such as GetPixels or
			// AddUndoStep, needs SetMesh to run again.
			paintableTexture = null;
		}

		public void SetChangingBrushProperties(bool value)
		{
			changingBrushProperties = value;
		}

		public void LoadDesign(GameObject fromItem)
		{
			Pattern component = fromItem.GetComponent<Pattern>();
			editingPattern = fromItem;
			// The default mesh is built first, then the area is set, then SetMesh runs again with
			// the pattern's wearable mesh, which falls back to the default when it is null.
			SetMesh();
			if (!component.wearableMesh)
			{
				tool.SetArea(component.area);
			}
			else
			{
				tool.SetAreaAsClothing();
			}
			SetMesh(component.wearableMesh);
			WUserPattern wUserPattern = ContentManager.manager.customContentLookup.FindPattern(component.guid);
			Texture2D texture2D = new Texture2D(wUserPattern.width, wUserPattern.height, TextureFormat.ARGB32, mipChain: false);
			// LoadImage decodes the stored image bytes and resizes the texture to match; without
			// bytes, the raw pixel array is used at the stored width and height.
			if (wUserPattern.data.bytes != null)
			{
				byte[] bytes = wUserPattern.data.bytes;
				texture2D.LoadImage(bytes);
			}
			else
			{
				texture2D.SetPixels(wUserPattern.pixels);
				texture2D.Apply();
			}
			// Each paint name is resolved through ContentManager and handed to the tool.
			string[] paintNames = wUserPattern.data.paints;
			foreach (string name in paintNames)
			{
				editingDesignPaints.Add(ContentManager.manager.Search(name));
			}
			tool.AddEditingPaints(editingDesignPaints);
			StartCoroutine(LoadTexture(texture2D));
		}

		private IEnumerator LoadTexture(Texture2D tex)
		{
			// Waits until the end of the frame before applying; the undo step stored afterwards
			// makes the loaded design the first undo point.
			yield return new WaitForEndOfFrame();
			paintableTexture.Texture = tex;
			paintableTexture.LoadTexture(tex);
			AddUndoStep();
		}
	}
}
