/*
 * Plants a held seed in two steps. Use checks the grid cell in front of the owner for a planting
 * area that accepts this seed and chooses the plant, and AnimStart later plants it there. The
 * plantable flag and toPlant carry that decision between the two calls. A successful plant removes
 * one seed from the inventory and destroys the equipped item when none are left. It also
 * increments a game stat if one is set. While the seed is equipped, LateUpdate keeps a marker on
 * the target cell.
 */
using System.Collections.Generic;
using FMODUnity;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using Dallalor.Player;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Gardening
{
    public class Seed : EquipmentBase
    {
        [SerializeField] private Transform hitMarker;
        public GameObject plant;
        private bool plantable;
        public bool randomPlant;
        [SerializeField] private List<GameObject> randomPlantOptions;
        /// <summary>
        /// Chosen in Use. With randomPlant set, it is picked uniformly from randomPlantOptions.
        /// </summary>
        private GameObject toPlant;
        public PlantingArea.Type groundType;

        [SerializeField] private StringValue statIncrementOnPlant;

        public override void Use()
        {
            base.Use();

            if (Physics.SphereCast(GetHitLocation() + new Vector3(0, 2, 0), 0.45f, -Vector3.up, out var hit, 4,
                    Globals.GetLayerMaskInt("PlantPatch", true)))
            {
                toPlant = plant;
                if (randomPlant)
                {
                    toPlant = randomPlantOptions[Random.Range(0, randomPlantOptions.Count)];
                }
                var plantingArea = hit.collider.gameObject.GetComponent<PlantingArea>();
                if (plantingArea.CanPlant(this))
                {
                    plantable = true;
                    return;
                }
            }

            // Reached when no patch is hit or the area refuses the seed, so the fail animation
            // plays instead.
            anim.Play(failStateName);
        }

        private Vector3 GetHitLocation()
        {
            //move ahead of player
            var pos = owner.transform.position + owner.transform.forward.normalized;
            //round
            var gridSize = 1f;
            // Snaps x and z to a 1-unit grid and keeps y. For example, an owner at (2.3, 0, 4.6)
            // facing +x targets (3.3, 0, 4.6), which rounds to (3, 0, 5).
            pos = new Vector3(Mathf.Round(pos.x / gridSize) * gridSize, pos.y, Mathf.Round(pos.z / gridSize) * gridSize);
            return pos;
        }

        private void LateUpdate()
        {
            if (equipped)
            {
                hitMarker.transform.position = GetHitLocation();
                hitMarker.transform.rotation = Quaternion.identity;
            }
        }

        public override void AnimStart()
        {
            base.AnimStart();
            if (plantable)
            {
                // The cell is cast again because the owner may have moved or turned since Use; a
                // miss here uses up no seed.
                if (Physics.SphereCast(GetHitLocation() + new Vector3(0, 2, 0), 0.45f, -Vector3.up, out var hit, 4,
                        Globals.GetLayerMaskInt("PlantPatch", true)))
                {
                    var plantingArea = hit.collider.gameObject.GetComponent<PlantingArea>();
                    if (plantingArea.Plant(toPlant))
                    {
                        var avatar = owner.GetComponent<Avatar>();
                        avatar.inventory.DecreaseItem(gameObject, 1);
                        if (avatar.inventory.GetCount(gameObject) == 0)
                        {
                            avatar.DestroyEquipped();
                        }

                        if (statIncrementOnPlant != null)
                        {
                            GameStats.IncrementStat(statIncrementOnPlant.value, 1);
                        }
                    }
                }

                // Cleared whether or not planting succeeded, so each accepted Use plants at most
                // once.
                plantable = false;
            }
        }
    }
}
