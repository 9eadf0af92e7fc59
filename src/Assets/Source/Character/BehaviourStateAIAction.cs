/*
 * Villager state that uses the object it walked to. On enter it takes the target from the
 * controller's moveData and resets its timer. Each update after the first 0.1 seconds, it
 * interacts once with a target that accepts interactions and is within 2 units, then clears the
 * target and moveData. A busy or distant target aborts the action: interaction bools are cleared,
 * walk speed is set to zero and the animator jumps to Idle.
 */
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Character
{
    public class BehaviourStateAIAction : BehaviourStateAI {

        GameObject actionObject;
		bool interacted;
		float timeInState; 
		bool failed;

        public override void OnStateEnter(Animator animator, 
        AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateEnter(animator, stateInfo, layerIndex);

			if (behaviourController.moveData != null)
			{
				actionObject = behaviourController.moveData.target;
			}

			timeInState = 0;
			interacted = false;
        }

        public override void OnStateUpdate(Animator animator, 
            AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateUpdate(animator, stateInfo, layerIndex);

			// With no target the timer does not advance and nothing happens.
			if (actionObject == null)
				return;

			timeInState += Time.deltaTime;

			if (interacted)
				return;
			
			// Waits 0.1 seconds in the state before checking the target.
			if (timeInState < 0.1f)
				return;
			
			var interactable = actionObject.GetComponent<InteractableObject>();
			if (interactable.canReceiveInteractions)
			{
				if (Vector3.Distance(gameObject.transform.position, interactable.transform.position) > 2)
				{
					AbortInteraction();
					return;
				}
				interacted = true;

                // The animator object's grandparent is passed as the one who interacts.
                var parent = gameObject.transform.parent.parent;
				interactable.InteractWith(parent.gameObject);

                //Reset AI
				interactable = null;
				actionObject = null;
				behaviourController.moveData = null;
			}
			else
			{
				Debug.Log("Target busy, aborting");
				AbortInteraction();
			}
        }

		void AbortInteraction()
		{
			animator.SetBool("interact_wait", false);
			animator.SetFloat("walk_speed", 0);
			animator.SetBool("interacting", false);
			animator.Play("Idle");
			// Marking interacted stops further checks, so an abort runs once per state entry.
			interacted = true;
		}
    }
}
