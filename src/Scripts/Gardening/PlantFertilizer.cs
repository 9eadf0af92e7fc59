/*
 * Equipment that applies itself as fertilizer to plant patches on the grid cell in front of the
 * owner and on up to two cells beside it. Use runs the same downward sphere casts as the apply
 * step to check whether any targeted patch still lacks fertilizer, and plays the fail animation if
 * none does. AnimStart then fertilizes each such patch, removes one item from the inventory, and
 * drops the equipped item when the stack runs out. PlantBase reads the public multipliers to scale
 * harvest time and quality chances.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using Dallalor.Player;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dallalor.Gardening
{
    public class PlantFertilizer : EquipmentBase
    {

        /// <summary>
        /// Generic Fertilizer, applies plant fertilizer to plantpatch under and in front of player
        /// based on the rotation
        /// </summary>

        [SerializeField] List<Transform> hitMarkers;

        /// <summary>
        /// Indices above 2 fall back to the center cell, so values over 3 only repeat casts on that
        /// cell.
        /// </summary>
        public int hitLocationCount = 1;
        /// <summary>
        /// 0 leaves a plant's harvest time unchanged.
        /// </summary>
        public float harvestAgeMultiplier = 0;
        [Header("Fertilizer")]
        public float mediumQualityChanceMultiplier = 1.5f;
        public float highQualityChanceMultiplier = 1.5f;
        /// <summary>
        /// Set by Use and read by AnimStart, so Use must run before the animation start event.
        /// </summary>
        bool success = false;

        public override void Use()
        {
            base.Use();
            success = false;
            for (int i = 0; i < hitLocationCount; i++)
            {
                //raycast from here to find a plant
                if (Physics.SphereCast(GetHitLocation(i) + new Vector3(0, 2, 0), 0.45f, -Vector3.up, out RaycastHit hit, 4, Globals.GetLayerMaskInt("PlantPatch", true)))
                {
                    //there is at least a plantpatch without fertilizer nearby
                    if (!hit.collider.gameObject.GetComponent<PlantPatch>().HasFertilizer())
                        success = true;
                }
            }

            if (!success)
            {
                //kick out
                anim.Play(failStateName);
            }
        }
        Vector3 GetHitLocation(int index)
        {
            // TransformPoint places the cell one unit along the owner's local z, which also
            // follows the owner's scale.
            Vector3 loc = owner.transform.TransformPoint(new Vector3(0, 0, 1)); //a block in front of player
            Vector3 loc2 = new Vector3(Mathf.Round(loc.x / 1) * 1, loc.y, Mathf.Round(loc.z / 1) * 1);

            if (index == 0) return loc2;

            // Side cells lie across the facing: facing mostly along x, e.g. forward (0.9, 0, 0.4),
            // gives cells at z ± 1; otherwise they are at x ± 1.
            float dot = Vector3.Dot(owner.transform.forward, Vector3.forward);
            if (Mathf.Abs(Vector3.Dot(owner.transform.forward, Vector3.right)) > Mathf.Abs(dot))
            {
                if (index == 1) return loc2 + new Vector3(0, 0, 1);
                else if (index == 2) return loc2 + new Vector3(0, 0, -1);
            }
            else
            {
                if (index == 1) return loc2 + new Vector3(1, 0, 0);
                else if (index == 2) return loc2 + new Vector3(-1, 0, 0);
            }
            return loc2;
        }

        void LateUpdate()
        {
            // Every marker is positioned whatever hitLocationCount is; markers past index 2 land
            // on the center cell.
            for (int i = 0; i < hitMarkers.Count; i++)
            {
                hitMarkers[i].transform.position = GetHitLocation(i); //show hit location even before use
                hitMarkers[i].transform.rotation = Quaternion.identity;
            }
        }

        public override void AnimStart()
        {
            base.AnimStart();
            Player.Avatar av = owner.GetComponent<Player.Avatar>();
            if (!success)
            {
                //kick out
                return;
            }

            // Patches are checked again here, so one fertilized between Use and this event is
            // skipped.
            for (int i = 0; i < hitLocationCount; i++)
            {
                //raycast from here to find a plant
                if (Physics.SphereCast(GetHitLocation(i) + new Vector3(0, 2, 0), 0.45f, -Vector3.up, out RaycastHit hit, 4, Globals.GetLayerMaskInt("PlantPatch", true)))
                {
                    if (!hit.collider.gameObject.GetComponent<PlantPatch>().HasFertilizer())
                        hit.collider.gameObject.GetComponent<PlantPatch>().Fertilize(this);
                }
            }


            // One item is used per action, however many patches were fertilized.
            av.inventory.DecreaseItem(gameObject, 1);
            if (av.inventory.GetCount(gameObject) == 0)
                av.DestroyEquipped();
        }
    }
}
