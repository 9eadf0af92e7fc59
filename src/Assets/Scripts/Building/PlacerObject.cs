/*
 * Runs one interactive placement session for a single world object. StartPlacing takes the object,
 * hides the HUD, switches off its colliders, navmesh obstacle and interactions, builds a footprint
 * grid and moves the camera. Each frame LateUpdate moves a virtual cursor from input and raycasts
 * it to move this placer, Update hovers the held object above the placer, and SetCanPlacePiece
 * decides from trigger overlap lists and placement rules whether placing is allowed. PlaceItem,
 * PlaceContinually, ToBackpack and StopPlacing each lead to EndPlacement, which restores cursor,
 * camera and HUD and destroys this placer.
 */
using Dallalor.Character;
using System;
using Dallalor.Core;
using System.Collections;
using System.Collections.Generic;
using Dallalor.Core.DataObjects;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Dallalor.Player;
using Dallalor.World;
using System.Linq;
using Dallalor.UI;
using UnityEngine.Events;

namespace Dallalor.Building
{
    /// <summary>
    /// Needs a BoxCollider on its own GameObject, which UpdateCollision resizes to the held piece;
    /// the trigger callbacks from that collider fill the overlap lists. It also needs an
    /// InputReceiver on the same object.
    /// </summary>
    public class PlacerObject:MonoBehaviour
    {
        /// <summary>
        /// Used only by DetectOutdoorRequestPlacement to find the resident of each nearby house.
        /// </summary>
        [SerializeField]
        VillagerManager _villagerManager;
        /// <summary>
        /// Copied from transform.position at the start of each Update and then lifted or lowered to
        /// the surface under it. PlaceItem, GetObjectUnder, GetSurfaceLocation and PlayParticle all
        /// read it.
        /// </summary>
        Vector3 placerPosition = Vector3.zero;
        /// <summary>
        /// Yaw in degrees applied to the held piece, the locator and the rotated pivot offset. It
        /// is not wrapped, so repeated 90-degree spins can push it past 360.
        /// </summary>
        float pieceRotation;
        /// <summary>
        /// Recomputed every Update by SetCanPlacePiece; PlaceItem returns false without doing
        /// anything while this is false.
        /// </summary>
        bool placeEnabled = true;
        /// <summary>
        /// A value of -1 means no reach limit. StartPlacing replaces it only when the piece's
        /// maxDistanceFromPlayer is positive.
        /// </summary>
        float maxDistance = -1;
        [Header("Camera")]
        [SerializeField] float camBlendTime = 1;
        [SerializeField]
        float gridStep = 0.2f;
        /// <summary>
        /// Spawned at placerPosition on a successful placement and destroyed two seconds later.
        /// </summary>
        public GameObject placedParticle;
        /// <summary>
        /// The overlap lists below each hold the objects currently inside this placer's trigger on
        /// one layer. OnTriggerEnter adds an object without duplicates and OnTriggerExit removes
        /// it, and SetCanPlacePiece decides mostly from their counts.
        /// </summary>
        List<GameObject> collidingFurniture = new List<GameObject>();
        List<GameObject> collidingBuildings = new List<GameObject>();
        List<GameObject> generationBlockers = new List<GameObject>();
        List<GameObject> pickups = new List<GameObject>();
        List<GameObject> collidingHittables = new List<GameObject>();
        /// <summary>
        /// Holds NavAreaDontEnter objects that block placement for this kind of piece. Unlike the
        /// other lists, it is filled regardless of layer.
        /// </summary>
        List<GameObject> blockingPlacement = new List<GameObject>();
        [HideInInspector]
        public Dallalor.Player.Avatar avatar;
        /// <summary>
        /// SetAttach stores it and copies its position once; nothing here follows it afterwards.
        /// </summary>
        GameObject attachedTo;
        /// <summary>
        /// StartPlacing sets this to Modify. InputPlace only places in that mode or when the piece
        /// is a Pattern.
        /// </summary>
        PlacerMode currentMode;
        /// <summary>
        /// The object being moved. Update and LateUpdate do nothing with it once it has been
        /// destroyed or was never set.
        /// </summary>
        GameObject modifyPiece;
        PlaceableItem placeableComponent;
        House houseComponent;
        /// <summary>
        /// Captured in StartPlacing before any changes, such as a flower's random rotation.
        /// StopPlacing restores the piece to this position and rotation when it did not come from
        /// the inventory.
        /// </summary>
        Vector3 originalPosition;
        Quaternion originalRotation;
        /// <summary>
        /// Set when the piece has a House component. It switches off the hover and surface logic in
        /// Update and turns on the door, mailbox and signpost navmesh checks.
        /// </summary>
        bool isHouse;
        [HideInInspector]
        public bool movingHouse = false;
        GameLocation gameLocation;
        /// <summary>
        /// Seconds since this placer's first Update. RotatePiece ignores presses during the first
        /// 0.2 s.
        /// </summary>
        float timePlacing = 0;
        [SerializeField]
        float distanceToHouseRegister = 10;
        [SerializeField] GameObject sizeGuidePrefab;
        /// <summary>
        /// Images recoloured by SetPreviewMode. ShowSizeGuide leaves this empty when the piece has
        /// neither dimensions nor a BoxCollider.
        /// </summary>
        List<Image> gridSquares;
        [SerializeField]
        Color invalidPlacementColor;
        [SerializeField]
        private GameObject gridObject;
        /// <summary>
        /// Flipped by ToggleSnapping. While it is true, UpdateLocation uses the raw raycast point
        /// with no grid snapping.
        /// </summary>
        bool snappingOff;
        [SerializeField]
        AnimationCurve placedWobbleCurve;

        /// <summary>
        /// Fetched in Awake and read every frame, so it must sit on this same GameObject.
        /// </summary>
        private InputReceiver _inputReceiver;

        /// <summary>
        /// The virtual cursor and rotate UI start hidden. DelayCameraMove shows the cursor after
        /// the camera blend, and RotatePiece shows the rotate UI.
        /// </summary>
        private void Awake()
        {
            falseCursor.gameObject.SetActive(false);
            rotateUI.SetActive(false);
            _inputReceiver = GetComponent<InputReceiver>();
        }

        /// <summary>
        /// Only the position is copied. Later cursor movement repositions the placer freely.
        /// </summary>
        public void SetAttach(GameObject attach)
        {
            attachedTo = attach;
            transform.position = attachedTo.transform.position;
        }

        /// <summary>
        /// The size guide instance, parented to this placer. SetPreviewMode does nothing without
        /// it, and EndPlacement destroys it.
        /// </summary>
        GameObject locator;
        /// <summary>
        /// Maps a piece to its PlaceableRule. StartPlacing, PlaceItem, Update and SetCanPlacePiece
        /// query it with GetRuleFor.
        /// </summary>
        [SerializeField] PlaceableRuleList placeableRules;
        PlaceableRule currentPieceRules;
        /// <summary>
        /// Once StartPlacing sets this, SetCanPlacePiece rejects every position before any other
        /// check. StartPlacing never clears it.
        /// </summary>
        bool locationBlockingPlacement = false;

        /// <summary>
        /// Builds the footprint grid under the piece in one of two ways: scaled to the piece's
        /// BoxCollider when there are no dimensions, or one square image per unit of area from the
        /// PlaceableItem dimensions.
        /// </summary>
        private void ShowSizeGuide()
        {
            // Grid Instantiation
            if (locator)
            {
                // Removes the previous guide so a PlaceContinually restart does not stack a second
                // one.
                Destroy(locator);
            }
            locator = Instantiate(sizeGuidePrefab, transform);
            Canvas canvas = locator.GetComponentInChildren<Canvas>();
            // Marker1m is the template square: it is reused as the only square in the collider
            // case and cloned in the dimensions case.
            Transform marker1M = canvas.transform.Find("Marker1m");

            gridSquares = new List<Image>();
            
            // Scale to weird rotated stuff (no Placeable component, or Placeable and no dimensions)
            if (!placeableComponent || (placeableComponent != null && placeableComponent.dimensions == Vector2.zero))
            {
                BoxCollider bounds = modifyPiece.GetComponent<BoxCollider>();
                // Without a BoxCollider the locator stays unscaled and gridSquares stays empty, so
                // validity colouring has nothing to tint.
                if (!bounds){return;}
                // The collider's x and z extents become the canvas x and y scale, and its x/z
                // center becomes the canvas offset.
                canvas.transform.localScale = new Vector3(bounds.size.x, bounds.size.z,1);
                canvas.transform.localPosition = new Vector3(bounds.center.x, 0, bounds.center.z);
                gridSquares.Add(marker1M.GetComponent<Image>());
                return;
            }
            // Scale to object dims
            canvas.GetComponent<RectTransform>().sizeDelta = new Vector2(placeableComponent.dimensions.x,placeableComponent.dimensions.y);
            // The square count is width times depth, rounded. For example, dimensions 2 by 3 give
            // 6 squares, and 1.5 by 1.5 give 2.25, which rounds to 2.
            int squareCount = Mathf.RoundToInt(placeableComponent.dimensions.x * placeableComponent.dimensions.y);
            for (int i = 0; i < squareCount; i++)
            {
                GameObject squareInst = Instantiate(marker1M.gameObject, canvas.transform);
                gridSquares.Add(squareInst.GetComponent<Image>());
            }
            // The template is hidden so only the clones show in this mode.
            marker1M.gameObject.SetActive(false);
        }

        /// <summary>
        /// Non-null when the piece came from the inventory. This decides whether StopPlacing
        /// restores the piece or sends it back through ToBackpack, and PlaceContinually passes it
        /// on.
        /// </summary>
        InventoryItem asInventoryItem;

        /// <summary>
        /// Sets up the session for modifyObject. PlaceContinually also calls this on the same
        /// placer with inheritPosition and moveCamera false, so the placer stays where it is and
        /// the camera is not refocused.
        /// </summary>
        public void StartPlacing(GameObject modifyObject, InventoryItem itemInfo, Dallalor.Player.Avatar avatar,
            bool inheritPosition = true, bool moveCamera = true)
        {
            TutorialManager.instance.Message("placement_started");
            
            asInventoryItem = itemInfo;
            originalRotation = modifyObject.transform.rotation;
            originalPosition = modifyObject.transform.position;

            this.avatar = avatar;
            // The backpack prompt appears only when the inventory has room for this object. It is
            // hidden again below for houses.
            backpackPrompt.SetActive(this.avatar.inventory.HasSpace(modifyObject));
            avatar.hud.SetActive(false, equipmentToo: true);

            gameLocation = FindObjectOfType<GameLocation>();

            if (asInventoryItem != null)
            {
                // The root renderer is added explicitly alongside the child renderers; a missing
                // root renderer shows up as a null entry and is skipped below.
                List<MeshRenderer> allRendererList = new List<MeshRenderer>();
                allRendererList.Add(modifyObject.GetComponent<MeshRenderer>());
                allRendererList.AddRange(modifyObject.GetComponentsInChildren<MeshRenderer>());
                
                foreach (var renderer in allRendererList)
                {
                    if (!renderer) continue;
                    foreach (var mat in renderer.materials)
                    {
                        // Reading renderer.materials gives this renderer its own material
                        // instances, so zeroing the snow property affects only this piece.
                        mat.SetFloat("_SnowIntensityMultiplier", 0);
                    }
                }

                if (modifyObject.GetComponent<FlowerBase>())
                {
                    // Flowers taken from the inventory get a random whole-degree yaw from 0 to
                    // 359. This happens after the original rotation is captured.
                    modifyObject.transform.rotation = Quaternion.Euler(0,UnityEngine.Random.Range(0,360),0);
                }
            }

            // A location can forbid placing altogether. The piece can still be moved, but
            // SetCanPlacePiece keeps rejecting it.
            if (!gameLocation.locationData.placingItemsEnabled)
            {
                locationBlockingPlacement = true;
            }

            modifyPiece = modifyObject;
            placeableComponent = modifyPiece.GetComponent<PlaceableItem>();

            if (placeableComponent && placeableComponent.maxDistanceFromPlayer > 0)
            {
                maxDistance = placeableComponent.maxDistanceFromPlayer;
            }

            // Prevent bridge placement outside or inside (not outside)
            if (placeableComponent && placeableComponent.variant == "bridge" && !gameLocation.locationData.allowBridge)
            {
                locationBlockingPlacement = true;
            }
            
            // Prevent stair placement outside or inside (not outside)
            if (placeableComponent && placeableComponent.variant == "stairs" && !gameLocation.locationData.allowBridge)
            {
                locationBlockingPlacement = true;
            }

            cantPlacePrompt.SetActive(locationBlockingPlacement);

            // The height is zeroed here and replaced below by the navmesh sample.
            if (inheritPosition)
            {
                transform.position = new Vector3(modifyObject.transform.position.x,0,modifyObject.transform.position.z);
            }

            NavMeshObstacle navMeshObstacle = modifyObject.GetComponent<NavMeshObstacle>();
            if (navMeshObstacle)
            {
                // Disabled while the piece is held. PlaceItem and StopPlacing turn it back on.
                navMeshObstacle.enabled = false;
            }

            houseComponent = modifyObject.GetComponent<House>();
            if (houseComponent)
            {
                isHouse = true;
                backpackPrompt.SetActive(false);
            }

            InteractableObject modifyInteractable = modifyObject.GetComponent<InteractableObject>();
            if (modifyInteractable)
            {
                // The held piece cannot be interacted with until it is placed or restored.
                modifyInteractable.canReceiveInteractions = false;
            }
            
            NavMeshHit ground;
            // Snaps the placer height to the nearest navmesh point within 10 units, using all
            // areas.
            NavMesh.SamplePosition(transform.position, out ground, 10, -1);
            transform.position = new Vector3(transform.position.x, ground.position.y, transform.position.z);

            currentMode = PlacerMode.Modify;
            pieceRotation = modifyObject.transform.eulerAngles.y;
            transform.rotation = originalRotation;
            // ShowSizeGuide and UpdateCollision both need modifyPiece and placeableComponent,
            // which are assigned above.
            ShowSizeGuide();
            UpdateCollision();
            currentPieceRules = placeableRules.GetRuleFor(modifyPiece);

            // The virtual cursor starts over the placer, so the first cursor raycast lands where
            // the piece already is.
            cursorPos = Camera.main.WorldToScreenPoint(transform.position);
            // The hardware cursor is locked and hidden; falseCursor stands in for it and is driven
            // from input axes in LateUpdate.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;

            UpdateLocation();

            // Switching off the piece's own colliders keeps the cursor and under-object raycasts,
            // which include the Furniture layer, from hitting the held piece.
            ToggleCollisionOnObject(modifyPiece, false);

            if (moveCamera)
            {
                // defaults
                float distance = gameLocation.locationData.indoors ? gameLocation.interiorPlacementFocusDistance : exteriorCameraDistance;
                // if specified
                CustomizedBuildingInterior interiorCam = FindObjectOfType<CustomizedBuildingInterior>();
                if (interiorCam && interiorCam.placementCamDistance != 0)
                {
                    distance = interiorCam.placementCamDistance;
                }
                // Precedence: the piece's own camera distance and rotation come first, then indoor
                // settings, then exterior settings. The interior override distance only applies to
                // the last two.
                if (placeableComponent && placeableComponent.cameraDistance != 0)
                {
                    // The coroutine runs on the avatar's MonoBehaviour rather than on this placer.
                    avatar.StartCoroutine(DelayCameraMove(placeableComponent.cameraDistance, placeableComponent.cameraRotation));
                }
                else if (gameLocation.locationData.indoors)
                {
                    avatar.StartCoroutine(DelayCameraMove(distance, interiorCameraRotation, interior:true));
                }
                else
                {
                    avatar.StartCoroutine(DelayCameraMove(distance, exteriorCameraRotation));
                }
            }

            if (placeableComponent)
            {
                 placeableComponent.PlacementStart();
            }

            if (placeableComponent && placeableComponent.gridStepOverride != 0)
            {
                // For example, an override of 0.5 makes UpdateLocation snap to half-unit positions
                // instead of 0.2.
                gridStep = placeableComponent.gridStepOverride;
            }

            // The continue prompt shows when more copies of this piece remain in the inventory,
            // matching the condition in PlaceContinually.
            if (avatar.inventory.GetCount(modifyPiece) > 0)
            {
                continuePlacePrompt.SetActive(true);
            }
            else
            {
                continuePlacePrompt.SetActive(false);
            }
        }

        /// <summary>
        /// While this is true, LateUpdate moves the cursor only on the rotate axes and
        /// UpdateLocation returns at once.
        /// </summary>
        bool cameraRotating = false;

        /// <summary>
        /// Refocuses the camera for placement and blocks cursor movement until the blend finishes.
        /// </summary>
        IEnumerator DelayCameraMove(float distance, float rotation = 0, bool interior = false)
        {
            // start tracking position
            var avatarPos = transform.position;
            // Setting the flag before the first yield means it is already true when StartCoroutine
            // returns.
            cameraRotating = true;
            yield return new WaitForEndOfFrame();
            
            GameCameraFollow gameCameraFollow = FindObjectOfType<GameCameraFollow>();
            // Indoors outside mine levels, the camera follows the location's placement focus
            // point. EndPlacement hands the follow target back to the avatar.
            if (interior && !gameLocation.locationData.mineLevel)
            {
                gameCameraFollow.followTransform = gameLocation.interiorPlacementFocusPoint;
            }
            gameCameraFollow.PlayZoomAudio(true);
            if (gameLocation.locationData.mineLevel)
            {
                gameCameraFollow.FocusOn(avatar.transform.position, distance, camBlendTime);
            }
            else
            {
                gameCameraFollow.FocusOn(interior ? gameLocation.interiorPlacementFocusPoint.transform.position : avatar.transform.position, distance, camBlendTime);
            }
            gameCameraFollow.BlendFOV(placementFOV, camBlendTime);
            if (rotation != 0)
            {
                // The rotation is applied negated over the same blend time.
                gameCameraFollow.Rotate(-rotation, camBlendTime);
            }
            yield return new WaitForSeconds(camBlendTime);
            // end tracking
            cameraRotating = false;
            // The cursor is recomputed because the same world point now sits at a different screen
            // position under the new camera.
            cursorPos = Camera.main.WorldToScreenPoint(avatarPos);
            if (falseCursor)
            {
                falseCursor.gameObject.SetActive(true);   
            }
        }

        /// <summary>
        /// Expects a Collider on the root object. GetComponentsInChildren also returns the root's
        /// collider, so it is set twice.
        /// </summary>
        void ToggleCollisionOnObject(GameObject obj, bool on)
        {
            obj.GetComponent<Collider>().enabled = on;
            foreach (var col in obj.GetComponentsInChildren<Collider>())
            {
                col.enabled = on;
            }
        }
        
        /// <summary>
        /// Returns the held piece to the inventory and ends the session. Houses and animator states
        /// that block backpack adding leave placement running.
        /// </summary>
        public void ToBackpack()
        {
            var behaviour = avatar.animator.GetStateBehaviour();
            if (behaviour && behaviour.blockBackpackAdding) return;
            if (!houseComponent)
            {
                // Not House
                if (asInventoryItem != null)
                {
                    // Add back to backpack
                    asInventoryItem.amount = 1;
                    avatar.inventory.Add(asInventoryItem);
                    Destroy(modifyPiece);
                }
                else
                {
                    // Prefab placement, make new inventory item
                    List<InventoryItem> items = new List<InventoryItem>();
                    InventoryItem placerItem = new InventoryItem(modifyPiece.GetComponent<Dallalor.Core.DataObjects.Item>().guid);
                    ItemSettings itemSettings = modifyPiece.GetComponent<ItemSettings>();
                    if (itemSettings && itemSettings.inventoryData != null)
                    {
                        placerItem.itemData = itemSettings.inventoryData;
                    }
                    items.Add(placerItem);

                    // Iterating a Transform visits direct children only; deeper descendants are
                    // not collected.
                    foreach (Transform touchedObject in modifyPiece.transform)
                    {
                        if (touchedObject.GetComponent<Dallalor.Core.DataObjects.Item>())
                        {
                            placerItem = new InventoryItem(touchedObject.gameObject.GetComponent<Dallalor.Core.DataObjects.Item>().guid);
                            itemSettings = touchedObject.gameObject.GetComponent<ItemSettings>();
                            if (itemSettings && itemSettings.inventoryData != null)
                            {
                                placerItem.itemData = itemSettings.inventoryData;
                            }
                            items.Add(placerItem);
                        }
                    }

                    // All-or-nothing: if any item lacks space, nothing is added, the piece stays,
                    // and placement continues.
                    foreach (var item in items)
                    {
                        if (!avatar.inventory.HasSpace(item)) return;
                    }
                    foreach (var item in items)
                    {
                        avatar.inventory.Add(item);
                    }
                    if (placeableComponent)
                    {
                        // Lets the placeable react to being picked up before its GameObject is
                        // destroyed.
                        placeableComponent.PickedUp();
                    }

                    Destroy(modifyPiece);
                }
            }
            else
            {
                // House
                return;
            }
            EndPlacement();
        }

        /// <summary>
        /// Cancels the session. Inventory pieces go back to the backpack; other pieces are put back
        /// where they were.
        /// </summary>
        public void StopPlacing()
        {
            if (asInventoryItem == null)
            {
                // A house that is being created rather than moved has no previous spot, so
                // cancelling destroys it.
                if (houseComponent && !movingHouse)
                {
                    Destroy(modifyPiece);
                    EndPlacement();
                    return;
                }
                // Reverses StartPlacing: the original transform, obstacle, colliders and
                // interactions all come back.
                modifyPiece.transform.position = originalPosition;
                modifyPiece.transform.rotation = originalRotation;
                NavMeshObstacle navMeshObstacle = modifyPiece.GetComponent<NavMeshObstacle>();
                if (navMeshObstacle)
                {
                    navMeshObstacle.enabled = true;
                }
                modifyPiece.GetComponent<Collider>().enabled = true;
                foreach (var col in modifyPiece.GetComponentsInChildren<Collider>())
                {
                    col.enabled = true;
                }

                if (placeableComponent)
                {
                    placeableComponent.EndPlacing();
                }

                InteractableObject modifyInteractable = modifyPiece.GetComponent<InteractableObject>();
                if (modifyInteractable)
                {
                    modifyInteractable.canReceiveInteractions = true;
                }

                EndPlacement();
            }
            else
            {
                // If ToBackpack returns early, for example for lack of space, placement keeps
                // running.
                ToBackpack();
            }
        }

        /// <summary>
        /// Tears down the session and destroys this placer, so it must be the last call in any path
        /// that uses it.
        /// </summary>
        private void EndPlacement()
        {
            Cursor.lockState = CursorLockMode.None;
            falseCursor.gameObject.SetActive(false);

            GameCameraFollow gameCameraFollow = FindObjectOfType<GameCameraFollow>();
            gameCameraFollow.followTransform = avatar.transform;
            gameCameraFollow.PlayZoomAudio(false);
            // Hands the camera back to the avatar over half a second.
            gameCameraFollow.ReturnCamera(.5f);

            avatar.StopInteraction(gameObject, true);
            if (locator)
            {
                Destroy(locator);
            }
            
            avatar.hud.SetActive(true, equipmentToo:true);
            TutorialManager.instance.Message("placement_finished");
            // Destroying this object stops Update and LateUpdate. Coroutines started on the avatar
            // keep running.
            Destroy(gameObject);
        }

        /// <summary>
        /// Sizes the placer's trigger box to the piece's collider so the overlap lists reflect the
        /// piece's footprint, with each axis at least 0.4.
        /// </summary>
        private void UpdateCollision()
        {
            float size = 0.4f;
            BoxCollider placerBound = GetComponent<BoxCollider>();
            BoxCollider pieceBound = modifyPiece.GetComponent<BoxCollider>();
            if (pieceBound)
            {
                // For example, a piece box of 0.2 × 1 × 0.3 gives a trigger of 0.4 × 1 × 0.4.
                placerBound.size = new Vector3(
                    Mathf.Max(pieceBound.size.x, size),
                    Mathf.Max(pieceBound.size.y, size),
                    Mathf.Max(pieceBound.size.z, size)
                );
                placerBound.center = pieceBound.center;
            }
            else
            {
                CapsuleCollider capsuleBound = modifyPiece.GetComponent<CapsuleCollider>();
                if (capsuleBound)
                {
                    // The capsule's radius, not its diameter, fills x and z. For example, radius
                    // 0.3 and height 1.2 give 0.4 × 1.2 × 0.4.
                    placerBound.size = new Vector3(
                        Mathf.Max(capsuleBound.radius, size),
                        Mathf.Max(capsuleBound.height, size),
                        Mathf.Max(capsuleBound.radius, size)
                    );
                    placerBound.center = capsuleBound.center;
                }
            }

            if (placeableComponent)
            {
                // The pivot offset is added in the placer's local space, so it turns with the
                // placer's rotation.
                placerBound.center += placeableComponent.pivotOffset;
            }
        }

        /// <summary>
        /// Commits the held piece at placerPosition and returns true on success. With endAfter
        /// false the session stays open for PlaceContinually.
        /// </summary>
        public bool PlaceItem(bool endAfter = true)
        {
            if (!placeEnabled){return false;}

            // The ray starts from the piece's current hovering position, not from the placer.
            GameObject under = GetObjectUnder(modifyPiece);
            PlaceableItem underPlaceable = null;
            if (under)
            {
                underPlaceable = under.GetComponent<PlaceableItem>();
            }
            
            bool parented = false;
            if (placeableComponent)
            {
                // A navmesh point within 0.25 of a spot 0.1 above the placer is required, unless
                // the piece may sit on objects and is over a PlaceableItem.
                if (!currentPieceRules.ontopOfObjects ||
                    (currentPieceRules.ontopOfObjects && underPlaceable == null))
                {
                    if (!NavMesh.SamplePosition(placerPosition + new Vector3(0, 0.1f, 0), out NavMeshHit navmeshPoint, 0.25f, -1)){return false;}
                }
                // The piece takes the placer position without the hover lift, shifted by its pivot
                // offset rotated to the current yaw.
                modifyPiece.transform.position = placerPosition + Quaternion.Euler(new Vector3(0, pieceRotation, 0)) * placeableComponent.pivotOffset;
                ToggleCollisionOnObject(modifyPiece, true);
                if (underPlaceable)
                {
                    PlaceableRule underRules = placeableRules.GetRuleFor(underPlaceable.gameObject);
                    // The piece is parented to the object under it only when that object accepts
                    // things on top and neither piece is floor-only. The result is passed to
                    // ItemPlaced as the negated flag.
                    if (underRules.underObjects && !underRules.floorOnly && !currentPieceRules.floorOnly)
                    {
                        modifyPiece.transform.parent = underPlaceable.gameObject.transform;
                        parented = true;
                    }
                }

                NavMeshObstacle navMeshObstacle = modifyPiece.GetComponent<NavMeshObstacle>();
                if (navMeshObstacle)
                {
                    navMeshObstacle.enabled = true;
                }
                PlayParticle();
                placeableComponent.placedWobbleCurve = new AnimationCurve(placedWobbleCurve.keys);
                // The placeable gets this placer and whether the session ends after this
                // placement.
                placeableComponent.Placed(this, endAfter);
                var flower = modifyPiece.GetComponent<FlowerBase>();
                if (flower)
                {
                    flower.Placed();
                }

                // Checks whether placing this item fulfils a nearby resident's creation request.
                DetectOutdoorRequestPlacement(placeableComponent);
            }
            else
            {
                // Without a PlaceableItem, only Pattern pieces can be placed; they are applied to
                // the location's WallsFloors instead of being positioned.
                Pattern pattern = modifyPiece.GetComponent<Pattern>();
                if (pattern)
                {
                    if (!gameLocation)
                    {
                        WSDebug.Log("Object Placer has no sender");
                        return false;
                    }
                    WallsFloors gLocationWallsFloors =
                        gameLocation.gameObject.GetComponentInChildren<WallsFloors>();
                    if (gLocationWallsFloors)
                    {
                        // Whatever SetPattern returns is added to the avatar's inventory.
                        UnityEngine.Object patternRet = gLocationWallsFloors.SetPattern(pattern, true);
                        avatar.inventory.Add(patternRet);
                    }
                }
                else
                {
                    WSDebug.Log("Object Placer trying to buy a non-previewable item");
                    return false;
                }
            }

            // Prevent weird house rotation.
            modifyPiece.transform.eulerAngles = new Vector3(0,modifyPiece.transform.eulerAngles.y,0);
            gameLocation.ItemPlaced(modifyPiece, !parented);

            InteractableObject modifyInteractable = modifyPiece.GetComponent<InteractableObject>();
            if (modifyInteractable)
            {
                modifyInteractable.canReceiveInteractions = true;
            }

            // When endAfter is false, this placer keeps its state so the caller can start the next
            // piece.
            if (endAfter)
            {
                EndPlacement();
            }

            return true;
        }
        
        /// <summary>
        /// Places the piece and, if more copies remain, takes one from the inventory and starts
        /// placing a fresh instance on this same placer without moving it or the camera. When none
        /// remain, the session ends.
        /// </summary>
        public void PlaceContinually()
        {
            bool placed = PlaceItem(false);
            if (placed && avatar.inventory.GetCount(modifyPiece) > 0)
            {
                avatar.inventory.DecreaseItem(modifyPiece);
                // The new instance comes from the asset that ContentManager finds for the placed
                // piece.
                GameObject asset = ContentManager.manager.Search(modifyPiece);
                GameObject newGameObject = Instantiate(asset);
                StartPlacing(newGameObject, asInventoryItem, avatar, false, false);
            }
            else if (placed)
            {
                EndPlacement();
            }
        }

        /// <summary>
        /// Marks a creation request complete when a resident of a house within
        /// distanceToHouseRegister asked for an object with this piece's guid.
        /// </summary>
        void DetectOutdoorRequestPlacement(PlaceableItem placeable)
        {
            // Distance is measured from the placer, not from the piece.
            House[] houses = FindObjectsOfType<House>().Where(h => Vector3.Distance(h.transform.position, transform.position) <= distanceToHouseRegister).ToArray();
            foreach (var house in houses)
            {
                VillagerData resident = _villagerManager.GetResidentForBuilding(house.buildingID);
                if (resident && resident.request != null)
                {
                    if (resident.request is RequestCreation)
                    {
                        RequestCreation creationRequest = resident.request as RequestCreation;
                        if (creationRequest != null)
                        {
                            if (creationRequest.madeObjectId == placeable.guid)
                            {
                                resident.request.status = RequestStatus.PlacementComplete;
                            }
                        }
                    }
                }
            }
        }

        #region Rotating

        /// <summary>
        /// Degrees of drag rotation between click sounds. With 5, a 90-degree drag gives about 18
        /// clicks.
        /// </summary>
        [SerializeField] float rotateClickInterval = 5;
        /// <summary>
        /// The cursor position when the rotate press began. The drag offset is measured from it,
        /// and the cursor returns to it on release.
        /// </summary>
        Vector2 rotateStart = Vector2.zero;
        
        [SerializeField] RectTransform falseCursor;
        [SerializeField] RectTransform falseCursorCanvas;
        [SerializeField] GameObject rotateUI;
        /// <summary>
        /// Accumulated in Update while rotatingMode is on. RotateUp treats anything under 0.2 s as
        /// a tap.
        /// </summary>
        float rotateButtonDuration = 0;
        
        /// <summary>
        /// Rotate button press. It starts rotatingMode, which pauses location updates and limits
        /// cursor motion to the rotate axes.
        /// </summary>
        public void RotatePiece()
        {
            if (timePlacing < 0.2f)
            {
                return;
            }
            if (placeableComponent && !placeableComponent.allowRotation)
            {
                return;
            }

            rotatingMode = true;
            rotateStart = cursorPos;
            startRotation = pieceRotation;
            rotateButtonDuration = 0;
            falseCursor.gameObject.SetActive(false);
            // The rotate ring shows only for pieces with no pivot offset.
            if (!placeableComponent || placeableComponent.pivotOffset == Vector3.zero)
            {
                rotateUI.SetActive(true);
            }

            BoxCollider thisCollider = GetComponent<BoxCollider>();
            // The ring is scaled to the larger of the trigger box's x and z so it surrounds the
            // whole footprint.
            rotateUI.transform.localScale = new Vector3(Mathf.Max(thisCollider.size.x, thisCollider.size.z), 1,
                Mathf.Max(thisCollider.size.x, thisCollider.size.z));
        }

        /// <summary>
        /// Rotate button release. A tap spins the piece 90 degrees and snaps it; a longer hold
        /// keeps the dragged angle as it is.
        /// </summary>
        public void RotateUp()
        {
            if (!rotatingMode) return;
            if (rotateButtonDuration < 0.2f)
            {
                avatar.StartCoroutine(Do90Spin());
            }
            else
            {
                EndRotating();
            }
            // The cursor goes back to where the press began, so the drag does not move the
            // placement point.
            cursorPos = rotateStart;
            falseCursor.gameObject.SetActive(true);
            rotateUI.SetActive(false);
            TutorialManager.instance.Message("placement_rotated");
        }

        /// <summary>
        /// Animates a 90-degree turn over about 0.05 s, then sets the exact end angle and snaps.
        /// rotatingMode stays on until Snap90 clears it.
        /// </summary>
        IEnumerator Do90Spin()
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            rotate90AudioEvent.Invoke();
            float startRot = pieceRotation;
            for (float t = 0; t <= 0.05f; t += Time.deltaTime)
            {
                // At 60 fps, t takes roughly 0, 0.017, 0.033 and 0.05, giving about 0, 30, 60 and
                // 90 degrees before the exact assignment below.
                pieceRotation = startRot + t/0.05f*90;
                transform.eulerAngles = new Vector3(0, pieceRotation, 0);
                yield return wait;
            }
            pieceRotation = startRot + 90;
            transform.eulerAngles = new Vector3(0, pieceRotation, 0);
            
            Snap90();
        }

        void Snap90()
        {
            // Rounds to the nearest multiple of 90. For example, 137 / 90 = 1.52 rounds to 2,
            // giving 180. An exact half such as 45 gives 0.5, which Mathf.RoundToInt rounds to the
            // even value 0.
            pieceRotation = 90 * Mathf.RoundToInt(pieceRotation / 90);
            rotatingMode = false;
            transform.eulerAngles = new Vector3(0, pieceRotation, 0);
        }

        IEnumerator CheckRotateUp()
        {
            rotateButtonDuration = 0;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            yield return wait;
            bool buttonUp = false;
            while (!buttonUp)
            {
                rotateButtonDuration += Time.deltaTime;
                yield return wait;
            }
            if (rotateButtonDuration < 0.2f)
            {
                float startRot = pieceRotation;
                for (float t = 0; t <= 0.05f; t += Time.deltaTime)
                {
                    pieceRotation = startRot + t/0.05f*90;
                    transform.eulerAngles = new Vector3(0, pieceRotation, 0);
                    yield return wait;
                }
                pieceRotation = startRot + 90;
                transform.eulerAngles = new Vector3(0, pieceRotation, 0);

                Snap90();
            }
            else
            {
                EndRotating();
            }
            cursorPos = rotateStart;
            falseCursor.gameObject.SetActive(true);
            rotateUI.SetActive(false);
        }

        /// <summary>
        /// Ends a drag without snapping, so the piece keeps any angle.
        /// </summary>
        void EndRotating()
        {
            rotatingMode = false;
        }

        [SerializeField] float rotateSpeed = 2;
        /// <summary>
        /// The yaw when the press began. The drag angle is added to this each frame instead of
        /// building up.
        /// </summary>
        float startRotation;
        Vector2 cursorPos;
        /// <summary>
        /// The yaw at the last click sound, used to space clicks by rotateClickInterval.
        /// </summary>
        float lastClickDegrees;

        /// <summary>
        /// Maps the cursor's horizontal offset from the press point to yaw while rotatingMode is
        /// on.
        /// </summary>
        void UpdateRotation()
        {
            if (!rotatingMode)
            {
                return;
            }
            float xDiff = cursorPos.x - rotateStart.x;
            // A 20-pixel dead zone keeps a plain tap from turning the piece.
            if (Mathf.Abs(xDiff) < 20)
            {
                return;
            }
            // One screen width equals 540 degrees. For example, on a 1920-wide screen a 320-pixel
            // drag gives 320 / 1920 × 540 = 90 degrees, and a drag to the right lowers the yaw.
            xDiff = xDiff / Screen.width * 180.0f * 3;
            
            pieceRotation = startRotation + (-xDiff);
            
            
            transform.rotation = Quaternion.Euler(0, pieceRotation, 0);

            if (Mathf.Abs(pieceRotation - lastClickDegrees) >= rotateClickInterval)
            {
                rotateAudioClickEvent.Invoke();
                lastClickDegrees = pieceRotation;
            }
            
            rotateUI.transform.eulerAngles = new Vector3(0,pieceRotation,0);
        }

        #endregion

        /// <summary>
        /// True from RotatePiece until Snap90 or EndRotating. While it is on, UpdateLocation stops,
        /// the avatar does not walk, and Update accumulates rotateButtonDuration.
        /// </summary>
        bool rotatingMode;

        #region Location Setting

        /// <summary>
        /// Moves the placer to where the virtual cursor's ray hits Ground or Furniture within 500
        /// units; on a miss it reuses placerPosition. Only PlaceableItem pieces are moved this way.
        /// </summary>
        void UpdateLocation()
        {
            if (cameraRotating) return;
            if (!placeableComponent) {return;}
            if (rotatingMode) { return; }
            Ray ray = Camera.main.ScreenPointToRay(cursorPos);
            Vector3 newPosition = placerPosition;
            if (Physics.Raycast(ray, out RaycastHit hit, 500, LayerMask.GetMask("Ground", "Furniture")))
            {
                newPosition = hit.point;
            }

            // A point beyond reach is ignored, so the placer stays at its last valid spot instead
            // of being clamped to the edge.
            if (maxDistance > -1)
            {
                if (Vector3.Distance(avatar.transform.position, newPosition) > maxDistance)
                {
                    return;
                }
            }
            
            transform.position = newPosition;
            if (placeableComponent.snapToGrid && !snappingOff)
            {
                // Only x and z snap. For example, with step 0.2, x = 1.37 gives 6.85, which rounds
                // to 7, so x becomes 1.4.
                float x = gridStep * Mathf.RoundToInt(newPosition.x / gridStep);
                float z = gridStep * Mathf.RoundToInt(newPosition.z / gridStep);

                transform.position = new Vector3(x,newPosition.y,z);
            }
        }

        #endregion

        #region Colliding
        private void OnTriggerEnter(Collider col)
        {
            // Each check compares the object's layer with Globals.GetLayerMaskInt for a named
            // layer and avoids duplicate entries.
            if (col.gameObject.layer == Globals.GetLayerMaskInt("Furniture", false) && !collidingFurniture.Contains(col.gameObject))
            {
                collidingFurniture.Add(col.gameObject);
            }

            NavAreaDontEnter dontEnter = col.gameObject.GetComponent<NavAreaDontEnter>();
            if (dontEnter)
            {
                if (dontEnter.blockPlacement)
                {
                    // A blocker marked blockOnlyHouses stops only houses; any other blocker with
                    // blockPlacement stops every piece.
                    if((isHouse && dontEnter.blockOnlyHouses) || !dontEnter.blockOnlyHouses)
                    {
                        if (!blockingPlacement.Contains(dontEnter.gameObject))
                        {
                            blockingPlacement.Add(dontEnter.gameObject);
                        }
                    }
                }
            }

            if (col.gameObject.layer == Globals.GetLayerMaskInt("BuildingCollision", false) && !collidingBuildings.Contains(col.gameObject))
            {
                collidingBuildings.Add(col.gameObject);
            }
            if (col.gameObject.layer == Globals.GetLayerMaskInt("GenerationBlocker", false) && !generationBlockers.Contains(col.gameObject))
            {
                generationBlockers.Add(col.gameObject);
            }
            if (col.gameObject.layer == Globals.GetLayerMaskInt("Pickup", false) && !pickups.Contains(col.gameObject))
            {
                pickups.Add(col.gameObject);
            }
            if (col.gameObject.layer == Globals.GetLayerMaskInt("Hittable", false) && !collidingHittables.Contains(col.gameObject))
            {
                collidingHittables.Add(col.gameObject);
            }
        }
        private void OnTriggerExit(Collider col)
        {
            if (col.gameObject.layer == Globals.GetLayerMaskInt("Furniture", false) && collidingFurniture.Contains(col.gameObject))
            {
                collidingFurniture.Remove(col.gameObject);
            }

            // Removal here checks only membership, matching the layer-independent addition above.
            if (blockingPlacement.Contains(col.gameObject))
            {
                blockingPlacement.Remove(col.gameObject);
            }

            if (col.gameObject.layer == Globals.GetLayerMaskInt("BuildingCollision", false) && collidingBuildings.Contains(col.gameObject))
            {
                collidingBuildings.Remove(col.gameObject);
            }
            if (col.gameObject.layer == Globals.GetLayerMaskInt("GenerationBlocker", false) && generationBlockers.Contains(col.gameObject))
            {
                generationBlockers.Remove(col.gameObject);
            }
            if (col.gameObject.layer == Globals.GetLayerMaskInt("Pickup", false) && pickups.Contains(col.gameObject))
            {
                pickups.Remove(col.gameObject);
            }
            if (col.gameObject.layer == Globals.GetLayerMaskInt("Hittable", false) && collidingHittables.Contains(col.gameObject))
            {
                collidingHittables.Remove(col.gameObject);
            }
        }
        #endregion
        private void LateUpdate()
        {
            // after avatar does its timeplusplus
            if (!modifyPiece)
            {
                return;
            }
            if (!rotatingMode && !cameraRotating)
            {
                // Mouse and joystick axes are added together, each with its own speed from
                // Globals.
                cursorPos +=  new Vector2(_inputReceiver.GetAxis("placement horizontal"), _inputReceiver.GetAxis("placement vertical")) * Globals.mouseSpeed;
                cursorPos += new Vector2(_inputReceiver.GetAxis("placement horizontal joystick"), _inputReceiver.GetAxis("placement vertical joystick")) * Globals.joystickCursorSpeed;
            }
            else
            {
                // While rotating or while the camera is blending, only the horizontal rotate axes
                // move the cursor, which drives UpdateRotation.
                cursorPos += new Vector2(_inputReceiver.GetAxis("placement rotate horizontal")* Globals.mouseSpeed,0);
                cursorPos += new Vector2(_inputReceiver.GetAxis("placement rotate horizontal joystick")*Globals.joystickCursorSpeed,0);
            }

            // Clamps the cursor to the screen so the ray always starts inside the view.
            cursorPos.x = Mathf.Max(0, cursorPos.x);
            cursorPos.y = Mathf.Max(0, cursorPos.y);
            cursorPos.x = Mathf.Min(Screen.width, cursorPos.x);
            cursorPos.y = Mathf.Min(Screen.height, cursorPos.y);

            // Converts screen pixels to canvas units. For example, x = 960 on a 1920-wide screen
            // with a 1600-wide canvas gives 800.
            falseCursor.anchoredPosition = new Vector2(
                (cursorPos.x / Screen.width) * falseCursorCanvas.rect.width,
                (cursorPos.y / Screen.height) * falseCursorCanvas.rect.height
            );
            // UpdateLocation returns while rotating and UpdateRotation returns while not rotating,
            // so in practice only one of them acts each frame.
            UpdateLocation();
            UpdateRotation();
        }

        /// <summary>
        /// Lets the avatar walk during placement, positions the hovering piece and its guides, and
        /// re-evaluates whether placing is allowed.
        /// </summary>
        private void Update()
        {
            timePlacing += Time.deltaTime;
            if (!rotatingMode)
            {
                Vector2 avatarInput = new Vector2(_inputReceiver.GetAxis("placement avatar horizontal"), _inputReceiver.GetAxis("placement avatar vertical"));
                // Axis values within 0.01 of zero count as no input, and the avatar is stopped.
                if ((Mathf.Abs(avatarInput.x) > 0.01f) || (Mathf.Abs(avatarInput.y) > 0.01f))
                {
                    avatar.movement.MovePlayer(avatarInput, Time.deltaTime, true);
                }
                else
                {
                    avatar.movement.Stop();
                }
            }

            if (!modifyPiece)
            {
                return;
            }

            // The position is reset each frame so height changes from the surface below never
            // build up.
            placerPosition = transform.position;
            if (placeableComponent)
            {
                // Set floating position;
                float heightChange = 0.15f;
                // Bobs up and down by 0.15 at 3 rad/s. With the 0.4 lift below, the piece hovers
                // between 0.25 and 0.55 above placerPosition.
                heightChange *= Mathf.Sin(Time.time * 3);

                Vector3 placerPosOffset;
                if (!isHouse)
                {
                    Vector3 surfacePos = GetSurfaceLocation();
                    GameObject currentObjectUnder = GetObjectUnder(modifyPiece);
                    if (currentObjectUnder)
                    {
                        // The PlaceableItem and rule lookups for the object below only run when
                        // that object changes between frames.
                        if (currentObjectUnder != lastFrameUnderObject)
                        {
                            lastFrameUnderObjectPlaceable = currentObjectUnder.GetComponent<PlaceableItem>();
                            lastFrameUnderObject = currentObjectUnder;
                            lastFrameUnderPlaceableRules = placeableRules.GetRuleFor(currentObjectUnder);
                        }
                        // Vector3.zero from GetSurfaceLocation means the ray hit nothing.
                        if (lastFrameUnderObjectPlaceable && surfacePos != Vector3.zero)
                        {
                            PlaceableRule underRules = placeableRules.GetRuleFor(lastFrameUnderObjectPlaceable.gameObject);
                            // The piece rises to the top surface of the object below when that
                            // object accepts things on top, the piece may sit on objects, and the
                            // object below is not itself an on-top item.
                            if (underRules.underObjects && currentPieceRules.ontopOfObjects && !underRules.ontopOfObjects)
                            {
                                placerPosition = new Vector3(placerPosition.x, surfacePos.y, placerPosition.z);
                            }

                            // A floor-only object below keeps the piece at height 0.
                            if (underRules.floorOnly)
                            {
                                placerPosition = new Vector3(placerPosition.x, 0, placerPosition.z);
                            }
                        }
                    }
                    else
                    {
                        // The rule cache is cleared but lastFrameUnderObject is kept, so
                        // SetCanPlacePiece's bridge check compares against null here.
                        lastFrameUnderPlaceableRules = null;
                    }
                }

                placerPosOffset = new Vector3(placerPosition.x, placerPosition.y + 0.4f + heightChange, placerPosition.z);
                // Set position of piece
                modifyPiece.transform.position = placerPosOffset + Quaternion.Euler(new Vector3(0, pieceRotation, 0)) * placeableComponent.pivotOffset;
                modifyPiece.transform.eulerAngles = new Vector3(0, pieceRotation, 0);

                if (!rotatingMode && !isHouse)
                {
                    // rotate against camera
                    Vector3 camVec =
                        Globals.AlignDirectionToCamera(new Vector2(_inputReceiver.GetAxis("position horizontal"),_inputReceiver.GetAxis("position vertical")));
                    
                    float xRot = camVec.z * 2.0f;
                    float zRot = -camVec.x * 2.0f;
                    modifyPiece.transform.Rotate(xRot, 0, zRot, Space.World);
                }

                if (locator)
                {
                    // The locator sits 0.005 above the grid object and turns with the piece; the
                    // grid object keeps world alignment.
                    locator.transform.position = placerPosition + new Vector3(0,0.055f,0) + Quaternion.Euler(new Vector3(0, pieceRotation, 0)) * placeableComponent.pivotOffset;
                    locator.transform.eulerAngles = new Vector3(0, pieceRotation, 0);
                }
                gridObject.transform.position = placerPosition + new Vector3(0, 0.05f, 0) +
                                                Quaternion.Euler(new Vector3(0, pieceRotation, 0)) * placeableComponent.pivotOffset;
                gridObject.transform.rotation = Quaternion.identity;
            }

            // Check if its in valid placable area
            SetCanPlacePiece();
            
            // The avatar looks at a point one unit above the piece's origin.
            avatar.gameObject.GetComponent<LookAround>().LookTarget(modifyPiece, new Vector3(0,1,0));

            if (rotatingMode)
            {
                rotateButtonDuration += Time.deltaTime;
            }
        }

        /// <summary>
        /// Goes through the checks in order, and the first decisive one sets placeEnabled and the
        /// grid colour, then returns. Its order matters because a later rule can only allow what no
        /// earlier rule has rejected.
        /// </summary>
        void SetCanPlacePiece()
        {
            if (locationBlockingPlacement)
            {
                placeEnabled = false;
                SetPreviewMode(false);
                return;
            }
            
            // Check if Placeable, or Outside
            if (!placeableComponent)
            {
                placeEnabled = true;
                SetPreviewMode(true);
                return;
            }

            // check if somethings blocking placement directly (have to be first cause the material color take priority)
            if (blockingPlacement.Count > 0)
            {
                placeEnabled = false;
                SetPreviewMode(false); 
                return;
            }
            
            // Check if allow under
            if (placeableComponent.placeableRuleOverride && placeableComponent.placeableRuleOverride.nothingUnder)
            {
                GameObject under = GetObjectUnder();
                if (!under)
                {
                    lastFrameUnderObjectPlaceable = null;
                    lastFrameUnderObject = null;
                }
                if (under && under != lastFrameUnderObject)
                {
                    lastFrameUnderObjectPlaceable = under.GetComponent<PlaceableItem>();
                    lastFrameUnderObject = under;
                }
                if (under)
                {
                    if (lastFrameUnderObjectPlaceable ||
                        under.GetComponentInParent<PlaceableItem>())
                    {
                        placeEnabled = false;
                        SetPreviewMode(false);
                        return;
                    }
                }
            }

            // Compares by reference with the serialized bridge/stairs rule, so nothing can be
            // placed on an object that uses that rule.
            if (lastFrameUnderObject && lastFrameUnderPlaceableRules == bridgeStairsRule)
            {
                placeEnabled = false;
                SetPreviewMode(false);
                return;
            }

            // house specific
            if (isHouse)
            {
                // Check colliding with other furniture
                GameObject under = GetObjectUnder();
                if (under && under.GetComponent<Item>())
                {
                    placeEnabled = false;
                    SetPreviewMode(false); 
                    return;
                }
                // Check if can still have access to exit door
                Door door = houseComponent.door;
                if (!NavMesh.SamplePosition(new Vector3(door.exitTransform.position.x, transform.position.y, door.exitTransform.position.z), out var navMeshHit, 0.2f, -1))
                {
                    placeEnabled = false;
                    SetPreviewMode(false);
                    return;
                }
                if (!NavMesh.SamplePosition(new Vector3(houseComponent.mailbox.transform.position.x, transform.position.y, houseComponent.mailbox.transform.position.z), out navMeshHit, 0.2f, -1))
                {
                    placeEnabled = false;
                    SetPreviewMode(false);
                    return;
                }
                if (!NavMesh.SamplePosition(new Vector3(houseComponent.signPost.transform.position.x, transform.position.y, houseComponent.signPost.transform.position.z), out navMeshHit, 0.2f, -1))
                {
                    placeEnabled = false;
                    SetPreviewMode(false);
                    return;
                }
            }
            // Check if in area with building disablers [outside+house/buildings]
            if (collidingBuildings.Count > 0)
            {
                // Non-houses are blocked by building colliders unless the BuildingBlocker on them
                // is marked onlyBuildings; houses are blocked by every building collider.
                if (!isHouse)
                {
                    BuildingBlocker obj = null;
                    foreach (var g in collidingBuildings)
                    {
                        obj = g.GetComponent<BuildingBlocker>();
                        if (!obj || (obj && !obj.onlyBuildings))
                        {
                            placeEnabled = false;
                            SetPreviewMode(false); 
                            return;
                        }
                    }
                }
                else
                {
                    placeEnabled = false;
                    SetPreviewMode(false); 
                    return;
                }
            }
            // Check if in area with generationBlockers [outside/house/buildings]
            if (generationBlockers.Count > 0)
            {
                placeEnabled = false;
                SetPreviewMode(false);
                return;
            }
            // Check if colliding with pickups [house/building]
            if (pickups.Count > 0)
            {
                placeEnabled = false;
                SetPreviewMode(false);
                return;
            }
            // Check if colliding with hittables [house]
            if (collidingHittables.Count > 0)
            {
                placeEnabled = false;
                SetPreviewMode(false);
                return;
            }

            // outside specific and gen
            // Check if no furniture [outside]
            if (collidingFurniture.Count == 0)
            {
                placeEnabled = true;
                SetPreviewMode(true);
                return;
            }
            // Check if more than one furniture [outside/house/building]
            if (collidingFurniture.Count > 1)
            {
                // Overlapping two or more furniture objects is never valid, whatever the stacking
                // rules say.
                placeEnabled = false;
                SetPreviewMode(false);
                return;
            }
            // A single overlapping furniture object is acceptable only if it is a PlaceableItem
            // with rules to compare.
            if (!collidingFurniture[0].GetComponent<PlaceableItem>())
            {
                placeEnabled = false;
                SetPreviewMode(false); 
                return;
            }

            GameObject existingFurniture = collidingFurniture[0];
            
            if (placeableComponent)
            {
                // Stacking is allowed when the piece may go on top and the existing item accepts
                // things on top. A floor-only piece may share space with a non-floor-only item,
                // and the reverse is also allowed; two floor-only items may not.
                if (currentPieceRules.ontopOfObjects && placeableRules.GetRuleFor(existingFurniture).underObjects)
                {
                    placeEnabled = true;
                    SetPreviewMode(true);
                    return;
                }
                if (currentPieceRules.floorOnly)
                {
                    if (!placeableRules.GetRuleFor(existingFurniture).floorOnly)
                    {
                        placeEnabled = true;
                        SetPreviewMode(true);
                        return;
                    }
                }

                if (placeableRules.GetRuleFor(existingFurniture).floorOnly && !currentPieceRules.floorOnly)
                {
                    placeEnabled = true;
                    SetPreviewMode(true);
                    return;
                }
            }
            
            // Else
            placeEnabled = false;
            SetPreviewMode(false); 
        }

        /// <summary>
        /// Tints every footprint square white when placement is valid and invalidPlacementColor
        /// when it is not.
        /// </summary>
        void SetPreviewMode(bool isOn)
        {
            if (!locator){return;}
            // set valid/invalid color
            foreach (var image in gridSquares)
            {
                image.color = isOn ? Color.white : invalidPlacementColor;
            }
        }

        /// <summary>
        /// Searches for the furniture object under current position
        /// </summary>
        /// <returns>The object under</returns>
        GameObject GetObjectUnder(GameObject fromObject = null)
        {
            // Casts 20 units straight down from 1 above the placer, or above fromObject when
            // given, and returns the first Furniture or Ground collider hit, or null.
            float distance = 20;
            Vector3 raiseBy = new Vector3(0,1,0);
            Vector3 searchVec = placerPosition + raiseBy;
            if (fromObject)
            {
                searchVec = fromObject.transform.position + raiseBy;
            }
            Ray ray = new Ray(searchVec, -Vector3.up);
            if (Physics.Raycast(ray, out RaycastHit hit, distance, LayerMask.GetMask("Furniture","Ground")))
            {
                return hit.collider.gameObject;
            }

            return null;
        }

        /// <summary>
        /// A per-object cache shared by Update and SetCanPlacePiece so component and rule lookups
        /// only run when the object below changes.
        /// </summary>
        GameObject lastFrameUnderObject;
        PlaceableItem lastFrameUnderObjectPlaceable;
        PlaceableRule lastFrameUnderPlaceableRules;
        [SerializeField] PlaceableRule bridgeStairsRule;

        /// <summary>
        /// Casts 20 units down from 2 above placerPosition against Furniture and Ground.
        /// Vector3.zero stands for no hit, so a real hit at the origin reads as a miss.
        /// </summary>
        Vector3 GetSurfaceLocation()
        {
            float distance = 20;
            Vector3 raiseBy = new Vector3(0,2,0);
            Vector3 searchVec = placerPosition + raiseBy;
            Ray ray = new Ray(searchVec, -Vector3.up);
            if (Physics.Raycast(ray, out RaycastHit hit, distance, LayerMask.GetMask("Furniture","Ground")))
            {
                return hit.point;
            }

            return Vector3.zero;
        }

        void PlayParticle()
        {
            // The burst appears at the placement point without the hover lift.
            GameObject particleInst = Instantiate(placedParticle);
            particleInst.transform.position = placerPosition;
            Destroy(particleInst.gameObject, 2);
        }

        public void ToggleSnapping()
        {
            snappingOff = !snappingOff;
        }

        public void InputPlace()
        {
            // StartPlacing always sets Modify, so after a session starts this places the piece and
            // ends the session.
            if (currentMode == PlacerMode.Modify || modifyPiece.GetComponent<Pattern>())
            {
                PlaceItem(true);
            }
        }

        [Header("UI")]
        [SerializeField] GameObject backpackPrompt;
        [SerializeField] GameObject cantPlacePrompt;
        [SerializeField] GameObject continuePlacePrompt;

        [SerializeField] float interiorCameraDistance;
        /// <summary>
        /// Indoor rotation is passed to DelayCameraMove; the exterior distance and rotation are
        /// used outdoors when the piece sets no camera distance of its own.
        /// </summary>
        [SerializeField] float interiorCameraRotation;
        [SerializeField] float exteriorCameraDistance;
        [SerializeField] float exteriorCameraRotation;
        /// <summary>
        /// The camera FOV blended in over camBlendTime when placement starts.
        /// </summary>
        [SerializeField] float placementFOV;

        [Header("Audio")] 
        [SerializeField] UnityEvent rotate90AudioEvent;
        /// <summary>
        /// Invoked whenever drag rotation moves another rotateClickInterval degrees.
        /// </summary>
        [SerializeField] UnityEvent rotateAudioClickEvent;
    }
}
