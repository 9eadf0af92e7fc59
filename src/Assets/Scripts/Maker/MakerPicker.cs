/*
 * Decides each frame which maker piece is under the cursor by sampling the colour-coded picture
 * that MakerPickerScreenEffect renders. Each piece registers its normal and picker materials
 * through PieceAdded, and the screen effect swaps between them. Highlighting works by moving a
 * piece's mesh to the "Highlighted" layer and back to "MakerPiece". A left click forwards the
 * piece under the cursor to Maker.PieceClicked.
 */
using Rewired;
using System.Collections.Generic;
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Maker
{
	public class MakerPicker : MonoBehaviour
	{
		/// <summary>
		/// When false, or when tutorialBlock is true, Update only clears hover highlights and skips
		/// picking and clicks.
		/// </summary>
		[HideInInspector] public bool allowSelection;
		[HideInInspector] public bool tutorialBlock;

		[HideInInspector] public GameObject selectedPiece;

		private GameObject mouseDownObject;
		private MakerControls _controls;
		/// <summary>
		/// Maps a renderer to a pair: index 0 is its normal material and index 1 its picker
		/// material. The screen effect reads this dictionary every frame.
		/// </summary>
		public Dictionary<MeshRenderer, Material[]> materialLookup;

		[SerializeField] private MakerPickerScreenEffect screenEffect;
		private Maker maker;
		private Vector2 cursorPosition;

		void Awake()
		{
			// Requires a Maker on the same GameObject whose makingLocation is already set, since
			// its light is handed to the screen effect.
			maker = GetComponent<Maker>();
			screenEffect.makerLight = maker.makingLocation.makerLight;
			_controls = maker.controls;
			materialLookup = new Dictionary<MeshRenderer, Material[]>();
		}

		void Update()
		{
			// Snapshot of last frame's highlighted pieces. Whatever isn't highlighted again this
			// frame is reset to the MakerPiece layer below.
			var loosers = new List<GameObject>(highlightedPieces);
			if (!allowSelection || tutorialBlock)
			{
				if (selectedPiece)
				{
					// The selected piece is dropped from the list so it keeps its highlight layer
					// while the others are reset. The remaining pieces stay in the list.
					highlightedPieces.RemoveAll(p => p == selectedPiece);
				}


				foreach (var highlightedPiece in highlightedPieces)
				{
					if (!highlightedPiece.activeInHierarchy) continue;
					highlightedPiece.GetComponentInChildren<MeshRenderer>().gameObject.layer = Globals.GetLayerMaskInt("MakerPiece", false);
				}

				return;
			}

			if (maker.locked) return;

			if (maker.inMenu) return;


			underObj = GetObjectUnder();

			// The selected and hovered pieces are excluded from the reset list so they keep their
			// highlight.
			if (loosers.Contains(selectedPiece))
				loosers.RemoveAll(p => p == selectedPiece);
			if (loosers.Contains(underObj)) loosers.RemoveAll(p => p == underObj);

            // The list is rebuilt with at most two entries, the selected piece and then the
            // hovered one, which may be the same object.
            highlightedPieces = new List<GameObject>();

			if (selectedPiece)
			{
				highlightedPieces.Add(selectedPiece);
			}

			if (underObj)
			{
                highlightedPieces.Add(underObj);
			}

			foreach (var highlightedPiece in highlightedPieces)
			{
				if (highlightedPiece != null)
					highlightedPiece.GetComponentInChildren<MeshRenderer>().gameObject.layer = Globals.GetLayerMaskInt("Highlighted", false);
			}


			foreach (var looser in loosers)
			{
				if (looser != null && looser.activeInHierarchy)
					looser.GetComponentInChildren<MeshRenderer>().gameObject.layer = Globals.GetLayerMaskInt("MakerPiece", false);
			}

			if (_controls.rewiredPlayer.GetButtonDown("maker click left"))
			{
				// underObj may be null when the cursor is over empty space, and it is still passed
				// on.
				maker.PieceClicked(underObj, true);
			}
		}

		/// <summary>
		/// Puts every highlighted piece, plus the selected one, back on the MakerPiece layer and
		/// empties the list. Inactive pieces keep their layer.
		/// </summary>
		public void ClearHighlighting()
		{ 
			if (selectedPiece)
			{
				highlightedPieces.Add(selectedPiece);
			}
			foreach (var highlightedPiece in highlightedPieces)
			{
                if (!highlightedPiece.activeInHierarchy) continue;
                highlightedPiece.GetComponentInChildren<MeshRenderer>().gameObject.layer = Globals.GetLayerMaskInt("MakerPiece", false);
            }
            highlightedPieces.Clear();
		}

        private Texture2D readTexture;
        private GameObject underObj = null;
        private List<GameObject> highlightedPieces = new List<GameObject>();

        GameObject GetObjectUnder()
        {
            // The screen effect replaces its texture when the screen size changes, so the cached
            // reference is refreshed whenever it differs.
            if (!readTexture || readTexture != screenEffect.GetTexture())
            {
                readTexture = screenEffect.GetTexture();
            }

            if (!readTexture)
            {
                return null;
            }

            // The cursor is normalised to 0 to 1 and scaled to texture pixels. For example, (960,
            // 540) on a 1920 by 1080 screen samples pixel (960, 540).
            Vector2 uv = new Vector2(_controls.cursorPosition.x / Screen.width, _controls.cursorPosition.y / Screen.height);
            Color col = readTexture.GetPixel(Mathf.RoundToInt(uv.x * readTexture.width), Mathf.RoundToInt(uv.y * readTexture.height));

            return maker.creation.GetObjectForColor(col);
        }

		/// <summary>
		/// Registering the same renderer again replaces its earlier material pair.
		/// </summary>
		public void PieceAdded(MeshRenderer pieceRenderer, Material normalMaterial, Material pickerMaterial)
		{
			if (!materialLookup.ContainsKey(pieceRenderer))
			{
				materialLookup.Add(pieceRenderer, null);
			}
			
			materialLookup[pieceRenderer] = new[] { normalMaterial, pickerMaterial };
		}

		/// <summary>
		/// Only the picker materials (index 1) are destroyed. The normal materials are left alone.
		/// </summary>
		public void Reset()
		{
			if (materialLookup != null)
				foreach (var materialSet in materialLookup.Values)
				{
					DestroyImmediate(materialSet[1]);
				}

			materialLookup = new Dictionary<MeshRenderer, Material[]>();
		}

		public void EndMaking()
		{
			// Destroys the temporary camera that the screen effect created in its Start.
			Destroy(screenEffect.pickerTempCam.gameObject);
		}

		public void SelectAll()
		{
		}
	}
}
