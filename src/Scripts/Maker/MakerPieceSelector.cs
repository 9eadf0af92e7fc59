/*
 * Lets the player pick design pieces, paints, fabric patterns and design-usable items from
 * selector panels, then drag a copy of a chosen piece into the maker's 3D scene. Init fills the
 * panels: pieces from the serialized pack list, the rest from the avatar's inventory. Selected,
 * reached from a panel click or ConfirmPressed, either applies a pattern as paint or starts a drag
 * through Dragged. While a copy exists, Update moves it under the mouse or gamepad cursor each
 * frame, snapping onto hit meshes and clamping to the blueprint extents. Dropped, Clicked,
 * CancelPressed and RightClick end the drag by adding the copy to the creation or destroying it;
 * draggingPiece is the shared state every input handler checks.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Dallalor.Core.DataObjects;
using Dallalor.Core;
using Dallalor.UICore;
using Dallalor.UI;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.EventSystems;

using UnityEngine.UI;
using Rewired;
using Rewired.Components;

namespace Dallalor
{
    namespace Maker
    {
        public class MakerPieceSelector : ItemSelectorBase
        {
            [HideInInspector] public Maker maker;
            [SerializeField] private ItemList piecePacks;
            [FormerlySerializedAs("ui")] public UI_MakerPieceSelector piecesSelectorUI;
            [SerializeField] private UI_ItemSelector paintSelectorUI;
            [SerializeField] private UI_ItemSelector fabricSelectorUI;
            [SerializeField] private UI_ItemSelector backpackSelectorUI;
            [HideInInspector] public Dallalor.Core.Inventory inventory;
            [SerializeField] private MakerUI makerUI;

            /// <summary>
            /// Half-widths on x and z around the maker's position, while y runs from the maker's
            /// height up to twice this y value; the default of 10 gives x ±10, y 0..20 and z ±10.
            /// SetupFromBlueprint may replace it.
            /// </summary>
            private Vector3 blueprintExtents = new Vector3(10, 10, 10);

            /// <summary>
            /// The instantiated copy following the cursor; while it is set, a drag is in progress
            /// and ConfirmPressed, Clicked, RightClick, UIHover and InteractStart act differently.
            /// Set in Dragged, cleared in DropSucceed, destroyed by DropFail.
            /// </summary>
            private GameObject draggingPiece;
            private Camera makerCam;

            /// <summary>
            /// Picker selection saved when a drag begins, so DropFail can re-select it through
            /// PieceClicked.
            /// </summary>
            private GameObject previouslySelected;
            private MakerBlueprint blueprint;

            private PlayerMouse _playerMouse;
            private EventSystem _eventSystem;
            [SerializeField] private GameObject paintRemover;
            [SerializeField] private GameObject patternRemover;

            /// <summary>
            /// Becomes true only when the inventory holds at least one fabric pattern and the
            /// fabric panel was shown.
            /// </summary>
            public bool hasFabrics;


            /// <summary>
            /// Must run before Selected, Dragged or Update, because it caches makerCam,
            /// _playerMouse and _eventSystem, which those use; maker must already be assigned.
            /// </summary>
            public void Init()
            {
                piecesSelectorUI = GetComponent<UI_MakerPieceSelector>();
                piecesSelectorUI.Show(gameObject, piecePacks);

                paintSelectorUI.Show(gameObject, maker.avatar.inventory.GetList(), Item.Type.Paint);
                // The remover is inserted at index 0 after the paint items are shown; its icon
                // gets the remover's thumbnail in white and its fill area is hidden, so the entry
                // shows only the thumbnail.
                var clearObject = paintSelectorUI.InsertItem(0, paintRemover);
                clearObject.iconImage.texture = paintRemover.GetComponent<ItemBase>().thumbnail;
                clearObject.iconImage.color = Color.white;
                clearObject.iconImage.gameObject.SetActive(true);
                clearObject.fillArea.gameObject.SetActive(false);

                // The same inventory list is filtered twice, once for fabric patterns and once for
                // design-usable items; an item passing both filters appears in both panels.
                var patternList = maker.avatar.inventory.GetList();
                if (patternList.items.Any())
                {
                    // Keeps items with a Pattern component whose area is Fabric; the query is lazy
                    // and is evaluated again by Any and by ToList.
                    var fabricItems =
                        patternList.items.Where(i =>
                            i.GetComponent<Pattern>() && i.GetComponent<Pattern>().area == PatternType.Fabric);

                    if (fabricItems.Any())
                    {
                        // A runtime ItemList holds the filtered items, with patternRemover
                        // inserted at index 0 so it is the first entry.
                        var itemList = ScriptableObject.CreateInstance<ItemList>();
                        itemList.items = fabricItems.ToList();
                        itemList.items.Insert(0, patternRemover);
                        fabricSelectorUI.Show(gameObject, itemList);
                        hasFabrics = true;
                    }

                    var equippableItems =
                        patternList.items.Where(i =>
                            i.GetComponent<ItemBase>() && i.GetComponent<ItemBase>().canBeUsedInDesign);

                    if (equippableItems.Any())
                    {
                        var itemList = ScriptableObject.CreateInstance<ItemList>();
                        itemList.items = equippableItems.ToList();
                        backpackSelectorUI.Show(gameObject, itemList);
                    }
                }

                makerCam = maker.cameraController.cam.GetComponent<Camera>();
                _playerMouse = FindObjectOfType<PlayerMouse>();
                _eventSystem = FindObjectOfType<EventSystem>();
                // Clearing the selection leaves no panel entry highlighted when the selector
                // opens.
                _eventSystem.SetSelectedGameObject(null);
            }

            /// <summary>
            /// Only the first rule whose exact runtime type is BlueprintRuleSize is read, since
            /// GetType excludes subclasses, and only SizeLimit mode changes the extents. With
            /// scaleLimits (4, 6, 4), a dragged piece stays within x ±4, y 0..12 and z ±4 of the
            /// maker.
            /// </summary>
            public void SetupFromBlueprint(MakerBlueprint blueprint)
            {
                var rules = blueprint.rules.Where(r => r.GetType() == typeof(BlueprintRuleSize)).ToList();
                if (rules.Count > 0) // size rules
                {
                    var sizeRule = rules[0] as BlueprintRuleSize;
                    if (sizeRule.mode == BlueprintRuleSize.Mode.SizeLimit)
                    {
                        blueprintExtents = sizeRule.scaleLimits;
                    }
                }
            }

            /// <summary>
            /// Highlighting a different entry has no effect here; only Selected acts.
            /// </summary>
            public override void NewSelection(Object selection)
            {
            }

            /// <summary>
            /// Removers skip the resource check and are applied as paint. Any other item needs at
            /// least one unit of its cost resource: a pattern becomes the paint, while a maker
            /// piece or a design-usable item starts a drag. The cost is read before the remover
            /// check, so every entry, removers included, needs an ItemBase.
            /// </summary>
            public override void Selected(Object selection)
            {
                // A locked maker blocks paint changes as well as dragging.
                if (maker.locked) return; // no drag and drop when locked

                var piece = selection as GameObject;
                var cost = piece.GetComponent<ItemBase>().GetResourceCost();

                // The removers are matched by reference to the serialized objects.
                if (piece == paintRemover || piece == patternRemover)
                {
                    makerUI.PlayAudio("design_selection");

                    var pattern = piece.GetComponent<Pattern>();
                    if (pattern)
                    {
                        maker.SetPaint(pattern);
                        // On a gamepad, the cursor is centred and control goes back to the maker,
                        // so the player can start painting at once.
                        if (Globals.gamePadMode) // convenience for quick setting this up
                        {
                            maker.controls.CenterCursor();
                            ReturnToMaker();
                        }
                        maker.makerUI.HidePiecesPanel();
                        return;
                    }
                }

                // One unit of the cost resource is enough. With zero units, nothing is played or
                // applied, and only the refresh at the end runs.
                if (inventory.GetCount(cost) > 0)
                {
                    makerUI.PlayAudio("design_selection");

                    var pattern = piece.GetComponent<Pattern>();
                    if (pattern)
                    {
                        maker.SetPaint(pattern);
                        if (Globals.gamePadMode) // convenience for quick setting this up
                        {
                            maker.controls.CenterCursor();
                            ReturnToMaker();
                        }
                        maker.makerUI.HidePiecesPanel();
                        return;
                    }
                    else
                    {
                        if (piece.GetComponent<ItemMakerPiece>())
                        {
                            // The UI selection is cleared and the cursor centred before the drag
                            // starts, so the copy first appears at screen centre. The avatar's
                            // interaction then moves to this selector unless it already owns it.
                            _eventSystem.SetSelectedGameObject(null);
                            maker.controls.CenterCursor();
                            Dragged(selection as GameObject);

                            if (maker.avatar.currentInteractObject != gameObject)
                            {
                                maker.avatar.SetInteractObject(gameObject);
                                maker.avatar.StartInteraction();
                            }
                        }
                        var equipable = piece.GetComponent<ItemBase>();
                        if (equipable && equipable.canBeUsedInDesign)
                        {
                            _eventSystem.SetSelectedGameObject(null);
                            maker.controls.CenterCursor();
                            Dragged(selection as GameObject);

                            if (maker.avatar.currentInteractObject != gameObject)
                            {
                                maker.avatar.SetInteractObject(gameObject);
                                maker.avatar.StartInteraction();
                            }
                        }
                        maker.makerUI.HidePiecesPanel();
                    }
                }
                // Runs on every path without an earlier return, including when the item couldn't
                // be afforded, so the panel's count for that resource stays current.
                piecesSelectorUI.RefreshResource(cost);
            }

            /// <summary>
            /// During a drag, confirm drops the copy and hands control back to the maker.
            /// Otherwise, after the base handling, the entry currently selected in the EventSystem
            /// is passed to Selected through its UI_Item.
            /// </summary>
            public override void ConfirmPressed()
            {
                if (draggingPiece) // if already dragging
                {
                    Dropped();
                    ReturnToMaker();
                }
                else // piece require to be dragged
                {
                    base.ConfirmPressed();
                    var currentItem = _eventSystem.currentSelectedGameObject;
                    if (currentItem)
                    {
                        Selected(currentItem.GetComponent<UI_Item>().GetObject());
                    }
                }
            }

            /// <summary>
            /// The camera is locked only for the mouse, since on a gamepad Update drives the cursor
            /// with the stick. Resources are checked again, so calling this directly with an
            /// unaffordable piece does nothing. A pattern sets the paint and creates no copy.
            /// </summary>
            public void Dragged(GameObject piece)
            {
                if (!Globals.gamePadMode) maker.SetLockCamera(true, this); // lock camera

                var cost = piece.GetComponent<ItemBase>().GetResourceCost();

                if (inventory.GetCount(cost) <= 0) return; // no resource, no piece!

                var pattern = piece.GetComponent<Pattern>();
                if (pattern)
                {
                    maker.SetPaint(pattern);
                    return;
                }

                TutorialManager.instance.Message("design_tool_piece_dragged");

                maker.SetPaint(null); // no paint for draggables

                // The item is copied and converted to a maker piece. Its layer is set to MakerUI
                // on the root and on its direct children only, because iterating a Transform
                // yields immediate children, so deeper descendants keep their layers.
                draggingPiece = Instantiate(piece);
                maker.creation.ConvertItemToPiece(draggingPiece);
                draggingPiece.layer = LayerMask.NameToLayer("MakerUI"); // force UI
                foreach (Transform child in draggingPiece.transform) // all children as well
                {
                    child.gameObject.layer = LayerMask.NameToLayer("MakerUI");
                }
                draggingPiece.GetComponent<ItemMakerPiece>().SetupMesh(true);

                // The selection is saved before highlighting is cleared, because clearing would
                // hide what DropFail needs to restore.
                previouslySelected = maker.picker.selectedPiece;
                maker.picker.ClearHighlighting();

                // Picking stays off for the whole drag; Dropped and DropFail turn it back on
                // through DelayedPickerActive.
                maker.AllowPicking(false, gameObject);

                _eventSystem.sendNavigationEvents = false; // prevent gamepad from selecting different pieces

                maker.makerUI.HidePiecesPanel();
            }

            /// <summary>
            /// Does work only while a copy is being dragged. On a gamepad, each stick axis moves
            /// the maker's cursor by axis × joystickCursorSpeed per frame: with axis 0.5 and a
            /// speed of 10, that is 5 pixels. The cursor is then clamped to the work area and
            /// copied into the PlayerMouse, so both input modes read the same pointer.
            /// </summary>
            void Update()
            {
                if (draggingPiece)
                {
                    if (Globals.gamePadMode)
                    {
                        // give the player gamepad cursor control
                        maker.controls.cursorPosition.x +=
                            maker.avatar.rewiredPlayer.GetAxis("menu cursor horizontal joystick") *
                            Globals.joystickCursorSpeed;
                        maker.controls.cursorPosition.y +=
                            maker.avatar.rewiredPlayer.GetAxis("menu cursor vertical joystick") *
                            Globals.joystickCursorSpeed;
                        // limit the cursor's position to the screen
                        maker.controls.ClampCursorToWorkArea();
                        // update rewired's cursor UI
                        _playerMouse.screenPosition = maker.controls.cursorPosition;
                    }

                    // The pointer position is cast as a ray from the maker camera.
                    var pointer = _playerMouse.screenPosition;

                    var ray = makerCam.ScreenPointToRay(new Vector3(pointer.x, pointer.y, 0));
                    RaycastHit holdData;

                    // Whether if the raycast hits into anything
                    var mask = Globals.GetLayerMaskInt("MakerPiece", true);

                    bool hit = false;

                    // Casts up to 60 units. A hit on the copy itself or on a direct child is
                    // rejected outright; since Raycast reports only the first hit, the copy then
                    // falls back to the free position below instead of reaching a mesh further
                    // along the ray.
                    if (Physics.Raycast(ray, out holdData, 60, mask)
                        && holdData.collider.gameObject != draggingPiece
                        && holdData.collider.transform.parent != draggingPiece.transform)
                    {
                        draggingPiece.transform.position = holdData.point; // snap to meshes if any are found

                        hit = true;
                    }

                    if (!hit)
                    {
                        // Without a usable hit, the copy is placed along the ray at the
                        // camera-to-creation distance, so it hovers at the creation's depth.
                        var cp = makerCam
                            .ScreenToWorldPoint(new Vector3(pointer.x, pointer.y,
                                Vector3.Distance(makerCam.transform.position,
                                    maker.creation.transform.position))); // so it can sit on top of the blueprint

                        draggingPiece.transform.position = cp;
                    }

                    // clamp extents of drag
                    draggingPiece.transform.position = new Vector3(
                        Mathf.Clamp(draggingPiece.transform.position.x,
                            maker.transform.position.x - blueprintExtents.x,
                            maker.transform.position.x + blueprintExtents.x),
                        Mathf.Clamp(draggingPiece.transform.position.y,
                            maker.transform.position.y,
                            maker.transform.position.y + blueprintExtents.y * 2),
                        Mathf.Clamp(draggingPiece.transform.position.z,
                            maker.transform.position.z - blueprintExtents.z,
                            maker.transform.position.z + blueprintExtents.z));
                }
            }

            /// <summary>
            /// The camera and rotator are unlocked first on every call. A locked maker discards any
            /// drag, and DropFail re-enables picking; with no drag and a locked maker, picking is
            /// left off. When unlocked, picking comes back one frame later whether or not anything
            /// was dropped.
            /// </summary>
            public void Dropped()
            {
                maker.SetLockCamera(false, this); // unlock camera
                maker.HoverUI(false, gameObject); // unlock rotator

                if (maker.locked)
                {
                    if (draggingPiece)
                    {
                        DropFail();
                    }
                    return;
                }

                if (draggingPiece)
                {
                    DropSucceed();
                }

                StartCoroutine(DelayedPickerActive());
            }

            /// <summary>
            /// The copy is handed to the creation. Its cost is then read to refresh the resource
            /// count, and clearing draggingPiece ends Update's work and restores gamepad navigation
            /// and panel focus.
            /// </summary>
            void DropSucceed()
            {
                TutorialManager.instance.Message("design_tool_piece_dropped");

                makerUI.PlayAudio("design_sub_selection");

                maker.creation.AddPiece(draggingPiece, true, false, false, true);

                var cost = draggingPiece.GetComponent<ItemBase>().GetResourceCost();
                piecesSelectorUI.RefreshResource(cost);
                draggingPiece = null;

                _eventSystem.sendNavigationEvents = true;

                piecesSelectorUI.Focus();
            }

            // when unable to create a block
            void DropFail()
            {
                Destroy(draggingPiece);
                maker.SetLockCamera(false, this); // unlock camera
                StartCoroutine(DelayedPickerActive());
                maker.PieceClicked(previouslySelected, true);
                previouslySelected = null;
                _eventSystem.sendNavigationEvents = true;

                piecesSelectorUI.Focus();
            }

            /// <summary>
            /// Keeps the picker off for the rest of the frame in which the drag ended.
            /// </summary>
            IEnumerator DelayedPickerActive()
            {
                yield return new WaitForEndOfFrame();
                maker.AllowPicking(true, this.gameObject);
            }

            /// <summary>
            /// Entering the panel always sets the maker's UI-hover state. Leaving clears it only
            /// when no drag is running, so a dragged copy keeps hover set until Dropped clears it.
            /// </summary>
            public void UIHover(bool over)
            {
                if (over)
                {
                    maker.HoverUI(true, gameObject);
                }
                else
                {
                    if (!draggingPiece)
                    {
                        maker.HoverUI(false, gameObject);
                    }
                }
            }

            public void ShowPieceStats(UI_Item item)
            {
                makerUI.ShowPieceStats(item);
            }

            public void HidePieceStats()
            {
                makerUI.HidePieceStats();
            }

            /// <summary>
            /// When the interaction starts with no drag in progress, panel focus and navigation
            /// come back and any chosen paint is deselected.
            /// </summary>
            public void InteractStart()
            {
                if (!draggingPiece) // restore when stopped selecting item
                {
                    piecesSelectorUI.Focus();
                    _eventSystem.sendNavigationEvents = true;

                    maker.DeselectPaint();
                }
            }

            /// <summary>
            /// The avatar's interaction is stopped only if this selector owns it. UI navigation is
            /// then turned off, and Rewired is left with only the "Maker" maps enabled before the
            /// UI switches to normal mode.
            /// </summary>
            public void ReturnToMaker()
            {
                if (maker.avatar.currentInteractObject == gameObject)
                {
                    maker.avatar.StopInteraction(gameObject, true);
                }

                _eventSystem.sendNavigationEvents = false;
                _eventSystem.SetSelectedGameObject(null);
                maker.avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(false);
                maker.avatar.rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Maker");

                maker.makerUI.SwitchUI(MakerUI.Mode.Normal);
            }

            /// <summary>
            /// Does nothing unless a drag is in progress.
            /// </summary>
            public void Clicked() // or activated from game pad
            {
                if (draggingPiece)
                {
                    Dropped();
                    ReturnToMaker();
                }
            }

            /// <summary>
            /// Discards any drag and unlocks the maker, then always hands control back and hides
            /// the pieces panel.
            /// </summary>
            public void CancelPressed()
            {
                if (draggingPiece) // destroy current dragging piece
                {
                    DropFail();
                    maker.SetLock(false);
                }

                ReturnToMaker();
                maker.makerUI.HidePiecesPanel();
            }

            /// <summary>
            /// Acts only while this selector is active. Switching to the mouse cancels everything
            /// through CancelPressed, while switching to a gamepad only hides the panel.
            /// </summary>
            public void InputSwitched()
            {
                if (gameObject.activeInHierarchy && !Globals.gamePadMode)
                {
                    CancelPressed();
                }

                if (gameObject.activeInHierarchy && Globals.gamePadMode)
                {
                    makerUI.HidePiecesPanel();
                }
            }

            /// <summary>
            /// Discards the drag, but unlike CancelPressed it keeps control in the selector,
            /// because DropFail refocuses the panel.
            /// </summary>
            public void RightClick()
            {
                if (draggingPiece)
                {
                    DropFail();
                    return;
                }
            }

        }
    }
}
