/*
 * Acts out a short chat between two villagers in a coroutine. After a wave, the initiator talks,
 * then a random run of weighted conversation points alternates between the speakers, starting with
 * the receiver. The points' positivity is summed to set the initiator's mood, and then both exit
 * and the object destroys itself. initiator and receiver must be set before StartCoversation, and
 * KillConversation ends it early with the same cleanup.
 */
using Dallalor.Core;

using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace Dallalor.Character
{
    [System.Serializable]
    public class VillagerConversationPoint
    {
        public string animationState;
        public string animationStateVariation;
        [Range(-1f, 1f)]
        public float emotionPositivity;
        public bool wagMouth;
        [Range(0f, 1f)]
        public float weight = 0.5f;
    }

    public class VillagerConversation:MonoBehaviour
    {
        [SerializeField]
        private List<VillagerConversationPoint> conversationPoints;
        [HideInInspector]
        public Villager initiator;
        [HideInInspector]
        public Villager receiver;

        /// <summary>
        /// Guards against starting the coroutine twice; KillConversation stops it through this
        /// handle.
        /// </summary>
        private Coroutine act;

        public void StartCoversation()
        {
            if (act == null)
            {
                act = StartCoroutine(ActConversation());
            } else
            {
                WSDebug.LogWarning("Trying to act conversation when already in action", null);
            }
        }

        private IEnumerator ActConversation()
        {

            initiator.SetEquippedVisible(false);
            receiver.SetEquippedVisible(false);
            
            WaitForSeconds miniPause = new WaitForSeconds(0.3f);

            float conversationScore = 0;

            string introAnimation = "dialog_emote_wave";
            initiator.animator.Play(introAnimation);
            receiver.animator.Play(introAnimation);
            yield return new WaitForSeconds(3f);

            initiator.animator.Play("conversation_talk");
            initiator.faceAnim.SetMouthFlapping(true);
            yield return miniPause;
            // The short pause lets the animator enter the talk state before waiting for the AI
            // state to report it is back to conversation idle.
            while (!initiator.animator.GetAIStateBehaviour().conversationIdle)
            {
                yield return null;
            }

            initiator.faceAnim.SetMouthFlapping(false);


            Villager currentActor = receiver;
            // Integer Random.Range excludes the maximum, giving 2–6, and the inclusive loop runs
            // one extra time, so 3–7 points are played.
            int numberOfPoints = Random.Range(2, 7);
            VillagerConversationPoint nextPoint = null;
            for (int i = 0; i <= numberOfPoints; i++)
            {
                nextPoint = GetNextPoint();
                conversationScore += nextPoint.emotionPositivity;
                if (nextPoint.animationStateVariation != "")
                {
                    // A point with a variation plays it half the time instead of the main state.
                    if (Random.Range(0f, 1f) > 0.5)
                    {
                        currentActor.animator.Play(nextPoint.animationStateVariation);
                    }
                    else
                    {
                        currentActor.animator.Play(nextPoint.animationState);
                    }
                }
                else
                {
                    currentActor.animator.Play(nextPoint.animationState);
                }
                if (nextPoint.wagMouth)
                {
                    currentActor.faceAnim.SetMouthFlapping(true);
                }
                yield return miniPause;
                while (!currentActor.animator.GetAIStateBehaviour().conversationIdle)
                {
                    yield return null;
                }

                currentActor.faceAnim.SetMouthFlapping(false);
                currentActor = currentActor == receiver ? initiator : receiver;
            }

            yield return miniPause;
            // Only the final point's tone decides whether both wave again at the end.
            if (nextPoint.emotionPositivity > 0)
            {
                initiator.animator.Play(introAnimation);
                receiver.animator.Play(introAnimation);
                yield return new WaitForSeconds(3f);
            }
            initiator.animator.Play("conversation_idle");
            receiver.animator.Play("conversation_idle");

            // For example, five points at 0.8 sum to 4 and make the initiator happy; any negative
            // sum makes it angry; 0 to 3 leaves the mood alone.
            if (conversationScore > 3f)
            {
                initiator.SetMood(Emotion.happy);
            }
            else if(conversationScore < 0f)
            {
                initiator.SetMood(Emotion.angry);
            }

            yield return miniPause;
            initiator.animator.SetBool("conversation_exit", true);
            receiver.animator.SetBool("conversation_exit", true);
            initiator.SetEquippedVisible(true);
            receiver.SetEquippedVisible(true);

            Destroy(this.gameObject);
        }

        /// <summary>
        /// Roulette pick by weight: with weights 0.5, 0.25, 0.25 and a roll of 0.6, the first fails
        /// (0.6 ≥ 0.5), leaving 0.1, which is below 0.25, so the second is chosen. The float range
        /// can include the total itself, and that roll falls through to the first point.
        /// </summary>
        private VillagerConversationPoint GetNextPoint()
        {
            float totalWeight = 0f;
            for (int i = 0; i < conversationPoints.Count; i++)
            {
                totalWeight += conversationPoints[i].weight;
            }
            float rand = Random.Range(0f, totalWeight);
            for (int i = 0; i < conversationPoints.Count; i++)
            {
                if (rand < conversationPoints[i].weight)
                {
                    return conversationPoints[i];
                }
                rand -= conversationPoints[i].weight;
            }
            WSDebug.Log("Ended up default", this.gameObject);
            return conversationPoints[0];
        }

        /// <summary>
        /// Same cleanup as the natural end, plus forcing idle and stopping any mouth flapping left
        /// on.
        /// </summary>
        public void KillConversation()
        {
            StopCoroutine(act);
            initiator.animator.SetBool("conversation_exit", true);
            receiver.animator.SetBool("conversation_exit" , true);
            initiator.animator.Play("idle");
            receiver.animator.Play("idle");
            initiator.faceAnim.SetMouthFlapping(false);
            receiver.faceAnim.SetMouthFlapping(false);
            initiator.SetEquippedVisible(true);
            receiver.SetEquippedVisible(true);
            Destroy(gameObject);
        }

        public void PlayState(Villager who, string state)
        {
            who.animator.Play(state);
        }

        public void Talk(Villager who)
        {
            if (!!who)
            {
                who.animator.SetBool("conversation_talk", true);
            }
        }

        public void StopState(Villager who)
        {
            who.animator.Play("conversation_idle");
        }
    }
}
