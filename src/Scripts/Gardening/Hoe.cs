/*
 * Lets the equipped hoe turn ground into plant patches or dig existing patches up. Use plays the
 * fail animation when the current location does not allow farming; otherwise the base class runs
 * the swing and AnimEnd does the work. The target is the grid cell one unit ahead of the owner,
 * rounded to whole x and z, and LateUpdate keeps the hit marker on that cell every frame. The
 * acted flag is cleared every LateUpdate, so AnimEnd acts at most once per frame.
 */
using FMODUnity;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using Dallalor.Player;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dallalor.Gardening
{
    public class Hoe : EquipmentBase
    {
        [Header("Hoe")]
        [SerializeField] GameObject plantPatchPrefab = null;
        [SerializeField] Transform hitMarker = null;
        [SerializeField] GameObject hitFXPrefab = null;
        bool acted = false;
        [SerializeField] List<Material> acceptedGroundMaterials = null;

        public override void Use()
        {
            if (!FindObjectOfType<Dallalor.Core.GameLocation>().locationData.canFarmHere)
            {
                anim.Play(failStateName);
                return;
            }
            base.Use();
        }

        ///gets hit location of the hoe
        Vector3 GetHitLocation()
        {
            Vector3 loc = owner.transform.position + owner.transform.forward.normalized;
            // Rounding snaps to a one-unit grid: an owner at (2.3, 0, 4.6) facing +x gives (3.3,
            // 0, 4.6), which becomes (3, 0, 5); y is kept unrounded.
            return new Vector3(Mathf.Round(loc.x / 1) * 1, loc.y, Mathf.Round(loc.z / 1) * 1);
        }

        void LateUpdate()
        {
            hitMarker.transform.position = GetHitLocation(); //show hit location even before use
            hitMarker.transform.rotation = Quaternion.identity;
            // Cleared every frame, so acted only blocks repeated AnimEnd handling within the same
            // frame.
            acted = false;
        }
        public override void AnimEnd()
        {
            base.AnimEnd();
            if (acted)
                return;

            ///search for a compatible plantpatch
            if (Physics.SphereCast(GetHitLocation() + new Vector3(0, 2, 0), 0.45f, -Vector3.up, out RaycastHit hit, 4, LayerMask.GetMask(new string[] { "PlantPatch", "Character", "Ground" })))
            {
                GameObject hittedObj = hit.collider.gameObject;
                // A Character hit matches neither branch below but still sets acted, so the swing
                // does nothing.
                if (hittedObj.layer == LayerMask.NameToLayer("Ground"))
                {
                    //if there is a hit, check if the material is in the accepted list, if not, do not plant
                    {
                        MeshRenderer mr = hittedObj.GetComponent<MeshRenderer>();
                        if (!mr)
                            mr = hittedObj.GetComponentInParent<MeshRenderer>();

                        // Ground with no MeshRenderer on it or its parents skips this material
                        // check and is planted.
                        if (mr && !acceptedGroundMaterials.Contains(mr.sharedMaterial))
                        {
                            acted = true;
                            return;
                        }
                    }

                    //no plantpatch found, plant one
                    GameObject plantPatch = Instantiate(plantPatchPrefab, hit.point, Quaternion.identity); // plantpatch is generated at same position as hoe hit
                    plantPatch.GetComponent<PlantPatch>().Placed();

                    FindObjectOfType<GameLocation>().ItemPlaced(plantPatch);
                    // The effect spawns at the snapped cell rather than hit.point and is removed
                    // after 2 seconds.
                    Destroy(Instantiate(hitFXPrefab, GetHitLocation(), Quaternion.identity), 2f);

                }
                else if (hittedObj.layer == LayerMask.NameToLayer("PlantPatch"))
                {
                    //unspawn plantpatch object
                    hittedObj.GetComponent<PlantPatch>().DigUp();
                }

                acted = true;
            }
        }
    }
}
