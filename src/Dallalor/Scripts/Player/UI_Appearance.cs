/*
 * Runs the character appearance screen, where the player previews and commits a hairstyle and
 * edits eye, skin, hair and hair-root colours plus the freckles and cheeks toggles. Show snapshots
 * the avatar's current customization, swaps to the changing camera, moves the avatar into the
 * changing area and fills the controls from the snapshot. Hover events preview a hairstyle through
 * NewSelection, Selected commits it, and slider and preset handlers write colours straight to
 * PlayerCustomization. Close either hands the result to a MainMenu if one exists, or restores or
 * charges for the edits itself, then puts the avatar, cameras, HUD and cursor back. The snapshot,
 * chosenHairStyle and the original transform are shared between Show and Close, so Show must run
 * before any other member is used.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UI;
using Dallalor.UICore;
using Rewired;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Dallalor.Player
{
    /// <summary>
    /// Acts as the item selector's callback target for the hairstyle list and as the handler for
    /// the colour, toggle and panel controls.
    /// </summary>
    public class UI_Appearance : ItemSelectorBase
    {
        /// <summary>
        /// SwitchMode only has cases for HairStyle and Colors, so passing Customization changes no
        /// panel.
        /// </summary>
        public enum Mode
        {
            HairStyle,
            Colors,
            Customization
        }
        private Mode mode;

        private Avatar avatar;
        private PlayerCustomization customization;
        [SerializeField] private PlayerCustomizationSave customizationSave;

        [SerializeField] private UI_ItemSelector selectorUI;
        /// <summary>
        /// Hairstyle previewed by the last NewSelection call; it becomes chosenHairStyle only when
        /// Selected is called.
        /// </summary>
        private GameObject selectedHairstyle;

        [SerializeField] private GameObject firstSelectedColorsButton;

        [Header("Panels")]
        [SerializeField] private GameObject hairstylesPanel;
        [SerializeField] private GameObject colorsPanel;
        private GameObject activePanel;
        [SerializeField] private ScrollRect scrollView;

        [Header("Hairstyles")]
        [SerializeField] private UI_ItemSelector hairStylesSelector;
        [SerializeField] private ItemList hairStylesList;
        /// <summary>
        /// Button whose selected marker is currently shown, so SetChosenTo can hide it before
        /// marking another one.
        /// </summary>
        private GameObject lastSelection;

        [SerializeField] private Transform changingArea;
        private GameObject roomCam;
        /// <summary>
        /// Camera enabled while the screen is open when switchCamera is set; Awake disables it, so
        /// it has to be assigned before Awake runs.
        /// </summary>
        [HideInInspector] public GameObject changingCamera;
        [SerializeField] private GameObject spotLight;
        [SerializeField] private GameObject closeButton;
        /// <summary>
        /// Avatar pose recorded by Show before the avatar is moved; Close puts it back.
        /// </summary>
        private Vector3 origPos;
        private Quaternion origRot;
        /// <summary>
        /// Committed hairstyle. Leaving a hover, switching panels and confirming all re-wear this
        /// one.
        /// </summary>
        private PlayerWearable chosenHairStyle;
        private List<GameObject> hiddenObjects;

        [Header("Camera Rotation")]
        [SerializeField] private Slider cameraRotationSlider;
        private Transform avatarRotationTransform;
        /// <summary>
        /// Yaw of the rotation pivot at Awake; slider and reset rotations are measured from it.
        /// </summary>
        private float avatarStartingRotation;

        /// <summary>
        /// Flags that let a caller skip moving the avatar or swapping cameras; Show reads them.
        /// </summary>
        [HideInInspector] public bool moveAvatar = true;
        [HideInInspector] public bool switchCamera = true;
        /// <summary>
        /// When set, Close eases the pivot back over 0.3 seconds instead of snapping it.
        /// </summary>
        public bool blendRotationOnFinish;

        [Header("Color Sliders")]
        [SerializeField] private Slider eyeRedSlider;
        [SerializeField] private Slider eyeGreenSlider;
        [SerializeField] private Slider eyeBlueSlider;

        [SerializeField] private Slider skinRedSlider;
        [SerializeField] private Slider skinGreenSlider;
        [SerializeField] private Slider skinBlueSlider;

        [SerializeField] private Slider hairRedSlider;
        [SerializeField] private Slider hairGreenSlider;
        [SerializeField] private Slider hairBlueSlider;

        [SerializeField] private Slider hairRootsRedSlider;
        [SerializeField] private Slider hairRootsGreenSlider;
        [SerializeField] private Slider hairRootsBlueSlider;

        /// <summary>
        /// Hides the close button in Show.
        /// </summary>
        public bool mainMenuMode;
        [HideInInspector] public bool noLight;

        private EventSystem _eventSystem;

        [Header("Colour sliders")]
        [SerializeField] private UI_AppearanceColorSlider firstSkinSlider;
        [SerializeField] private UI_AppearanceColorSlider firstEyesSlider;
        [SerializeField] private UI_AppearanceColorSlider firstHairSlider;
        [SerializeField] private UI_AppearanceColorSlider firstHairRootsSlider;

        [Header("Toggles")]
        [SerializeField] Toggle frecklesToggle;
        [SerializeField] Toggle cheeksToggle;
 
        /// <summary>
        /// Each audio event is played only when its path is non-empty, at the avatar's position.
        /// </summary>
        [Header("Audio")]
        [SerializeField, FMODUnity.EventRef]
        private string tabCustomisationAudioEvent;
        [SerializeField, FMODUnity.EventRef]
        private string selectItemCustomisationAudioEvent;
        [SerializeField, FMODUnity.EventRef]
        private string selectColourCustomisationAudioEvent;
        [SerializeField, FMODUnity.EventRef]
        private string cancelCustomisationAudioEvent;
        [SerializeField, FMODUnity.EventRef]
        private string highlightCustomisationAudioEvent;

        /// <summary>
        /// Copy of the customization data made on entering Show. Cancelling restores from it, and
        /// confirming compares against it to decide on a charge.
        /// </summary>
        private PlayerCustomizationData playerCustomizationOnStart;

        /// <summary>
        /// Only this object's ItemBase price is read, as the fee taken when confirmed edits differ
        /// from the snapshot.
        /// </summary>
        [SerializeField] private GameObject customizePlayerItem;

        /// <summary>
        /// Starts hidden, so Show has to activate the object. The main camera is cached here
        /// because Show disables it.
        /// </summary>
        void Awake()
        {
            gameObject.SetActive(false);
            changingCamera.SetActive(false);

            roomCam = Camera.main.gameObject;
            _eventSystem = FindObjectOfType<EventSystem>();

            // Needs a scene object with exactly this name. Its yaw at this point becomes the zero
            // rotation for the slider.
            avatarRotationTransform = GameObject.Find("AppearanceRotationTransform").transform;
            avatarStartingRotation = avatarRotationTransform.eulerAngles.y;
        }

        /// <summary>
        /// Takes an int so UI events can call it. Each call ends by re-wearing the committed
        /// hairstyle, which drops any hover preview.
        /// </summary>
        public void SwitchMode(int mode)
        {
            this.mode = (Mode)mode;

            switch (this.mode)
            {
                case Mode.HairStyle:
                    hairstylesPanel.SetActive(true);
                    colorsPanel.SetActive(false);

                    // Requires chosenHairStyle to be set; Show assigns it before its first
                    // SwitchMode call.
                    var selection = selectorUI.GetButtonFor(chosenHairStyle.guid);
                    _eventSystem.SetSelectedGameObject(selection);
                    SetChosenTo(selection);

                    activePanel = hairstylesPanel;

                    if (!string.IsNullOrEmpty(tabCustomisationAudioEvent))
                    {
                        Globals.audioManager.PlaySound(tabCustomisationAudioEvent, avatar.transform.position);
                    }
                    break;

                case Mode.Colors:
                    colorsPanel.SetActive(true);

                    // Sliders are loaded from the live data, not the snapshot, so edits made
                    // earlier in this session are still shown when returning to this tab.
                    var c = customization.customizationData.data.eyeColor;
                    eyeRedSlider.value = c.x;
                    eyeGreenSlider.value = c.y;
                    eyeBlueSlider.value = c.z;

                    c = customization.customizationData.data.hairColor;
                    hairRedSlider.value = c.x;
                    hairGreenSlider.value = c.y;
                    hairBlueSlider.value = c.z;

                    c = customization.customizationData.data.hairRootsColor;
                    hairRootsRedSlider.value = c.x;
                    hairRootsGreenSlider.value = c.y;
                    hairRootsBlueSlider.value = c.z;

                    c = customization.customizationData.data.skinColor;
                    skinRedSlider.value = c.x;
                    skinGreenSlider.value = c.y;
                    skinBlueSlider.value = c.z;

                    hairstylesPanel.SetActive(false);

                    activePanel = colorsPanel;

                    _eventSystem.SetSelectedGameObject(firstSelectedColorsButton);

                    if (!string.IsNullOrEmpty(tabCustomisationAudioEvent))
                    {
                        Globals.audioManager.PlaySound(tabCustomisationAudioEvent, avatar.transform.position);
                    }
                    break;
            }

            customization.Wear(chosenHairStyle.GetComponent<PlayerWearable>(), true);
        }

        /// <summary>
        /// The avatar comes from the InputReceiver on this object, falling back to player0 when it
        /// has none.
        /// </summary>
        public void Show()
        {
            gameObject.SetActive(true);

            avatar = GetComponent<InputReceiver>().avatar;

            if (!avatar)
            {
                avatar = Avatar.player0;
            }

            customization = avatar.GetComponent<PlayerCustomization>();

            // Snapshot is taken before anything is changed, so it holds the appearance as it was
            // on entry.
            playerCustomizationOnStart = new PlayerCustomizationData(customization.customizationData.data);

            if (switchCamera)
            {
                roomCam.SetActive(false);
                changingCamera.SetActive(true);
            }

            // stop moving
            var agent = avatar.GetComponent<UnityEngine.AI.NavMeshAgent>();
            // The navigation agent is turned off so it does not move the avatar while it is posed;
            // Close turns it back on.
            if (agent)
            {
                agent.enabled = false;
            }

            // Recorded before the move below; Close restores these values.
            origPos = avatar.gameObject.transform.position;
            origRot = avatar.gameObject.transform.rotation;

            customization.SetHeadItemsVisibility(false);

            // Parented with world position kept, so turning the pivot rotates the avatar around
            // it.
            avatar.transform.SetParent(avatarRotationTransform, true);

            // Started by name so Close can stop it with the matching string StopCoroutine.
            StartCoroutine("CameraRotationRoutine");

            ////////////////////////////////////////////////////////////////////      AVATAR MANIPULATION FROM HERE     //////////////////////////////////////////////
            if (moveAvatar)
            {
                avatar.gameObject.transform.position = changingArea.position;
                avatar.gameObject.transform.rotation = changingArea.rotation;
                avatar.animator.Play("Makeover");
            }

            if (mainMenuMode)
            {
                closeButton.SetActive(false);
            }

            if (noLight)
            {
                spotLight.SetActive(false);
            }

            if (avatar.hud)
            {
                avatar.hud.SetActive(false);
            }

            // Must come before SwitchMode(0), which looks up the button for this hairstyle's guid.
            chosenHairStyle = customization.GetWornItemFor(PlayerWearable.Location.Hair);

            hairStylesSelector.Show(gameObject, hairStylesList);

            // Controls are filled from the snapshot, so they match the appearance on entry.
            var c = playerCustomizationOnStart.eyeColor;
            eyeRedSlider.value = c.x;
            eyeGreenSlider.value = c.y;
            eyeBlueSlider.value = c.z;

            c = playerCustomizationOnStart.hairColor;
            hairRedSlider.value = c.x;
            hairGreenSlider.value = c.y;
            hairBlueSlider.value = c.z;

            c = playerCustomizationOnStart.hairRootsColor;
            hairRootsRedSlider.value = c.x;
            hairRootsGreenSlider.value = c.y;
            hairRootsBlueSlider.value = c.z;

            c = playerCustomizationOnStart.skinColor;
            skinRedSlider.value = c.x;
            skinGreenSlider.value = c.y;
            skinBlueSlider.value = c.z;

            frecklesToggle.isOn = playerCustomizationOnStart.freckles;
            cheeksToggle.isOn = playerCustomizationOnStart.cheeks;

            // Always opens on the hairstyle tab.
            SwitchMode(0);

            // Repeats marking and centring the chosen hairstyle button once the frame has ended.
            StartCoroutine(WaitToHighlight());

            Globals.gameCursor.visible = true;
        }

        /// <summary>
        /// Waits for the end of the frame, then looks up the chosen hairstyle's button again and
        /// marks it.
        /// </summary>
        private IEnumerator WaitToHighlight()
        {
            yield return new WaitForEndOfFrame();
            GameObject selection = selectorUI.GetButtonFor(chosenHairStyle.guid);
            SetChosenTo(selection);
        }

        /// <summary>
        /// Maps the slider to a yaw offset of -110 degrees per unit. Example: a value of 0.5 puts
        /// the pivot at the start yaw minus 55 degrees, and -1 puts it at plus 110.
        /// </summary>
        public void CameraSliderMoved()
        {
            var eAngles = avatarRotationTransform.eulerAngles;
            eAngles.y = avatarStartingRotation + cameraRotationSlider.value * -110f;
            avatarRotationTransform.eulerAngles = eAngles;
        }

        /// <summary>
        /// Runs until Close stops it. Each frame it adds the rotate axis times deltaTime to the
        /// slider, so holding the axis at 1 moves the slider from 0 to 1 in about one second.
        /// </summary>
        private IEnumerator CameraRotationRoutine()
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            var rotAmount = avatar.rewiredPlayer.GetAxis("menu character rotate");

            while (true)
            {
                rotAmount = avatar.rewiredPlayer.GetAxis("menu character rotate");
                // The clamp keeps the slider in the -1 to 1 range that CameraSliderMoved maps to
                // degrees.
                cameraRotationSlider.value = Mathf.Clamp(cameraRotationSlider.value + rotAmount * Time.deltaTime, -1, 1);

                yield return wait;
            }
        }

        // color sliders
        public void SkinValueChanged()
        {
            // The four ValueChanged handlers build an opaque colour from their three sliders and
            // pass it to the named colour slot.
            customization.SetColor("skin", new Color(skinRedSlider.value, skinGreenSlider.value, skinBlueSlider.value), true);
        }

        public void EyeValueChanged()
        {
            customization.SetColor("eye", new Color(eyeRedSlider.value, eyeGreenSlider.value, eyeBlueSlider.value), true);
        }

        public void HairValueChanged()
        {
            customization.SetColor("hair", new Color(hairRedSlider.value, hairGreenSlider.value, hairBlueSlider.value), true);
        }

        public void HairRootsValueChanged()
        {
            customization.SetColor("hair_roots", new Color(hairRootsRedSlider.value, hairRootsGreenSlider.value, hairRootsBlueSlider.value), true);
        }

        /// <summary>
        /// The four Set...Color methods are used by preset buttons. They write the preset into the
        /// sliders and then rebuild the colour from the slider values, so the colour applied is
        /// what the sliders hold and the preset's alpha is dropped.
        /// </summary>
        public void SetHairColor(Color color)
        {
            hairRedSlider.value = color.r;
            hairGreenSlider.value = color.g;
            hairBlueSlider.value = color.b;
            customization.SetColor("hair", new Color(hairRedSlider.value, hairGreenSlider.value, hairBlueSlider.value), true);

            if (!string.IsNullOrEmpty(selectColourCustomisationAudioEvent))
            {
                Globals.audioManager.PlaySound(selectColourCustomisationAudioEvent, avatar.transform.position);
            }
        }

        public void SetHairRootsColor(Color color)
        {
            hairRootsRedSlider.value = color.r;
            hairRootsGreenSlider.value = color.g;
            hairRootsBlueSlider.value = color.b;
            customization.SetColor("hair_roots", new Color(hairRootsRedSlider.value, hairRootsGreenSlider.value, hairRootsBlueSlider.value), true);

            if (!string.IsNullOrEmpty(selectColourCustomisationAudioEvent))
            {
                Globals.audioManager.PlaySound(selectColourCustomisationAudioEvent, avatar.transform.position);
            }
        }

        public void SetEyeColor(Color color)
        {
            eyeRedSlider.value = color.r;
            eyeGreenSlider.value = color.g;
            eyeBlueSlider.value = color.b;
            customization.SetColor("eye", new Color(eyeRedSlider.value, eyeGreenSlider.value, eyeBlueSlider.value), true);

            if (!string.IsNullOrEmpty(selectColourCustomisationAudioEvent))
            {
                Globals.audioManager.PlaySound(selectColourCustomisationAudioEvent, avatar.transform.position);
            }
        }

        public void SetSkinColor(Color color)
        {
            skinRedSlider.value = color.r;
            skinGreenSlider.value = color.g;
            skinBlueSlider.value = color.b;
            customization.SetColor("skin", new Color(skinRedSlider.value, skinGreenSlider.value, skinBlueSlider.value), true);

            if (!string.IsNullOrEmpty(selectColourCustomisationAudioEvent))
            {
                Globals.audioManager.PlaySound(selectColourCustomisationAudioEvent, avatar.transform.position);
            }
        }

        /// <summary>
        /// Eases the pivot yaw back to the start value over 0.3 seconds, then unparents the avatar.
        /// Close runs it on the avatar, because coroutines on this object stop when Close
        /// deactivates it.
        /// </summary>
        IEnumerator BlendResetRotation()
        {
            var eAngles = avatarRotationTransform.eulerAngles;
            var startingRotation = eAngles;
            float t = 0;
            var duration = 0.3f;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (t < duration)
            {
                // Linear blend. Example: 0.15 seconds in, t / duration is 0.5, so the yaw is
                // halfway between where it started and the start yaw.
                eAngles.y = Mathf.Lerp(startingRotation.y, avatarStartingRotation, t / duration);
                avatarRotationTransform.eulerAngles = eAngles;
                t += Time.deltaTime;
                yield return wait;
            }
            eAngles.y = avatarStartingRotation;
            avatarRotationTransform.eulerAngles = eAngles;

            // The avatar stays parented until the blend is done, so it keeps turning with the
            // pivot.
            avatar.transform.SetParent(null, true);
        }

        /// <summary>
        /// confirm picks between keeping and reverting the edits.
        /// </summary>
        public void Close(bool confirm)
        {
            // Treats two colours as equal when every channel differs by less than 0.01. Example:
            // 0.50 and 0.505 match, while 0.50 and 0.52 do not.
            bool CompareFloat3(float3 c1, float3 c2)
            {
                if (Mathf.Abs(c1.x - c2.x) >= 0.01f) return false;
                if (Mathf.Abs(c1.y - c2.y) >= 0.01f) return false;
                if (Mathf.Abs(c1.z - c2.z) >= 0.01f) return false;

                return true;
            }

            // The pivot goes back to its start yaw first, either at once or over 0.3 seconds.
            if (!blendRotationOnFinish)
            {
                var eAngles = avatarRotationTransform.eulerAngles;
                eAngles.y = avatarStartingRotation;
                avatarRotationTransform.eulerAngles = eAngles;
                avatar.transform.SetParent(null, true);
            }
            else
            {
                avatar.StartCoroutine(BlendResetRotation());
            }

            // Stopped by the same name string it was started with in Show.
            StopCoroutine("CameraRotationRoutine");

            // When a MainMenu exists it receives the confirm or cancel, and this method returns
            // before any of the avatar, camera and HUD restore steps below it.
            var mainMenu = FindObjectOfType<MainMenu>();
            if (mainMenu)
            {
                if (confirm)
                {
                    mainMenu.CustomizeConfirm();
                }
                else
                {
                    avatar.StopInteraction(gameObject);
                    mainMenu.CustomizeCancel();

                    if (!string.IsNullOrEmpty(cancelCustomisationAudioEvent))
                    {
                        Globals.audioManager.PlaySound(cancelCustomisationAudioEvent, avatar.transform.position);
                    }
                }

                return;
            }
            else
            {
                if (!confirm)
                {
                    // Cancelling writes every snapshot colour and toggle back. Among the snapshot
                    // items, only hair wearables are put back on, and then the data is saved.
                    customization.SetColor("hair", playerCustomizationOnStart.hairColor.ToColor(), true);
                    customization.SetColor("hair_roots", playerCustomizationOnStart.hairRootsColor.ToColor(), true);
                    customization.SetColor("eye", playerCustomizationOnStart.eyeColor.ToColor(), true);
                    customization.SetColor("skin", playerCustomizationOnStart.skinColor.ToColor(), true);
                    customization.SetFreckles(playerCustomizationOnStart.freckles, true);
                    customization.SetCheeks(playerCustomizationOnStart.cheeks, true);

                    // Snapshot entries are looked up through ContentManager; entries with no
                    // match, or with no PlayerWearable, are skipped.
                    foreach (var item in playerCustomizationOnStart.items)
                    {
                        var wearableObj = ContentManager.manager.Search(item);
                        if (wearableObj)
                        {
                            var wearable = wearableObj.GetComponent<PlayerWearable>();
                            if (wearable)
                            {
                                if (!wearable || wearable.location == PlayerWearable.Location.Hair)
                                {
                                    if (wearable && wearable.location == PlayerWearable.Location.Hair)
                                    {
                                        customization.Wear(wearable, true);
                                    }
                                }
                            }
                        }
                    }
                    customization.customizationData.Save();
                }
                else
                {
                    // Confirming wears the committed hairstyle, not whatever was last previewed.
                    customization.Wear(chosenHairStyle, true);

                    if (!mainMenu)
                    {
                        // A single charge is made if any of the four colours differs from the
                        // snapshot or any item slot differs. The freckles and cheeks toggles are
                        // not part of this check.
                        bool cost = false;
                        if (!CompareFloat3(customization.customizationData.data.eyeColor, playerCustomizationOnStart.eyeColor))
                        {
                            cost = true;
                        }
                        if (!CompareFloat3(customization.customizationData.data.hairColor, playerCustomizationOnStart.hairColor))
                        {
                            cost = true;
                        }
                        if (!CompareFloat3(customization.customizationData.data.hairRootsColor, playerCustomizationOnStart.hairRootsColor))
                        {
                            cost = true;
                        }
                        if (!CompareFloat3(customization.customizationData.data.skinColor, playerCustomizationOnStart.skinColor))
                        {
                            cost = true;
                        }

                        // Compares item slots index by index, assuming the snapshot list is at
                        // least as long as the live one.
                        for (int i = 0; i < customization.customizationData.data.items.Length; i++)
                        {
                            if (customization.customizationData.data.items[i] != playerCustomizationOnStart.items[i])
                            {
                                cost = true;
                                break;
                            }
                        }

                        if (cost)
                        {
                            // The fee is the price of customizePlayerItem, taken once however many
                            // things were changed.
                            avatar.inventory.TakeCash(customizePlayerItem.GetComponent<ItemBase>().price);
                        }
                    }
                }
            }

            // From here on the state changed by Show is undone: cameras, transform, animation,
            // navigation agent, head items, HUD and cursor.
            avatar.StopAllInteraction();

            gameObject.SetActive(false);
            roomCam.SetActive(true);
            changingCamera.SetActive(false);

            // Restores the world pose recorded in Show. With blendRotationOnFinish set, the avatar
            // is still parented to the turning pivot here.
            avatar.gameObject.transform.position = origPos;
            avatar.gameObject.transform.rotation = origRot;
            avatar.animator.Play("Idle");
            avatar.GetComponent<UnityEngine.AI.NavMeshAgent>().enabled = true;

            customization.SetHeadItemsVisibility(true);

            if (avatar.hud)
            {
                avatar.hud.SetActive(true);
            }

            Globals.gameCursor.visible = false;
        }

        /// <summary>
        /// Commits the chosen hairstyle and saves customizationSave through the save manager,
        /// without closing the screen.
        /// </summary>
        public void FirstTimeConfirm()
        {
            customization.Wear(chosenHairStyle, true);

            Globals.saveManager.SaveAndCompress(customizationSave);
        }

        /// <summary>
        /// Hover preview: the hairstyle is worn without passing true and is remembered for
        /// Selected, and the highlighted button is scrolled into view.
        /// </summary>
        public override void NewSelection(Object selection)
        {
            var selectionGameObject = selection as GameObject;
            customization.Wear(selectionGameObject.GetComponent<PlayerWearable>());
            selectedHairstyle = selectionGameObject;

            scrollView.ScrollToCenter(selectorUI.GetSelectedButton());

            if (!string.IsNullOrEmpty(highlightCustomisationAudioEvent))
            {
                Globals.audioManager.PlaySound(highlightCustomisationAudioEvent, avatar.transform.position);
            }
        }

        /// <summary>
        /// Commits the last hovered hairstyle, so it relies on NewSelection having run first.
        /// </summary>
        public override void Selected(Object selection)
        {
            PlayerWearable hairstyle = selectedHairstyle.GetComponent<PlayerWearable>();
            customization.Wear(hairstyle, true);
            chosenHairStyle = hairstyle;

            SetChosenTo(selectorUI.GetSelectedButton());

            if (!string.IsNullOrEmpty(selectItemCustomisationAudioEvent))
            {
                Globals.audioManager.PlaySound(selectItemCustomisationAudioEvent, avatar.transform.position);
            }
        }

        /// <summary>
        /// Moves the selected marker from the previous button to this one and centres it in the
        /// scroll view.
        /// </summary>
        private void SetChosenTo(GameObject selection)
        {
            if (lastSelection)
            {
                lastSelection.GetComponent<UI_Item>().SetSelectedToggleVisible(false);
            }
            selection.GetComponent<UI_Item>().SetSelectedToggleVisible(true);
            lastSelection = selection;
            scrollView.ScrollToCenter(selection);
        }

        /// <summary>
        /// Puts the committed hairstyle back after a hover preview ends.
        /// </summary>
        public void MouseExit()
        {
            customization.Wear(chosenHairStyle, true);
        }

        /// <summary>
        /// Routes the confirm input to the selected object's EventTrigger as a pointer click with
        /// no event data; objects without an EventTrigger do nothing.
        /// </summary>
        public override void ConfirmPressed()
        {
            var selectedEventTrigger = _eventSystem.currentSelectedGameObject.GetComponent<EventTrigger>();
            if (selectedEventTrigger)
            {
                selectedEventTrigger.OnPointerClick(null);
            }
        }

        /// <summary>
        /// Swaps between the two panels; if neither is recorded as active, nothing happens.
        /// </summary>
        public void CyclePanel()
        {
            if (activePanel == hairstylesPanel)
            {
                SwitchMode((int)Mode.Colors);
                return;
            }

            if (activePanel == colorsPanel)
            {
                SwitchMode((int)Mode.HairStyle);
            }
        }

        /// <summary>
        /// Moves gamepad focus between a colour section's preset buttons and its sliders. A
        /// selected preset focuses the first slider of its section, and a selected slider gives up
        /// focus. Anything else is ignored.
        /// </summary>
        public void SwitchColorSection()
        {
            var selection = _eventSystem.currentSelectedGameObject;
            var button = selection.GetComponent<UI_AppearanceColorPreset>();
            var slider = selection.GetComponent<UI_AppearanceColorSlider>();

            if (!button && !slider)
            {
                return;
            }

            // The preset branch returns, so only one of the two branches runs.
            if (button)
            {
                switch (button.section)
                {
                    case UI_AppearanceColorPreset.Section.Skin:
                        firstSkinSlider.SetFocus(true);
                        break;
                    case UI_AppearanceColorPreset.Section.Eyes:
                        firstEyesSlider.SetFocus(true);
                        break;
                    case UI_AppearanceColorPreset.Section.Hair:
                        firstHairSlider.SetFocus(true);
                        break;
                    case UI_AppearanceColorPreset.Section.HairRoots:
                        firstHairRootsSlider.SetFocus(true);
                        break;
                    default:
                        break;
                }
                return;
            }
            if (slider)
            {
                switch (slider.section)
                {
                    case UI_AppearanceColorPreset.Section.Skin:
                        firstSkinSlider.SetFocus(false);
                        break;
                    case UI_AppearanceColorPreset.Section.Eyes:
                        firstEyesSlider.SetFocus(false);
                        break;
                    case UI_AppearanceColorPreset.Section.Hair:
                        firstHairSlider.SetFocus(false);
                        break;
                    case UI_AppearanceColorPreset.Section.HairRoots:
                        firstHairRootsSlider.SetFocus(false);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// The toggle handlers pass the toggle's current state straight to the customization.
        /// </summary>
        public void SetFreckles()
        {
            customization.SetFreckles(frecklesToggle.isOn, true);
        }

        public void SetCheeks()
        {
            customization.SetCheeks(cheeksToggle.isOn, true);
        }
    }
}
