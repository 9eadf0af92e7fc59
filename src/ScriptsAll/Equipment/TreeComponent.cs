using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Player;
using System.Linq;
using System.Globalization;

namespace Dallalor.Equipment
{
    public class TreeComponent : MonoBehaviour
    {
        [SerializeField]
        List<GameObject> wholeObjects;

        [SerializeField]
        List<GameObject> stumpObjects;

        [SerializeField]
        GameObject treeSeed;

        [SerializeField]
        GameObject trunk;

        [SerializeField]
        GameObject destroyFX;

        [SerializeField]
        float fallSpeed = 0.1f;

        [SerializeField]
        float acceleration = 2f; //speed gain per second

        [SerializeField]
        float spawnRadius = 2.5f;

        Coroutine treeFallRoutine;
        [HideInInspector]
        public bool chopped = false;

        Vector3 fallAxis;

        [SerializeField]
        [FMODUnity.EventRef]
        private string SFX_fell = "";

        float fallAmount = 0;
        List<GameObject> spawnInfo;

        bool spawnTriggered = false;

        [SerializeField]
        Transform spawnTransform;

        [Header("Fruit Trees")]

        [SerializeField]
        WorldInfo _worldInfo;
        [SerializeField]
        WorldTime _worldTime;

        [SerializeField]
        private GameObject fruitPrefab;
        public List<Season> activeSeasons;
        [SerializeField]
        private ItemSettings settings;
        [SerializeField]
        private List<Transform> fruitSpawnLocations;
        [SerializeField]
        private Vector2 fruitSpawnAmount = new Vector2(2, 4);
        private List<GameObject> fruits = null;
        private int lastPickedDay = 0;
        public int regrowDays = 4;
        private Coroutine fruitFallingRoutine;
        [SerializeField]
        private float fallingDuration = 2f;
        [SerializeField]
        private AnimationCurve fallingCurve;
        [SerializeField]
        private InteractableObject fruitInteractable;
        [SerializeField]
        List<float> shakeTimes;


        [Header("Blooming")]
        [SerializeField]
        private int bloomDay;
        [SerializeField]
        private int bloomDuration;
        [SerializeField]
        private GameObject blossomMesh;

        private void Awake()
        {
            //Hide stump objects by default.
            foreach (var item in stumpObjects)
            {
                item.SetActive(false);
            }
            // The trunk is the falling piece. It is shown only by ChopDown.
            trunk.SetActive(false);
        }

        public void ChopDown(GameObject sender, List<GameObject> spawnInfo)
        {
            // Drops any fruit before the tree falls.
            PickFruit();
            // The tree falls toward the sender, or around its own forward axis when there is no
            // sender.
            Vector3 axisDir = sender ? (sender.transform.position - transform.position) : transform.forward; 
            fallAxis = axisDir.normalized;
            FMODUnity.RuntimeManager.PlayOneShot(SFX_fell, transform.position);
            this.spawnInfo = spawnInfo;
            foreach (var item in wholeObjects)
            {
                item.SetActive(false);
            }
            foreach (var item in stumpObjects)
            {
                item.SetActive(true);
            }
            trunk.SetActive(true);

            //begin falling
            if (treeFallRoutine == null)
            {
                // A sender must carry an Avatar component, since the routine is started on it. The
                // routine stops if its host is disabled or destroyed.
                treeFallRoutine = (sender ? sender.GetComponent<Dallalor.Player.Avatar>() : (MonoBehaviour)this).StartCoroutine(AnimateFall());
            }

            //Update layer so that it stops highlighting
            gameObject.layer = LayerMask.GetMask("Default");
        }

        IEnumerator AnimateFall()
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            //local scope this to avoid missing component errors when the object is deleted.
            ItemSpawner spawner = GetComponent<ItemSpawner>();

            while (true)
            {
                // Rotates by fallSpeed every frame, while fallSpeed grows by acceleration per
                // second.
                trunk.transform.Rotate(fallAxis * fallSpeed);

                // The trunk shrinks by up to 30% as fallAmount nears 80. Example: fallAmount 40
                // gives amount 0.15 and scale 0.85.
                float amount = 0.3f * Mathf.Clamp01(fallAmount / 80.0f);

                trunk.transform.localScale = new Vector3(1.0f - amount, 1.0f - amount, 1.0f - amount);
                fallSpeed += Time.deltaTime * acceleration;

                fallAmount += fallSpeed;

                // Drops begin at 70, before the trunk is destroyed at 85. spawnTriggered keeps
                // them to one spawn over the frames in between.
                if (fallAmount >= 70)
                {
                    chopped = true;

                    if (!spawnTriggered)
                    {
                        if (spawner)
                        {
                            if (spawnTransform)
                            {
                                spawnTransform.SetParent(this.transform);
                                if (treeSeed)
                                {
                                    spawner.SpawnItem(treeSeed, spawnRadius, spawnTransform, false);
                                }
                                spawner.SpawnItems(spawnInfo, spawnRadius, spawnTransform, false);
                            }
                            else
                            {
                                spawner.SpawnItems(spawnInfo, 0, null, false);
                            }
                        }
                        spawnTriggered = true;
                    }
                }

                if (fallAmount >= 85)
                {
                    if (destroyFX)
                    {
                        // The effect object is removed after 2 seconds.
                        Destroy(Instantiate(destroyFX, trunk.transform.position, trunk.transform.rotation), 2);
                    }

                    // Requires a GameCameraBase in the scene.
                    FindObjectOfType<GameCameraBase>().Thud();
                    if (spawner)
                    {
                        if (spawnTransform)
                        {
                            spawner.PlayDestroyAudio(spawnTransform.position);
                        }
                        else
                        {
                            spawner.PlayDestroyAudio(new Vector3());
                        }
                    }
                    
                    Destroy(trunk);
                    yield break;
                }
                yield return wait;
            }
        }

        //For loading into a level;
        public void SetChopped()
        {
            foreach (var item in wholeObjects)
            {
                item.SetActive(false);
            }
            foreach (var item in stumpObjects)
            {
                item.SetActive(true);
            }
            // The trunk stays hidden because a loaded tree does not replay the fall.
            trunk.SetActive(false);

            //Update layer so that it stops highlighting
            gameObject.layer = LayerMask.GetMask("Default");
        }

        public void DisableInteraction()
        {
            //Remove all interactions so when we save the level
            //the item spawner and the other colliders quit spamming
            //the console with errors.

            //Remove the collider after they chopped the tree.
            GetComponent<Collider>().enabled = false;

            //completely destroy the item spawner so the errors
            //stop spamming when a tree is saved in an inventory
            //and the save level functions try to find the spawn locations
            Destroy(GetComponent<ItemSpawner>());
        }

        #region FruitTrees

        public void FruitTreeSettingsLoaded()
        {
            //pulls the fruit data and assignes everything according to the data in settings.
            //This is so we can save what fruits are in our tree after we reload and such stuff.

            //For blossoming trees
            if (blossomMesh)
            {
                int day = _worldTime.DayOfTheYear;
                // Blossoms show on days from bloomDay up to, but not including, bloomDay +
                // bloomDuration. Example: day 100 and duration 10 cover days 100 to 109.
                blossomMesh.SetActive((day >= bloomDay && day < (bloomDay + bloomDuration))); 
            }

            //Loading the data for previous fruit
            string lpd = settings.Get("fruit_last_picked_day");
            if (!string.IsNullOrEmpty(lpd))
            {
                // Parsed with the invariant culture, matching how FallFruit writes the value.
                lastPickedDay = int.Parse(settings.Get("fruit_last_picked_day"), CultureInfo.InvariantCulture);
            }

            //Should we spawn fruit?
            if ((Globals.worldTime.GetPlaytimeGameDays() - regrowDays) >= lastPickedDay && activeSeasons.Contains(_worldInfo.season))
            {
                fruits = new List<GameObject>();
                string atLocs = settings.Get("fruit_attach_locations");
               

                //Do we have previous data of what fruit are where on the tree?
                if (!string.IsNullOrEmpty(atLocs))
                {
                    // Saved values are indices into fruitSpawnLocations, so that list's order must
                    // not change between saves.
                    foreach(string s in atLocs.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        int loc = int.Parse(s, CultureInfo.InvariantCulture);
                        GameObject newFruit = Instantiate(fruitPrefab, fruitSpawnLocations[loc]);
                        // Colliders stay off while fruit hangs on the tree, and are enabled only
                        // after it has dropped.
                        newFruit.GetComponent<Collider>().enabled = false;
                        fruits.Add(newFruit);
                    }
                }
                else
                {
                    //tree has no previous saved data stored for the fruit locations
                    //so we need to make some up for the fruit.

                    //Sort the transforms visible to the player and invisible
                    List<Transform> visibleAttachPoints = fruitSpawnLocations.Where(t => t.position.z > transform.position.z).ToList();
                    visibleAttachPoints.AddRange(fruitSpawnLocations.Where(point => !visibleAttachPoints.Contains(point)));
                    List<int> usedLocations = new List<int>(); 
                    // The int Range maximum is exclusive, so +1 makes y inclusive. Example: (2, 4)
                    // gives 2, 3 or 4.
                    int fruitCount = Random.Range((int)fruitSpawnAmount.x, (int)fruitSpawnAmount.y + 1);
                    // When there are more fruit than points, nothing spawns and the tree is left
                    // with an empty list.
                    if(fruitCount > visibleAttachPoints.Count)
                    {
                        Debug.LogError("Too much fruit to spawn and not enough locations");
                        return;
                    }
                    int rand = Random.Range(0, visibleAttachPoints.Count);
                    for (int i = 0; i < fruitCount; i++)
                    {
                        rand = Random.Range(0, visibleAttachPoints.Count);
                        // Redraws until it finds an unused point. The count check above lets this
                        // end when the points are distinct.
                        while (usedLocations.Contains(fruitSpawnLocations.IndexOf(visibleAttachPoints[rand])))
                        {
                            rand = Random.Range(0, visibleAttachPoints.Count);
                        }
                        GameObject newFruit = Instantiate(fruitPrefab, visibleAttachPoints[rand]);
                        newFruit.GetComponent<Collider>().enabled = false;
                        fruits.Add(newFruit);
                        // Stores the index in fruitSpawnLocations, not in visibleAttachPoints, so
                        // that the load path maps it back correctly.
                        usedLocations.Add(fruitSpawnLocations.IndexOf(visibleAttachPoints[rand]));
                    }

                    //Save generated locations
                    settings.Set("fruit_attach_locations", string.Join(",", usedLocations));
                }
            }
        }
        
        private void CancelInteract()
        {
            //This function is used when a fruit not ready fruit is picked or
            //we stop interacting with a tree that dropped fruits
            if (fruitInteractable)
            {
                fruitInteractable.StopInteraction();
            }
        }

        //We want to shake the tress a bit before and after the fruit drops.
        //This lets us run a little coroutine to apply a nice shake.
        public void PickFruit()
        {
            //If we picked the tree and shake it before we can harvest the fruit again
            //this shouldn't be able to happen in a normal playthrough, but let's
            //take precautions for weird unforeseen circumstances
            if (fruitFallingRoutine != null)
            {
                CancelInteract();
                return;
            }

            fruitFallingRoutine = StartCoroutine(FallFruit());
        }

        private IEnumerator FallFruit()
        {
            ItemSpawner spawner = GetComponent<ItemSpawner>();
            // Each wait runs after the previous one, so the shake times add up.
            foreach (float item in shakeTimes)
            {
                //First shake pre fruit drop and again when the fruit drops
                yield return new WaitForSeconds(item);
                StartCoroutine(spawner.Shake());
            }

            //This shouldn't ever happen, but we want to stop interacting if for some
            //reason there are no fruits on the tree.
            if (fruits == null || (fruits != null && fruits.Count == 0))
            {
                CancelInteract();
                yield break;
            }

            //Now we spawn the fruits to simulate them dropping from the tree into the player's inventory.
            float t = 0;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            List<Vector3> fruitStartPositions = new List<Vector3>();
            List<Vector3> finalPositions = new List<Vector3>();
            foreach (GameObject fruit in fruits)
            {
                fruitStartPositions.Add(fruit.transform.position);
                finalPositions.Add(Globals.GetDropOnNavMeshPos(transform.position, 2, 4, 2));
                // Fruits are unparented so they move independently of the tree.
                fruit.transform.SetParent(null);
                fruit.GetComponent<Collider>().enabled = false;
            }

            Vector3 currentPos = transform.position;

            float positionLerpCounter = 0.0f;

            while (t < fallingDuration)
            {
                foreach (GameObject fruit in fruits)
                {
                    // The index matches the position lists, because they were filled in the same
                    // order as fruits.
                    int i = fruits.IndexOf(fruit);
                    currentPos = fruitStartPositions[i];
                    //Animation curve for dropping from higher up when spawned.
                    currentPos.y = Mathf.Lerp(fruitStartPositions[i].y, finalPositions[i].y, 1 - fallingCurve.Evaluate(t / fallingDuration));
                    // Sideways movement happens only in the second half. The counter goes from 0
                    // to 1 as t/duration goes from 0.5 to 1. Example: 0.75 gives 0.5, halfway.
                    if (t / fallingDuration >= 0.5f)
                    {
                        positionLerpCounter = ((t / fallingDuration) - 0.5f) / 0.5f;
                        currentPos.x = Mathf.Lerp(currentPos.x, finalPositions[i].x,positionLerpCounter);
                        currentPos.z = Mathf.Lerp(currentPos.z, finalPositions[i].z,positionLerpCounter);
                    }
                    fruit.transform.position = currentPos;
                }
                t += Time.deltaTime;
                yield return wait;
            }

            //Finish out the animation to be safe
            foreach (GameObject fruit in fruits)
            {
                int i = fruits.IndexOf(fruit);
                fruit.transform.position = finalPositions[i];
                fruit.GetComponent<Collider>().enabled = true;
                //Save the item to the world.
                Globals.levelManager.AddToLevelContents(fruit); 
            }

            //Whenever we are done harvesting the stuff we need to do save the day we picked the tree
            //and delete the location saves.
            settings.Set("fruit_last_picked_day", Globals.worldTime.GetPlaytimeGameDays().ToString(CultureInfo.InvariantCulture));
            // Clearing the saved spots makes the next crop pick new locations.
            settings.Unset("fruit_attach_locations");
            fruits.Clear();
            fruitFallingRoutine = null;
        }

        #endregion
    }
}
