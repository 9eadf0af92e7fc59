/*
 * Base animator state behaviour for villager AI. On enter it sets configured bools, caches the
 * villager, nav agent, nav obstacle, animator, its GameObject and StateBehaviourController, and
 * pushes canReceiveInteractions to the InteractableObject above. Outside cutscenes it chooses
 * between agent and obstacle: turnOffNav enables the obstacle and disables the agent, otherwise
 * the obstacle goes off and the agent on. stopNav then halts and disables the agent, and
 * killMoveData clears the controller's move data. Subclasses extend the enter and update hooks,
 * read the protected fields, and may override StopState.
 */
using System.Collections.Generic;
using Dallalor.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Dallalor.Character
{
    public class BehaviourStateAI : StateMachineBehaviour
    {
        protected AnimatorStateInfo stateInfo;
        public AnimatorStateInfo StateInfo
        {
            get
            {
                return stateInfo;
            }
        }
    
        [SerializeField] private List<Dallalor.Core.DataObjects.StringBool> parameterChanges;
        [SerializeField] private bool turnOffNav;
        [SerializeField] private bool stopNav;
        [SerializeField] private bool killMoveData;
        public bool canReceiveInteractions;
        public bool canWave;
        public bool lookAround;
        [Header("Conversation")] 
        public bool conversationIdle;

        protected NavMeshAgent navAgent;
        protected NavMeshObstacle navObstacle;
        /// <summary>
        /// The animator's GameObject, cached for subclasses, not the behaviour asset itself.
        /// </summary>
        protected GameObject gameObject;
        protected StateBehaviourController behaviourController;
        protected Villager villagerComponent;

        [SerializeField]
        Dallalor.Core.DataObjects.StringInt setLayerOnExit;
    
        protected Animator animator;

        private GameObject emotionFX;

        public override void OnStateEnter(Animator animator, 
            AnimatorStateInfo stateInfo, int layerIndex)
        {
            this.stateInfo = stateInfo;

            foreach (var sb in parameterChanges)
            {
                animator.SetBool(sb.key, sb.value);
            }

            villagerComponent = animator.gameObject.GetComponentInParent<Villager>();

            navAgent = animator.gameObject.GetComponentInParent<NavMeshAgent>();
            navObstacle = animator.gameObject.GetComponentInParent<NavMeshObstacle>();
            this.animator = animator;
            gameObject = animator.gameObject;
            behaviourController = gameObject.GetComponent<StateBehaviourController>();

            // The search starts at the animator object's parent, so an InteractableObject must sit
            // on that parent or above.
            gameObject.transform.parent.GetComponentInParent<InteractableObject>().canReceiveInteractions = canReceiveInteractions;

            // During a cutscene the agent and obstacle are left as they are.
            if (!villagerComponent.inCutscene)
            {
                if (!turnOffNav && navObstacle)
                {
                    navObstacle.enabled = false;

                }

                if (turnOffNav && navObstacle)
                {
                    navObstacle.enabled = true;
                }
                navAgent.enabled = !turnOffNav;

                if (stopNav)
                {
                    // isStopped is set only while the agent is still enabled, just before it is
                    // turned off.
                    if (navAgent.enabled)
                        navAgent.isStopped = true;
                    navAgent.enabled = false;
                }
            }

            if (killMoveData)
            {
                behaviourController.moveData = null;
            }
        }

        // OnStateUpdate is called right after Animator.OnAnimatorMove(). Code that processes and affects root motion should be implemented here
        public override void OnStateUpdate(Animator animator, 
            AnimatorStateInfo stateInfo, int layerIndex)
        {
        }

        public override void OnStateExit(Animator animator, 
            AnimatorStateInfo stateInfo, int layerIndex)
        {
            // Sets the weight of the layer named by the key to the stored value.
            if (setLayerOnExit != null && !string.IsNullOrEmpty(setLayerOnExit.key))
            {
                animator.SetLayerWeight(animator.GetLayerIndex(setLayerOnExit.key), setLayerOnExit.value);
            }
        }

        /// <summary>
        /// Hook with no effect here; subclasses override it to end their state.
        /// </summary>
        public virtual void StopState()
        {
            
        }
    }
}
