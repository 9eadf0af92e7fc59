/*
 * Keeps a bounded undo history for the maker, where each step records what is needed to reverse
 * placing, deleting, moving or painting pieces. Callers push steps with AddStep. A Delete step is
 * carried out there, parking pieces inactive under a "Deleted" child of the maker and refunding
 * their resource so UndoDelete can bring them back. Undo pops the newest step and reverses it,
 * keeping the creation's resources, the mesh builder and the piece selector's resource display in
 * step. The creation field must be set before any step is added or undone.
 */
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Maker
{
	public class UndoStepBase
	{
		public enum StepType
		{
			Place,
			Delete,
			Transform,
			Paint
		}
		public StepType type;
	}

	public class UndoStepTransform : UndoStepBase
	{
		public List<TransformInfo> transformInfo;

		public UndoStepTransform(TransformInfo transformInfo, StepType type = StepType.Transform)
		{
			this.type = type;
			this.transformInfo = new List<TransformInfo> {transformInfo};
		}
		
		/// <summary>
		/// Copies the list so later changes to the caller's list do not alter the step; Delete
		/// steps must pass StepType.Delete explicitly.
		/// </summary>
		public UndoStepTransform(List<TransformInfo> transformInfo, StepType type = StepType.Transform)
		{
			this.type = type;
			this.transformInfo = new List<TransformInfo>(transformInfo);
		}
	}

	public class UndoStepPaint : UndoStepBase
	{
		public UnityEngine.Material material;
		public GameObject gameObject;

		public UndoStepPaint(GameObject gameObject, UnityEngine.Material mat)
		{
			this.material = mat;
			type = StepType.Paint;
			this.gameObject = gameObject;
		}
	}

	public class UndoStepPlace : UndoStepBase
	{
		public List<GameObject> pieces;

		/// <summary>
		/// Keeps the caller's list itself rather than a copy.
		/// </summary>
		public UndoStepPlace(List<GameObject> pieces)
		{
			type = StepType.Place;
			this.pieces = pieces;
		}
	}

	/// <summary>
	/// Records world position and rotation but local scale, the same spaces UndoTransform writes
	/// them back to.
	/// </summary>
	public struct TransformInfo
	{
		public Vector3    position;
		public Quaternion rotation;
		public Vector3    scale;
		public GameObject gameObj;

		public TransformInfo(Transform transform)
		{
			this.gameObj  = transform.gameObject;
			this.position = transform.position;
			this.rotation = transform.rotation;
			this.scale    = transform.localScale;
		}

		public TransformInfo(GameObject obj)
		{
			this.gameObj  = obj.transform.gameObject;
			this.position = obj.transform.position;
			this.rotation = obj.transform.rotation;
			this.scale    = obj.transform.localScale;
		}
	}

	public class MakerUndo : ScriptableObject
	{
		private List<UndoStepBase> allSteps = new List<UndoStepBase>();
		public MakerCreation creation;

		public int stepCount
		{
			get
			{
				if (allSteps == null)
					return 0;
				
				return allSteps.Count;
			}
		}

		public void AddStep(UndoStepBase newStep)
		{
			allSteps.Add(newStep);
			// A Delete step must be an UndoStepTransform; its pieces are removed as soon as the
			// step is added.
			if (newStep.type == UndoStepBase.StepType.Delete)
			{
				foreach (TransformInfo tr in (newStep as UndoStepTransform).transformInfo)
				{
					Delete(tr.gameObj);
				}
			}
			// The history holds at most 30 steps; adding a 31st drops the oldest.
			if (allSteps.Count > 30)
				allSteps.RemoveAt(0);
		}

		public void Undo()
		{
			if (allSteps.Count == 0)
				return;

			UndoStepBase step = allSteps[allSteps.Count - 1];

			switch (step.type)
			{
				case UndoStepBase.StepType.Place:
					// Undoing a placement refunds each piece's resource, refreshes that resource
					// in the selector, tells the mesh builder and destroys the piece.
					foreach (GameObject go in (step as UndoStepPlace).pieces)
					{
						GameObject resource = go.GetComponent<ItemBase>().GetResourceCost();
						creation.GiveResource(resource);
						creation.maker.pieceSelector.piecesSelectorUI.RefreshResource(resource);
						creation.meshBuilder.PieceRemoved(go);
						Destroy(go);
					}
					break;
				case UndoStepBase.StepType.Transform:
					UndoTransform(step as UndoStepTransform);
					break;
				case UndoStepBase.StepType.Delete:
					UndoDelete(step as UndoStepTransform);
					break;
				case UndoStepBase.StepType.Paint:
					UndoPaint(step as UndoStepPaint);
					break;
			}

			allSteps.Remove(step);
		}

		private void UndoTransform(UndoStepTransform step)
		{
			foreach (TransformInfo info in step.transformInfo)
			{
				info.gameObj.transform.position   = info.position;
				info.gameObj.transform.rotation   = info.rotation;
				info.gameObj.transform.localScale = info.scale;
				
				creation.meshBuilder.PieceUpdated(info.gameObj);
			}
		}
		
		private void UndoPaint(UndoStepPaint step)
		{
			step.gameObject.GetComponentInChildren<MeshRenderer>().sharedMaterial = step.material;
			creation.meshBuilder.PieceUpdated(step.gameObject);
		}

		/// <summary>
		/// Creates the "Deleted" holder on first use, at the maker's position and rotation, so
		/// deleted pieces stay hidden there until undone.
		/// </summary>
		private void Delete(GameObject obj)
		{
			Transform deletedPieces = creation.maker.transform.Find("Deleted");
			if (!deletedPieces)
			{
				deletedPieces = new GameObject("Deleted").transform;
				deletedPieces.position = creation.maker.transform.position;
				deletedPieces.rotation = creation.maker.transform.rotation;
				deletedPieces.parent   = creation.maker.transform;
			}

			creation.GiveResource(obj.GetComponent<ItemBase>().GetResourceCost());
			obj.transform.parent = deletedPieces;
			obj.SetActive(false);
		}

		private void UndoDelete(UndoStepTransform step)
		{
			foreach (TransformInfo tr in step.transformInfo)
			{
				GameObject resource = tr.gameObj.GetComponent<ItemBase>().GetResourceCost();
				// If the resource cannot be taken back, the piece is destroyed instead of restored
				// and cannot return.
				if (!creation.TakeResource(resource))
				{
					Destroy(tr.gameObj);
				}
				else
				{
					tr.gameObj.transform.parent = creation.transform;
					tr.gameObj.SetActive(true);
					creation.meshBuilder.PieceUpdated(tr.gameObj);
					creation.maker.pieceSelector.piecesSelectorUI.RefreshResource(resource);
				}
			}
		}

		public void Clear()
		{
			allSteps.Clear();
		}
	}
}
