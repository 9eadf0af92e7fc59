/*
 * Drives one fish in a fishing area, from wandering to hooking. Update runs every frame and steers
 * toward newLocation, or toward the bob once one is locked. On arrival it either starts Behave,
 * which idles and then runs GetNewLocation, or counts nibbles until it calls the bob's Bite with
 * final set. GetNewLocation draws random points and CheckLocation filters them, while DetectBait
 * casts one sweeping ray per frame to claim a landed bob. getLocationRoutine and behaving stop
 * routines from overlapping, and ReelIn followed by Catch ends the fish's life through Struggle
 * and AnimateScale.
 */
using FMODUnity;
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.Script.Seasonal;
using System.Collections;
using UnityEngine;
using UnityEngine.Serialization;

namespace Dallalor.Fishing
{
    public class Fish : MonoBehaviour
    {
        [SerializeField]
        private Transform mesh;

        /// <summary>
        /// GetNewLocation refuses a new destination within one second of this time.
        /// </summary>
        private float lastLocationChange;
        /// <summary>
        /// Update steers only while this is true; a search clears it and an accepted point sets it.
        /// </summary>
        private bool newLocationReady;
        /// <summary>
        /// Reset to the fish's own position on arrival, so the fish holds still there.
        /// </summary>
        private Vector3 newLocation = Vector3.zero;

        [SerializeField]
        private float maxSpeed = 2f;

        [SerializeField]
        private float detectionDistance = 3f;

        /// <summary>
        /// CheckLocation accepts points from 1 unit up to this distance, so a value of 1 or less
        /// rejects every candidate.
        /// </summary>
        [SerializeField]
        private float maxSwimDistance = 2f;

        [SerializeField]
        private float rotSpeed = 2f;

        /// <summary>
        /// Turn rate in radians per second as the fish closes on its goal; rotSpeed applies at 1
        /// unit or more.
        /// </summary>
        [SerializeField]
        private float maxRotSpeed = 8f;

        [SerializeField]
        private float minOffsetMultiplier = 0.4f;

        /// <summary>
        /// Rerolled to 2 or 3 on each lock, because the integer Random.Range excludes its upper
        /// bound.
        /// </summary>
        private int numberOfNibbles = 3;

        /// <summary>
        /// Backing speed, in units per second, for the 2 seconds after each nibble.
        /// </summary>
        [FormerlySerializedAs("fishBackValue")]
        [SerializeField]
        private float fishBiteReverseDistance = 1.2f;

        [HideInInspector]
        public FishingArea area;

        [HideInInspector]
        public FishVariant fish;
        private FishBob target;

        [SerializeField]
        private MeshRenderer _meshRenderer;

        /// <summary>
        /// Per-fish material instance, so changes to _Speed and _OffsetMultiplier affect only this
        /// fish.
        /// </summary>
        [HideInInspector]
        public Material material;

        /// <summary>
        /// The sweep adds this many right vectors to forward at each end. An offset of 1 aims the
        /// ray 45 degrees off the heading, and 70 aims it almost sideways.
        /// </summary>
        [SerializeField]
        private float radarRange = 70f;

        /// <summary>
        /// Copied into the bob's timeLimit on lock, which sets how long the player has to pull
        /// after the final bite.
        /// </summary>
        [SerializeField]
        private float catchWindow = 1f;

        [SerializeField]
        private Vector2 pauseTimeRange = new Vector2(8f, 16f);
        /// <summary>
        /// Update divides the remaining distance by this to get progress, which runs from 1 at the
        /// start down to 0 on arrival.
        /// </summary>
        private float newLocationDistance;

        private Coroutine getLocationRoutine;
        private Coroutine nibbleRoutine;

        private GameObject splashFX;
        [SerializeField]
        private GameObject splashFXPrefab;

        private Coroutine behaving;

        [SerializeField]
        private AnimationCurve accelerationCurve;
        [SerializeField]
        private AnimationCurve distanceWiggleCurve;
        /// <summary>
        /// Grows only while nibbling; a nibble fires once it passes 2 seconds and then resets it.
        /// </summary>
        private float timeSinceNibble;
        private int nibblesPerformed;
        /// <summary>
        /// Set by the final bite, after which Update returns at once and the fish stays still.
        /// </summary>
        private bool bigBite;

        private bool nibbling;

        [Header("Audio")]
        [SerializeField][EventRef]
        string strugglingAudioEvent;
        FMOD.Studio.EventInstance struggleAudioEvent;

        void Awake()
        {
            material = _meshRenderer.material;
            material.SetFloat("_OffsetMultiplier", 0f);
            // Starts the bait sweep at its left end.
            detectRayRotation = -radarRange;
        }

        // Start is called before the first frame update
        void Start()
        {
            // The first Update finds the fish already at its goal and starts Behave.
            newLocation = transform.position;
            StartCoroutine(AnimateScale(true));
        }

        /// <summary>
        /// Pauses at half animation speed, waits for a new destination, then clears behaving so
        /// Update may start the next idle step.
        /// </summary>
        IEnumerator Behave()
        {
            material.SetFloat("_Speed", 0.5f);
			material.SetFloat("_OffsetMultiplier", minOffsetMultiplier);

            yield return new WaitForSeconds
            (
                Random.Range(pauseTimeRange.x, pauseTimeRange.y)
            );

            // Skipped when another search, such as an obstacle about-turn, is already running.
            if (getLocationRoutine == null)
            {
                yield return getLocationRoutine = StartCoroutine(GetNewLocation());
            }

            behaving = null;
            material.SetFloat("_Speed", 1f);
        }

        /// <summary>
        /// The dot product is the cosine between the heading and the direction to the point.
        /// Normally it must be at least 0.4, within about 66 degrees of ahead. In an about-turn it
        /// must be 0 or less, beside or behind. A point straight ahead scores 1, so it passes
        /// normally and fails an about-turn.
        /// </summary>
        bool CheckLocation (Vector3 location, bool aboutTurn, bool ignoreDotCheck)
        {
            Debug.DrawLine(location, location + new Vector3(0, 1, 0), Color.green, 0.2f);
            Debug.DrawLine(location, location + (transform.position - location).normalized * 0.3f, Color.yellow, 0.1f);
            if (Vector3.Distance(location, transform.position) < 1)
            {
                return false;
            }

            if (Vector3.Distance(location, transform.position) > maxSwimDistance)
            {
                return false;
            }

            if (!ignoreDotCheck)
            {
                if (!aboutTurn)
                {
                    if (Vector3.Dot(-transform.forward.normalized, (transform.position - location).normalized) < 0.4f)
                    {
                        return false;
                    }
                }
                else
                {
                    if (Vector3.Dot(-transform.forward.normalized, (transform.position - location).normalized) > 0f)
                    {
                        return false;
                    }
                }
            }

            // Any collider between a spot just ahead of the fish and the point rejects it.
            if (Physics.Raycast(transform.position + (transform.forward.normalized * 0.2f), location - transform.position, Vector3.Distance(transform.position, location)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tests one random point per frame, with up to 30 retries. If all fail, the search
        /// restarts without the direction test, and getLocationRoutine points at the new run.
        /// </summary>
        IEnumerator GetNewLocation(bool aboutTurn = false, bool ignoreDotCheck = false)
        {
            // StartCoroutine returns only at the first yield, so without this wait the clearing
            // below could run before the caller stores the handle.
            yield return null;
            if (area == null)
            {
                getLocationRoutine = null;
                yield break;
            }
            // Limits the fish to one new destination per second.
            if (Time.time - lastLocationChange < 1)
            {
                getLocationRoutine = null;
                yield break;
            }

            // Stops Update steering at the old point while the search runs.
            newLocationReady = false;

            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            newLocation = area.GetRandomPositionOnMesh(false);

            int tries = 0;
            while (!CheckLocation(newLocation, aboutTurn, ignoreDotCheck) && tries < 30)
            {
                newLocation = area.GetRandomPositionOnMesh(false);
                tries++;
                yield return wait;
            }

            if (tries >= 30)
            {
                StopCoroutine(getLocationRoutine);
                getLocationRoutine = StartCoroutine(GetNewLocation(aboutTurn, true));
                yield break;
            }

            Debug.DrawLine(newLocation, newLocation + new Vector3(0, 1, 0), Color.cyan, 5f);
            newLocationDistance = Vector3.Distance(transform.position, newLocation);
            lastLocationChange = Time.time;
            newLocationReady = true;
            getLocationRoutine = null;
        }

        public void CancelHunt()
        {
            target = null;
            if (nibbleRoutine != null)
            {
                StopCoroutine(nibbleRoutine);
            }
        }

        float detectRayRotation = 0f;

        /// <summary>
        /// Only a landed bob that no fish holds is claimed. Claiming resets the nibble state,
        /// measures the distance for the speed curve and returns before the sweep advances.
        /// </summary>
        void DetectBait()
        {
            Vector3 detectRayForward = transform.forward;
            detectRayForward = transform.forward + (transform.right * detectRayRotation);
            if (Physics.Raycast(transform.position, detectRayForward, out RaycastHit hit, detectionDistance, Core.Globals.GetLayerMaskInt("FishBob", true)))
            {
                FishBob bob = hit.collider.gameObject.GetComponent<FishBob>();
                if (bob != null && bob.lockedOnFish == null && !bob.inAir)
                {
                    bob.lockedOnFish = this;
                    target = bob;
					bob.timeLimit = catchWindow;
					numberOfNibbles = Random.Range(2, 4);
					nibblesPerformed = 0;
					newLocationDistance = Vector3.Distance(transform.position, target.transform.position);
					nibbling = false;
                    return;
                }
            }

            // The offset wraps from radarRange back to -radarRange, so with 70 a full pass takes
            // 140 frames.
            detectRayRotation += 1f;
            if (detectRayRotation >= radarRange)
            {
                detectRayRotation = -radarRange;
            }
        }

        /// <summary>
        /// Waits 2 or 3 seconds, bites 2 or 3 times with 2 or 3 seconds between bites, then sends
        /// the final bite. A destroyed target cancels the hunt.
        /// </summary>
        IEnumerator Nibble()
        {
            int number = Random.Range(2, 4);
            int bites = 0;
			yield return new WaitForSeconds(Random.Range(2, 4));
			while (bites < number)
            {
                if (!target)
                {
                    CancelHunt();
                    yield break;
                }
                target.Bite(this);
                bites++;
                yield return new WaitForSeconds(Random.Range(2, 4));
            }

            yield return new WaitForSeconds(Random.Range(2, 4));
            target.Bite(this, true);
        }

        /// <summary>
        /// On a win, the player collects the fish, any tournament controller is told the variant,
        /// and the fish is destroyed at once. Otherwise it shrinks away and AnimateScale destroys
        /// it.
        /// </summary>
        public void Catch(bool win = false)
        {
            struggleAudioEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            struggleAudioEvent.release();

            // Struggle is started by name in ReelIn, so it must be stopped by name.
            StopCoroutine("Struggle");

            if (win)
            {
                Dallalor.Player.Avatar.player0.Collect(gameObject);
            }
            area.FishCaught(this);

            if (win)
            {
                FishingTournamentController controller = FindObjectOfType<FishingTournamentController>();
                if (controller)
                {
                    controller.CaughtFish(fish);
                }
                Destroy(gameObject);
                return;
            }

            StartCoroutine(AnimateScale(false));
        }

        public void ReelIn()
        {
            StopCoroutine("Move");
            StartCoroutine("Struggle");

            // The struggle sound is placed where the fish is when it starts.
            if (!string.IsNullOrEmpty(strugglingAudioEvent))
            {
                struggleAudioEvent = RuntimeManager.CreateInstance(strugglingAudioEvent);
                struggleAudioEvent.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                struggleAudioEvent.start();
            }
        }

        /// <summary>
        /// Runs until Catch stops it or the fish is destroyed. Every 0.1 to 0.3 seconds it sets a
        /// wiggle of 2 or 3, jerks the heading by -40 to 39 degrees and replaces the splash.
        /// </summary>
        IEnumerator Struggle()
        {
            while (true)
            {
                material.SetFloat("_OffsetMultiplier", Random.Range(2, 4));
                transform.localEulerAngles += new Vector3(0f, Random.Range(-40, 40), 0f);
                Destroy(splashFX);
                splashFX = Instantiate(splashFXPrefab, transform.position, Quaternion.identity);
                yield return new WaitForSeconds(Random.Range(0.1f, 0.3f));
            }
        }

        void Update()
        {
            if (bigBite == true)
            {
                return;
            }

            if (nibbling)
            {
                timeSinceNibble += Time.deltaTime;
            }

            Vector3 pos = newLocation;
            if (target)
            {
                // Uses the fish's own height so that vertical offset cannot keep the distance
                // above the 0.2 arrival limit.
                pos = new Vector3(target.transform.position.x, transform.position.y, target.transform.position.z);
            }

            float distance = Vector3.Distance(transform.position, pos);

            if (distance > 0.2f)
            {
                if (newLocationReady)
                {
                    // Example: with 3 units left of 4, the curve is read at 0.75. The 0.2 floor
                    // keeps a curve value of 0 from stalling the fish.
                    float moveSpeed = nibbling ? maxSpeed : maxSpeed * accelerationCurve.Evaluate(Mathf.Clamp01(distance / newLocationDistance));
                    moveSpeed = Mathf.Max(0.2f, moveSpeed);
                    float angle = Vector3.Angle(pos - transform.position, transform.forward);
                    // Between 5 and 10 degrees off course, both this block and the next run, so
                    // the fish advances twice that frame.
                    if (angle > 5f)
                    {
                        Vector3 dir = pos - transform.position;
                        // With the defaults of 2 and 8, at 0.5 units this gives Lerp(2, 8, 0.5) =
                        // 5 radians per second.
                        float rotSpeedReal = Mathf.Lerp(rotSpeed, maxRotSpeed, 1f - Mathf.Clamp01(distance / 1f)) * Time.deltaTime;
                        Vector3 newDirReal = Vector3.RotateTowards(transform.forward, dir, rotSpeedReal, 0);
                        transform.rotation = Quaternion.LookRotation(newDirReal);
                        transform.position += transform.forward * moveSpeed * Time.deltaTime;
                    }

                    if (angle < 10f)
                    {
                        material.SetFloat("_OffsetMultiplier", nibbling ? minOffsetMultiplier : distanceWiggleCurve.Evaluate(Mathf.Clamp01(distance / newLocationDistance)));
                        transform.position += transform.forward * moveSpeed * Time.deltaTime;
                    }
                }
            }
            else
            {
                newLocation = transform.position;
                // behaving lets only one idle routine run at a time.
                if (!target && behaving == null)
                {
                    material.SetFloat("_OffsetMultiplier", minOffsetMultiplier);
                    behaving = StartCoroutine(Behave());
                }
                else if (target)
                {
                    nibbling = true;
                    // Example with 3 nibbles: each time the timer passes 2 seconds while in range,
                    // a nibble lands. The fourth time, the final bite is sent once and bigBite
                    // freezes the fish.
                    if (timeSinceNibble > 2f)
                    {
                        if (nibblesPerformed < numberOfNibbles)
                        {
                            target.Bite(this);
                            nibblesPerformed++;
                            timeSinceNibble = 0f;
                        }
                        else
                        {
                            if (!bigBite)
                            {
                                target.Bite(this, true);
                                bigBite = true;
                            }
                        }
                    }
                }
            }

            if (area != null && area.waterFlow != null)
            {
                // Drifts at a tenth of the flow vector per second.
                transform.position += (area.waterFlow.direction * Time.deltaTime) * 0.1f;
            }

            if (!target)
            {
                // The probe skips the bob's layer, so only other colliders within 0.5 units count
                // as obstacles; a hit starts a search for a point beside or behind.
                if (Physics.Raycast(transform.position + (transform.forward.normalized * 0.2f), transform.forward, 0.5f, ~LayerMask.GetMask("FishBob")))
                {
                    if (getLocationRoutine == null)
                    {
                        getLocationRoutine = StartCoroutine(GetNewLocation(true));
                    }
                }
                else
                {
                    // With no obstacle ahead, a wandering fish creeps forward at 0.2 units per
                    // second on top of its steering.
                    transform.position += transform.forward * 0.2f * Time.deltaTime;
                }
            }
            else if (target && timeSinceNibble < 2f && nibblesPerformed > 0)
            {
                // The fish backs off for 2 seconds after each nibble, so it must return within 0.2
                // units before the next one.
                transform.position += transform.forward * -fishBiteReverseDistance * Time.deltaTime;
            }


            // Runs even while hunting; a bob this fish holds is skipped because its lockedOnFish
            // is set.
            DetectBait();
        }

        /// <summary>
        /// Growing takes the mesh's current scale as the goal, so the mesh must start at full size.
        /// Shrinking takes 0.5 seconds: at t 0.25 the mesh is at half scale.
        /// </summary>
        IEnumerator AnimateScale(bool increase)
        {
			material.SetFloat("_OffsetMultiplier", 1f);
            Vector3 targetScale = increase ? mesh.localScale : Vector3.zero;
            Vector3 startScale = increase ? Vector3.zero : mesh.localScale;
            mesh.localScale = startScale;
            float t = 0;
            float appearTime = increase ? 1f : 0.5f;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (t < appearTime)
            {
                mesh.localScale = Vector3.Lerp(startScale, targetScale, t / appearTime);
                t += Time.deltaTime;
                yield return wait;
            }
            mesh.localScale = targetScale;
            if (!increase)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// FishBob calls this on the final bite, before reading fish.gameStats.
        /// </summary>
        public void Configure(FishingBait bait)
        {
            fish = area.GetRandomFish(bait);
        }
    }
}
