/*
 * On use, looks for ground at a grid-snapped spot three units ahead of the owner; when the throw
 * animation starts, it spawns an EquipmentBombProjectile that flies there. Each throw takes one
 * bomb from the avatar's inventory and unequips when none remain. The held mesh hides and
 * reappears after showBombDelay.
 */
using Dallalor.Core;
using Dallalor.Player;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Equipment
{
    public class EquipmentBomb : EquipmentBase
    {
        [Header("Bomb")] 
        [SerializeField] private float showBombDelay = 0.5f;
        [SerializeField] private GameObject bombPrefab;
        [SerializeField] private Transform hitMarker;
        [SerializeField] private MeshRenderer bombMesh;

        private bool success;
        private Vector3 bombLandPosition;

        public override void Use()
        {
            base.Use();

            success = false;
            // Casts down from one unit above the target over a distance of two units, so the
            // ground must lie within one unit above or below the target height. Otherwise success
            // stays false and AnimStart throws nothing.
            if (Physics.Raycast(GetHitLocation() + new Vector3(0, 1, 0), 
                    -Vector3.up, 
                    out RaycastHit hit, 2, 
                    Globals.GetLayerMaskInt("Ground")))
            {
                bombLandPosition = hit.point;
                success = true;
            }
        }

        private Vector3 GetHitLocation()
        {
            Vector3 target = owner.transform.position + (owner.transform.forward.normalized * 3);
            // Rounds x and z to whole units: for example, an owner at x 0.4 facing +x gives 3.4,
            // which snaps to 3.
            return new Vector3(Mathf.Round(target.x / 1) * 1, target.y, Mathf.Round(target.z / 1) * 1);
        }

        private void LateUpdate()
        {
            hitMarker.transform.position = GetHitLocation();
            hitMarker.transform.rotation = Quaternion.identity;
        }
        
        public override void AnimStart()
        {
            if (success)
            {
                bombMesh.enabled = false;               
                GameObject bombOb = Instantiate(bombPrefab, transform.position, Quaternion.identity);
                bombOb.GetComponent<EquipmentBombProjectile>().Spawn(transform.position, bombLandPosition);

                Avatar av = owner.GetComponent<Avatar>();
                av.inventory.DecreaseItem(gameObject, 1);
                if (av.inventory.GetCount(gameObject) == 0) av.UnEquip();
                
                Invoke( nameof(ShowMesh), showBombDelay);
            }
        }

        private void ShowMesh()
        {
            bombMesh.enabled = true;
        }
    }
}
