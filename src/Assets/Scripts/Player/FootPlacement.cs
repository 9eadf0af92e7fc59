/*
 * Plants the feet on uneven ground with animator IK while the character stands still, lowering the
 * whole body so that the lower foot can reach the ground. Update resets everything whenever
 * walk_speed is positive and otherwise ramps a blend weight toward 1. OnAnimatorIK raycasts under
 * each foot, measures the body offset once per standing period and applies both the offset and the
 * foot targets scaled by that blend.
 */
using Dallalor.Core;
using UnityEngine;
namespace Dallalor.Player
{
    public class FootPlacement : MonoBehaviour
    {
        [SerializeField]
        private Transform leftFoot;
        [SerializeField]
        private Transform rightFoot;
        [SerializeField]
        private Vector3 jointOffset = new Vector3(0,0.2f,0);

        private Animator animator;

        /// <summary>
        /// Set once the body offset has been measured for the current standing period, and cleared
        /// whenever the character walks.
        /// </summary>
        private bool offsetChar = false;
        /// <summary>
        /// How far to lower the body, between 0 and 0.2.
        /// </summary>
        private float characterOffset = 0;
        /// <summary>
        /// IK weight and offset scale, from 0 to 1.
        /// </summary>
        private float blend = 0;

        private void Start()
        {
            animator = GetComponent<Animator>();
        }

        private void Update()
        {
            if (animator.GetFloat("walk_speed") > 0)
            {
                characterOffset = 0;
                transform.localPosition = new Vector3(0, 0, 0);
                offsetChar = false;
                blend = 0;
            }
            else
            {
                if (offsetChar)
                {
                     // At 6 per second the blend reaches 1 in about a sixth of a second.
                     blend = Mathf.Clamp01(blend + (Time.deltaTime * 6));
                }
            }
        }

        private void OnAnimatorIK()
        {
            if (!animator) return;
            //if we are running, don't mess the animation
            if (animator.GetFloat("walk_speed") > 0)
            {
                return;
            }
            //raycast for left foot
            RaycastHit leftHit;
            // The ray starts higher by however far the body is already lowered, so that lowering
            // it never pushes the ray origin below the ground; rays reach 0.6 down.
            Vector3 yOffset = new Vector3(0, Mathf.Abs(transform.localPosition.y), 0);
            if (Physics.Raycast(leftFoot.position + yOffset, -Vector3.up, out leftHit, 0.6f, Globals.GetLayerMaskInt("Ground")))
            {
                // Feet are pinned only when an offset was measured; on level ground it stays 0 and
                // the feet follow the animation.
                if (characterOffset > 0)
                {
                    animator.SetIKPosition(AvatarIKGoal.LeftFoot, leftHit.point + jointOffset);
                    animator.SetIKPositionWeight(AvatarIKGoal.LeftFoot, blend);
                    animator.SetIKRotationWeight(AvatarIKGoal.LeftFoot, blend);
                }
                else
                {
                    animator.SetIKPositionWeight(AvatarIKGoal.LeftFoot, 0);
                    animator.SetIKRotationWeight(AvatarIKGoal.LeftFoot, 0);
                }
            }
            else
            {
                animator.SetIKPositionWeight(AvatarIKGoal.LeftFoot, 0);
                animator.SetIKRotationWeight(AvatarIKGoal.LeftFoot, 0);
            }

            //raycast for right foot
            RaycastHit rightHit;
            if (Physics.Raycast(rightFoot.position + yOffset, -Vector3.up, out rightHit, 0.6f, Globals.GetLayerMaskInt("Ground")))
            {
                if (characterOffset > 0)
                {
                    animator.SetIKPosition(AvatarIKGoal.RightFoot, rightHit.point + jointOffset);
                    animator.SetIKPositionWeight(AvatarIKGoal.RightFoot, blend);
                    animator.SetIKRotationWeight(AvatarIKGoal.RightFoot, blend);
                }
                else
                {
                    animator.SetIKPositionWeight(AvatarIKGoal.RightFoot, 0);
                    animator.SetIKRotationWeight(AvatarIKGoal.RightFoot, 0);
                }
            }
            else
            {
                animator.SetIKPositionWeight(AvatarIKGoal.RightFoot, 0);
                animator.SetIKRotationWeight(AvatarIKGoal.RightFoot, 0);
            }

            if (!offsetChar)
            {
                // No measuring happens while a stopping animation plays; returning here also skips
                // setting the body position this frame.
                if (animator.GetCurrentAnimatorStateInfo(0).IsName("Halt") ||
                    animator.GetCurrentAnimatorStateInfo(0).IsName("RunToIdle")) return;
                // The offset is measured only when the ground heights under the two feet differ by
                // more than 0.03.
                if (Mathf.Abs(rightHit.point.y - leftHit.point.y) > 0.03)
                {

                    // Right foot 0.35 above its hit and left foot 0.22 gives max 0.35, minus
                    // jointOffset 0.2, which is 0.15 and lies within the 0 to 0.2 clamp.
                    characterOffset = Mathf.Clamp(Mathf.Max(rightFoot.position.y - rightHit.point.y, leftFoot.position.y - leftHit.point.y) - jointOffset.y, 0, 0.2f);
                }
                blend = 0;
                offsetChar = true;
            }

            // The body drops by offset times blend, for example 0.15 * 0.5 = 0.075 midway through
            // the blend.
            transform.localPosition = new Vector3(0, -characterOffset * blend, 0);
        }
    }
}
