/*
 * Picks and plays the footstep effect for the ground under a position. It first checks visibility
 * against the main camera, then raycasts onto the Ground layer. The hit collider resolves through
 * a per-collider cache, then through a search of materials by the renderer's shared material, and
 * finally to defaultFootstep.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.Character
{
	[CreateAssetMenu(fileName = "Footsteps", menuName = "Lansanor/Footsteps", order = 2)]
	public class Footsteps : ScriptableObject
	{
		public enum FootStepType
		{
			PlayerRun,
			PlayerSprint,
			VillagerWalk,
			VillagerRun
		}

		[Serializable]
		public class MaterialFootstep
		{
			public Material material;
			public FootstepObject footstep;
			public MaterialFootstep(Material material)
			{
				this.material = material;
			}
		}

		public List<MaterialFootstep> materials;
    	[SerializeField]
    	private FootstepObject defaultFootstep;

    	private Dictionary<Collider, MaterialFootstep> footstepLookup;

    	public void Footstep(Vector3 location, FootStepType type)
    	{
    		bool visible = true;
    		if (!Camera.main)
    		{
    			visible = false;
    		}
    		else
    		{
	    		// Visible means inside the 0..1 viewport square. A viewport point of (1.2, 0.5)
	    		// hides the particle, but sound is still attempted.
	    		var point = Camera.main.WorldToViewportPoint(location);
	    		if (point.x < 0f || point.x > 1f) visible = false;
	    		if (point.y < 0f || point.y > 1f) visible = false;
			}

    		// The ray starts 0.5 above the position and reaches 2 units down, so ground between
    		// 0.5 above and 1.5 below is found. With no hit, nothing plays.
    		if (Physics.Raycast(location + new Vector3(0f, 0.5f, 0f), -Vector3.up, out var hit, 2f, Dallalor.Core.Globals.GetLayerMaskInt("Ground")))
    		{
    			if (footstepLookup == null) footstepLookup = new Dictionary<Collider, MaterialFootstep>();

    			if (footstepLookup.ContainsKey(hit.collider))
    			{
    				var footstepClass = footstepLookup[hit.collider];
                    if (footstepClass.footstep == null)
                    {
                        Core.WSDebug.LogWarning("Missing footstep for material on " + hit.collider.gameObject.ToString(), hit.collider.gameObject);
                        return;
                    }
                    footstepClass.footstep.Trigger(location, visible, type);
                    return;
    			}

    			var meshRenderer = hit.collider.gameObject.GetComponent<MeshRenderer>();
    			if (!meshRenderer) return;
    			Material mat = meshRenderer.sharedMaterial;

    			var mf = materials.Find(e => e.material == mat);
    			if (mf != null)
    			{
    				// A matching material only records the collider here; later steps on it take
    				// the cached branch above. A collider whose material is unlisted is never
    				// cached and always uses defaultFootstep.
    				footstepLookup.Add(hit.collider, mf);
					return;
                }

    			defaultFootstep.Trigger(location, visible, type);
			}
		}
    }
}
