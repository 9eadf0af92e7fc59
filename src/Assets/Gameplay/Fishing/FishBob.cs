/*
 * Handles the bob from cast to pull. Start points the camera at it and runs DetectCollision, which
 * decides within about 2 seconds whether the bob landed. Landing frees the bob for fish and lets
 * the rod pull. A Fish calls Bite for each nibble and once with final set, which hooks it and runs
 * the Countdown ring. The rod then calls Pull, which judges the result from hunter, hooked and the
 * elapsed countdown.
 */
using FMODUnity;
using Dallalor.Player;
using Dallalor.Script.Seasonal;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.Fishing
{
    public class FishBob : MonoBehaviour
    {
        [HideInInspector]
        public Fish lockedOnFish;
        private Animator animator;

        /// <summary>
        /// Seconds since the final bite; both the ring and Pull compare it with timeLimit.
        /// </summary>
        private float catchCountdown;
        [HideInInspector]
        public float timeLimit = 1f;

        [HideInInspector]
        public FishingRod rod;
        /// <summary>
        /// Last fish to bite; while null, a pull counts as a cancel.
        /// </summary>
        private Fish hunter;

        [SerializeField]
        private GameObject biteFX;
        [SerializeField]
        private GameObject catchFX;
        [SerializeField]
        private GameObject splashFX;
        private GameObject splash;

        /// <summary>
        /// Once set, CastAnimFinished does nothing.
        /// </summary>
        private bool hitSurface;
        private bool hooked;

        private Core.GameCameraFollow gameCamera;
        /// <summary>
        /// Restored to the camera when the cast is cancelled or misses.
        /// </summary>
        private Transform gameCamFollowing;

        [SerializeField]
        private GameObject ripplesFX;

        /// <summary>
        /// Fish ignore the bob while this is true.
        /// </summary>
        public bool inAir = true;

        public Vector3 targetLocation;
        private Vector3 waterDirection = Vector3.zero;
        private Vector3 waterHitPoint = Vector3.zero;

        [SerializeField]
        private Canvas promptCanvas;
        [SerializeField]
        private GameObject catchPromptUI;
        [SerializeField]
        private Image countDownRing;
        [SerializeField]
        private RectTransform countDownRingHighlight;
        [SerializeField]
        private Image sweetZoneLeft;
        [SerializeField]
        private Image sweetZoneRight;
        [Header("Sounds")]
        [EventRef]
        [SerializeField]
        private string SFX_waterImpact = "";
        [EventRef]
        [SerializeField]
        private string SFX_bite = "";
        [EventRef]
        [SerializeField]
        private string SFX_cancel = "";
        [EventRef]
        [SerializeField]
        private string SFX_catch = "";

        // Start is called before the first frame update
        void Start()
        {
            animator = GetComponent<Animator>();

            gameCamera = FindObjectOfType<Core.GameCameraFollow>();
            gameCamFollowing = gameCamera.followTransform;
            gameCamera.followTransform = gameObject.transform;

            StartCoroutine(DetectCollision());

            countDownRing.fillAmount = 0f;
            countDownRingHighlight.localEulerAngles = Vector3.zero;
            catchPromptUI.SetActive(false);
        }

        /// <summary>
        /// A nibble plays the bite effect, and ResetAnim clears the Bite flag 0.1 seconds later.
        /// The final bite hooks the fish and picks its variant through Configure before gameStats
        /// is read. Each sweet zone fills half of sweetSpotSize, so 0.3 shows 0.15 on each side of
        /// the ring's midpoint.
        /// </summary>
        public void Bite(Fish fish, bool final = false)
        {
            hunter = fish;
            if (!final)
            {
                Destroy(Instantiate(biteFX, transform.position, Quaternion.identity), 2f);
                animator.SetBool("Bite", true);
                RuntimeManager.PlayOneShot(SFX_bite, transform.position);
            }
            else
            {
                Destroy(Instantiate(catchFX, transform.position + new Vector3(0, 0.1f, 0), Quaternion.identity), 2f);
                animator.SetBool("Catch", true);
                catchCountdown = 0.01f;
                StartCoroutine(Countdown());
                StartCoroutine(AnimatePrompt());
                hooked = true;
                RuntimeManager.PlayOneShot(SFX_catch, transform.position);
                hunter.Configure(rod.equippedBait);
                sweetZoneLeft.fillAmount = hunter.fish.gameStats.sweetSpotSize * 0.5f;
                sweetZoneRight.fillAmount = hunter.fish.gameStats.sweetSpotSize * 0.5f;
                catchPromptUI.SetActive(true);
                promptCanvas.GetComponent<Animation>().Play();
            }
            Invoke("ResetAnim", 0.1f);
        }

        /// <summary>
        /// Empties the ring from 1 to 0 over timeLimit, with the highlight angle matching the fill
        /// (0.5 gives 180 degrees). If no pull comes first, the rod is told the game finished.
        /// </summary>
        IEnumerator Countdown()
        {
            while (catchCountdown < timeLimit)
            {
                catchCountdown += Time.deltaTime;
                countDownRing.fillAmount = 1f - (catchCountdown / timeLimit);
                countDownRingHighlight.localEulerAngles = new Vector3(0, 0, Mathf.Clamp01(countDownRing.fillAmount) * 360f);
                yield return new WaitForEndOfFrame();
            }
            rod.GameFinished(true);
            Destroy(gameObject);
        }

        IEnumerator AnimatePrompt()
        {
            yield break;
        }

        void ResetAnim()
        {
            animator.SetBool("Bite", false);
        }

        /// <summary>
        /// Returns true only for a pull made inside the countdown after the final bite.
        /// </summary>
        public bool Pull()
        {
            if (hunter == null)
            {
                gameCamera.followTransform = gameCamFollowing;
                RuntimeManager.PlayOneShot(SFX_cancel, transform.position);
                Fail();
                rod.ReduceBait();

                return false;
            }

            if (hooked && catchCountdown < timeLimit)
            {
                bool perfectHit = false;
                float countDownPercent = catchCountdown / timeLimit;
                // With a sweet spot size of 0.3 and a 1 second limit, pulls from 0.35 to 0.65
                // seconds count as perfect.
                if (countDownPercent >= 0.5 - (hunter.fish.gameStats.sweetSpotSize * 0.5f) && countDownPercent <= 0.5 + (hunter.fish.gameStats.sweetSpotSize * 0.5f))
                {
                    perfectHit = true;
                }
                catchPromptUI.SetActive(false);
                hunter.ReelIn();
                gameCamera.followTransform = hunter.transform;
                rod.Succeed(hunter, perfectHit);
                Destroy(gameObject);
                return true;
            }
            else
            {
                // Reached after a nibble but before the final bite. The bait is lost, and Catch
                // without a win makes the fish shrink away.
                rod.ReduceBait();
                rod.Fail();
                hunter.Catch();
                Destroy(gameObject);
            }

            return false;
        }

        void Fail()
        {
            Destroy(Instantiate(splashFX, transform.position, Quaternion.identity), 1f);
            // Runs on the rod because this bob is destroyed next, which would stop its own
            // coroutines.
            rod.StartCoroutine(rod.DelayFail());
            Destroy(gameObject);
        }

        /// <summary>
        /// Only acts if the bob has not landed: it removes the whole cast parent, restores the
        /// camera and fails the rod.
        /// </summary>
        public void CastAnimFinished()
        {
            if (hitSurface)
            {
                return;
            }
            gameCamera.followTransform = gameCamFollowing;
            Destroy(gameObject.transform.parent.gameObject);
            rod.Fail();
        }

        /// <summary>
        /// Lands when the bob comes within 0.1 units of targetLocation or starts moving away from
        /// it. Distances of 0.5, 0.3 then 0.35 land on the third frame. The 99999 start means the
        /// first frame never counts as moving away.
        /// </summary>
        IEnumerator DetectCollision()
        {
            if (hitSurface)
            {
                yield break;
            }

            yield return new WaitForSeconds(0.1f);

            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            float t = 0f;
            bool hitWater = false;
            float lastDistance = 99999f;
            while (t < 2f && !hitWater)
            {
                float currentDistance = Vector3.Distance(transform.position, targetLocation);
                if (currentDistance <= 0.1f)
                {
                    hitWater = true;
                }
                if (currentDistance > lastDistance)
                {
                    hitWater = true;
                }

                lastDistance = currentDistance;

                t += Time.deltaTime;
                yield return wait;
            }

            if (!hitWater)
            {
                Destroy(gameObject.transform.parent.gameObject);
                rod.Fail();
                yield break;
            }

            RuntimeManager.PlayOneShot(SFX_waterImpact, transform.position);

            GetComponent<Animator>().SetBool("Landed", true);
            // Rotation is cleared after the frame, and the parent is snapped to the landing point
            // after the next physics step.
            StartCoroutine(ResetRotation());

            StartCoroutine(MoveBob(targetLocation));

            hitSurface = true;
            splash = Instantiate
            (
                splashFX,
                targetLocation,
                Quaternion.identity
            );
            
            Destroy(splash, 2f);

            GameObject ripples = Instantiate(ripplesFX, transform.position, Quaternion.identity);
            ripples.transform.SetParent(gameObject.transform, true);

            // Casts down through 3 units from 2 above the landing point, on the Water layer only.
            if (Physics.Raycast(targetLocation + new Vector3(0f, 2f, 0f), -Vector3.up, out RaycastHit hit, 3f, 1 << LayerMask.NameToLayer("Water")))
            {
                World.WaterFlow bobWaterFlow = hit.collider.gameObject.GetComponent<World.WaterFlow>();
                if (bobWaterFlow != null)
                {
                    waterDirection = bobWaterFlow.direction;
                    waterHitPoint = targetLocation;

                    // Flow along +x gives -90, which is stored as 270.
                    float angle = Mathf.Atan2(waterDirection.z, waterDirection.x) * Mathf.Rad2Deg - 90;
                    if (angle < 0) angle += 360;

                    ripples.transform.localEulerAngles = new Vector3(0, angle, 0);
                }
                else
                {
                    Core.WSDebug.LogWarning("Fish Bob hit water surface but no WaterFlow component found", null);
                }
            }

            // From now on, fish may lock on and the rod may pull.
            inAir = false;
            rod.canPull = true;
        }

        IEnumerator ResetRotation()
        {
            yield return new WaitForEndOfFrame();
            transform.rotation = Quaternion.identity;
        }

        IEnumerator MoveBob(Vector3 point)
        {
            yield return new WaitForFixedUpdate();
            transform.parent.transform.position = point;
        }

        void Update()
        {
            // Drift stops once the cast is 2 units from the landing point.
            if (hitSurface && waterDirection != Vector3.zero && Vector3.Distance(transform.parent.position, waterHitPoint) < 2f)
            {
                transform.parent.position += waterDirection * Time.deltaTime * 0.1f;
            }

            if (catchPromptUI.activeInHierarchy)
            {
                // The prompt tracks a point 0.5 above the bob, converted into canvas coordinates.
                Vector3 screenSpacePlayerPos = transform.position + new Vector3(0f, 0.5f, 0f);
                catchPromptUI.transform.position = Core.Globals.WorldToCanvasPoint(screenSpacePlayerPos, promptCanvas, null);
            }
        }
    }
}
