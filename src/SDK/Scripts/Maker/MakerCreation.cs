/*
 * Holds the pieces of an object being built in the maker and keeps the inventory, undo history,
 * combined mesh and pick colors in step with them. Init must run first, because it creates the
 * undo queue, the object data and the mesh builder, and it starts the autosave loop. Each piece
 * becomes a direct child of this transform. After adds, deletes, paints and undos, SetPickerColors
 * rebuilds the table that maps each child to a unique color, so GetObjectForColor can turn a
 * picked pixel back into a piece. EditObject loads a saved recipe through AddPiece and records
 * inventory counts, which ReturnResources later uses to restore the inventory.
 */
using Dallalor.Core;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Linq;
using Dallalor.Core.DataObjects;
using Dallalor.UI;

namespace Dallalor.Maker {
	public class MakerCreation : MonoBehaviour {
		/// <summary>
		/// Only AddPiece and DuplicateMultiple fill this, from the maker's avatar, so TakeResource,
		/// GiveResource and ReturnResources rely on one of them having run first.
		/// </summary>
		private Inventory inventory;
		private MakerUndo undoQueue;
		/// <summary>
		/// Snapshot taken by TransformStart and read by TransformEnd; TransformEnd reads element 0,
		/// so TransformStart must first run with a non-empty list.
		/// </summary>
		private List<TransformInfo> preTransformInfo;

		public Maker maker;
		[HideInInspector]
		public WUserCreatedObject objectData;
		/// <summary>
		/// Maps each non-Pattern child to its ID color; its Count also serves as the piece count
		/// for CanPlacePiece.
		/// </summary>
		private Dictionary<GameObject, Color> pieceColorLookup = new Dictionary<GameObject, Color>();

		public GameObject blueprint;
		public GameObject originalObject;
		public float timeSpent;
		[HideInInspector]
		public GameObject inWorldObject;
		/// <summary>
		/// Inventory counts, per cost item of the loaded creation, taken at the end of EditObject;
		/// ReturnResources resets the inventory to these counts when an existing object was being
		/// edited.
		/// </summary>
		private Dictionary<GameObject, int> preEditInventoryAmounts;

		private bool autoSaving;
		private Coroutine autoSaveRoutine;
		public List<Light> subLights;

		/// <summary>
		/// Reads undoQueue, so it is only valid after Init.
		/// </summary>
		public int undoCount { get { return undoQueue.stepCount; } }
		public MeshBuilder meshBuilder;

        //Rendering pulsing effect
        private Coroutine piecePulseRoutine;

		public bool brokenChairTutorial;
		public bool spruceUpTutorial;

        /// <summary>
        /// False while a pulse coroutine runs; PulsePiece clears the routine when it ends.
        /// </summary>
        public bool canDuplicate { get { return piecePulseRoutine == null; } }

        /// <summary>
        /// Must run before any other member, since the undo queue, object data and mesh builder are
        /// created only here. StartCoroutine runs AutoSave up to its first yield at once, so the
        /// autosave snapshot is taken from this fresh object data.
        /// </summary>
        public void Init() {
			undoQueue = ScriptableObject.CreateInstance<MakerUndo>();
			undoQueue.creation = this;
			objectData = new WUserCreatedObject();
			objectData.data.AddNewCreator(Globals.username);
			timeSpent = 0;
			name = "New Maker Creation";
			maker.picker.Reset();
			subLights = new List<Light>();

			autoSaveRoutine = StartCoroutine(AutoSave());

			meshBuilder = new MeshBuilder();
			meshBuilder.Init(gameObject);
		}

		/// <summary>
		/// Places an already instantiated piece and returns whether it was kept. If the piece is
		/// refused, it is destroyed on the tutorial and resource paths but not on the piece-limit
		/// path. The order matters: the piece is reparented before SetPickerColors so that it gets
		/// an ID color, and it is snapped before the mesh builder and undo step see it.
		/// </summary>
		public bool AddPiece(GameObject piece, bool takeResource, bool convertPieces, bool fromEdit = true, bool checkRules = true) {
			// In the broken-chair tutorial, any placement that does not come from loading swaps
			// the scene for the fixed version. The flag is cleared while EditObject loads it and
			// is set again afterwards.
			if(brokenChairTutorial && !fromEdit) {
				Destroy(piece);
				foreach(Transform t in transform) {
					t.gameObject.SetActive(false);
				}
				GameObject newBlueprint = ContentManager.manager.Search(maker.brokenChairFixedVersion.value);
				brokenChairTutorial = false;
				EditObject(newBlueprint);
				brokenChairTutorial = true;
				maker.cameraController.SetPositionAndRotation(maker.brokenChairCameraPosition, maker.brokenChairCameraAngle);
				maker.allowSave = true;
				return false;
			}
			// The limit counts only entries in the color table, so Pattern children are not
			// counted.
			if(!CanPlacePiece()) {
				Debug.LogError("Too many pieces!");
				return false;
			}
			if(!inventory) {
				inventory = maker.avatar.inventory;
			}
			GameObject resource = piece.GetComponent<ItemBase>().GetResourceCost();
			// When takeResource is false, for example when loading without charging, no inventory
			// check happens.
			if(takeResource && !inventory.DecreaseItem(resource, 1)) {
				//User doesn't have enough to take from inventory.
				Destroy(piece);
				return false;
			}
			//Place.
			//Destroy unneeded scripts
			if(convertPieces) {
				ConvertItemToPiece(piece); 
			}

			piece.transform.SetParent(transform, true);
			foreach (Transform t in piece.transform)
				t.gameObject.layer = LayerMask.NameToLayer("MakerPiece");
			piece.layer = LayerMask.NameToLayer("MakerPiece");
			// Strips every component except the listed rendering and item types, so that the piece
			// keeps no gameplay behaviour inside the maker.
			foreach (Component c in piece.GetComponents(typeof(Component))) {
				System.Type compType = c.GetType();
				if (compType != typeof(ItemBase) && compType != typeof(PlaceableItem) && compType != typeof(ItemMakerPiece) && compType != typeof(Pattern) && compType != typeof(Transform) && compType != typeof(MeshRenderer) && compType != typeof(MeshFilter)) {
					Destroy(c);
				}
			}
			piece.GetComponent<ItemMakerPiece>().SetupMesh(false);

			SetPickerColors();
			if (maker.transformWidget.gridSnap) {
				piece.transform.localPosition = maker.transformWidget.SnapPosition(piece);
			}

			meshBuilder.PieceUpdated(piece);
			maker.PieceClicked(piece, true);
			undoQueue.AddStep(new UndoStepPlace(new List<GameObject>() { piece }));
			if(checkRules)
				maker.makerUI.UpdateRuleUI();

			//tutorial
			TutorialManager.instance.Message("design_tool_piece_added");

			if (spruceUpTutorial && !fromEdit) {
				//disable controls
				maker.AllowPicking(true, maker.gameObject);
				maker.picker.tutorialBlock = false;
                maker.controls.disabledModes = new List<TransformType>() { TransformType.Delete, TransformType.Duplicate };
				maker.transformWidget.HideWidgetButtons(maker.controls.disabledModes);
				//say it's ok to save
				maker.allowSave = true;
			}

			return true;
		}

		public void TransformStart(List<GameObject> pieces) {
			preTransformInfo = new List<TransformInfo>();
			foreach (GameObject p in pieces) {
				preTransformInfo.Add(new TransformInfo(p));
			}
		}

		/// <summary>
		/// Only the first piece is compared, so an undo step is recorded only when that piece
		/// moved, rotated or rescaled. Position and rotation are compared in world space, scale in
		/// local space.
		/// </summary>
		public void TransformEnd(List<GameObject> pieces) {
			if (preTransformInfo[0].position != pieces[0].transform.position ||
				preTransformInfo[0].rotation != pieces[0].transform.rotation ||
				preTransformInfo[0].scale != pieces[0].transform.localScale) {
				undoQueue.AddStep(new UndoStepTransform(preTransformInfo, UndoStepBase.StepType.Transform));
			}
		}

		/// <summary>
		/// Appends to subLights the lights found on each direct child and its descendants.
		/// </summary>
		void StoreLights() {
			foreach (Component childComp in transform) {
				List<Light> lights = childComp.gameObject.GetComponentsInChildren<Light>().ToList();
				Light parentLight = childComp.gameObject.GetComponent<Light>();
				if (parentLight) {
					lights.Add(parentLight);
				}
				if (lights.Count > 0) {
					subLights.AddRange(lights);
				}
			}
		}

		/// <summary>
		/// Rebuilds the pick table from scratch. Pattern children are skipped, and the rest get
		/// colors walked in 0.05 steps with blue changing fastest. For example, the first three
		/// children get about (0.05,0,0), (0.05,0,0.05) and (0.05,0,0.1). Red starts at 0.05, so no
		/// piece gets black, which GetObjectForColor treats as empty.
		/// </summary>
		void SetPickerColors() {
			// Assign pieces with colors
			StoreLights();

			pieceColorLookup = new Dictionary<GameObject, Color>();
			maker.picker.Reset();
			List<Transform> children = new List<Transform>();
			foreach (Transform t in transform) {
				children.Add(t);
			}
			foreach (Transform pattern in children.Where(c => c.GetComponent<Pattern>()).ToList()) {
				children.Remove(pattern);
			}
			// With no pieces left, the picker stays reset and the table stays empty.
			if(children.Count == 0) {
				return;
			}
			int i = 0;
			MeshRenderer renderer = null;
			Shader pickShader = Shader.Find("Taldelin/MakerPiecePicker");
			for (float r = 0.05f; r < 1f; r += 0.05f) {
				for (float g = 0f; g < 1f; g += 0.05f) {
					for (float b = 0f; b < 1f; b += 0.05f) {
						// Uses the child's own renderer, or else the first one found among its
						// descendants.
						renderer = children[i].GetComponent<MeshRenderer>();
						if (!renderer) {
							renderer = children[i].GetComponentInChildren<MeshRenderer>();
						}
						Color colorID = new Color(r, g, b);
						// Each piece gets its own material with the pick shader, handed to the
						// picker together with its normal shared material.
						Material matID = new Material(pickShader);
						matID.SetColor("_IDColor", colorID);
						maker.picker.PieceAdded(renderer, renderer.sharedMaterial, matID);
						pieceColorLookup.Add(children[i].gameObject, colorID);
						i++;
						if (i >= children.Count) { break; }
					}
					if (i >= children.Count) { break; }
				}
				if (i >= children.Count) { break; }
			}
		}

		private bool CanPlacePiece() {
			return pieceColorLookup.Count < 8420;
		}

		/// <summary>
		/// Linear scan with a 0.03 tolerance per channel. For example, a sampled (0.051, 0.0,
		/// 0.098) matches the piece colored (0.05, 0, 0.1). If a sample falls within tolerance of
		/// several colors, the last one enumerated wins. Black or an unset table gives null.
		/// </summary>
		public GameObject GetObjectForColor(Color col) {
			if (pieceColorLookup == null)
				return null;
			if (col == Color.black)
				return null;

			GameObject gameObject = null;
			double dr = 0, dg = 0, db = 0;
			foreach (var pair in pieceColorLookup) {
				// Color.r/g/b is sometimes off by 1 because the screenshot is just RGB24, so check if within 0.03
				dr = Mathf.Abs(pair.Value.r - col.r);
				dg = Mathf.Abs(pair.Value.g - col.g);
				db = Mathf.Abs(pair.Value.b - col.b);

				if (dr <= 0.03 && dg <= 0.03 && db <= 0.03) {
					gameObject = pair.Key;
				}
			}
			return gameObject;
		}

		/// <summary>
		/// Clones the piece at the same pose and adds it with resources charged, no conversion, and
		/// as a user action rather than a load. If AddPiece refuses it, the clone is destroyed and
		/// null is returned.
		/// </summary>
		public GameObject Duplicate(GameObject piece) {
			GameObject newPiece = Instantiate(piece, piece.transform.position, piece.transform.rotation);
			if (AddPiece(newPiece, true, false, false)) {
                piece.GetComponentInChildren<MeshRenderer>().gameObject.layer = Globals.GetLayerMaskInt("MakerPiece", false);
				maker.pieceSelector.piecesSelectorUI.RefreshResource(piece.GetComponent<ItemBase>().GetResourceCost());
				maker.makerUI.UpdateRuleUI();
				maker.makerUI.PlayAudio("design_duplicate");

				TutorialManager.instance.Message("design_tool_piece_duplicated");
				return newPiece;
			} else {
				Destroy(newPiece);
				return null;
			}
		}

		/// <summary>
		/// Duplicates the whole selection as one batch. Resources are counted per type and checked
		/// for all types before any are taken, so either every copy is paid for or nothing changes.
		/// </summary>
		public bool DuplicateMultiple() {
			if (!CanPlacePiece()) {
				Debug.LogError("Too many pieces!");
				return false;
			}
			if(!inventory) {
				inventory = maker.avatar.inventory;
			}

			// For example, three planks and one nail selected need 3 of the plank resource and 1
			// nail; with only 2 planks in stock the method returns false and takes nothing.
			List<ItemBase> selectedItems = new List<ItemBase>();
			Dictionary<GameObject, int> items = new Dictionary<GameObject, int>();
			ItemBase itemBase = null;
			foreach(GameObject piece in maker.transformWidget.editingPieces) {
				itemBase = piece.GetComponent<ItemBase>();
				selectedItems.Add(itemBase);
				GameObject resource = itemBase.GetResourceCost();
				if(!items.ContainsKey(resource)) {
					items.Add(resource, 1);
				} else {
					items[resource]++;
				}
			}
			//If the player does not have the resources for all the pieces do not duplicate
			foreach(KeyValuePair<GameObject, int> item in items) {
				if(inventory.GetCount(item.Key) < item.Value) {
					return false;
				}
			}
			//By this point it is assumed the player has resources so take resources
			foreach (KeyValuePair<GameObject, int> item in items) {
				inventory.DecreaseItem(item.Key, item.Value);
			}

			List<GameObject> copiedPieces = new List<GameObject>();

			// Repeats AddPiece's parenting, layering, component stripping, mesh setup and snapping
			// for each copy, but rebuilds the colors, refreshes the rules and records one undo
			// step only once, after the loop.
			foreach (GameObject piece in maker.transformWidget.editingPieces) {
				GameObject newPiece = Instantiate(piece, piece.transform.position, piece.transform.rotation);
				copiedPieces.Add(newPiece);
				newPiece.transform.SetParent(transform, true);
				foreach(Transform t in newPiece.transform) {
					t.gameObject.layer = LayerMask.NameToLayer("MakerPiece");
				}
				newPiece.layer = LayerMask.NameToLayer("MakerPiece");
				foreach(Component c in newPiece.GetComponents(typeof(Component))) {
					System.Type compType = c.GetType();
					if(compType != typeof(ItemBase) && compType != typeof(PlaceableItem) && compType != typeof(ItemMakerPiece) && compType != typeof(Pattern) 
					&& compType != typeof(Transform) && compType != typeof(MeshRenderer) && compType != typeof(MeshFilter)) {
						Destroy(c);
					}
				}
				newPiece.GetComponent<ItemMakerPiece>().SetupMesh(false);
				if (maker.transformWidget.gridSnap) {
					newPiece.transform.localPosition = maker.transformWidget.SnapPosition(newPiece);
				}
				meshBuilder.PieceUpdated(newPiece);
			}
			SetPickerColors();
			maker.makerUI.UpdateRuleUI();
			undoQueue.AddStep(new UndoStepPlace(copiedPieces));
			maker.transformWidget.SelectMultiple(copiedPieces);
			return true;
		}

        /// <summary>
        /// Scales the piece up along a half sine over about 0.15 s. The peak, at about 0.075 s,
        /// adds 0.15 on each axis, and the exact start scale is restored afterwards.
        /// </summary>
        private IEnumerator PulsePiece(GameObject piece) {
            Vector3 startScale = piece.transform.localScale;
            float t = 0;
            float scaleAmount = 0.15f;
            float sin = 0;
            while (t <= 0.15f) {
                sin = Mathf.Sin((t / 0.15f) * 180 * Mathf.Deg2Rad);
                piece.transform.localScale = startScale + new Vector3(scaleAmount * sin, scaleAmount * sin, scaleAmount * sin);
                t += Time.deltaTime;
                yield return new WaitForEndOfFrame();
            }
            piece.transform.localScale = startScale;
            // Clearing this makes canDuplicate true again and lets Pulse start a new pulse.
            piecePulseRoutine = null;
        }

        /// <summary>
        /// Requests that arrive while a pulse is running are ignored rather than queued.
        /// </summary>
        public void Pulse(GameObject piece) {
            if(piecePulseRoutine != null) {
                return;
            }
            piecePulseRoutine = StartCoroutine(PulsePiece(piece));
        }

		public bool TakeResource(GameObject resource, int amount = 1) {
			return inventory.DecreaseItem(resource, amount);
		}

		public void GiveResource(GameObject resource, int amount = 1) {
            inventory.Add(resource, amount, false);
		}

		public void Delete() {
			// Costs are gathered before the pieces are handled, so the resource list refreshed
			// below covers the deleted pieces too.
			var objs = GetObjectCosts();
			List<TransformInfo> deleteInfo = new List<TransformInfo>();
			// Each selected piece is taken out of the combined mesh, and its transform is captured
			// for the single delete undo step.
			foreach (GameObject piece in maker.transformWidget.editingPieces) {
				meshBuilder.PieceRemoved(piece);
				deleteInfo.Add(new TransformInfo(piece));
			}
			undoQueue.AddStep(new UndoStepTransform(deleteInfo, UndoStepBase.StepType.Delete));
			maker.makerUI.UpdateRuleUI();
			maker.makerUI.PlayAudio("design_delete");
			SetPickerColors();
			foreach (var kvp in objs) {
				maker.pieceSelector.piecesSelectorUI.RefreshResource(kvp.Key.GetComponent<ItemBase>().GetResourceCost());
			}
			TutorialManager.instance.Message("design_tool_piece_deleted");
		}

		public void Undo() {
			undoQueue.Undo();
			maker.makerUI.UpdateRuleUI();
			SetPickerColors();
		}

		/// <summary>
		/// Paint applies only when the paint's area matches the piece's pattern type. The previous
		/// shared material is recorded for undo before it is replaced, and a removing paint
		/// restores the piece's own material.
		/// </summary>
		public void PaintPiece(GameObject piece, Pattern paint, bool checkRules = true) {
			ItemMakerPiece pieceScript = piece.GetComponent<ItemMakerPiece>();
			if (!pieceScript)
				return;
			if (paint.area == pieceScript.patternType) {
				MeshRenderer child = piece.GetComponentInChildren<MeshRenderer>();
				Material prevMat = child.sharedMaterial;
				undoQueue.AddStep(new UndoStepPaint(piece, prevMat));
				if (!paint.removesPattern) {
					child.sharedMaterial = paint.patternMaterial;
				} else {
					child.sharedMaterial = pieceScript.material;
				}
				if (checkRules)
					maker.makerUI.UpdateRuleUI();
				maker.makerUI.PlayAudio("design_sub_selection");
				meshBuilder.PieceUpdated(piece);
				SetPickerColors();
			}
		}

		/// <summary>
		/// Counts one resource per child and one per distinct paint. When an existing object was
		/// being edited, each inventory count recorded by EditObject is restored exactly and
		/// anything outside that record is refunded in full. Otherwise every counted resource is
		/// given back.
		/// </summary>
		public void ReturnResources() {
			Dictionary<GameObject, int> itemsBack = new Dictionary<GameObject, int>();
			foreach (Transform t in this.transform) {
				GameObject resource = t.GetComponent<ItemBase>().GetResourceCost();
				if (!itemsBack.ContainsKey(resource)) {
					itemsBack.Add(resource, 0);
				}
				itemsBack[resource]++;
			}
			//Add back Painting resource
			List<Pattern> patternsUsed = GetPaintsUsed();
			foreach (Pattern p in patternsUsed) {
				itemsBack.Add(p.gameObject, 1);
			}

			//if editing an object, restore to original state. Otherwise return to inventory
			if (originalObject) {
				foreach (KeyValuePair<GameObject, int> pair in preEditInventoryAmounts) {
					int curCount = inventory.GetCount(pair.Key);
					// For example, a record of 5 planks with 2 now in stock adds 3; with 7 now in
					// stock, it removes 2.
					int amountToReturn = pair.Value - curCount;
					if (amountToReturn > 0) {
						inventory.Add(pair.Key, amountToReturn, false);
					} else {
						inventory.DecreaseItem(pair.Key, Mathf.Abs(amountToReturn));
					}
				}
				foreach (KeyValuePair<GameObject, int> pair in itemsBack) {
					if (!preEditInventoryAmounts.ContainsKey(pair.Key)) {
						maker.avatar.inventory.Add(pair.Key, pair.Value, false);
					}
				}
				if (inWorldObject) {
					inWorldObject.SetActive(true);
				}
			} else {
				foreach (var item in itemsBack) {
					maker.avatar.inventory.Add(item.Key, item.Value, false);
				}
			}
		}

		/// <summary>
		/// Finds the patterns in use by looking up the material name of each child's first
		/// renderer. Each pattern is listed once, however many pieces use it.
		/// </summary>
		public List<Pattern> GetPaintsUsed() {
			ContentManager cm = FindObjectOfType<ContentManager>();
			List<Pattern> patternsUsed = new List<Pattern>();
			foreach (Transform t in transform) {
				var pieceResultsStr = t.gameObject.GetComponentInChildren<MeshRenderer>().material.name; //Get the material name.
				Pattern pieceResults = cm.SearchPattern(pieceResultsStr); //Finding pattern using the full name of the material name.

				if (pieceResults && !patternsUsed.Contains(pieceResults))
					patternsUsed.Add(pieceResults);
			}
			return patternsUsed;
		}

		/// <summary>
		/// Takes one unit per distinct paint, matching how ReturnResources and GetObjectCosts count
		/// paints.
		/// </summary>
		public void TakePaints() {
			foreach (Pattern p in GetPaintsUsed()) {
				maker.avatar.inventory.DecreaseItem(p.gameObject, 1);
			}
		}

		/// <summary>
		/// Replaces any current blueprint and its size guide. The new one is aligned to this
		/// transform and parented under the maker. Its name is stored without the "(Clone)" suffix
		/// that Instantiate adds, and the making location, piece selector and transform widget are
		/// set up from it.
		/// </summary>
		public void SetupBlueprint(GameObject prefab) {
			if (blueprint) {
				Destroy(blueprint);
				maker.makingLocation.ClearSizeGuide();
			}
			GameObject newBlueprint = Instantiate(prefab);
			newBlueprint.transform.position = transform.position;
			newBlueprint.transform.rotation = transform.rotation;
			newBlueprint.transform.parent = maker.transform;
			blueprint = newBlueprint;
			MakerBlueprint bpInfo = blueprint.GetComponent<MakerBlueprint>();
			maker.cameraController.ResetCamera();
			objectData.data.blueprint = blueprint.name.Replace("(Clone)", "");
			maker.makingLocation.SetScaleFromBlueprint(bpInfo);
			maker.pieceSelector.SetupFromBlueprint(bpInfo);
			maker.transformWidget.SetupBlueprint(bpInfo);
			// The blueprint's name override, translated if flagged, replaces the creation's custom
			// name.
			if (!string.IsNullOrEmpty(bpInfo.customNameOverride)) {
				if (bpInfo.translateCustomName) {
					objectData.data.customName = Loc.Translate(bpInfo.customNameOverride);
				} else {
					objectData.data.customName = bpInfo.customNameOverride;
				}
			}

			bpInfo.SetupGuides(maker.makingLocation.guidesVisible, maker.makingLocation);
		}

		public void InspectorRefreshBlueprint() {
			objectData.data.blueprint = blueprint.name.Replace("(Clone)", "");
		}

		/// <summary>
		/// Loads an existing object by its guid. Autosave is stopped before the load, and the data
		/// gets a fresh guid after it.
		/// </summary>
		public void EditObject(GameObject template) {
			WUserCreatedObject userData = ContentManager.manager.customContentLookup.Find(template.GetComponent<ItemBase>().guid);
			if (userData == null) { WSDebug.Log("Failed finding object data", null); return; }
			originalObject = template;
			StopAutoSave();
			EditObject(userData);
			objectData.data.guid = System.Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Loads a saved creation. The blueprint is set up first, then each recipe piece is
		/// instantiated with its saved local pose and added without rule checks, with paints
		/// applied after each add. The metadata is then copied, the undo history is cleared so
		/// loading cannot be undone, and inventory counts are recorded after any resources were
		/// charged.
		/// </summary>
		public void EditObject(WUserCreatedObject userCreation, bool takeResources = false) {
			maker.picker.Reset();
			if (userCreation.data.snappingOff) {
				maker.transformWidget.gridSnap = false;
			}
			if (userCreation.data.blueprint != null && userCreation.data.blueprint != "") {
				GameObject blueprint = Globals.contentManager.Search(userCreation.data.blueprint);
				if (blueprint) {
					SetupBlueprint(blueprint);
				}
			}

			foreach (WObjectIngredientData recipeItem in userCreation.data.recipe) {
				GameObject ingredient = Globals.contentManager.Search(recipeItem.guid);
				if (ingredient == null) {
					WSDebug.Log("Failed finding piece: " + recipeItem.guid, null);
				} else {
					GameObject addedPiece = Instantiate(ingredient);
					addedPiece.transform.SetParent(transform, true);
					addedPiece.transform.localEulerAngles = recipeItem.rot.ToV3();
					addedPiece.transform.localScale = recipeItem.scale.ToV3();
					addedPiece.transform.localPosition = recipeItem.pos.ToV3();

					// A refused piece is detached and skipped, so one bad piece does not stop the
					// rest of the recipe.
					if (!AddPiece(addedPiece, takeResources, true, true, false)) {
						addedPiece.transform.SetParent(null);
						continue;
					}
					if (recipeItem.pattern != null && recipeItem.pattern != "") {
						GameObject paintObj = Globals.contentManager.Search(recipeItem.pattern);
						if (paintObj != null) {
							Pattern paint = paintObj.GetComponent<Pattern>();
							PaintPiece(addedPiece, paint, false);
						}
					}
				}
			}
			// Dropping the "_autosave" suffix makes a restored autosave continue under its base
			// id.
			objectData.guid = userCreation.guid.Replace("_autosave", "");
			objectData.data.customName = userCreation.data.customName;

			//if blueprint has a name already, use that
			MakerBlueprint bpInfo = blueprint ? blueprint.GetComponent<MakerBlueprint>() : null;
			if (bpInfo && !string.IsNullOrEmpty(bpInfo.customNameOverride)) {
				if (bpInfo.translateCustomName) {
					objectData.data.customName = Loc.Translate(bpInfo.customNameOverride);
				} else {
					objectData.data.customName = bpInfo.customNameOverride;
				}
			}
			objectData.data.cardColor = userCreation.data.cardColor;
			objectData.data.timeSpent = userCreation.data.timeSpent;
			objectData.data.snappingOff = userCreation.data.snappingOff;
			timeSpent = objectData.data.timeSpent;
			objectData.data.downloadedItem = userCreation.data.downloadedItem;
			objectData.data.creatorHistory = userCreation.data.creatorHistory;

			objectData.data.AddNewCreator(Globals.username);


			undoQueue.Clear();
			maker.PieceClicked(null, true);
			preEditInventoryAmounts = new Dictionary<GameObject, int>();
			Dictionary<GameObject, int> objectsUsed = userCreation.data.GetCosts();
			foreach (var pair in objectsUsed) {
				preEditInventoryAmounts.Add(pair.Key, inventory.GetCount(pair.Key));
			}

			SetPickerColors();
		}

		/// <summary>
		/// Coroutine that refunds resources, waits until the end of the frame, and then asks the
		/// maker for a new creation.
		/// </summary>
		public IEnumerator StartAgain() {
			ReturnResources();
			yield return new WaitForEndOfFrame();
			maker.NewCreation(false);
		}

		/// <summary>
		/// Tallies the resource cost per type over all children, skipping children with no cost and
		/// costs without an ItemBase. Each distinct paint then adds one, looked up by its guid.
		/// </summary>
		public Dictionary<GameObject, int> GetObjectCosts() {
			Dictionary<GameObject, int> objs = new Dictionary<GameObject, int>();

			foreach (Transform child in transform) {
				ItemBase item = child.gameObject.GetComponent<ItemBase>();
				GameObject adding = item.GetResourceCost();
				if (!adding) {
					WSDebug.Log("No cost found for item " + item.name, null);
					continue;
				}
				if (adding.GetComponent<ItemBase>()) {
					if (!objs.ContainsKey(adding)) {
						objs.Add(adding, 1);
					} else {
						objs[adding]++;
					}
				}
			}

			ContentManager cm = FindObjectOfType<ContentManager>();
			foreach (Pattern pattern in GetPaintsUsed()) {
				objs.Add(cm.Search(pattern.guid), 1);
			}

			return objs;
		}

		public string GetCustomName() {
			string returnStr = "";
			if (blueprint) {
				returnStr = Loc.Translate("bp_" + blueprint.GetComponent<MakerBlueprint>().id);
			} else {
				returnStr = Loc.Translate("objecttype_thing");
			}
			return returnStr;
		}

		/// <summary>
		/// Uses the item's maker renderer object as the piece's visual. A skinned renderer is
		/// swapped for a plain mesh filter and renderer with the same mesh and materials. Flags on
		/// the item can zero its offset and delete every other child.
		/// </summary>
		public void ConvertItemToPiece(GameObject fromItem) {
			ItemBase item = fromItem.GetComponent<ItemBase>();
			if (item && item.makerRendererObject) {
				
				item.makerRendererObject.transform.SetParent(fromItem.transform, true);
				SkinnedMeshRenderer skinned = item.makerRendererObject.GetComponent<SkinnedMeshRenderer>();
				if (skinned) {
					Mesh mesh = skinned.sharedMesh;
					Material[] materials = skinned.materials;
					Destroy(skinned);
					MeshFilter nonSkinned = item.makerRendererObject.AddComponent<MeshFilter>();
					nonSkinned.sharedMesh = mesh;
					MeshRenderer meshRenderer = item.makerRendererObject.AddComponent<MeshRenderer>();
					meshRenderer.materials = materials;
				} 

				if (item.setMeshOffsetToZero) {
					item.makerRendererObject.transform.localPosition = Vector3.zero;
				}
				if (item.deleteOtherChildren) {
					foreach(Transform t in fromItem.transform) {
						if (t.gameObject != item.makerRendererObject ) {
							Destroy(t.gameObject);
						}
					}
				}
			}
		}

		/// <summary>
		/// Every 120 seconds, writes a copy of the creation under the current guid plus
		/// "_autosave". The data is copied once at start; later only time, snapping and blueprint
		/// are refreshed, and the recipe is rebuilt from the children.
		/// </summary>
		private IEnumerator AutoSave() {
			//don't autosave if we're editing a real object
			if (originalObject) {
				yield break;
			}

			autoSaving = true;
			WaitForSeconds wait = new WaitForSeconds(120);
			WUserCreatedObject tempObject = new WUserCreatedObject();
			tempObject.data = new WObjectData(objectData.data);
			tempObject.guid = objectData.guid + "_autosave";

			tempObject.taldelinContent = objectData.taldelinContent;

			while (autoSaving) {
				yield return wait;
				tempObject.data.timeSpent = objectData.data.timeSpent;
				tempObject.data.snappingOff = objectData.data.snappingOff;
				tempObject.data.blueprint = objectData.data.blueprint;

				tempObject.ConfigureRecipe(gameObject);
				tempObject.SaveToFile(false);
			}
		}

		/// <summary>
		/// Ends the loop and deletes every file in the player content folder whose name ends in
		/// "_autosave" before its extension.
		/// </summary>
		public void StopAutoSave() {
			StopCoroutine(autoSaveRoutine);
			autoSaving = false;
			if (Directory.Exists(ContentManager.manager.playerContentPath)) {
				foreach (var file in Directory.GetFiles(ContentManager.manager.playerContentPath, "*" + "_autosave" + ".*")) {
					File.Delete(file);
				}
			}
		}
	}
}
