/*
 * Maker piece item whose mesh prefab is instantiated under it on demand with the piece's material.
 * SetupMesh creates it once, keeps its layer in step with the piece and hides the glow object
 * while dragging.
 */
using UnityEngine;
using Dallalor.Core.DataObjects;

namespace Dallalor.Maker {
	public class ItemMakerPiece : ItemBase {
		[Header("Maker Piece")]
		public GameObject mesh;
		public Material material;
		public PatternType patternType;
		public Vector3 maxScale = Vector3.one;
		public bool lightingPiece;
		public GameObject glowObject;

		[SerializeField] [HideInInspector] private GameObject meshObject;

		public void SetupMesh(bool dragging) {
			// The instance is serialized, so later calls reuse it instead of adding another copy.
			if (!meshObject) {
				meshObject = Instantiate(mesh, transform);
				meshObject.GetComponent<MeshRenderer>().sharedMaterial = material;
			}
			meshObject.layer = gameObject.layer;
			if (glowObject) {
				glowObject.SetActive(!dragging);
			}
		}
	}
}
