/*
 * Manages one shop display slot: it picks or restores an item prefab, spawns a stripped-down copy
 * at the slot and tracks its sale. Restock chooses the prefab from the serialized list in one of
 * three modes: first eligible, weighted random, or cycling in order. ShowSavedItem instead
 * respawns the guid saved in the slot's ItemSettings. Both paths end in SpawnItem, which records
 * stored_item. The slot's settings keys are therefore item_type, spawn_location, stored_item and
 * last_spawn_index. Interaction, cancel and buy calls are passed to the scene's ShopController,
 * and Purchased empties the slot when the item is one of a kind.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Dallalor.Core;
using System;
using Dallalor.Core.DataObjects;
using Dallalor.Player;

namespace Dallalor.Shopping
{
    public class ShopItemLocation : MonoBehaviour
    {
        public enum ItemType { Item, Pattern, Equipment, WearableUpper, WearableLower, WearableHead, WearableHat, WearableShoes, Seeds, BigItem, SelfDefined }
        public ItemType type = ItemType.Item;

        /// <summary>
        /// The spawned instance, set by SpawnItem; it stays null until something has been spawned
        /// here.
        /// </summary>
        [HideInInspector]
        public GameObject item;
        private ShopController controller;
        private ItemSettings mySettings;

        [SerializeField]
        private List<GameObject> items;
        [SerializeField]
        private bool randomizeFromList;
        [SerializeField]
        private bool sequentialInList;
        [SerializeField]
        private GameObject patternWallMesh;
        [SerializeField]
        private GameObject patternfloorMesh;
        [SerializeField]
        private Transform spawnTransform;
        /// <summary>
        /// A value of exactly Vector3.zero counts as unset, and SpawnItem then falls back to this
        /// object's own position.
        /// </summary>
        private Vector3 spawnLocation;
        [SerializeField]
        private GameObject soldOutSign;
        [SerializeField]
        private Vector3 bigItemCollisionSize;

        /// <summary>
        /// When set, the slot fills itself in Start. Other slots are filled only when Restock or
        /// ShowSavedItem is called on them.
        /// </summary>
        public bool excludeFromShopRestock;
        [Header("Offline Catalog")]
        [SerializeField]
        private SettingsList catalogList;

        /// <summary>
        /// Writes the slot type and spawn position into ItemSettings so that SettingsLoaded can
        /// read them back later.
        /// </summary>
        void Awake()
        {
            soldOutSign.SetActive(false);
            mySettings = GetComponent<ItemSettings>();
            if (mySettings)
            {
                mySettings.Set("item_type", type.ToString());
                if (spawnTransform)
                {
                    // Stored as "x,y,z" using invariant culture. In cultures that use a comma as
                    // the decimal mark, the commas inside the numbers would otherwise break the
                    // three-way Split in SettingsLoaded.
                    mySettings.Set("spawn_location", string.Join(",", spawnTransform.position.x.ToString(CultureInfo.InvariantCulture), spawnTransform.position.y.ToString(CultureInfo.InvariantCulture), spawnTransform.position.z.ToString(CultureInfo.InvariantCulture)));
                    spawnLocation = spawnTransform.position;
                }
            }
        }

        // Use this for initialization
        void Start()
        {
            if (excludeFromShopRestock)
            {
                Restock();
            }
        }

        /// <summary>
        /// Only one branch can run, because each one needs a specific combination of the two flags.
        /// If both randomizeFromList and sequentialInList are set, nothing spawns.
        /// </summary>
        public void Restock()
        {
            SettingsList globalSettings = FindObjectOfType<GameManager>().instanceSettings;

            if (!randomizeFromList && !sequentialInList && items.Any())
            {
                foreach (GameObject carpenterItem in items)
                {
                    ItemBase itemInfo = carpenterItem.GetComponent<ItemBase>();
                    // An item is eligible when it needs no global setting (empty
                    // settingRequired.setting), or when the global instance settings pass its
                    // check.
                    if (itemInfo.settingRequired.setting != "" && globalSettings.Check(itemInfo.settingRequired) || itemInfo.settingRequired.setting == "")
                    {
                        // Only the first eligible item is spawned. Any later eligible ones are
                        // only logged, so list order decides which item is shown.
                        if (!item)
                        {
                            SpawnItem(carpenterItem);
                            continue;
                        }
                        else
                        {
                            WSDebug.LogWarning("Extra potential item, " + carpenterItem.name, gameObject);
                            continue;
                        }
                    }
                }
                // When no item in the list was eligible, the whole slot object is removed from the
                // scene.
                if (!item)
                {
                    Destroy(gameObject);
                }
            }

            if (randomizeFromList && !sequentialInList && items.Any())
            {
                // Only items that pass their required-setting check take part in the weighted
                // draw.
                List<GameObject> remainingItemsForLocation = new List<GameObject>();
                foreach (GameObject carpenterItem in items)
                {
                    ItemBase itemInfo = carpenterItem.GetComponent<ItemBase>();
                    if (itemInfo.settingRequired.setting != "" && globalSettings.Check(itemInfo.settingRequired) || itemInfo.settingRequired.setting == "")
                    {
                        remainingItemsForLocation.Add(carpenterItem);
                    }
                }

                // Randomize the probability
                float displayProbability = UnityEngine.Random.Range(0f, remainingItemsForLocation.Sum((i) => i.GetComponent<ItemBase>().storeProbability));

                // Choose the item based on our probability
                for (int i = 0; i < remainingItemsForLocation.Count; i++)
                {
                    ItemBase itemInfo = remainingItemsForLocation[i].GetComponent<ItemBase>();

                    // Weighted pick: the roll is walked down the list, subtracting each weight
                    // until it falls below one. With weights 2, 3 and 5 (total 10) and a roll of
                    // 4.2, 4.2 is not below 2 and becomes 2.2, which is below 3, so the second
                    // item spawns.
                    if (displayProbability < itemInfo.storeProbability)
                    {
                        SpawnItem(remainingItemsForLocation[i]);

                        break;
                    }
                    displayProbability -= itemInfo.storeProbability;
                }

                // Fallback for when the walk picks nothing, for example when every weight is zero
                // or the roll lands exactly on the total. The item with the highest
                // storeProbability is spawned instead.
                if (!item && remainingItemsForLocation.Count > 0)
                {
                    SpawnItem(remainingItemsForLocation.OrderByDescending(i => i.GetComponent<ItemBase>().storeProbability).ToList()[0]);
                }
            }

            if (sequentialInList && !randomizeFromList && items.Any())
            {
                // Check our last spawned item, otherwise start from the top
                int index = 0;
                // The previous index comes from ItemSettings, so the rotation carries over between
                // restocks. With three items and a stored index of 2, the next index is 3, which
                // wraps to 0.
                string lastIndex = mySettings.Get("last_spawn_index");
                if (lastIndex != null)
                {
                    index = int.Parse(lastIndex) + 1;
                }

                // Check if we need to loop around the list
                if (index == items.Count)
                {
                    index = 0;
                }

                SpawnItem(items[index]);
                // Stored after spawning so that the next Restock advances one step past this item.
                mySettings.Set("last_spawn_index", index.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Places a copy of fromItem under this slot and prepares it for display. It also records
        /// the item's guid so the slot can be restored later, adds a pattern or wearable preview
        /// when the item has one, and registers the guid in the offline catalog if the controller
        /// allows it.
        /// </summary>
        public void SpawnItem(GameObject fromItem)
        {
            if (spawnLocation == Vector3.zero)
            {
                spawnLocation = transform.position;
            }

            // Spawn item
            item = Instantiate(fromItem, transform);
            item.transform.position = spawnLocation;
            item.transform.localRotation = Quaternion.identity;

            // Strip as needed for scene
            Globals.StripGameObjectForShop(item);

            var itemBase = item.GetComponent<ItemBase>();

            controller = FindObjectOfType<ShopController>();

            if (mySettings)
            {
                // Saved so that ShowSavedItem can spawn the same prefab again through
                // ContentManager.Search.
                mySettings.Set("stored_item", itemBase.guid);
                if (mySettings.Get("item_type") == null)
                {
                    mySettings.Set("item_type", type.ToString());
                }
            }

            Pattern pattern = item.GetComponent<Pattern>();
            if (pattern)
            {
                // Wall and exterior-wall patterns get the wall preview mesh, and every other area
                // gets the floor mesh. The mesh is shown with the pattern's material at the slot's
                // origin.
                GameObject newMesh = Instantiate((pattern.area == PatternType.Wall || pattern.area == PatternType.Exterior_Wall) ? patternWallMesh : patternfloorMesh);
                newMesh.GetComponent<MeshRenderer>().material = pattern.patternMaterial;
                newMesh.transform.SetParent(transform, false);
                newMesh.transform.localPosition = Vector3.zero;
                newMesh.transform.rotation = transform.rotation;
            }

            var wearableFromMesh = item.GetComponent<PlayerWearableFromMesh>();
            if (wearableFromMesh)
            {
                // A wearable uses its dedicated shop preview prefab when it has one, and otherwise
                // uses its mesh object directly. The clothing material is chosen by
                // clothingMaterialIndex.
                var prefabToUse = wearableFromMesh.meshObject.gameObject;
                if (wearableFromMesh.meshObject.shopPreviewPrefab)
                {
                    prefabToUse = wearableFromMesh.meshObject.shopPreviewPrefab;
                }

                // Spawn an avatar
                GameObject newPreview = Instantiate(prefabToUse);
                if (!wearableFromMesh.meshObject.shopPreviewPrefab)
                {
                    newPreview.GetComponent<PlayerWearableMesh>().skinnedMeshRenderer.material = wearableFromMesh.materials[wearableFromMesh.clothingMaterialIndex];
                }
                else
                {
                    PlayerWearableMeshPreview meshPreview = newPreview.GetComponent<PlayerWearableMeshPreview>();
                    // A preview prefab can carry either a plain MeshRenderer or a
                    // SkinnedMeshRenderer, and the material goes on whichever one is set.
                    if (meshPreview.meshRenderer)
                    {
                        meshPreview.meshRenderer.material = wearableFromMesh.materials[wearableFromMesh.clothingMaterialIndex];
                    }
                    else
                    {
                        meshPreview.skinnedMeshRenderer.material = wearableFromMesh.materials[wearableFromMesh.clothingMaterialIndex];
                    }
                }
                newPreview.transform.SetParent(transform, false);
                newPreview.transform.position = spawnLocation;
                newPreview.transform.rotation = transform.rotation;

                // Only the raw mesh object is turned by paintingToolRotation; a dedicated preview
                // prefab keeps the slot's rotation.
                if (!wearableFromMesh.meshObject.shopPreviewPrefab)
                {
                    newPreview.transform.localEulerAngles = wearableFromMesh.meshObject.paintingToolRotation;
                }
            }

            var wearable = item.GetComponent<PlayerWearable>();
            if (wearable && wearable.hideHeadCompletely)
            {
                // Figure out which preview mesh head to use
                var previewAvatars = GameObject.FindGameObjectsWithTag("HeadPreviewMesh").OrderBy(o => Vector3.Distance(transform.position, o.transform.position));
                var previewAvatar = previewAvatars.ToList()[0];
                Globals.FindTransform("Head", previewAvatar).gameObject.SetActive(false);
            }

            // Delete all particles
            var particles = item.GetComponentsInChildren<ParticleSystem>();
            if (particles.Length > 0)
            {
                foreach (var particle in particles)
                {
                    Destroy(particle.gameObject);
                }
            }

            // Delete any gameplay indicators
            var markerPart = item.transform.Find("LocationMarker");
            if (markerPart)
            {
                Destroy(markerPart.gameObject);
            }

            // Set item as visible
            itemBase.ShowShopItem();

            // Register it in the catalog
            if (controller.registerItemsInCatalog && catalogList)
            {
                catalogList.Set(itemBase.guid, "true");
            }
        }

        public void InteractedWith()
        {
            if (!controller)
            {
                controller = FindObjectOfType<ShopController>();
            }
            controller.InteractWith(this);
        }

        /// <summary>
        /// Has an effect only for items flagged onlyOneInStore; other items stay on display after a
        /// sale.
        /// </summary>
        public void Purchased()
        {
            if (item.GetComponent<ItemBase>().onlyOneInStore)
            {
                Destroy(item);
                if (mySettings)
                {
                    // The literal string "null" marks an emptied slot. ShowSavedItem treats it
                    // like a missing value and shows the sold-out sign.
                    mySettings.Set("stored_item", "null");
                }
                // Turn on 'soldout'
                soldOutSign.SetActive(true);

                // Remove the UI prompt
                Destroy(GetComponent<Collider>());
            }
        }

        // UI

        public void Cancel()
        {
            controller.CancelView(false);
        }

        public void Buy()
        {
            controller.PurchaseItem();
        }

        /// <summary>
        /// Restores the slot type (matched case-insensitively) and the spawn position from
        /// ItemSettings, and adjusts the collider. BigItem slots get bigItemCollisionSize. While
        /// the global shop_unlocked setting is not "true", the collider is disabled so the slot can
        /// be seen but not used.
        /// </summary>
        public void SettingsLoaded()
        {
            if (!mySettings)
            {
                mySettings = GetComponent<ItemSettings>();
            }

            string itemTypeString = mySettings.Get("item_type");

            if (itemTypeString != null)
            {
                type = (ItemType)Enum.Parse(typeof(ItemType), itemTypeString, true);
            }            

            string spawnLocationString = mySettings.Get("spawn_location");
            if (spawnLocationString != null)
            {
                var splitString = spawnLocationString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Expects at least three comma-separated invariant-culture numbers, in the format
                // Awake writes.
                spawnLocation = new Vector3(float.Parse(splitString[0], CultureInfo.InvariantCulture),
                    float.Parse(splitString[1], CultureInfo.InvariantCulture),
                    float.Parse(splitString[2], CultureInfo.InvariantCulture));
            }

            if (type == ItemType.BigItem)
            {
                GetComponent<BoxCollider>().size = bigItemCollisionSize;
            }

            // If the shop isn't unlocked, we want it to be observed but not interacted with
            if (Globals.instanceSettings.Get("shop_unlocked") != "true")
            {
                GetComponent<BoxCollider>().enabled = false;
            }
        }

        /// <summary>
        /// Respawns the saved guid if ItemSettings is loaded. Otherwise it starts WaitToShowSaved,
        /// which polls once per frame and then calls this method again.
        /// </summary>
        public void ShowSavedItem()
        {
            if (!mySettings.loaded)
            {
                StartCoroutine(WaitToShowSaved());
                return;
            }

            // Both a missing value and the string "null" written by Purchased mean the slot is
            // empty.
            if (mySettings.Get("stored_item") != null && mySettings.Get("stored_item") != "null")
            {
                var itemToLoad = FindObjectOfType<ContentManager>().Search(mySettings.Get("stored_item"));
                if (itemToLoad)
                {
                    SpawnItem(itemToLoad);
                }
                else
                {
                    WSDebug.LogWarning("Couldn't find saved item to spawn: " + mySettings.Get("stored_item"), gameObject);
                }
            }
            else
            {
                // There's no saved item, show the sold out sign
                soldOutSign.SetActive(true);
                WSDebug.Log("No item saved", null);
            }
        }

        private System.Collections.IEnumerator WaitToShowSaved()
        {
            while (!mySettings.loaded)
            {
                WSDebug.Log(mySettings.loaded.ToString(), null);
                yield return new WaitForEndOfFrame();
            }

            ShowSavedItem();
        }

        /// <summary>
        /// Opens the purchase choice only when the avatar's cash covers the item's price; otherwise
        /// the press does nothing.
        /// </summary>
        public void BuyPressed()
        {
            // Check availability in settings
            if (controller.avatar.inventory.GetCash() >= item.GetComponent<ItemBase>().price)
            {
                controller.ShowPurchaseChoice();
            }
        }
    }
}
