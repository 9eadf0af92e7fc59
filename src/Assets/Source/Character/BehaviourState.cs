/*
 * Animator state behaviour for the player character that gates actions and locks movement per
 * animation state. On enter it records the state info and animator, sets configured bools, and
 * caches the nav agent, nav obstacle and capsule collider from the parents. It may cancel head
 * looking, and when lockCharacter is set it disables the collider and agent. On exit it can fire
 * an animation event, turns the obstacle off, restores the collider and agent unless the behaviour
 * now reported also locks the character, and can apply a layer weight. Its public flags are read
 * by other code through animator.GetStateBehaviour, and Interrupt sets a bool that lets an
 * interruptable state be left.
 */
using System.Collections.Generic;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Character
{
    public class BehaviourState : StateMachineBehaviour
    {
        protected AnimatorStateInfo stateInfo;
        public AnimatorStateInfo StateInfo => stateInfo;

        /// <summary>
        /// Permission flags read by other components from the current state behaviour, for example
        /// AvatarEmotes refuses to open while allowMovement is false.
        /// </summary>
        public bool allowMovement;
        public bool canWave;
        public bool allowInteractActions;
        public bool allowEquipmentChange;
        public bool allowPauseMenu;
        [SerializeField]
        bool lockCharacter;
        [SerializeField]
        StringBool parameterChange;
        [SerializeField]
        List<StringBool> parameterChanges;
        [SerializeField]
        StringInt setLayerOnExit;

        [Header("Head Animation")]
        public bool lookAround = true;

        [Header("Interrupting")] public bool interruptable;

        [SerializeField]
        private string exitAnimEvent = "";

        public StringBool setOnInterrupt;

        public bool blockBackpackAdding;

        [SerializeField]
        bool forceLookReturn;

        UnityEngine.AI.NavMeshAgent navAgent;
        UnityEngine.AI.NavMeshObstacle navObstacle;
        CapsuleCollider collider;
        [SerializeField]
        bool navObstacleOn;

        public override void OnStateEnter(Animator animator,
            AnimatorStateInfo stateInfo, int layerIndex)
        {
            this.stateInfo = stateInfo;
            _animator = animator;
            // The single change applies only when its key is non-empty; the list is applied
            // afterwards, so a list entry with the same key wins.
            if (parameterChange.key != "")
            {
                animator.SetBool(parameterChange.key, parameterChange.value);
            }

            foreach (var sb in parameterChanges)
            {
                animator.SetBool(sb.key, sb.value);
            }

            // Looked up from the animator's object upward on every enter, so the cached components
            // always belong to the character currently entering this state.
            navAgent = animator.gameObject.GetComponentInParent<UnityEngine.AI.NavMeshAgent>();
            navObstacle = animator.gameObject.GetComponentInParent<UnityEngine.AI.NavMeshObstacle>();
            collider = animator.gameObject.GetComponentInParent<CapsuleCollider>();

            // When forceLookReturn is set, a LookAround component must exist in the parents.
            if (forceLookReturn)
                animator.gameObject.GetComponentInParent<LookAround>().CancelLook();

            if (lockCharacter)
            {
                if (collider)
                    collider.enabled = false;
                if (navAgent)
                    navAgent.enabled = false;
            }

            // The obstacle is enabled only when the agent is off, such as after lockCharacter
            // disabled it just above.
            if (navObstacleOn && !navAgent.enabled)
                navObstacle.enabled = true;
        }

        public override void OnStateExit(Animator animator,
            AnimatorStateInfo stateInfo, int layerIndex)
        {
            if (exitAnimEvent != "")
            {
                // Routes the exit event through the AnimationEvents component on the animator's
                // GameObject.
                animator.gameObject.GetComponent<AnimationEvents>().AnimationEvent(exitAnimEvent);
            }

            if (navObstacleOn && navObstacle)
            {
                navObstacle.enabled = false;
            }

            var behaviour = animator.GetStateBehaviour();

            if (lockCharacter)
            {
                // If the behaviour reported at exit also locks the character, the collider and
                // agent stay disabled across the transition.
                if (!behaviour || !behaviour.lockCharacter)
                {
                    if (collider)
                        collider.enabled = true;
                    if (navAgent)
                        navAgent.enabled = true;
                }

            }

            // Sets the weight of the layer named by the key to the stored value.
            if (setLayerOnExit != null && !string.IsNullOrEmpty(setLayerOnExit.key))
            {
                animator.SetLayerWeight(animator.GetLayerIndex(setLayerOnExit.key), setLayerOnExit.value);
            }
        }

        /// <summary>
        /// Assigned in OnStateEnter, so Interrupt depends on the state having been entered first.
        /// </summary>
        private Animator _animator;

        /// <summary>
        /// Returns true and sets setOnInterrupt on the animator only when the state is
        /// interruptable; otherwise nothing changes.
        /// </summary>
        public bool Interrupt()
        {
            if (interruptable)
            {
                _animator.SetBool(setOnInterrupt.key, setOnInterrupt.value);
                return true;
            }

            return false;
        }

    }
}
