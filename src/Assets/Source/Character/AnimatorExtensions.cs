/*
 * Extension helpers that find the state machine behaviour on the animator's current or next state
 * on layer 0 by matching fullPathHash. They also reset parameters to their controller defaults and
 * zero the weight of every layer above the base one.
 */
using UnityEngine;

namespace Dallalor.Character
{
    public static class AnimatorExtensions
    {
        public static BehaviourState GetStateBehaviour(this Animator animator)
        {
            // Only layer 0 is searched; the result is null when no behaviour of this type sits on
            // the current state.
            return Find(animator.GetBehaviours<BehaviourState>(), animator.GetCurrentAnimatorStateInfo(0));
        }

        public static BehaviourState GetNextBehaviour(this Animator animator)
        {
            // While no transition runs, the next state's hash is 0, which Find treats as no state,
            // so the result is null.
            return Find(animator.GetBehaviours<BehaviourState>(), animator.GetNextAnimatorStateInfo(0));
        }

        public static BehaviourStateAI GetAIStateBehaviour(this Animator animator)
        {
            int hash = animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
            foreach (BehaviourStateAI behaviour in animator.GetBehaviours<BehaviourStateAI>())
            {
                // The first behaviour whose state hash matches is returned; a zero hash never
                // matches.
                if (hash != 0 && behaviour.StateInfo.fullPathHash == hash) return behaviour;
            }
            return null;
        }

        private static BehaviourState Find(BehaviourState[] behaviours, AnimatorStateInfo info)
        {
            foreach (BehaviourState behaviour in behaviours)
            {
                if (info.fullPathHash != 0 && behaviour.StateInfo.fullPathHash == info.fullPathHash) return behaviour;
            }
            return null;
        }

        public static void ResetParameters(this Animator animator)
        {
            // Each parameter goes back to the default stored in the controller; triggers are
            // cleared rather than set.
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                switch (parameter.type)
                {
                    case AnimatorControllerParameterType.Float:
                        animator.SetFloat(parameter.name, parameter.defaultFloat);
                        break;
                    case AnimatorControllerParameterType.Int:
                        animator.SetInteger(parameter.name, parameter.defaultInt);
                        break;
                    case AnimatorControllerParameterType.Bool:
                        animator.SetBool(parameter.name, parameter.defaultBool);
                        break;
                    case AnimatorControllerParameterType.Trigger:
                        animator.ResetTrigger(parameter.name);
                        break;
                }
            }
        }

        public static void ZeroLayers(this Animator animator)
        {
            // Starts at 1, so the base layer's weight is left alone.
            for (int i = 1; i < animator.layerCount; i++)
            {
                animator.SetLayerWeight(i, 0f);
            }
        }
    }
}
