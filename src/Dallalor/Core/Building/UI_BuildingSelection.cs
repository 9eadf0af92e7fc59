/*
 * Runs the panel where the player picks a building base to buy. Show must be called first: it
 * stores the avatar, sets up the render texture and shows the first base. MoveSelection and the
 * held-axis coroutine step through the list and call NewBase, which swaps the preview instance,
 * cost text, style icon and resource rows. Confirm checks cash and each resource cost, then hands
 * the chosen prefab to the placement helper and starts the builder's dialog. Both Confirm and
 * Cancel restore the HUD, hide the cursor and destroy the preview and the panel.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UI;
using Dallalor.UICore;
using Dallalor.World;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Building
{
    
    /// <summary>
    /// Expects an InputReceiver on the same GameObject, whose avatar is treated as the buyer
    /// throughout.
    /// </summary>
    public class UI_BuildingSelection : MonoBehaviour
    {
        /// <summary>
        /// Read in Cancel; the follow-up dialog is queued whenever "final_builders_intro_complete"
        /// is not the string "true".
        /// </summary>
        [SerializeField] private SettingsList instanceSettings;
        
        [SerializeField] private ItemList buildingBases;	
        /// <summary>
        /// Index into buildingBases.items for MoveSelection; Show displays item 0 without changing
        /// this index.
        /// </summary>
        private int selectionIndex = 0;
		
        [SerializeField] private GameObject messagePrefab;
        [SerializeField] private Image houseStyleIcon;
        [SerializeField] private TextMeshProUGUI houseCostText;
        [SerializeField] private TextMeshProUGUI playerCashText;
        [SerializeField] private RawImage housePreview;

        /// <summary>
        /// Kept after creation, so the not-enough-cash message is only instantiated once while this
        /// panel exists.
        /// </summary>
        private GameObject message;
        /// <summary>
        /// currentBase is the live preview instance, while chosenPrefab is the source prefab that
        /// is handed to the placement helper.
        /// </summary>
        private GameObject currentBase;
        private GameObject chosenPrefab;
        private Avatar avatar;
		
        [SerializeField] private Transform buildingPreviewAnchor;
        [SerializeField] private Camera housePreviewCam;
        private RenderTexture houseRender;
        BuildingPlacementHelper buildingPlacer;

        [SerializeField] private VillagerData builderCharacter;

        InputReceiver _inputReceiver;
        
        [SerializeField] private AppearAnimation panelAnim;
        
        [SerializeField] private List<Sprite> houseStyleIcons;

        [Header("Resources")]
        [SerializeField] private GameObject resourceUIPrefab;
        [SerializeField] private Transform resourceListContainer;

        [Header("Audio")]
        [SerializeField] [FMODUnity.EventRef] string selectBaseAudio;
        [SerializeField] [FMODUnity.EventRef] string purchaseBaseAudio;

        [Header("Tutorial")]
        [SerializeField] private TutorialStep firstInteractTutorial;

        private void Awake()
        {
            housePreview.gameObject.SetActive(false);
        }

        public void Show()
		{
            // Removes the "(Clone)" suffix Unity appends to instantiated objects.
            name = name.Replace("(Clone)", "");
            buildingPlacer = FindObjectOfType<BuildingPlacementHelper>();

            // Must run before NewBase, since NewBase reads this avatar's inventory for the
            // resource rows.
            avatar = GetComponent<InputReceiver>().avatar;
            avatar.hud.SetActive(false);

            playerCashText.text = avatar.inventory.GetCash().ToString();

            housePreviewCam.gameObject.SetActive(false);

            // A 420x420 ARGB32 target with a 16-bit depth buffer, shared by the preview camera and
            // the RawImage.
            houseRender = new RenderTexture(420, 420, 16, RenderTextureFormat.ARGB32);
            housePreviewCam.targetTexture = houseRender;
            housePreview.texture = houseRender;
            housePreview.gameObject.SetActive(true);

            _inputReceiver = GetComponent<InputReceiver>();

            panelAnim.Show();
        
            NewBase(buildingBases.items[0]);
            
            StartCoroutine(CheckForDirectionInput());

            TutorialManager.instance.ShowStep(firstInteractTutorial);
        }
		
		/// <summary>
        /// Shows the selected building base in the preview, with its cost and required resources.
        /// </summary>
        public void NewBase(GameObject selection)
        {
            // The camera stays inactive except while a new base is being drawn; RenderPreview
            // switches it off again.
            housePreviewCam.gameObject.SetActive(true);

            if (currentBase)
			{
                Destroy(currentBase);
			}
            housePreviewCam.Render();

            GameObject newBase = Instantiate(selection);
            newBase.transform.position = buildingPreviewAnchor.position;
            newBase.transform.rotation = buildingPreviewAnchor.rotation;

            currentBase = newBase;
            chosenPrefab = selection;

            House house = currentBase.GetComponent<House>();
            // Hides the construction and ruin parts so the preview shows the finished house.
            house.HideConstruction();
            house.HideRuins();

            ItemBase item = currentBase.GetComponent<ItemBase>();
            houseCostText.text = "<sprite=0> " + item.price.ToString();

            // Style enum values index houseStyleIcons directly, so an icon list shorter than the
            // enum only logs an error and keeps the previous sprite.
            if ((int)house.houseStyle >= houseStyleIcons.Count)
			{
                Debug.LogError("House base " + newBase.name + " + has a style with no matching icon", newBase);
			}
			else
			{
                houseStyleIcon.sprite = houseStyleIcons[(int)house.houseStyle];
            }

            if (!string.IsNullOrEmpty(selectBaseAudio))
			{
                Globals.audioManager.PlaySound(selectBaseAudio, transform.position);
            }

            // Old resource rows are destroyed before one row per cost entry is added, each showing
            // the required amount against the player's current count.
            foreach(Transform obj in resourceListContainer)
			{
                Destroy(obj.gameObject);
			}

            foreach (ObjectAmount item_object_amount in item.costs)
			{
                GameObject resource = Instantiate(resourceUIPrefab, resourceListContainer);
                resource.GetComponent<UI_CraftingStat>().Init(item_object_amount.item, item_object_amount.amount, avatar.inventory.GetCount(item_object_amount.item), Globals.contentManager, false);
            }

            StartCoroutine(RenderPreview());
		}

        IEnumerator RenderPreview()
		{
            // Waits until the end of the frame so the freshly placed preview instance is drawn
            // before the camera is switched off.
            yield return new WaitForEndOfFrame();
            housePreviewCam.Render();          

            housePreviewCam.gameObject.SetActive(false);
        }

        /// <summary>
		/// Switch control back to the player
		/// </summary>
		public void Confirm()
		{
            Avatar currentAvatar = GetComponent<InputReceiver>().avatar;
            ItemBase newBase = currentBase.GetComponent<ItemBase>();
            
            // Check the player has enough building materials
            if (newBase.price > currentAvatar.inventory.GetCountByID("ResourceCash"))
            {
                if (message == null)
            {
                message = Instantiate(messagePrefab);
                    message.GetComponent<Message>().Show(Loc.Translate("builder_dialog_not_enough_cash"));
            }
    
                return;
            }

			// Any single resource short of its amount ends the method with no message and the
			// panel still open.
			foreach (ObjectAmount item_cost in newBase.costs)
			{
                if (currentAvatar.inventory.GetCount(item_cost.item) < item_cost.amount)
                {
                    return;
				}
            }

            if (!string.IsNullOrEmpty(purchaseBaseAudio))
            {
                Globals.audioManager.PlaySound(purchaseBaseAudio, transform.position);
            }

            // Set before the builder lookup, so the prefab is already assigned if the builder
            // cannot be found and the panel stays open.
            buildingPlacer.toPlace = chosenPrefab;

            // The builder is located by matching a scene object's name to the VillagerData asset's
            // name.
            GameObject builderObject = GameObject.Find(builderCharacter.name);
            if (!builderObject)
            {
                Debug.LogError("Couldn't find builder character with name: " + builderCharacter.name);
                return;
            }

            currentAvatar.StopInteraction(gameObject, true);
            currentAvatar.hud.SetActive(true);
            Globals.gameCursor.visible = false;
			if (currentBase)
			{
				Destroy(currentBase);
			}
            if (gameObject) 
            { 
                builderObject.GetComponent<Villager>().StartForcedDialog(currentAvatar, "builder_dialog_begin_placement");
            }
		
            // The panel removes itself last, after control and the HUD have gone back to the
            // avatar.
            Destroy(gameObject);
            return;
        }

		/// <summary>
		/// Switch control back to the player without doing anything. Destroy UI.
		/// </summary>
		public void Cancel()
		{
            avatar.StopInteraction(gameObject, true);
            avatar.hud.SetActive(true);
            Globals.gameCursor.visible = false;
            
            if (currentBase)
			{
                Destroy(currentBase);
			}

            if (instanceSettings.Get("final_builders_intro_complete") != "true")
            {
                // Started on the player avatar rather than here, because this panel is destroyed
                // just below and its coroutines would stop with it.
                Avatar.player0.StartCoroutine(WaitToShowPostTutorial());
            }

            Destroy(gameObject);
		}

		IEnumerator WaitToShowPostTutorial()
        {
            // Polls each frame until the player's interaction target is the player's own object,
            // meaning no other interaction is active.
            while (Avatar.player0.currentInteractObject != Avatar.player0.gameObject)
			{
                yield return null;
			}

            GameObject tutorial = GameObject.Find(builderData.name);
            tutorial.GetComponent<Villager>().StartForcedDialog(Avatar.player0, "post_tutorial");
		}

        [SerializeField] private VillagerData builderData;

        /// <summary>
        /// Wraps in both directions: with 5 items, index 4 plus 1 becomes 0, and 0 minus 1 becomes
        /// 4.
        /// </summary>
        public void MoveSelection(int direction)
		{
            selectionIndex += direction;

            if (selectionIndex >= buildingBases.items.Count)
			{
                selectionIndex = 0;
			}
			if (selectionIndex < 0)
			{
                selectionIndex = buildingBases.items.Count - 1;
			}

            GameObject newSelection = buildingBases.items[selectionIndex];

            // Keeps stepping the same way past bases that need an unlock the avatar lacks.
            while (newSelection.GetComponent<ItemBase>().requiresUnlock && !avatar.HasUnlocked(newSelection))
			{
                selectionIndex += direction;
                if (selectionIndex >= buildingBases.items.Count)
                {
                    selectionIndex = 0;
                }
                if (selectionIndex < 0)
                {
                    selectionIndex = buildingBases.items.Count - 1;
                }

                newSelection = buildingBases.items[selectionIndex];
            }
            NewBase(newSelection);
		}


        IEnumerator CheckForDirectionInput()
		{
            // Starting above any interval makes the first push move the selection at once.
            float timeSinceTick = 100;
            float tickInterval = 0.8f;

            int direction = 0;

            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            while (true)
            {
                yield return wait;

                var value = _inputReceiver.GetAxis("menu horizontal");
                // A dead zone of 0.1; releasing the axis resets the repeat timing to its starting
                // values.
                if (Mathf.Abs(value) < 0.1f)
				{
                    timeSinceTick = 100;
                    tickInterval = 0.8f;
				}
				else
				{
                    if (value > 0)
					{
                        direction = 1;
					}
					else
					{
                        direction = -1;
					}

                    if (timeSinceTick > tickInterval)
                    {
                        MoveSelection(direction);
                        // Halves the repeat interval on each step down to 0.05 s. A held stick
                        // moves at once, then after 0.4 s, 0.2 s, 0.1 s, then every 0.05 s.
                        tickInterval = Mathf.Max(tickInterval / 2, 0.05f);
                        timeSinceTick = 0;
                    }
					else
					{
                        // Time builds up in proportion to the stick deflection. At 0.5, the 0.4 s
                        // wait takes 0.8 s of real time.
                        timeSinceTick += Time.deltaTime * Mathf.Abs(value);
                    }
				}
            }
		}

        private void Update()
        {
            // Shows the cursor only outside gamepad mode while the panel is open; Confirm and
            // Cancel hide it before the panel is destroyed.
            Globals.gameCursor.visible = !Globals.gamePadMode;
        }
    }
}
