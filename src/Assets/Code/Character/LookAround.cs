/*
 * Turns a character's head joint toward a target every LateUpdate, on top of whatever pose the
 * animator set. A blend weight moves toward 1 while looking and back to 0 otherwise at turnSpeed
 * per second, and the turn is capped at maxHeadAngle. LookTarget sets the target, and CancelLook
 * clears it either at once or after returnDelay through a coroutine that CancelReturn stops. When
 * canLookAway is on, the target is dropped once it leaves the front cone, and looking waits while
 * the current animator state behaviour forbids it.
 */
using System.Collections;
using UnityEngine;

namespace Dallalor.Character
{
    public class LookAround : MonoBehaviour
    {
        public Animator animator;
        public Transform headJoint;
        [HideInInspector]
        public Material eyeMaterial;
        [HideInInspector]
        public bool canLookAway = true;

        [SerializeField]
        private float maxHeadAngle = 70f;
        [SerializeField]
        private float turnSpeed = 4f;
        [SerializeField]
        private float returnDelay = 1f;

        private Transform lookTransform;
        private Vector3 lookOffset;
        private Vector3 lookPoint;
        private float weight;
        private Quaternion baseRotation;
        private Quaternion appliedRotation;
        private Coroutine returnRoutine;

        private void Awake()
        {
            if (headJoint)
            {
                // Starting both equal makes the first LateUpdate take the authored pose as the
                // base to turn from.
                baseRotation = appliedRotation = headJoint.localRotation;
            }
        }

        public void LookTarget(GameObject target = null, Vector3 offset = default)
        {
            // Passing no target clears the look, so the head eases back to rest.
            lookTransform = target ? target.transform : null;
            lookOffset = offset;
        }

        public void LookTarget(GameObject target, bool atHead)
        {
            // With atHead the look aims at the other character's head joint when it has a
            // LookAround with one, otherwise at the target's root; target must not be null.
            LookAround other = atHead ? target.GetComponentInChildren<LookAround>() : null;
            lookTransform = other && other.headJoint ? other.headJoint : target.transform;
            lookOffset = Vector3.zero;
        }

        public void CancelLook(bool delayed = true)
        {
            CancelReturn();
            if (delayed)
            {
                // Any pending return is stopped first, so at most one return coroutine runs.
                returnRoutine = StartCoroutine(ReturnAfterDelay());
            }
            else
            {
                lookTransform = null;
            }
        }

        public void CancelReturn()
        {
            if (returnRoutine != null)
            {
                StopCoroutine(returnRoutine);
                returnRoutine = null;
            }
        }

        private IEnumerator ReturnAfterDelay()
        {
            yield return new WaitForSeconds(returnDelay);
            lookTransform = null;
            returnRoutine = null;
        }

        public bool InFrontOfMe(GameObject other)
        {
            Vector3 toOther = other.transform.position - transform.position;
            Vector3 forward = transform.forward;
            // Heights are flattened so only the horizontal angle counts: with maxHeadAngle 70 the
            // cone is 140 degrees wide.
            toOther.y = 0f;
            forward.y = 0f;
            return Vector3.Angle(forward, toOther) <= maxHeadAngle;
        }

        private bool StateAllowsLook()
        {
            if (!animator) return true;
            BehaviourStateAI aiState = animator.GetAIStateBehaviour();
            // An AI state behaviour on the current state wins over a plain one; with no animator
            // or no behaviour, looking is allowed.
            if (aiState) return aiState.lookAround;
            BehaviourState state = animator.GetStateBehaviour();
            return !state || state.lookAround;
        }

        private void LateUpdate()
        {
            // With canLookAway off the target is followed whatever the animator state or
            // direction.
            bool looking = lookTransform && (!canLookAway || StateAllowsLook());
            if (looking && canLookAway && !InFrontOfMe(lookTransform.gameObject))
            {
                lookTransform = null;
                looking = false;
            }
            if (looking)
            {
                // lookPoint changes only while looking, so as the weight falls the head eases back
                // from the last point it looked at.
                lookPoint = lookTransform.position + lookOffset;
            }
            // Example: turnSpeed 4 takes the weight from 0 to 1 in a quarter of a second.
            weight = Mathf.MoveTowards(weight, looking ? 1f : 0f, turnSpeed * Time.deltaTime);

            if (!headJoint) return;

            //the animator rewrites the head every frame; keep its pose as the base to turn from
            if (headJoint.localRotation != appliedRotation)
            {
                baseRotation = headJoint.localRotation;
            }
            Quaternion rest = headJoint.parent.rotation * baseRotation;
            Quaternion turn = Quaternion.FromToRotation(transform.forward, lookPoint - headJoint.position);
            // Caps the turn at maxHeadAngle degrees, even when the point is behind the character.
            turn = Quaternion.RotateTowards(Quaternion.identity, turn, maxHeadAngle);
            // At weight 0 this is exactly the rest pose; at 1 it is the full capped turn applied
            // on top of it.
            headJoint.rotation = Quaternion.Slerp(rest, turn * rest, weight);
            // Stored so the next frame can tell whether the animator has rewritten the head.
            appliedRotation = headJoint.localRotation;
        }
    }
}
