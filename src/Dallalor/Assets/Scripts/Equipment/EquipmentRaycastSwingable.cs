/*
 * Swinging variant of the raycast equipment that acts on the target picked at use time once the
 * animation reports its hit frame. AnimHit calls Hit on the target's Hittable components and plays
 * success effects or a fail sound. AnimEnd then asks TryHit whether the target would accept
 * another swing, and stops using when none would.
 */
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Equipment
{
    public class EquipmentRaycastSwingable : EquipmentRaycast
    {
        [SerializeField] private GameObject successFX;
        [SerializeField] private Transform fxPoint;
        [FMODUnity.EventRef] public string successSound;
        [FMODUnity.EventRef] public string failSound;

        public override void AnimHit()
        {
            base.AnimHit();

            if (interactObject)
            {
                // HitObject stops at the first Hittable whose Hit returns true; when none does, it
                // clears interactObject, so AnimEnd then calls StopUsing.
                if (HitObject(interactObject, transform.position))
                {
                    Success();
                }
                else
                {
                    if (string.IsNullOrEmpty(failSound) == false && fxPoint)
                    {
                        FMODUnity.RuntimeManager.PlayOneShot(failSound, fxPoint.position);
                    }
                }
            }
            else
            {
                if (string.IsNullOrEmpty(failSound) == false && fxPoint)
                {
                    FMODUnity.RuntimeManager.PlayOneShot(failSound, fxPoint.position);
                }
            }
        }

        public override void AnimStart()
        {
        }

        /// <summary>
        /// Marks the equipment used; when the target has no Hittable components it returns without
        /// clearing the target or calling StopUsing.
        /// </summary>
        public override void AnimEnd()
        {
            hasBeenUsed = true;

            if (!interactObject)
            {
                StopUsing();
            }
            else
            {
                Hittable[] hittables = interactObject.GetComponents<Hittable>();

                if (hittables.Length == 0)
                {
                    return;
                }

                bool hitSomething = false;

                foreach (var h in hittables)
                {
                    if (h.TryHit(gameObject))
                    {
                        hitSomething = true;
                    }
                }

                if (!hitSomething)
                {
                    interactObject = null;

                    StopUsing();
                }
            }
        }

        protected virtual bool HitObject(GameObject hit, Vector3 position)
        {
            Hittable[] hittables = hit.GetComponents<Hittable>();

            if (hittables.Length == 0)
                return false;

            foreach (var h in hittables)
            {
                if (h.Hit(gameObject))
                {
                    return true;
                }
            }

            interactObject = null;
            return false;
        }

        void Success()
        {
            if (successFX && fxPoint)
            {
                // The effect is spawned at fxPoint and removed after one second; both it and the
                // sound need fxPoint set.
                GameObject fx = Instantiate(successFX);
                fx.transform.position = fxPoint.position;
                Destroy(fx, 1);
            }

            if (string.IsNullOrEmpty(successSound) == false && fxPoint)
            {
                FMODUnity.RuntimeManager.PlayOneShot(successSound, fxPoint.position);
            }
        }
    }
}
