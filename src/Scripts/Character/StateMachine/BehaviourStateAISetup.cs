/*
 * Animator state that makes sure the animator's GameObject has a StateBehaviourController, adding
 * one if it is missing, then sets setup_complete.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Dallalor.Character
{
    public class BehaviourStateAISetup : StateMachineBehaviour
    {
        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            if (animator.gameObject.GetComponent<StateBehaviourController>() == null)
            {
                animator.gameObject.AddComponent<StateBehaviourController>();
            }

            animator.SetBool("setup_complete", true);
        }
    }
}
