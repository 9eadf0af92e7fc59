using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dallalor.Collecting;
using Dallalor.Core;
using Dallalor.World;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Dallalor.Fishing {
    public class FishingArea : MonoBehaviour {
        [SerializeField] private WorldTime      worldTime;
        [SerializeField] private CollectionSave _collectionSave;

        [SerializeField] private ItemList         allFish;
        [SerializeField] private ItemListWeighted boobyPrizes;

        [SerializeField]
        [Range(0, 1)]
        private float chanceToBoobyPrize = 0.3f;

        public LocationType locationType;

        private Weather _weather;

        // Radius for random spawn
        public float radius;

        // How many fish are in the fishing area before the spawn mechanic stops.
        [SerializeField]
        private float maxAmount;

        [SerializeField] private GameObject      swimmingFishPrefab;
        private                  List<GameObject> fish;

        [HideInInspector]
        public float depth = 0.3f;

        public WaterFlow waterFlow;

        [Header("Spawning")]
        [SerializeField]
        private GameObject spawnMesh;
        private Mesh       mesh;
        private float[]    cachedCumulativeSizes;
        private float[]    cachedSizeArray;
        private float      cachedSizesTotal;
        private bool       hasCachedSizes;

        private Coroutine spawnRoutine;

        /// <summary>
        /// Unity serializes enums as their integer values, so changing these numbers remaps saved
        /// locations.
        /// </summary>
        public enum LocationType {
            Sea  = 0,
            Pond = 1,
            River = 2
        }

        private void Start() {
            if (!spawnMesh) {
                WSDebug.LogWarning("Trying to spawn fish but with no spawn mesh defined");
            }
            else {
                mesh = spawnMesh.GetComponent<MeshFilter>().mesh;
            }

            _weather = FindObjectOfType<Weather>();
        }

        private void OnEnable() {
            // The list and spawn handle are reset on every enable, so spawning restarts from an
            // empty count.
            fish = new List<GameObject>();
            spawnRoutine = null;

            StartCoroutine("CheckFish");
        }

        private void GetWaterFlow() {
            if (Physics.Raycast(transform.position + new Vector3(0f, 5f, 0f), -Vector3.up, out RaycastHit hit, 20f,
                Globals.GetLayerMaskInt("Water", true))) {
                WaterFlow wf = hit.collider.gameObject.GetComponent<WaterFlow>();
                if (wf) {
                    waterFlow = wf;
                }
            }
        }

        // This gets called once in a while to check to see if spawning is needed.
        private IEnumerator CheckFish() {
            while (true) {
                yield return new WaitForSeconds(1f);
                if (fish.Count < maxAmount) {
                    // Only one spawn runs at a time. SpawnFish clears the handle when it finishes.
                    if (spawnRoutine == null) {
                        spawnRoutine = StartCoroutine(SpawnFish());
                    }
                }
            }
        }

        // Checks to see if the given fish is close to any of the other fish in the area.
        private bool IsCloseToOtherFish(GameObject fromFish) {
            foreach (GameObject f in fish) {
                if (Vector3.Distance(fromFish.transform.position, f.transform.position) < 3f) {
                    return true;
                }
            }

            return false;
        }

        // Spawns a fish in the lake and calculates a new position while it is too close to other fish.
        private IEnumerator SpawnFish() {
            // The first yield is needed. Without it, a spawn that needs no retries would finish
            // inside StartCoroutine and null spawnRoutine before CheckFish stores the handle.
            // spawnRoutine would then stay non-null and block every later spawn.
            yield return null;
            GameObject newFish = Instantiate(swimmingFishPrefab);
            newFish.transform.position = GetRandomPositionOnMesh();

            bool isCloseToOthers = IsCloseToOtherFish(newFish);
            int  attempts        = 0;
            // Retries up to 20 times, one per frame. After that the fish is kept even if it is
            // still within 3 units of another.
            while (isCloseToOthers && attempts < 20) {
                newFish.transform.position = GetRandomPositionOnMesh();
                isCloseToOthers            = IsCloseToOtherFish(newFish);

                attempts++;
                yield return null;
            }

            // Lets the fish report back through FishCaught, which frees a slot for CheckFish to
            // refill.
            newFish.GetComponent<Fish>().area = this;

            fish.Add(newFish);
            spawnRoutine = null;
        }

        public void FishCaught(Fish fish) {
            this.fish.Remove(fish.gameObject);
        }

        public FishVariant GetRandomFish(FishingBait fishBait = null) {
            // Random for an ordinary fish, or for a booby prize.
            float chance = Random.Range(0f, 1f);

            // Get booby prize object
            if (chance <= chanceToBoobyPrize) {
                return boobyPrizes.GetRandom().GetComponent<FishVariant>();
            }

            // From all the available items and populate the list.
            // Then get all the fish that are currently able to spawn based on the spawnCriteria.
            List<GameObject> available = allFish.items.Where(
                f => f.GetComponent<FishVariant>().spawnCriteria.Check(worldTime,
                                                                       _weather,
                                                                       locationType,
                                                                       f.GetComponent<FishVariant>())).ToList();
            available = new List<GameObject>(available).ToList();

            // Check to see if the user already caught any fish.
            GameStat fishStat = GameStats.GetStat("fish_caught");
            // The first catch is deterministic: the available fish with the highest
            // baseProbability. If none pass the spawn criteria, time and weather are ignored and
            // only the location must match.
            if (fishStat == null || (fishStat != null && fishStat.value == 0)) {
                WSDebug.Log("First fish");
                if (!available.Any()) {
                    WSDebug.Log("None available for now, overriding.");
                    available = allFish.items.Where(f => f.GetComponent<FishVariant>().spawnCriteria.location ==
                                                         locationType).ToList();
                }
                available = available.OrderByDescending(f => f.GetComponent<FishVariant>().baseProbability).ToList();
                return available.ToList()[0].GetComponent<FishVariant>();
            }

            // Declare variables:
            GameObject currentCollectionFish = null;
            float      finalCatchProbability;
            float      runningProbSum;

            // Check to see if there currently is a Collecting Challenge
            if (_collectionSave.currentFishingChallenge) {
                // And then get every fish of the list to see if
                // it is currently available as a catchable fish.
                CollectingChallenge challenge = _collectionSave.currentFishingChallenge;

                // The challenge fish is boosted only when it already passes the spawn criteria.
                if (challenge.toCatch.item && available.Contains(challenge.toCatch.item)) {
                    currentCollectionFish = challenge.toCatch.item;
                }
            }

            // After the first catch, callers must handle null when nothing is catchable.
            if (available.Count == 0) {
                Debug.LogError("Getting fish returned null");
                return null;
            }

            // Otherwise get one of the fish randomly.
            available.Shuffle();

            // Calculate the total probability of every fish currently in the list of catchable fish.
            // Each time it checks the currentCollectableFish.
            // If the list contains the unique catchable fish (AKA its currently able to spawn) then for that specific fish multiply its probability with the challenge catch multiplier.
            // Allowing it for it to be able to spawn "often"
            finalCatchProbability = 0f;
            // Sums the weights. For example, weights 2 and 1, with the challenge multiplier 3 on
            // the second, give a total of 5 and a 3/5 chance for the challenge fish.
            for (int i = 0; i < available.Count; i++) {
                float currentCollectableMultiplier =
                    (available[i] == currentCollectionFish) ? _collectionSave.fishChallengeCatchMultiplier : 1;
                if (available[i] == null) Debug.LogError("Error");
                if (!available[i].GetComponent<FishVariant>()) Debug.LogError("Error");
                finalCatchProbability += (available[i].GetComponent<FishVariant>().GetCatchProbability(fishBait) *
                                          currentCollectableMultiplier);
            }

            // Then get a random number between 0 - final probability
            // Loop through every available fish again and subtract the Catch Probabilty from the random number.
            // Once it goes negative that is the fish returned.
            // The lower a fishes probability the lesser of a chance it is to spawn.
            runningProbSum = Random.Range(0, finalCatchProbability);
            for (int i = 0; i < available.Count; i++) {
                float currentCollectableMultiplier =
                    (available[i] == currentCollectionFish) ? _collectionSave.fishChallengeCatchMultiplier : 1;
                FishVariant f                     = available[i].GetComponent<FishVariant>();
                float       currentFishProbability = f.GetCatchProbability(fishBait) * currentCollectableMultiplier;

                // The strict < means a fish whose weight is zero is never picked.
                if (runningProbSum < currentFishProbability) {
                    WSDebug.Log(f);
                    return f;
                }
                else {
                    runningProbSum -= currentFishProbability;
                }
            }

            // Reached when the draw equals the total, since float Random.Range includes its
            // maximum. Falls back to the highest baseProbability.
            List<GameObject> emptyList =
                available.OrderByDescending(f => f.GetComponent<FishVariant>().baseProbability).ToList();
            return emptyList.ToList()[0].GetComponent<FishVariant>();
        }

        /// <summary>
        /// Returns a world-space point, area-weighted across the spawn mesh's triangles. Without a
        /// spawn mesh it returns this area's own position.
        /// </summary>
        public Vector3 GetRandomPositionOnMesh(bool drawLine = true) {
            if (!spawnMesh) {
                return transform.position;
            }

            // The tris sizes should only be calced once.
            if (!hasCachedSizes) {
                // Built only once, because hasCachedSizes is never cleared. Cumulative areas let
                // one random draw pick a triangle in proportion to its size. For example, areas
                // [2,1,3] give cumulative [2,3,6] and a total of 6.
                cachedSizeArray = GetTriSizes(mesh.triangles, mesh.vertices);
                cachedCumulativeSizes = new float[cachedSizeArray.Length];
                for (int i = 0; i < cachedSizeArray.Length; i++) {
                    cachedSizesTotal     += cachedSizeArray[i];
                    cachedCumulativeSizes[i]  = cachedSizesTotal;
                }

                hasCachedSizes = true;
            }

            float rand     = Random.value * cachedSizesTotal;
            int   triIndex = -1;

            for (int i = 0; i < cachedSizeArray.Length; i++) {
                // Using <= lets a draw equal to the total still land on the last triangle. With
                // the example above, rand 2.5 picks triangle 1.
                if (rand <= cachedCumulativeSizes[i]) {
                    triIndex = i;
                    break;
                }
            }

            if (triIndex == -1) Debug.LogError("triIndex should never be -1");

            // The triangles array holds three vertex indices per triangle.
            Vector3 a = mesh.vertices[mesh.triangles[triIndex * 3]];
            Vector3 b = mesh.vertices[mesh.triangles[triIndex * 3 + 1]];
            Vector3 c = mesh.vertices[mesh.triangles[triIndex * 3 + 2]];

            // Generate random barycentric coordinates
            float r = Random.value;
            float s = Random.value;

            // Points with r+s >= 1 lie outside the triangle, so they are mirrored back in, keeping
            // the spread uniform. For example, r 0.7 and s 0.6 become 0.3 and 0.4.
            if (r + s >= 1) {
                r = 1 - r;
                s = 1 - s;
            }

            // And then turn them back to a Vector3
            Vector3 pointOnMesh = a + r * (b - a) + s * (c - a);

            // So the spawn works with the scale of the mesh
            Vector3 meshScale = spawnMesh.transform.localScale;
            // Scale, then rotate, then translate, in that order. Changing the order would misplace
            // points on a rotated, non-uniformly scaled mesh.
            pointOnMesh.x *= meshScale.x;
            pointOnMesh.y *= meshScale.y;
            pointOnMesh.z *= meshScale.z;


            // Then finally add the rotation of the mesh to the mix.
            Vector3 rotatedPoint = spawnMesh.transform.rotation * pointOnMesh;

            // For debugging reasons:
            if (drawLine) {
                Debug.DrawLine(spawnMesh.transform.position + rotatedPoint + new Vector3(0, 2, 0),
                               spawnMesh.transform.position + rotatedPoint + new Vector3(0, -2, 0),
                               Color.magenta, 60);
            }

            return spawnMesh.transform.position + rotatedPoint;
        }

        private float[] GetTriSizes(int[] tris, Vector3[] verts) {
            int     triCount = tris.Length / 3;
            float[] sizes    = new float[triCount];
            for (int i = 0; i < triCount; i++) {
                // A triangle's area is half the magnitude of the cross product of two edges.
                sizes[i] = .5f * Vector3.Cross(verts[tris[i * 3 + 1]] - verts[tris[i * 3]], verts[tris[i * 3 + 2]] - verts[tris[i * 3]]).magnitude;
            }

            return sizes;
        }
    }
}
