/*
 * Animator state that walks the villager's NavMeshAgent to the destination in moveData. On entry
 * it disables the obstacle, sets the agent's destination and its avoidance priority. Each frame it
 * gives up on an unreachable destination, a stuck agent or a target that stopped accepting
 * interactions, and otherwise checks for arrival. An Interact arrival sets interact_wait; other
 * stops zero walk_speed. On exit the agent is disabled and the obstacle re-enabled.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using Dallalor.Core;

namespace Dallalor.Character
{
    public class BehaviourStateAIWalk : BehaviourStateAI
    {
        StateBehaviourController.MoveBehaviourObject walkData;
        bool arrived;

        float closeEnough = 1f;
        float enteredTime;
        Vector3 lastCheckPosition;
        float lastStuckCheckTime;

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            this.animator = animator;
            gameObject = animator.gameObject;
            navObstacle = gameObject.transform.parent.GetComponentInParent<NavMeshObstacle>();

            //these sometimes end up enabled, make sure the obstacle is off while walking
            navObstacle.enabled = false;

            base.OnStateEnter(animator, stateInfo, layerIndex);

            navAgent = gameObject.transform.parent.GetComponentInParent<NavMeshAgent>();
            // The integer range gives 40 to 48, less important than idle villagers at 10.
            navAgent.avoidancePriority = UnityEngine.Random.Range(40, 49);

            walkData = behaviourController.moveData;
            arrived = false;
            enteredTime = Time.time;

            lastStuckCheckTime = enteredTime;

            lastCheckPosition = gameObject.transform.position;

            // Interactable targets use the precomputed approach position. Other targets, such as
            // villagers, use their position at entry, and the destination is not refreshed later.
            // No target means walkData.position; no move data at all stops the agent.
            if (walkData != null && walkData.target)
            {
                if (walkData.target.GetComponent<InteractableObject>())
                {
                    navAgent.destination = walkData.position;
                }
                else
                {
                    navAgent.destination = walkData.target.transform.position;
                }
            }
            else if (walkData != null && !walkData.target)
            {
                navAgent.destination = walkData.position;
            }
            else
            {
                navAgent.isStopped = true;
            }
        }

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateUpdate(animator, stateInfo, layerIndex);

            if (arrived) return;

            navAgent.isStopped = false;

            // A path is calculated every frame to walkData.position, which for non-interactable
            // targets can differ from the agent's destination.
            if (CanIGetToDestination() == false)
            {
                Stop();
                return;
            }

            //If they're stuck, just give them a new task
            if (IsStuck())
            {
                Stop();
                return;
            }

            //Cancel if object is not in a valid state
            if (walkData.target && walkData.mode != StateBehaviourController.MoveBehaviourObject.Mode.Follow
                && walkData.target.GetComponent<InteractableObject>()
                && !walkData.target.GetComponent<InteractableObject>().canReceiveInteractions)
            {
                Stop();
                return;
            }

            //If the target in our walky thing is a villager, we must make sure we're close enough to start our interaction
            if (walkData.target && walkData.target.GetComponent<Villager>()) closeEnough = 2f;
            else closeEnough = 0.5f;

            if (walkData.mode == StateBehaviourController.MoveBehaviourObject.Mode.Follow) closeEnough = 2f;

            float remaining = navAgent.remainingDistance;

            // While a path is still pending, remainingDistance is not reliable, so the
            // straight-line distance to walkData.position is used instead.
            if (navAgent.pathPending)
            {
                remaining = Vector3.Distance(gameObject.transform.position, walkData.position);
            }

            if (remaining <= closeEnough)
            {
                // A walk without a target ends here. Follow mode and Walk mode with a target do
                // not stop at the threshold and keep updating.
                if (walkData.target == false)
                {
                    Stop();
                    return; 
                }

                if(walkData.mode == StateBehaviourController.MoveBehaviourObject.Mode.Interact)
                {
                    navAgent.isStopped = true;
                    arrived = true;

                    animator.SetBool("interact_wait", true);
                }             
            }
        }

        /// <summary>
        /// Setting arrived freezes further updates for this entry; walk_speed 0 is the stop signal.
        /// </summary>
        private void Stop()
        {
            navAgent.isStopped = true;
            arrived = true;
            animator.SetFloat("walk_speed", 0f);
        }

        private bool CanIGetToDestination()
        {
            if (walkData == null) return false;

            NavMeshPath testPath = new NavMeshPath();

            bool foundPath = navAgent.CalculatePath(walkData.position, testPath);

            if (!foundPath) return false;

            if(testPath.status == NavMeshPathStatus.PathInvalid || testPath.status == NavMeshPathStatus.PathPartial)
            {
                return false;
            }

            return true;
        }

        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            walkData = null;
            navAgent.avoidancePriority = 10;

            navAgent.enabled = false;
            navObstacle.enabled = true;
        }

        public override void StopState()
        {
            Stop();
        }

        /// <summary>
        /// The position is sampled every 2 s, the first sample 2 s after entry. Moving under 1 unit
        /// since the last sample counts as stuck: 0.8 units in 2 s stops the walk.
        /// </summary>
        private bool IsStuck()
        {
            float time = Time.time;

            if(time >= lastStuckCheckTime + 2f)
            {
                lastStuckCheckTime = time;

                if(Vector3.Distance(gameObject.transform.position, lastCheckPosition) < 1f)
                {
                    return true;
                }

                lastCheckPosition = gameObject.transform.position;                
            }

            return false;
        }
    }
}
