/*
 * Drives a watering can that either waters or refills, depending on what lies in front of the
 * owner. Use casts down at the target cell. If the highest hit is ground it runs the normal use
 * animation; otherwise it plays the fill animation, and the filling flag tells AnimEnd which case
 * finished. Pouring shows an effect and animates the bar down by one. AnimEnd then waters a patch
 * under each of the first hitLocationCount cells and spends one unit, or sets the can to capacity
 * on refill. When each bar animation ends, the level is stored into the equipped inventory entry.
 */
using System.Collections;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Equipment;
using Dallalor.Player;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Gardening
{
    public class WateringCan : EquipmentBase
    {
        [SerializeField] private GameObject pourFX;
        [SerializeField] private float pourDuration = 1f;
        [SerializeField] private int capacity;
        
        /// <summary>
        /// Pours left, from 0 to capacity. It is set to capacity on refill and lowered by one for
        /// each watering pour.
        /// </summary>
        [HideInInspector] public int fillAmount;
        [SerializeField] private string fillAnimation;
        private bool filling;
        [SerializeField] private int hitLocationCount = 1;
        [SerializeField] private System.Collections.Generic.List<Transform> hitMarkers;
        [Header("UI"), SerializeField] private RectTransform fillUI;
        private Vector3 fillUILastFramePos;
        [SerializeField] private Image fillBar;
        [SerializeField] private Canvas canvas;
        
        // Start is called before the first frame update
        void Start()
        {
            pourFX.SetActive(false);
        }

        public override void Equip(GameObject owner)
        {
            base.Equip(owner);
            UpdateUI();
        }

        public void UpdateUI()
        {
            // Shows the level as a fraction of capacity, so 2 of 4 gives 0.5.
            fillBar.fillAmount = (float)fillAmount / (float)capacity;
            fillUI.gameObject.SetActive(true);
        }

        public override void UnEquip()
        {
            fillUI.gameObject.SetActive(false);
            base.UnEquip();
        }

        private void OnGUI()
        {
            if (!fillUI.gameObject.activeInHierarchy)
            {
                return;
            }
            // Repositions the bar on every GUI pass at the canvas point for 1 unit right and 0.5
            // up from the owner in world space.
            fillUI.position = Globals.WorldToCanvasPoint(owner.transform.position + new Vector3(1, .5f, 0), canvas, null);
        }

        public override void Use()
        {
            if (!_avatar)
            {
                _avatar = owner.GetComponent<Avatar>();
            }
            
            // Hits on ground and water are sorted highest first, so the top surface decides: water
            // lying above the ground counts as a refill spot.
            var hits = Physics.SphereCastAll(GetHitLocation(0) + new Vector3(0, 2, 0), 0.45f, -Vector3.up, 4,
                LayerMask.GetMask("Ground", "Water")).OrderByDescending(hit => hit.point.y).ToList();


            if (hits.Any())
            {
                if (hits[0].collider.gameObject.layer == LayerMask.NameToLayer("Ground"))
                {
                    filling = false;
                    base.Use();
                }
                else
                {
                    Fill();
                }
            }
        }

        private void Fill()
        {
            filling = true;
            anim.Play(fillAnimation);
        }
        
        private Vector3 GetHitLocation(int index)
        {
            //move ahead of player
            var pos = owner.transform.TransformPoint(new Vector3(0, 0, 1));
            //round
            var gridSize = 1f;
            // Snaps the point one unit ahead to a 1-unit grid on x and z, as Seed does.
            pos = new Vector3(Mathf.Round(pos.x / gridSize) * gridSize, pos.y, Mathf.Round(pos.z / gridSize) * gridSize);

            if (index == 0)
            {
                return pos;
            }

            // Indexes 1 and 2 are the neighbouring cells across the facing direction. Facing
            // mostly along x, for example forward (0.98, 0, 0.2), gives cells at ±1 in z;
            // otherwise they are at ±1 in x. Any other index returns the centre cell.
            var z = Vector3.Dot(owner.transform.forward, Vector3.forward);

            if (Mathf.Abs(Vector3.Dot(owner.transform.forward, Vector3.right)) > Mathf.Abs(z))
            {
                if (index == 1)
                {
                    return pos + new Vector3(0, 0, 1);
                }

                if (index == 2)
                {
                    return pos + new Vector3(0, 0, -1);
                }
            }
            else
            {
                if (index == 1)
                {
                    return pos + new Vector3(1, 0, 0);
                }

                if (index == 2)
                {
                    return pos + new Vector3(-1, 0, 0);
                }
            }

            return pos;
        }

        private void LateUpdate()
        {
            // Places one marker per entry in hitMarkers, regardless of hitLocationCount.
            for (int i = 0; i < hitMarkers.Count; i++)
            {
                hitMarkers[i].transform.position = GetHitLocation(i);
                hitMarkers[i].transform.rotation = Quaternion.identity;
            }
        }

        public override void AnimEnd()
        {
            base.AnimEnd();
            if (!filling)
            {
                // An empty can still plays the use animation, but it waters nothing and spends
                // nothing.
                if (fillAmount == 0)
                {
                    return;
                }

                for (int i = 0; i < hitLocationCount; i++)
                {
                    //watering
                    if (Physics.SphereCast(GetHitLocation(i) + new Vector3(0, 2, 0), 0.45f, -Vector3.up, out var hit, 4,
                            Globals.GetLayerMaskInt("PlantPatch", true)))
                    {
                        hit.collider.gameObject.GetComponent<PlantPatch>().Water();
                    }
                }

                // One unit is spent per pour, no matter how many patches were watered.
                fillAmount = Mathf.Max(0, fillAmount - 1);
                if (fillAmount == 0)
                {
                    // An empty can leaves no item data in the equipped slot.
                    owner.GetComponent<Avatar>().inventory.equipped.itemData = null;
                }
            }
            else
            {
                fillAmount = capacity;
                // Refill animates the bar from empty to full over 0.2 seconds, whatever the level
                // was before.
                StartCoroutine(AnimateFill(0f, capacity, 0.2f));
            }
        }

        public override void AnimStart()
        {
            // Sound, effect and the bar drop start only when there is water; the unit itself is
            // spent in AnimEnd.
            if (fillAmount > 0)
            {
                if (!string.IsNullOrEmpty(useSound))
                {
                    StartCoroutine(PlayUseSound());
                }

                pourFX.SetActive(true);
                Invoke(nameof(StopFX), pourDuration);
                // Animates from the current level to one less over the pour. For example, 3 of 5
                // moves the bar from 0.6 to 0.4 in 1 second by default.
                StartCoroutine(AnimateFill(fillAmount, fillAmount - 1, pourDuration));
            }
        }

        void StopFX()
        {
            pourFX.SetActive(false);
        }

        IEnumerator AnimateFill(float startAmount, float endAmount, float duration)
        {
            var t = 0f;
            var wait = new WaitForEndOfFrame();
            while (t < duration)
            {
                fillBar.fillAmount = Mathf.Lerp(startAmount / capacity, endAmount / capacity, t / duration);
                t += Time.deltaTime;
                yield return wait;
            }

            fillBar.fillAmount = endAmount / capacity;
            // Saves fillAmount as it stands now, which AnimEnd may already have changed, into the
            // equipped entry so the level persists in the inventory.
            owner.GetComponent<Avatar>().inventory.equipped.itemData = new InventoryItemDataWateringCan(fillAmount);
        }
    }
}
