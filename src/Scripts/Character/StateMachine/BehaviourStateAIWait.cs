/*
 * Animator state in which a villager stands still and waits on the target in moveData. It turns to
 * face the target and raises interacting once an Interact target accepts interactions within 3
 * units. It fails through interact_wait_fail after 5 s, on a missing target or on StopState. The
 * failed flag latches, so nothing more happens until the state is entered again.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using Dallalor.Core;

namespace Dallalor.Character
{
    public class BehaviourStateAIWait : BehaviourStateAI
    {
        public float timeInState = 0f;
        InteractableObjectBase interactable;
        public float checkInterval;
        public float timeSinceCheck = 0f;

        public bool failed = false;

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateEnter(animator, stateInfo, layerIndex);

            // Each entry gets a random check interval between 0.01 and 0.1 s, so villagers don't
            // all check on the same frame.
            checkInterval = UnityEngine.Random.Range(0.01f, 0.1f);

            timeInState = 0f;
            failed = false;

            animator.SetFloat("walk_speed", 0f);
        }

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateUpdate(animator, stateInfo, layerIndex);

            if(failed)
            {
                return;
            }

            timeInState += Time.deltaTime;
            // The first 0.1 s in the state does nothing; after 5 s the wait fails.
            if (timeInState < 0.1f) return;
            if (timeInState >= 5f)
            {
                Fail();
                return;
            }

            if (behaviourController.moveData == null) return;

            if (behaviourController.moveData.target)
            {
                //face the target, staying upright
                Transform root = gameObject.transform.parent.parent;
                root.LookAt(behaviourController.moveData.target.transform.position);
                float yaw = root.eulerAngles.y;
                // Keeping only the yaw leaves the root upright even when the target is higher or
                // lower.
                root.eulerAngles = new Vector3(0f, yaw, 0f);

                // A target more than 3 units away sends the villager walking again toward its
                // current position. The rest of this update still runs, but the 3-unit interact
                // check below cannot pass.
                if (UnityEngine.Vector3.Distance(gameObject.transform.position, behaviourController.moveData.target.transform.position) > 3f)
                {
                    animator.SetBool("wait_distance_increased", true);
                    behaviourController.moveData.position = behaviourController.moveData.target.transform.position;
                    animator.SetFloat("walk_speed", 1f);
                    failed = true;
                }
            }

            timeSinceCheck += Time.deltaTime;

            if (timeSinceCheck < checkInterval) return;
            timeSinceCheck = 0f;

            if(behaviourController.moveData.mode == StateBehaviourController.MoveBehaviourObject.Mode.Interact)
            {
                if(behaviourController.moveData.target == null)
                {
                    WSDebug.Log("Waiting to interact on null object! ", gameObject);
                    Fail();
                    return;
                }

                interactable = behaviourController.moveData.target.GetComponent<InteractableObjectBase>();

                //interactable could be null for the shopping laptop/conversations stand
                if (!interactable)
                {
                    Debug.LogError(gameObject.name + ": Interactable gone?");
                    animator.SetBool("interact_wait_fail", true);
                    failed = true;
                    return;
                }

                // A busy target just keeps the villager waiting until the 5 s timeout.
                if (!interactable.canReceiveInteractions) return;

                if (UnityEngine.Vector3.Distance(gameObject.transform.position, behaviourController.moveData.target.transform.position) <= 3f)
                {
                    animator.SetBool("interacting", true);
                }
            }
        }

        private void Fail()
        {
            animator.SetBool("interact_wait_fail", true);
            failed = true;
        }

        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            interactable = null;
        }

        /// <summary>
        /// An external stop is treated exactly like a timeout.
        /// </summary>
        public override void StopState()
        {
            Fail();
        }
    }
}
