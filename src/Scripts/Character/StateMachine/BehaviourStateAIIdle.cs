/*
 * Animator state behaviour for an idle villager. Each frame until it acts, it takes a queued
 * interaction, wanders to a random reachable point or heads to a random nearby interactable.
 * Acting means storing a MoveBehaviourObject in the shared behaviourController.moveData and
 * setting walk_speed to 1. Reachability is tested by briefly swapping the NavMeshObstacle for the
 * NavMeshAgent. The acted flag allows at most one decision per entry into the state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Dallalor.Core;

namespace Dallalor.Character
{
    public class BehaviourStateAIIdle : BehaviourStateAI
    {
        float timeSinceRandom;
        bool acted;

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateEnter(animator, stateInfo, layerIndex);
            // The agent and obstacle sit on the animator object's parent or above, and the
            // Villager sits two levels up.
            gameObject = animator.gameObject;
            navAgent = gameObject.transform.parent.GetComponentInParent<NavMeshAgent>();
            navObstacle = gameObject.transform.parent.GetComponentInParent<NavMeshObstacle>();
            // Clearing this means a target left over from an earlier walk is never reused.
            behaviourController.moveData = null;
            timeSinceRandom = 0f;
            acted = false;

            // In Unity a lower avoidance priority counts as more important, so an idle villager
            // (10) takes precedence over walkers, which use 40 to 48.
            navAgent.avoidancePriority = 10;
        }

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateUpdate(animator, stateInfo, layerIndex);
            // The timer runs even after acting, or while AI is off or a conversation is locked.
            timeSinceRandom += Time.deltaTime;

            if (acted) return;

            if (!villagerComponent)
            {
                villagerComponent = gameObject.transform.parent.parent.GetComponent<Villager>();
            }

            if (villagerComponent.villagerData.aiOff || villagerComponent.conversationLocked)
                return;

            // A fresh spawn acts at once and skips the 2 s wait.
            if (behaviourController.justSpawned)
            {
                DoSomething();
                behaviourController.justSpawned = false;
                return;
            }

            // A queued interaction goes ahead of random behaviour and is walked to without a
            // reachability check.
            GameObject attempt = villagerComponent.TakeQueuedInteract();

            if (attempt)
            {
                GoTo(attempt);
                acted = true;
                return;
            }

            // After 2 s in the state, each frame has a 20% chance to act (a roll of 8 or more out
            // of 10), so how often it acts depends on the frame rate.
            if (timeSinceRandom < 2f) return;
            if (UnityEngine.Random.Range(0f, 10f) < 8f) return;
            DoSomething();
        }

        public void DoSomething()
        {
            // Wander 90% of the time, interact 10%. When interacting is disallowed nothing
            // happens, acted stays false and a later frame rolls again.
            if (UnityEngine.Random.Range(0f, 10f) < 9f)
            {
                Wander();
            }
            else
            {
                if (villagerComponent.villagerData.dontInteractWithStuff == false) GoInteract();
            }
        }

        void Wander()
        {
            Vector3 worldCenter = gameObject.transform.position;
            float worldLimit = 12f;
            float closeLimit = 2f;

            //set a point
            Vector3 point = worldCenter + (UnityEngine.Random.insideUnitSphere * worldLimit);

            int count = 0;
            float randomAngle = Mathf.Abs(Vector3.Angle(gameObject.transform.forward, point - gameObject.transform.position));
            float randomDistance = Vector3.Distance(point, worldCenter);

            // A sample is redrawn while it lies more than 100 degrees off the forward direction
            // and between 2 and 12 units away. insideUnitSphere also offsets y, so distance is
            // measured in 3D.
            while (count < 10 && (randomAngle > 100 && (randomDistance < worldLimit && randomDistance > closeLimit)))
            {
                point = worldCenter + (UnityEngine.Random.insideUnitSphere * worldLimit);

                randomAngle = Mathf.Abs(Vector3.Angle(gameObject.transform.forward, point - gameObject.transform.position));
                randomDistance = Vector3.Distance(point, worldCenter);

                count++;
            }

            // Once the counter reaches 10, this wander is abandoned and acted stays false, so a
            // later frame retries. The point must then also have a full nav path and pass
            // GameLocation.IsValidLocation.
            if (count == 10) return;
            if (CanIGetTo(point) == false) return;
            if (FindObjectOfType<Core.GameLocation>().IsValidLocation(point, gameObject) == false) return;

            GoTo(point);
            acted = true;
        }

        void GoInteract()
        {
            GameObject attempted = AttemptInteract();
            if (attempted)
            {
                Villager v = attempted.GetComponent<Villager>();
                // A villager target is asked to stand still before this villager sets off toward
                // it.
                if (v) v.StandStillForInteract();

                GoTo(attempted);
                acted = true;
            }
        }

        /// <summary>
        /// Interact-mode move. The destination defaults to the target's position, becomes the first
        /// reachable startInteract point, or becomes interactTransform when the list is empty. If
        /// no start point is reachable, the target's own position stays.
        /// </summary>
        void GoTo(GameObject target)
        {
            StateBehaviourController.MoveBehaviourObject data = new StateBehaviourController.MoveBehaviourObject(StateBehaviourController.MoveBehaviourObject.Mode.Interact, target);
            data.position = target.transform.position;

            InteractableObject interactable = target.GetComponent<InteractableObject>();

            if (interactable)
            {
                //pick the first interact position the character can reach
                if (interactable.startInteractTransforms.Count > 0)
                {
                    foreach (GameObject startInteract in interactable.startInteractTransforms)
                    {
                        if (CanIGetTo(startInteract.transform.position))
                        {
                            data.position = startInteract.transform.position;
                            break;
                        }
                    }
                }
                else if (interactable.interactTransform)
                {
                    data.position = interactable.interactTransform.transform.position;
                }
            }

            GoTo(data);
        }

        void GoTo(Vector3 location)
        {
            StateBehaviourController.MoveBehaviourObject data = new StateBehaviourController.MoveBehaviourObject(StateBehaviourController.MoveBehaviourObject.Mode.Walk, location);
            GoTo(data);
        }

        /// <summary>
        /// Every GoTo overload ends here, and this write is what counts as acting.
        /// </summary>
        void GoTo(StateBehaviourController.MoveBehaviourObject data)
        {
            animator.SetFloat("walk_speed", 1f);
            behaviourController.moveData = data;
        }

        /// <summary>
        /// One random candidate is tried with no retry on the others. The result is null when the
        /// candidate was the last interacted object or cannot be reached.
        /// </summary>
        GameObject AttemptInteract()
        {
            List<GameObject> nearbyInteractables = NearbyInteractables();

            if (nearbyInteractables.Count > 0)
            {
                GameObject potentialTarget = nearbyInteractables[UnityEngine.Random.Range(0, nearbyInteractables.Count)];

                //Prevent Villagers repeating the same interacts
                if (potentialTarget == behaviourController.lastInteractObject) return null;

                InteractableObject potentialInteractable = potentialTarget.GetComponent<InteractableObject>();

                if (potentialInteractable)
                {
                    if (potentialInteractable.startInteractTransforms.Count == 0)
                    {
                        Vector3 toCheck = potentialTarget.transform.position;

                        if (potentialInteractable.interactTransform)
                        {
                            toCheck = potentialInteractable.interactTransform.transform.position;
                        }

                        NavMeshHit hit;
                        // The point is snapped to the nav mesh within 1 unit before the path test.
                        NavMesh.SamplePosition(toCheck, out hit, 1f, NavMesh.AllAreas);

                        //Make sure they can actually reach the object to interact with it
                        if (CanIGetTo(hit.position) == false) return null;
                    }
                    else
                    {
                        // Any reachable start point makes the target valid.
                        foreach (GameObject startInteract in potentialInteractable.startInteractTransforms)
                        {
                            if (CanIGetTo(startInteract.transform.position))
                            {
                                return potentialTarget;
                            }
                        }

                        //Can't get to any startInteract, idle instead
                        return null;
                    }
                }
                else
                {
                    Vector3 toCheck = potentialTarget.transform.position;
                    
                    NavMeshHit hit;
                    bool foundPoint = NavMesh.SamplePosition(potentialTarget.transform.position, out hit, 1f, NavMesh.AllAreas);
                    if (foundPoint) toCheck = hit.position;

                    if (CanIGetTo(toCheck) == false) return null;
                }

                return potentialTarget;
            }

            return null;
        }

        List<GameObject> NearbyInteractables()
        {
            List<GameObject> validObjects = new List<GameObject>();
            float interactCheckRadius = 10f;

            Villager villager = villagerComponent;

            // Candidates must be active, not this villager, not tagged "Template", accept
            // interactions, allow villagers and not be a closed door.
            foreach (GameObject interactable in villager.interactablesList.items)
            {
                if (interactable == villager.gameObject) continue;
                if (!interactable || interactable.activeInHierarchy == false) continue;
                if (interactable.tag == "Template") continue;

                InteractableObjectBase interactableComponent = interactable.GetComponent<InteractableObjectBase>();

                if (interactableComponent && !interactableComponent.canReceiveInteractions) continue;
                if (interactableComponent && interactableComponent.dontAllowVillagerInteractions) continue;
                // This is a per-call roll: with a chanceOfInteract of 0.3, the object is skipped
                // about 70% of the time.
                if (interactableComponent && UnityEngine.Random.Range(0f, 1f) > interactableComponent.chanceOfInteract) continue;

                Dallalor.World.Door door = interactable.GetComponent<Dallalor.World.Door>();

                if (door && !door.open) continue;

                //distance check
                float distance = Vector3.Distance(gameObject.transform.position, interactable.transform.position);

                // Only objects more than 2 and at most 10 units away count.
                if (distance <= interactCheckRadius && distance > 2f)
                {
                    validObjects.Add(interactable);
                }
            }

            return validObjects;
        }

        /// <summary>
        /// The agent must be enabled to calculate a path, so the obstacle is switched off for the
        /// test and both are swapped back afterwards. Partial paths count as unreachable.
        /// </summary>
        bool CanIGetTo(Vector3 location)
        {
            navObstacle.enabled = false;
            navAgent.enabled = true;

            NavMeshPath testPath = new NavMeshPath();
            navAgent.CalculatePath(location, testPath);

            navAgent.enabled = false;
            navObstacle.enabled = true;

            if (testPath.status == NavMeshPathStatus.PathInvalid || testPath.status == NavMeshPathStatus.PathPartial)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the wander timer is reset here; the base exit is not called.
        /// </summary>
        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            timeSinceRandom = 0f;
        }
    }
}
