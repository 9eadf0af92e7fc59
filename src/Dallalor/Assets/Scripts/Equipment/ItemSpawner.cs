/*
 * Hittable that drops items when hit, counts hits and, after a randomly drawn number of them, is
 * destroyed, either leaving a chopped tree or removing its object. Hits and destruction are stored
 * in an ItemSettings component as "hits", "state" and "destroyed_day", and LoadedComplete reads
 * them back, clearing the destroyed state once respawnAfterDays have passed. Drops come from
 * weighted ItemDrop tables and are spawned by coroutines started on the GameManager. The spawning
 * flag and activeSpawnRoutines counter let destruction wait until the last spawn finishes.
 */
using FMODUnity;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Core;
using System.Linq;
using Dallalor.Core.DataObjects;
using Dallalor.World;
using Dallalor.Player;

namespace Dallalor.Equipment
{
    public class ItemSpawner : Hittable
    {
        /// <summary>
        /// Set only on the off-screen path of Destroy; OnBecameInvisible then removes the object.
        /// </summary>
        bool waitingToDestroy = false;

        [System.Serializable]
        public class ItemDrop
        {
            public List<ItemProbability> items;
            [System.Serializable] public struct ItemProbability
            {
                public GameObject item;
                /// <summary>
                /// Weights are relative and need not add up to 1; an entry with weight 0 is never
                /// picked.
                /// </summary>
                [Range(0, 1)] public float weight;
            }

            public int numberToDrop;

            private List<ItemProbability> shuffledItems;

            /// <summary>
            /// Weights 0.2 and 0.6 give a total of 0.8. A draw of 0.5 is not below 0.2, becomes 0.3
            /// after subtracting it, and is below 0.6, so the second item is chosen. An empty table
            /// or a numberToDrop of 0 returns an empty list.
            /// </summary>
            public List<GameObject> GetItems()
            {
                // List order doesn't change the probability of getting each item, but shuffling ensures it isn't always the first item that gets picked
                if (shuffledItems == null)
                    shuffledItems = new(items);
                // The copy is made once, on the first call, and is shuffled again on every call.
                shuffledItems.Shuffle();

                var selectedItems = new List<GameObject>();
                float totalWeight = 0;
                for (int i = 0; i < items.Count; i++)
                    totalWeight += items[i].weight;

                for (int j = 0; j < numberToDrop; j++)
                {
                    float selectValue = Random.Range(0, totalWeight);
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (selectValue < items[i].weight)
                        {
                            selectedItems.Add(items[i].item);
                            break;
                        }
                        selectValue -= items[i].weight;
                    }
                }

                return selectedItems;
            }
        }

        [SerializeField] private ItemSettings settings;
        [SerializeField] private FlowerBase _flowerComponent;

        [SerializeField] private bool shakeOnHit = true;
        [SerializeField] private float maxShake = 15f;
        
        [Header("Seeds and Equipment")]
        [SerializeField] GameObject autoPickupPrefab;

        [Header("Spawning")]
        [SerializeField] ItemDrop spawnOnHit;
        [SerializeField] ItemDrop spawnOnDestroy;
        [Tooltip("For flowers being dug up, we handle spawned items differently, as we need to give those items settings")]
        [SerializeField] GameObject flowerProxySpawnOnDestroy;

        [SerializeField] Transform shakeObject;
        [SerializeField] Transform spawnLocation;
        [SerializeField] bool animateSpawn;
        [SerializeField] GameObject spawnParticle;
        [SerializeField] float itemLandRadius = 2;
        [SerializeField] GameObject hitFXSnow;

        [Header("Destruction")]
        [SerializeField] int destroyAfterHitsMin;
        [SerializeField] int destroyAfterHitsMax;
        [SerializeField] GameObject destroyObject;
        [SerializeField] private int respawnAfterDays;
        [SerializeField] private Transform unparentOnDestroy;
        [SerializeField] private float destroyDelay;
        [SerializeField] bool destroyOffScreen = false;
        [SerializeField] GameObject destroyFX;
        [SerializeField] GameObject destroyFXWinter;
        [SerializeField] List<GameObject> beforeSpawnObjects;
        [SerializeField] List<GameObject> afterSpawnObjects;
        [SerializeField] List<SettingChange> destroySettingChanges;
        [SerializeField] bool debugKeepSpawning;
        [SerializeField] private StringValue destroyStatIncrement;
        [SerializeField] Emotion villagerReactionOnDestroy;

        int totalHits;
        bool isDestroyed;
        [Header("Audio")]
        [SerializeField, FMODUnity.EventRef] string hitAudioEvent;
        [SerializeField, FMODUnity.EventRef] string itemSpawnAudioEvent;
        [SerializeField, FMODUnity.EventRef] string destructionItemSpawnAudioEvent;
        [SerializeField, FMODUnity.EventRef] string destructionAudioEvent;
        private bool spawning;
        private int activeSpawnRoutines;

        /// <summary>
        /// Falls back to an ItemSettings on this object when none is assigned. Init runs here only
        /// when there is none; otherwise it waits for LoadedComplete, which restores the saved
        /// state first.
        /// </summary>
        void Start()
        {
            if (settings == null)
                settings = GetComponent<ItemSettings>();

            if(settings == null)
            {
                Init();
            }
        }
        
        /// <summary>
        /// Applies a destroyed state: a tree switches to its chopped form and stays; anything else
        /// destroys destroyObject, or this whole object when that is unset.
        /// </summary>
        void Init()
        {
            TreeComponent tree = GetComponent<TreeComponent>();

            if (isDestroyed && tree)
            {
                tree.SetChopped();
            }
            else if (isDestroyed)
            {
                if(destroyObject)
                {
                    Destroy(destroyObject);
                }
                else
                {
                    Destroy(gameObject);
                }
            }
        }

        public override bool TryHit(GameObject equipment)
        {
            // A destroyed spawner rejects every hit, so the raycast equipment's TryHit filter
            // stops picking it.
            return base.TryHit(equipment) && !isDestroyed;
        }

        /// <summary>
        /// Hittable.Hit accepts a null equipment without type or level checks, and the hit sound
        /// then plays at this object's position.
        /// </summary>
        public void Hit()
        {
            Hit(null);
        }

        public override bool Hit(GameObject equipment)
        {
            // The sound plays before any check, so it is heard even when the hit is then rejected.
            if (string.IsNullOrEmpty(hitAudioEvent) == false)
            {
                if (equipment)
                {
                    Globals.audioManager.PlaySound(hitAudioEvent, equipment.transform.position, false);
                }
                else
                {
                    Globals.audioManager.PlaySound(hitAudioEvent, transform.position, false);
                }
            }

            if (!base.Hit(equipment))
            {
                return false;
            }

            if (isDestroyed)
            {
                return false;
            }

            if (shakeOnHit)
                StartCoroutine(Shake());

            // show particle fx for winter
            if (hitFXSnow && FindObjectOfType<GameManager>()._worldInfo.season == Season.Winter)
            {
                var fx = Instantiate(hitFXSnow, transform.position, Quaternion.identity);
                Destroy(fx, 2);
            }

            if(spawnOnHit.items.Count > 0)
            {
                SpawnItems(spawnOnHit.GetItems());
            }

            // With debugKeepSpawning the count is neither increased nor saved, so hits bring the
            // threshold no closer.
            if(debugKeepSpawning == false)
            {
                totalHits++;

                if (settings)
                {
                    settings.Set("hits", totalHits.ToString());
                }
            }

            // The threshold is drawn again on every hit, and the int overload of Random.Range
            // excludes the max. With min 3 and max 6 it is 3, 4 or 5, so destruction comes at the
            // 3rd hit at the earliest and by the 5th at the latest; when min equals max it is
            // exactly min.
            if(totalHits >= Random.Range(destroyAfterHitsMin, destroyAfterHitsMax))
            {
                isDestroyed = true;

                if (settings)
                {
                    settings.Set("state", "destroyed");
                    settings.Set("destroyed_day", FindObjectOfType<GameManager>().worldTime.GetPlaytimeGameDays().ToString());
                }

                // Trees are chopped rather than destroyed. The tree receives the equipment's owner
                // (or null) and the spawnOnDestroy items, the object stays in the scene, and
                // Destroy is not called; a tree that is already chopped gets nothing further.
                TreeComponent tree = GetComponent<TreeComponent>();
                if (tree)
                {
                    if (!tree.chopped)
                    {
                        EquipmentBase e = equipment ? equipment.GetComponent<EquipmentBase>() : null;
                        tree.ChopDown(e ? e.owner : null, spawnOnDestroy.GetItems());

                        if (destroyStatIncrement)
                            GameStats.IncrementStat(destroyStatIncrement.value, 1);

                        if (destroyFXWinter && FindObjectOfType<GameManager>()._worldInfo.season == Season.Winter)
                        {
                            var fx = Instantiate(destroyFXWinter, transform.position, Quaternion.identity);
                            Destroy(fx, 2);
                        }
                    }
                }
                else
                {
                    // The reaction goes to the equipment owner's Avatar, only when an emotion
                    // other than normal is set and the hit came from equipment.
                    if(villagerReactionOnDestroy != Emotion.normal && equipment)
                        equipment.GetComponent<EquipmentBase>().owner.GetComponent<Player.Avatar>().TriggerReaction(villagerReactionOnDestroy);
                    Destroy();
                }
            }

            return true;
        }

        /// <summary>
        /// Moving the object to the Default layer takes it out of layer-masked equipment checks
        /// that exclude Default. Drops, the flower proxy, object swaps and effects follow, and the
        /// object itself is removed either off-screen or after spawning ends.
        /// </summary>
        void Destroy()
        {
            gameObject.layer = LayerMask.NameToLayer("Default");
            
            if (destroyStatIncrement)
            {
                GameStats.IncrementStat(destroyStatIncrement.value, 1);
            }

            if (string.IsNullOrEmpty(destructionItemSpawnAudioEvent) == false)
            {
                Globals.audioManager.PlaySound(destructionItemSpawnAudioEvent, transform.position, false);
            }

            if (spawnOnDestroy.items.Count > 0)
            {
                SpawnItems(spawnOnDestroy.GetItems(), 0, null, false);
            }

            if(flowerProxySpawnOnDestroy)
            {
                // The spawned proxy is passed to DugUp on the flower component, which is looked up
                // on this object when none is assigned.
                GameObject spawnedItem = SpawnItem(flowerProxySpawnOnDestroy, 0, null, true);

                if (!_flowerComponent)
                {
                    _flowerComponent = GetComponent<FlowerBase>();
                }

                if(_flowerComponent)
                {
                    _flowerComponent.DugUp(spawnedItem);
                }
            }

            if(afterSpawnObjects != null)
            {
                foreach (var obj in beforeSpawnObjects)
                {
                    obj.SetActive(false);
                }

                foreach (var obj in afterSpawnObjects)
                {
                    obj.SetActive(true);
                }
            }

            if (destroyFX)
            {
                GameObject fx = Instantiate(destroyFX, transform.position, Quaternion.identity);
                Destroy(fx, 2);
            }

            // show particle fx for winter
            if (destroyFXWinter && FindObjectOfType<GameManager>()._worldInfo.season == Season.Winter)
            {
                var fx = Instantiate(destroyFXWinter, transform.position, Quaternion.identity);
                Destroy(fx, 2);
            }

            // Off-screen path: the object is detached and left until OnBecameInvisible, and
            // destroySettingChanges, unparentOnDestroy, the destruction sound and destroyDelay are
            // not applied.
            if(destroyOffScreen)
            {
                waitingToDestroy = true;
                transform.SetParent(null);
            }
            else
            {
                var instanceSettings = FindObjectOfType<GameManager>().instanceSettings;

                foreach(var setting in destroySettingChanges)
                {
                    instanceSettings.Set(setting);
                }

                if(unparentOnDestroy)
                {
                    // Detached so that transform is not destroyed together with this object's
                    // hierarchy.
                    unparentOnDestroy.SetParent(null);
                }

                // keep destroy alive until final spawn attemnt
                StartCoroutine(WaitDestroyAfterSpawn());
            }
        }

        /// <summary>
        /// Waits frame by frame while any spawn coroutine is still running, then plays the
        /// destruction sound, waits destroyDelay seconds and destroys destroyObject, or this object
        /// when that is unset.
        /// </summary>
        private IEnumerator WaitDestroyAfterSpawn()
        {
            var frameWait = new WaitForEndOfFrame();
            while (spawning)
                yield return frameWait;

            if (string.IsNullOrEmpty(destructionAudioEvent) == false)
            {
                Globals.audioManager.PlaySound(destructionAudioEvent, this.transform.position, false);
            }

            yield return new WaitForSeconds(destroyDelay);

            if (destroyObject)
            {
                Destroy(destroyObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Plays both destruction sounds; the default zero vector stands for this object's
        /// position, so an explicit world origin is replaced by it too.
        /// </summary>
        public void PlayDestroyAudio(Vector3 position = default)
        {
            if (position == default)
                position = transform.position;
            if (string.IsNullOrEmpty(destructionItemSpawnAudioEvent) == false)
            {
                Globals.audioManager.PlaySound(destructionItemSpawnAudioEvent, position, false);
            }

            if (string.IsNullOrEmpty(destructionAudioEvent) == false)
            {
                Globals.audioManager.PlaySound(destructionAudioEvent, position, false);
            }
        }

        /// <summary>
        /// Tilts shakeObject's local rotation about x and z by random angles up to maxShake,
        /// re-rolled each frame with about 40% chance and scaled by shakeMod. shakeMod falls from 1
        /// to 0 over 0.3 s, e.g. at t 0.15 with maxShake 15 a new tilt stays within ±7.5 degrees;
        /// afterwards the start rotation is restored. If shakeObject is destroyed mid-shake, the
        /// coroutine stops without restoring.
        /// </summary>
        public IEnumerator Shake()
        {
            if(!shakeObject)
            {
                shakeObject = transform;
                WSDebug.LogWarning("Shaking with no mesh set!", gameObject);
            }

            float t = 0;
            float duration = .3f;
            float shakeMod = 1;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            Vector3 startRotation = shakeObject.localEulerAngles;
            shakeObject.localEulerAngles = startRotation + new Vector3(Random.Range(-maxShake, maxShake) * shakeMod, 0, Random.Range(-maxShake, maxShake) * shakeMod);

            while (t <= duration)
            {
                if(!shakeObject)
                {
                    yield break;
                }
                
                shakeMod = 1 - (t / duration);

                if (Random.Range(0f, 1f) > 0.6f)
                {
                    shakeObject.localEulerAngles = startRotation + new Vector3(Random.Range(-maxShake, maxShake) * shakeMod, 0, Random.Range(-maxShake, maxShake) * shakeMod);
                }

                t += Time.deltaTime;
                yield return wait;
            }

            shakeObject.localEulerAngles = startRotation;
        }

        /// <summary>
        /// Started on the GameManager, so the coroutine keeps running after this object is
        /// destroyed.
        /// </summary>
        public void SpawnItems(List<GameObject> items, float spawnRadius = 0f, Transform aroundTransform = null, bool spawnAudio = true)
        {
            FindObjectOfType<GameManager>().StartCoroutine(DoSpawnItems(items, spawnRadius, aroundTransform, spawnAudio));
        }

        private IEnumerator DoSpawnItems(List<GameObject> items, float spawnRadius = 0f, Transform aroundTransform = null, bool spawnAudio = true)
        {
            // The counter lets overlapping spawn routines share the spawning flag, which stays
            // true until the last one finishes; WaitDestroyAfterSpawn waits on it.
            activeSpawnRoutines++;
            spawning = true;

            foreach (var item in items)
            {
                SpawnItem(item, spawnRadius, aroundTransform, spawnAudio);
                yield return new WaitForSeconds(Random.Range(0f, 0.1f));
            }

            activeSpawnRoutines--;
            spawning = activeSpawnRoutines > 0;
        }

        /// <summary>
        /// Creates one drop and returns it: equipment items are wrapped in an AutoPickup of amount
        /// 1, other items are instantiated directly. The drop is placed at spawnLocation or this
        /// object, or at aroundTransform when given, plus a random offset within spawnRadius on the
        /// ground plane; e.g. radius 2 and offset (0.5, -0.5) move it by (1, 0, -1).
        /// </summary>
        public GameObject SpawnItem(GameObject item, float spawnRadius = 0f, Transform aroundTransform = null, bool spawnAudio = true)
        {
            var spawnPosition = transform != null ? transform.position : Player.Avatar.player0.transform.position;
            GameObject spawnedItem;

            //seed drops
            if (item.GetComponent<EquipmentBase>())
            {
                AutoPickup c = Instantiate(autoPickupPrefab).GetComponent<AutoPickup>();
                c.Spawn(new ObjectAmount(item, 1), spawnPosition, 2, 5, 1);
                spawnedItem = c.gameObject;
            }
            else
            {
                spawnedItem = Instantiate(item);
            }

            var spawnAt = spawnLocation ? spawnLocation.position : spawnPosition;
            if (aroundTransform != null)
                spawnAt = aroundTransform.position;
            Vector2 offset = Random.insideUnitCircle;
            spawnAt += new Vector3(offset.x * spawnRadius, 0, offset.y * spawnRadius);

            spawnedItem.transform.position = spawnAt;

            if (animateSpawn)
            {
                // The landing target is computed around spawnPosition, not spawnAt, with
                // whole-unit radii, e.g. itemLandRadius 2.4 gives 2 and 4; only items with an
                // AutoPickup are animated toward it.
                Vector3 landOffset = Globals.GetDropOnNavMeshPos(spawnPosition, Mathf.RoundToInt(itemLandRadius), Mathf.RoundToInt(itemLandRadius + 2), 0);
                AutoPickup spawned = spawnedItem.GetComponent<AutoPickup>();

                if (spawned)
                {
                    spawned.targetLocation = landOffset;
                    spawned.startLocation = spawnAt;
                    spawned.StartAnimation();
                }

                //spawn particle
                if(spawnParticle)
                {
                    GameObject vfxObj = Instantiate(spawnParticle);

                    // Parenting without keeping the world position puts the particle at the item's
                    // origin so it moves with the item; it is removed after two seconds.
                    vfxObj.transform.SetParent(spawnedItem.transform, false);

                    vfxObj.transform.localPosition = Vector3.zero;
                    Destroy(vfxObj, 2);
                }
            }

            if (spawnAudio && string.IsNullOrEmpty(itemSpawnAudioEvent) == false)
            {
                Globals.audioManager.PlaySound(itemSpawnAudioEvent, spawnAt, false);
            }

            FindObjectOfType<GameLocation>().ItemPlaced(spawnedItem);
            return spawnedItem;
        }

        /// <summary>
        /// Unity calls this when no camera renders the object's renderer any more; it acts only
        /// after the off-screen destroy path has set waitingToDestroy.
        /// </summary>
        void OnBecameInvisible()
        {
            if(waitingToDestroy)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Restores hits and the destroyed state from settings, then runs Init. A destroyed spawner
        /// comes back once the game-day count reaches destroyed_day + respawnAfterDays, e.g. day 13
        /// when it was destroyed on day 10 with a value of 3. A respawnAfterDays of 0 never brings
        /// it back.
        /// </summary>
        public void LoadedComplete()
        {
            WorldTime worldTime = FindObjectOfType<GameManager>().worldTime;

            if (!settings)
            {
                settings = GetComponent<ItemSettings>();
            }
            
            isDestroyed = settings.Get("state") == "destroyed";
            if (settings.Get("hits") != null)
            {
                totalHits = int.Parse(settings.Get("hits"));
            }

            if (settings.Get("destroyed_day") != null && respawnAfterDays != 0)
            {
                int dayDestroyed = int.Parse(settings.Get("destroyed_day"));

                if(worldTime.GetPlaytimeGameDays() >= dayDestroyed + respawnAfterDays)
                {
                    isDestroyed = false;
                    totalHits = 0;
                }
            }
            Init();
        }
    }
}
