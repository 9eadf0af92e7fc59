/*
 * Holds a character's animator and current move order. The moveData setter remembers the last
 * object an Interact order targeted. StopEverything ends the running AI state, clears the order
 * and resets the walk and interact parameters, and plays Idle unless the character is sitting.
 */
using UnityEngine;

namespace Dallalor.Character
{
    public class StateBehaviourController : MonoBehaviour
    {
        public class MoveBehaviourObject
        {
            public enum Mode { Walk, Follow, Interact }

            public Mode mode;
            public Vector3 position;
            public GameObject target;

            public MoveBehaviourObject(Mode mode, Vector3 position)
            {
                this.mode = mode;
                this.position = position;
            }

            public MoveBehaviourObject(Mode mode, GameObject target)
            {
                this.mode = mode;
                this.target = target;
                // The position is copied once here and does not follow the target afterwards.
                position = target.transform.position;
            }
        }

        [HideInInspector]
        public Animator animator;
        [HideInInspector]
        public bool justSpawned = true;
        [HideInInspector]
        public GameObject lastInteractObject;

        /// <summary>
        /// Writing this field directly skips the setter, so lastInteractObject is not updated.
        /// </summary>
        public MoveBehaviourObject _moveData;

        public MoveBehaviourObject moveData
        {
            get
            {
                return _moveData;
            }
            set
            {
                _moveData = value;
                // Only Interact orders with a live target are recorded; clearing the order keeps
                // the last value.
                if (value != null && value.mode == MoveBehaviourObject.Mode.Interact && value.target)
                {
                    lastInteractObject = value.target;
                }
            }
        }

        private void Awake()
        {
            animator = GetComponent<Animator>();
        }

        public void StopEverything(bool sitting)
        {
            BehaviourStateAI state = animator.GetAIStateBehaviour();
            if (state)
            {
                state.StopState();
            }

            moveData = null;
            animator.SetFloat("walk_speed", 0f);
            animator.SetBool("interact_wait", false);
            animator.SetBool("interacting", false);

            // A sitting character skips Idle, so its seated pose is not replaced.
            if (!sitting)
            {
                animator.Play("Idle");
            }
        }
    }
}
