// ====================================================================================
// PLAYERMOVEMENT WILL HANDLE THE PLAYER'S MOVEMENT, MANAGE NAVMESH AGENT AND 
// PASS THROUGH THE RIGHT VALUES TO THEIR CHARACTER ANIMATOR.
// ====================================================================================

using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Dallalor.Core;
using Dallalor.Character;
using System.Collections.Generic;


namespace Dallalor.Player
{

    /// <summary>
    /// Moves the player from input by warping its NavMeshAgent, then feeds the resulting speed to
    /// the animator each frame. It also runs the sprint cycle. MovePlayer, Update and the sprint
    /// coroutines share animSpeed, speedMultiplier and sprintCharge. DoSprint drains the charge,
    /// and SprintRecharge refills it.
    /// </summary>
    public class PlayerMovement : MonoBehaviour
    {
        Avatar avatar;
        Animator charAnimator;
        NavMeshAgent navAgent;
        GameLocation location;
        
        public bool levelLoaded;
        float animSpeed;
        /// <summary>
        /// While this is non-null, MovePlayer ignores all input.
        /// </summary>
        Coroutine haltRoutine; 
        public bool halting;
        [Tooltip("Speed of player will be multiplied by 1 + this amount. For example a setting of 1 means the Player when sprinting will go double the speed")]
        [SerializeField]
        float sprintSpeedBoost;
        Coroutine sprintRoutine;
        Coroutine sprintRechargeRoutine;
        [SerializeField]
        GameObject sprintBarUI;
        RectTransform sprintBarTransform;

        public float maxMoveSpeed = 12; // max speed
        float speedMultiplier = 1f;
        [SerializeField]
        float speedDeadZone = 0.3f;

        [Header("Sprinting")]
        bool canSprint = true;
        [Tooltip("How long the sprint goes on for in seconds")]
        [SerializeField]
        float sprintDuration = 5f;
        /// <summary>
        /// Sprint charge from 0 to 1. DoSprint drains it, SprintRecharge refills it, and both
        /// resume from its current value rather than from an end.
        /// </summary>
        public float sprintCharge = 1f;
        [Tooltip("Cooldown for sprint recharge")]
        [SerializeField]
        float sprintCooldown = 10f;
        [SerializeField]
        Transform headTransform;
        [SerializeField]
        Canvas hudCanvas;
        [SerializeField]
        float sprintUIOffset = 3;
        [SerializeField]
        float sprintUIOffsetX = 0.4f;
        [SerializeField]
        List<Sprite> sweatSprites;
        [SerializeField]
        UnityEngine.UI.Image lightSweatImage;
        [SerializeField]
        UnityEngine.UI.Image heavySweatImage;
        [SerializeField]
        float sweatSpeed;
        float sweatTimer;
        /// <summary>
        /// Set when a sprint ran fully out. It keeps both sweat icons visible and holds canSprint
        /// false until the recharge completes.
        /// </summary>
        bool fullRecharging;

        [Header("Anchoring")]
        bool anchored;
        Vector3 anchorPoint;
        float anchorMaxDistance;

        /// <summary>
        /// Input time accumulated since the last Stop, compared against speedDeadZone.
        /// </summary>
        float runTimer;


        private void Awake()
        {
            location = FindObjectOfType<GameLocation>();
            charAnimator = GetComponentInChildren<Animator>();
            navAgent = GetComponent<NavMeshAgent>();
            charAnimator.SetFloat("walk_speed", 0);
            sprintBarUI.SetActive(false);
            sprintBarTransform = sprintBarUI.GetComponent<RectTransform>();
            avatar = GetComponent<Avatar>();
        }

        private void Start()
        {
            // Stop checks enabled before setting isStopped, because the agent starts disabled
            // here.
            navAgent.enabled = false;
        }

        /// <summary>
        /// This method updates the players position in the level, called from an input method
        /// </summary>
        /// <param name="direction">The direction to move the player towards</param>
        /// <param name="deltaTime">the time elapsed since last function call</param>
        /// <param name="ignoreDeadzone">If true the player will move to the target immediately</param>
        public void MovePlayer(Vector2 direction, float deltaTime, bool ignoreDeadzone = false)
        {
            if (!levelLoaded)
            {
                return;
            }

            if (haltRoutine != null)
            {
                return;
            }
                
            // Input x and y map to negative world x and z, so the facing and the step direction
            // below use the same flipped axes.
            transform.forward = new Vector3(-direction.normalized.x, 0, -direction.normalized.y);

            Vector3 dir = new Vector3(-direction.x, 0, -direction.y);

            // Limits oversized input to unit length, so (1,1) with length 1.414 becomes about
            // (0.707, 0.707) and diagonals are not faster.
            dir = Vector3.ClampMagnitude(dir, 1);

            // Any running behaviour state on the avatar is interrupted as soon as the player
            // moves.
            BehaviourState currentState = avatar.animator.GetStateBehaviour();
            if (currentState)
            {
                currentState.Interrupt();
            }


            runTimer += deltaTime;

            // Tentative full-speed step, used only for the anchor and safety checks; with speed
            // 12, deltaTime 0.02 and multiplier 1 it is 0.24 units.
            Vector3 target = transform.position + (dir * (maxMoveSpeed * deltaTime * speedMultiplier));

            // A step that would leave the anchor radius is rejected entirely rather than clamped,
            // so the player stays where it is.
            if (anchored && Vector3.Distance(target, anchorPoint) > anchorMaxDistance)
            {
                animSpeed = 0;
                return;
            }

            // IsSafe returns a factor: zero or less blocks the step, and a positive value scales
            // both the recomputed step and animSpeed.
            float safety = avatar.darkness.IsSafe(target, transform.position);

            if (safety <= 0)
            {
                animSpeed = 0;
                return;
            }

            target = transform.position + (dir * (maxMoveSpeed * deltaTime * speedMultiplier * safety));

            if (!ignoreDeadzone)
            {
                // With speedDeadZone 0.3 and runTimer 0.15 the ramp factor is 0.5, so full input
                // at safety 1 gives animSpeed 0.5.
                animSpeed = dir.magnitude * Mathf.Clamp01(runTimer / speedDeadZone) * safety;
            }
            else
            {
                animSpeed = dir.magnitude * safety;
            }

            // During the dead zone only the animation ramps and the position is left unchanged;
            // ignoreDeadzone skips this wait.
            if (!ignoreDeadzone && runTimer < speedDeadZone)
            {
                return;
            }
            navAgent.Warp(target);

            avatar.hud.FadeOut();
        }

        private void Update()
        {
            if (!location.loaded)
            {
                return;
            }

            // The sprint multiplier also scales the animation value, so with a boost of 1
            // full-speed walking sends 2.
            charAnimator.SetFloat("walk_speed", animSpeed * speedMultiplier);
            // sweatTimer cycles from 0 to 1 at sweatSpeed cycles per second; OnGUI picks one of
            // three sprites by which third it is in.
            sweatTimer += Time.deltaTime * sweatSpeed;

            if(sweatTimer >= 1f)
            {
                sweatTimer = 0;
            }
        }

        private void OnGUI()
        {
            if (!sprintBarUI.activeInHierarchy)
            {
                return;
            }

            // Keeps the sprint bar pinned above and beside the head on every GUI event while it is
            // shown.
            sprintBarTransform.position = Globals.WorldToCanvasPoint(headTransform.position + new Vector3(sprintUIOffsetX, sprintUIOffset, 0), hudCanvas);

            // After a full depletion both sweat icons show; otherwise the light icon shows below
            // half charge and the heavy one below a quarter.
            if (fullRecharging)
            {
                lightSweatImage.gameObject.SetActive(true);
                heavySweatImage.gameObject.SetActive(true);
            }
            else
            {
                lightSweatImage.gameObject.SetActive(sprintCharge < 0.5f);
                heavySweatImage.gameObject.SetActive(sprintCharge < 0.25f);
            }


            // sweatSprites needs at least three entries.
            if (sweatTimer >= 0.6666f)
            {
                lightSweatImage.sprite = sweatSprites[2];
                heavySweatImage.sprite = sweatSprites[2];
            }
            else if (sweatTimer >= 0.3330f)
            {
                lightSweatImage.sprite = sweatSprites[1];
                heavySweatImage.sprite = sweatSprites[1];
            }
            else
            {
                lightSweatImage.sprite = sweatSprites[0];
                heavySweatImage.sprite = sweatSprites[0];
            }
        }

        /// <summary>
        /// Resetting runTimer makes the next movement go through the dead zone again, and
        /// StopSprint starts the recharge if a sprint was running.
        /// </summary>
        public void Stop()
        {
            animSpeed = 0;
            runTimer = 0;
            StopSprint();


            if (navAgent.enabled)
            {
                navAgent.isStopped = true;
            }

            avatar.hud.FadeIn();
        }

        /// <summary>
        /// Stays true during the dead-zone ramp even though the position is not yet changing.
        /// </summary>
        public bool IsMoving()
        {
            return animSpeed > 0;
        }



        /// <summary>
        /// Ignored while a sprint is already running or canSprint is false. Any running recharge is
        /// cancelled, so the new sprint drains from the charge reached so far.
        /// </summary>
        public void Sprint()
        {
            if (sprintRoutine != null)
            {
                return;
            }

            if (!canSprint)
            {
                return;
            }

            if (sprintRechargeRoutine != null)
            {
                StopCoroutine(sprintRechargeRoutine);
            }
            sprintRoutine = StartCoroutine(DoSprint());
        }

        private System.Collections.IEnumerator DoSprint()
        {
            fullRecharging = false;

            charAnimator.SetBool("sprinting", true);
            sweatTimer = 0;
            lightSweatImage.gameObject.SetActive(false);
            heavySweatImage.gameObject.SetActive(false);
            sprintBarTransform.position = Globals.WorldToCanvasPoint(headTransform.position + new Vector3(sprintUIOffsetX, sprintUIOffset, 0), hudCanvas);
            sprintBarUI.SetActive(true);
            canSprint = false;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            // Ramps speedMultiplier linearly from 1 to 1 + sprintSpeedBoost over 0.3 seconds.
            float t = 0;
            while (t < 0.3f)
            {
                speedMultiplier = 1f + (sprintSpeedBoost * (t / 0.3f));
                t += Time.deltaTime;
                yield return wait;
            }
            
            speedMultiplier = 1f + sprintSpeedBoost;

            // Starts the drain clock at the fraction already used; charge 0.6 with duration 5
            // gives t = 2, leaving 3 seconds of sprint.
            t = (1f - sprintCharge) * sprintDuration;

            while (t < sprintDuration)
            {
                sprintCharge = 1f - (t / sprintDuration);
                t += Time.deltaTime;
                yield return wait;
            }

            // Stop sprinting
            sprintCharge = 0f;
            // Passing true makes the recharge hold canSprint false until the charge is full.
            StopSprint(true);
        }

        /// <summary>
        /// Always clears the animator flag, but only starts a recharge when a sprint coroutine is
        /// running, so calls while not sprinting do nothing else.
        /// </summary>
        public void StopSprint(bool fullDeplete = false)
        {
            charAnimator.SetBool("sprinting", false);
            if (sprintRoutine == null)
            {
                return;
            }
            StopCoroutine(sprintRoutine);
            sprintRechargeRoutine = StartCoroutine(SprintRecharge(fullDeplete));
            speedMultiplier = 1;
            sprintRoutine = null;
        }

        private System.Collections.IEnumerator SprintRecharge(bool fullDeplete)
        {
            fullRecharging = fullDeplete;

            // Recharge sprint
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            // Resumes from the current charge; charge 0.5 with cooldown 10 gives t = 5, so it
            // takes 5 seconds to fill.
            float t = sprintCharge * sprintCooldown;

            // When the charge is empty, the refill begins only after a 0.2 second pause.
            if(sprintCharge <= 0)
            {
                yield return new WaitForSeconds(0.2f);
            }

            while (t < sprintCooldown)
            {
                sprintCharge = t / sprintCooldown;
                // A partial recharge re-enables sprinting once 20% is reached, while a recharge
                // after full depletion waits until the end.
                if (sprintCharge >= 0.2f && !fullDeplete)
                {
                    canSprint = true;
                }
                t += Time.deltaTime;
                yield return wait;
            }

            sprintCharge = 1;
            sprintBarUI.SetActive(false);
            sprintRechargeRoutine = null;
            canSprint = true;
            fullRecharging = false;

        }

        /// <summary>
        /// Cancels both coroutines and restores a full charge at once, with no recharge wait.
        /// </summary>
        public void ResetSprint()
        {
            if (sprintRoutine != null)
            {
                StopCoroutine(sprintRoutine);
                sprintRoutine = null;
            }

            if (sprintRechargeRoutine != null)
            {
                StopCoroutine(sprintRechargeRoutine);
                sprintRechargeRoutine = null;
            }

            sweatTimer = 0;
            sprintBarUI.SetActive(false);
            speedMultiplier = 1f;
            sprintCharge = 1f;
            canSprint = true;
            fullRecharging = false;
        }

        /// <summary>
        /// Stays in effect until RemoveAnchor; MovePlayer rejects any step ending farther than
        /// distance from point.
        /// </summary>
        public void SetAnchor(Vector3 point, float distance)
        {
            anchored = true;
            anchorPoint = point;
            anchorMaxDistance = distance;
        }

        public void RemoveAnchor()
        {
            anchored = false;
        }
    }
}
