/*
 * Picks a target in front of or beneath the owning character when the equipment is used, and lets
 * the base use go ahead only when one is found. CheckForInteraction first overlaps a sphere ahead
 * of the owner and keeps the Hittable components whose TryHit accepts this equipment, choosing the
 * one most directly ahead; failing that, it can sphere-cast down at the hit location. The chosen
 * object stays in interactObject for subclasses to act on, and can drive a coroutine that turns
 * the owner to face it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;
using Random = UnityEngine.Random;

namespace Dallalor.Equipment
{
    public class EquipmentRaycast : EquipmentBase
    {
        [SerializeField] private float maxDistanceFromPlayer = 1;

        [SerializeField] private string[] activeOnLayers = { "Character", "Hittable" };
        [Header("Raycast Interact")]
        [SerializeField] private bool snapToGrid;
        [SerializeField] private GameObject hitMarker;
        [SerializeField] private bool doRayCastForward = true;
        [SerializeField] private float rayVerticalOffset = 2;
        [SerializeField] private float forwardSphereDistance = 0.6f;
        [SerializeField] private float forwardSphereRadius = 1f;
        [SerializeField] private bool rayCastDown = false;
        protected GameObject interactObject;
        [SerializeField] private bool blendAvatar;
        [SerializeField] private float blendTime;

        private Coroutine failAnimRoutine;

        /// <summary>
        /// The search runs first, so interactObject is already set when base.Use starts; on a miss
        /// the target is cleared and the fail animation state plays instead.
        /// </summary>
        public override void Use()
        {
            if (CheckForInteraction() == true)
            {
                base.Use();

                if (blendAvatar)
                {
                    // The coroutine runs on the owner's Avatar component, so it is tied to that
                    // component's lifetime rather than to this equipment's.
                    owner.GetComponent<Player.Avatar>().StartCoroutine(BlendAvatar());
                }
            }
            else
            {
                interactObject = null;
                _avatar = owner.GetComponent<Player.Avatar>();
                anim.Play(failStateName);
            }
        }

        /// <summary>
        /// The forward check wins over the downward one; on false, interactObject may be left as it
        /// was or set to null, which is why Use clears it on failure.
        /// </summary>
        bool CheckForInteraction()
        {
            if(doRayCastForward == true)
            {
                // The sphere's centre is rayVerticalOffset above the owner and
                // forwardSphereDistance ahead; with the defaults that is 2 up and 0.6 forward,
                // with radius 1.
                Collider[] forwardHits = Physics.OverlapSphere(owner.transform.position + new Vector3(0, rayVerticalOffset, 0) + owner.transform.forward * forwardSphereDistance, forwardSphereRadius, LayerMask.GetMask(activeOnLayers));

                if (forwardHits.Any())
                {
                    List<Hittable> hittables = new List<Hittable>();

                    foreach (var hit in forwardHits)
                    {
                        Hittable component = hit.gameObject.GetComponent<Hittable>();

                        if (component)
                        {
                            hittables.Add(component);
                        }
                    }

                    // Where is lazy, so Any stops at the first accepting hittable, and ToList
                    // below runs TryHit again over all of them.
                    var usableHittables = hittables.Where(h => h.TryHit(gameObject));

                    if (usableHittables.Any())
                    {
                        hittables = usableHittables.ToList();

                        //sort hittables by vector angle (smaller towards front is better)
                        hittables = hittables.OrderBy(h =>
                            {
                                return GetPointingFactorOfHittable(h.gameObject);
                            }).ToList();

                        //interactObject = list[0] so we can use this to interact with
                        interactObject = hittables[0].gameObject;
                        return true;
                    }
                }
            }

            //raycast down for hittable object - this is a fallback for e.g. stone ore that you need to be standing directly ontop of
            if(rayCastDown)
            {
                Debug.DrawLine(GetHitLocation() + new Vector3(0, rayVerticalOffset, 0), GetHitLocation());
                // A sphere of radius 0.45 is cast 2 units down from rayVerticalOffset above the
                // hit location; with several hits, only colliders with a Hittable count and the
                // one nearest the hit location is taken.
                RaycastHit[] hits = Physics.SphereCastAll(GetHitLocation() + new Vector3(0, rayVerticalOffset, 0), 0.45f, -Vector3.up, 2, LayerMask.GetMask(activeOnLayers));

                if (hits.Any())
                {
                    //if only 1 hit, we're done
                    if(hits.Length == 1)
                    {
                        // A single hit is taken even if it has no Hittable component.
                        interactObject = hits[0].collider.gameObject;
                        return true;
                    }

                    float minDist = 999999;
                    interactObject = null;

                    foreach (var hit in hits.Where(h => h.collider.gameObject.GetComponent<Hittable>()))
                    {
                        float pointFactor = Vector3.Distance(GetHitLocation(), hit.collider.gameObject.transform.position);

                        if (pointFactor < minDist)
                        {
                            minDist = pointFactor;
                            interactObject = hit.collider.gameObject;
                        }
                    }
                    return interactObject != null;
                }               
            }

            return false;
        }
        /// <summary>
        /// Returns a point maxDistanceFromPlayer ahead of the owner; with snapToGrid, x and z are
        /// rounded to whole units and y is kept, e.g. (2.4, 0.3, 3.6) becomes (2, 0.3, 4).
        /// </summary>
        protected Vector3 GetHitLocation()
        {
            Vector3 local = owner.transform.position + (owner.transform.forward.normalized * maxDistanceFromPlayer);

            if (snapToGrid == true)
            {
                return new Vector3(Mathf.Round(local.x / 1) * 1, local.y, Mathf.Round(local.z / 1) * 1);
            }
            else
            {
                return local;
            }
        }

        private void LateUpdate()
        {
            if(!hitMarker)
            {
                return;
            }


            hitMarker.transform.position = GetHitLocation();
            hitMarker.transform.rotation = Quaternion.identity;
        }

        /// <summary>
        /// Angle in degrees between the owner's forward and the direction to the target: 0 straight
        /// ahead, 90 to the side, 180 behind. Ascending order therefore puts the most directly
        /// faced target first.
        /// </summary>
        float GetPointingFactorOfHittable(GameObject toHittable)
        {
            //angle between from the hittable to the avatar and the avatars forward vector to the avatar - 
            //this gives us a lower point value to those hittables being "pointed" at by the avatar
            Vector3 targetDir = toHittable.transform.position - owner.transform.position;
            targetDir = targetDir.normalized;
            float angle = Mathf.Acos(Vector3.Dot(targetDir, owner.transform.forward)) * Mathf.Rad2Deg;
            return angle;
        }

        /// <summary>
        /// Turns the owner toward interactObject on the horizontal plane for blendTime seconds, at
        /// most deltaTime / blendTime radians per frame. For example, blendTime 0.5 and deltaTime
        /// 0.02 give 0.04 rad, about one radian overall, before LookAt snaps the facing exactly;
        /// with blendTime 0 only the snap runs.
        /// </summary>
        IEnumerator BlendAvatar()
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            float t = 0;
            Vector3 ownerPos = owner.transform.position;
            Vector3 interactablePos = new Vector3(interactObject.transform.position.x, ownerPos.y, interactObject.transform.position.z);
            Vector3 targetVector = interactablePos - ownerPos;

            while (t < blendTime)
            {
                float thisStep = (1 / blendTime) * Time.deltaTime;
                var targetRotation = Vector3.RotateTowards(owner.transform.forward, targetVector, thisStep, 1f);
                owner.transform.rotation = Quaternion.LookRotation(targetRotation);
                t += Time.deltaTime;
                yield return wait;
            }

            //snap to completion
            owner.transform.LookAt(new Vector3(interactablePos.x, ownerPos.y, interactablePos.z));
        }
    }
}
