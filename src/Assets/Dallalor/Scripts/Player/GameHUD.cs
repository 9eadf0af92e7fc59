/*
 * Drives the player's on-screen HUD: cash text, the interaction prompts, marker and name for
 * whatever the avatar highlights, stacked item-pickup notifications that fly into the backpack
 * icon, and fading of a set of canvas groups. Items reported through InventoryNotification go into
 * a queue. The UpdateNotifications coroutine moves them from that queue into a dictionary keyed by
 * guid and ages them every frame. The RemoveOldNotifications coroutine animates the oldest expired
 * entry into the backpack and deletes it. The two coroutines share the notificationsLocked flag so
 * neither changes the dictionary while the other is partway through, and both are started only by
 * Init, which Start calls after Awake has found the avatar.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;
using TMPro;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Dialog;
using Dallalor.World;
using Dallalor.UI;
using Dallalor.Building;
using Dallalor.Character;
using Dallalor.Maker;
using Dallalor.Shopping;
using Dallalor.Equipment;
using Dallalor.Online;
using Dallalor.Gardening;

namespace Dallalor.Player
{
	public class GameHUD : MonoBehaviour
	{
		/// <summary>
		/// The first group's alpha stands for all of them in FadeIn, FadeOut and DoFade, so this
		/// list must hold at least one group.
		/// </summary>
		[Header("Canvas Groups Fade")]
		[SerializeField]
		private List<CanvasGroup> fadeGroups;

		/// <summary>
		/// Handle of the running DoFade; while it is set, unforced fades are refused.
		/// </summary>
		private Coroutine fadeRoutine;

		[SerializeField]
		private float fadeDuration;

		[Header("Notifications")]
		[SerializeField]
		private Canvas hudCanvas;

		[SerializeField]
		private GameObject backpackGroup;

		[SerializeField]
		private GameObject everythingGroup;

		/// <summary>
		/// Sorting order captured in Awake and put back after FlashBackpack raises it to 100.
		/// </summary>
		private int startSortingLayer;

		/// <summary>
		/// Vertical spacing between stacked notifications: a notification at index 2 sits at y = 2
		/// * 60 = 120 above the anchor.
		/// </summary>
		[SerializeField]
		private float notificationHeight = 60.0f;

		/// <summary>
		/// Seconds a notification must age, counted from creation or from its last added amount,
		/// before it may be removed.
		/// </summary>
		[SerializeField]
		private float notificationLifespan = 2.0f;

		[SerializeField]
		private Transform notificationAnchor;

		[SerializeField]
		private GameObject notificationPrefab;

		[SerializeField]
		private AnimationCurve notificationFallAnim;

		/// <summary>
		/// Set while a coroutine is mid-way through changing the notification dictionary; the other
		/// coroutine waits whole frames until it clears.
		/// </summary>
		private bool notificationsLocked;

		[Header("Backpack")]
		[SerializeField]
		private GameObject backpackIcon;

		[SerializeField]
		private GameObject backpackIconOpenOver;

		[SerializeField]
		private GameObject backpackIconOpenBehind;

		[SerializeField]
		private AnimationCurve backpackPulseCurve;

		/// <summary>
		/// Set while PulseBackpack runs, so the removal loop does not start a second pulse every
		/// frame.
		/// </summary>
		private bool pulsingBackpack;

		/// <summary>
		/// Original backpack size, used as the base that the pulse curve scales.
		/// </summary>
		private Vector2 backpackSize;

		[SerializeField]
		private GameObject messageUI;

		[SerializeField]
		private UI_HUDMessages hudMessages;

		[SerializeField]
		private TextMeshProUGUI cashText;

		private Avatar avatar;

		[Header("Dialog")]
		[SerializeField]
		private GameObject dialogUIPrefab;

		[HideInInspector]
		public DialogUI dialog;

		[Header("Interaction")]
		private GameObject highlightedObject;

		/// <summary>
		/// The object whose prompts were last built; OnGUI rebuilds prompts and name only when the
		/// highlight differs from it.
		/// </summary>
		private GameObject previousHighlightedObject;

		[SerializeField]
		private GameObject interactHighlight;

		[SerializeField]
		private RectTransform interactPrompts;

		[SerializeField]
		private GameObject interactPromptRight;

		[SerializeField]
		private TextMeshProUGUI interactPromptRightText;

		[SerializeField]
		private UI_ActionIcon interactPromptRightIcon;

		[SerializeField]
		private GameObject interactPromptLeft;

		[SerializeField]
		private TextMeshProUGUI interactPromptLeftText;

		[SerializeField]
		private UI_ActionIcon interactPromptLeftIcon;

		/// <summary>
		/// Null when no prompt fade is running; OnGUI starts a fade-out only in that state.
		/// </summary>
		private Coroutine interactPromptFadeRoutine;

		[SerializeField]
		private TextMeshProUGUI interactableName;

		[SerializeField]
		private VillagerManager villagerManager;

		[Header("Cash Popup")]
		[SerializeField]
		private UI_CashNotification standardCashNotification;

		[Header("Unlocking")]
		[SerializeField]
		private GameObject unlockPopupUIPrefab;

		private UI_UnlockPopup popupUI;

		/// <summary>
		/// Blocks repeat FlashEnergy calls until HideEnergyBar clears it 2 seconds later.
		/// </summary>
		private bool flashingEnergy;

		[Header("Equipment")]
		[FormerlySerializedAs("_equipmentHud")]
		public EquipmentHUD equipmentHud;

		[SerializeField]
		private LookAround _lookAround;

		[HideInInspector]
		public bool hudActive;

		private Coroutine updateNotificationsRoutine;

		private Coroutine removeNotificationsRoutine;

		[SerializeField]
		private GameObject indoorLightPrompt;

		/// <summary>
		/// Started on the avatar rather than on this component, so it is stopped through the avatar
		/// as well.
		/// </summary>
		private Coroutine backPackFlashRoutine;

		private void Awake()
		{
			// Taken before any pulse can change the size, so PulseBackpack scales from the real
			// resting size.
			backpackSize = backpackIcon.GetComponent<RectTransform>().sizeDelta;
			startSortingLayer = hudCanvas.sortingOrder;

			avatar = GetComponentInParent<Avatar>();
			_lookAround = avatar.GetComponent<LookAround>();

			// Hides the faded groups at once, since a zero duration skips the lerp loop in DoFade.
			FadeOut(0.0f);

			interactPrompts.GetComponent<CanvasGroup>().alpha = 0.0f;

			hudActive = true;

			// Detached from the HUD and kept across scene loads so it can be placed in world space
			// above the highlighted object.
			interactHighlight.transform.SetParent(null);
			interactHighlight.SetActive(false);
			DontDestroyOnLoad(interactHighlight);

			indoorLightPrompt.SetActive(false);
		}

		private void Start()
		{
			Init();
		}

		/// <summary>
		/// Can be called again to reset: it destroys any shown notifications, then restarts both
		/// notification coroutines. Each old coroutine is stopped first so the loops never run
		/// twice.
		/// </summary>
		public void Init()
		{
			foreach (KeyValuePair<string, NotificationObject> notification in notifications)
			{
				Destroy(notification.Value.notification.gameObject);
			}

			hudMessages.Hide();

			notifications = new Dictionary<string, NotificationObject>();

			notificationsLocked = false;

			if (updateNotificationsRoutine != null)
				StopCoroutine(updateNotificationsRoutine);
			updateNotificationsRoutine = StartCoroutine(UpdateNotifications());

			if (removeNotificationsRoutine != null)
				StopCoroutine(removeNotificationsRoutine);
			removeNotificationsRoutine = StartCoroutine(RemoveOldNotifications());

			backpackIcon.SetActive(true);
			backpackIconOpenBehind.SetActive(false);
			backpackIconOpenOver.SetActive(false);

			// The dialog UI is made once and kept; later calls reuse it.
			if (!dialog)
			{
				dialog = Instantiate(dialogUIPrefab).GetComponent<DialogUI>();
				dialog.avatar = avatar;
				dialog.gameObject.SetActive(false);
			}

			interactHighlight.SetActive(false);
		}

		private void OnDestroy()
		{
			// The dialog was instantiated as a separate root object, so it does not go away with
			// the HUD and is destroyed here.
			if (dialog)
			{
				Destroy(dialog.gameObject);
			}
		}

		/// <summary>
		/// OnGUI can run several times a frame; the same-object check below keeps the prompt and
		/// name work to one pass per highlight change.
		/// </summary>
		private void OnGUI()
		{
			if (!hudCanvas.gameObject.activeInHierarchy)
			{
				interactHighlight.SetActive(false);
				return;
			}

			// Cash text is refreshed on every call, whether or not anything is highlighted.
			cashText.text = avatar.inventory.GetCash().ToString();

			highlightedObject = avatar.highlightedObject;
			// Prompts show only while the avatar stands still, the equipment choice panel is
			// closed and the avatar is not interacting with another object.
			if ((highlightedObject) && !avatar.movement.IsMoving() && !equipmentHud.choicePanelVisible && avatar.currentInteractObject == avatar.gameObject)
			{

				_lookAround.canLookAway = false;
				_lookAround.LookTarget(highlightedObject, true);

				if (highlightedObject == previousHighlightedObject)
					return;

				PopulateInteractPrompts(highlightedObject);

				if (interactPromptRight.activeInHierarchy)
				{
					// Default marker spot is 3 units above the object's pivot; with a BoxCollider
					// it sits on the top face instead, so bounds center y 1 and height 2 give y 2.
					Vector3 pos = highlightedObject.transform.position + new Vector3(0, 3, 0);
					BoxCollider collider = highlightedObject.GetComponent<BoxCollider>();
					if (collider)
					{
						pos = collider.bounds.center + new Vector3(0f, collider.bounds.size.y / 2.0f, 0f);
					}
					interactHighlight.transform.position = pos;
					interactHighlight.SetActive(true);
				}
				previousHighlightedObject = highlightedObject;

				// For doors, a resident's home label wins over the location name, and the name is
				// hidden when neither applies.
				Door door = highlightedObject.GetComponent<Door>();
				if (door)
				{
					VillagerData resident = villagerManager.GetResidentForBuilding(door.location.name);
					if (resident != null)
					{
						interactableName.text = Loc.Translate("home_for") + Loc.Translate(resident.name);
						interactableName.gameObject.SetActive(true);
					}
					else if (door.location.wondervilleLocation && !door.dontShowName)
					{
						interactableName.text = Loc.Translate("location_" + door.location.name);
						interactableName.gameObject.SetActive(true);
					}
					else
					{
						interactableName.gameObject.SetActive(false);
					}
				}
				else
				{
					interactableName.gameObject.SetActive(true);

					Villager villager = highlightedObject.GetComponent<Villager>();
					if (villager)
					{
						interactableName.text = Loc.Translate(villager.villagerData.name);
					}
					else
					{
						// For a shop slot, the name comes from the item displayed there, not from
						// the slot object.
						GameObject realObj = highlightedObject;
						ShopItemLocation shopItem = highlightedObject.GetComponent<ShopItemLocation>();
						if (shopItem && shopItem.item)
						{
							realObj = shopItem.item;
						}

						InteractPrompt interactPrompt = highlightedObject.GetComponent<InteractPrompt>();
						if (interactPrompt && interactPrompt.dontDisplayName)
						{
							interactableName.gameObject.SetActive(false);
							// previousHighlightedObject is already set, so these early exits hold
							// their state until the highlight changes.
							return;
						}

						if (interactPrompt && interactPrompt.hideIfEquipped && avatar.carriedEquipment && avatar.carriedEquipment.activeInHierarchy)
						{
							interactPrompts.gameObject.SetActive(false);
							return;
						}

						GameObject item = Globals.contentManager.Search(realObj);
						if (item)
						{
							// Plants show the name of their produce rather than their own.
							PlantBase plant = item.GetComponent<PlantBase>();
							if (plant)
							{
								interactableName.text = Loc.Translate(plant.produce);
							}
							else
							{
								interactableName.text = Loc.Translate(item);
							}
						}
						else
						{
							interactableName.gameObject.SetActive(false);
						}
					}
				}
			}
			else
			{
				// Clearing this makes the same object rebuild its prompts when it is highlighted
				// again.
				previousHighlightedObject = null;
				interactPrompts.gameObject.SetActive(false);

				// A fade that is already running, including a fade-in, is left alone here; the
				// prompt object is deactivated regardless.
				if(interactPromptFadeRoutine == null)
				{
					interactPromptFadeRoutine = StartCoroutine(InteractPromptFade(0.0f));
				}

				interactHighlight.SetActive(false);
			}
		}

		/// <summary>
		/// The right slot is filled first. It takes the interact prompt when the object has an
		/// InteractPrompt and either has no InteractableObject, can receive interactions, or is a
		/// Villager. The move prompt goes to the right slot if that is still free, otherwise to the
		/// left. The return value tells whether either prompt was shown.
		/// </summary>
		private bool PopulateInteractPrompts(GameObject highlighted)
		{

			interactPromptLeft.SetActive(false);
			bool showedPrompt = false;
			InteractPrompt highlightedPrompt = highlighted.GetComponent<InteractPrompt>();
			if (highlightedPrompt)
			{
				InteractableObject interactableObject = highlighted.GetComponent<InteractableObject>();
				if (!interactableObject || (interactableObject && interactableObject.canReceiveInteractions || (interactableObject && !interactableObject.canReceiveInteractions && interactableObject.GetComponent<Villager>())))
				{
					interactPromptRightText.text = Loc.Translate("interact_prompt_" + highlightedPrompt.interactPrompt.ToString().ToLowerInvariant());
					interactPromptRightIcon.actionID = "interact";
					interactPromptRightIcon.Refresh();
					showedPrompt = true;
				}
				interactPromptRight.SetActive(true);
			}

			PlaceableItem placeableItem = highlighted.GetComponent<PlaceableItem>();
			// Moving furniture also needs the instance setting "placement_unlocked" to be exactly
			// the string "true".
			if (placeableItem && Globals.instanceSettings.Get("placement_unlocked") == "true" && placeableItem.showMovePrompt && !placeableItem.dontAllowPlacement)
			{
				if (!showedPrompt)
				{
					interactPromptRightText.text = Loc.Translate("interaction_move");
					interactPromptRightIcon.actionID = "move furniture";
					interactPromptRightIcon.Refresh();
					interactPromptRight.SetActive(true);
				}
				else
				{
					interactPromptLeftText.text = Loc.Translate("interaction_move");
					interactPromptLeftIcon.actionID = "move furniture";
					interactPromptLeftIcon.Refresh();
					interactPromptLeft.SetActive(true);
				}
				showedPrompt = true;
			}
			else
			{
				interactPromptLeft.SetActive(false);
			}

			interactPrompts.gameObject.SetActive(showedPrompt);

			// Any running prompt fade is replaced, so a fade-out in progress turns into a fade-in.
			if (interactPromptFadeRoutine != null)
				StopCoroutine(interactPromptFadeRoutine);
			interactPromptFadeRoutine = StartCoroutine(InteractPromptFade(1.0f));

			return showedPrompt;
		}

		/// <summary>
		/// Lerps from the current alpha over 0.3 seconds, so reversing mid-fade carries on smoothly
		/// from where it stopped; it clears its handle at the end so a new fade can be started.
		/// </summary>
		private IEnumerator InteractPromptFade(float targetAlpha)
		{

			CanvasGroup canvasGroup = interactPrompts.GetComponent<CanvasGroup>();

			float currentAlpha = canvasGroup.alpha;

			float t = 0.0f;
			float animDuration = 0.3f;

			WaitForEndOfFrame wait = new WaitForEndOfFrame();

			while (t < animDuration)
			{
				canvasGroup.alpha = Mathf.Lerp(currentAlpha, targetAlpha, t / animDuration);
				t += Time.deltaTime;
				yield return wait;
			}

			canvasGroup.alpha = targetAlpha;

			interactPromptFadeRoutine = null;
		}

		public void FlashEnergy()
		{
			// Further calls during the 2-second window are ignored.
			if (flashingEnergy)
				return;

			flashingEnergy = true;
			StartCoroutine(HideEnergyBar());
		}

		private IEnumerator HideEnergyBar()
		{
			yield return new WaitForSeconds(2.0f);
			flashingEnergy = false;
		}

		/// <summary>
		/// Runs every frame. While no removal holds the lock, it turns queued items into
		/// notifications and ages every shown one by the frame time.
		/// </summary>
		private IEnumerator UpdateNotifications()
		{
			WaitForEndOfFrame wait = new WaitForEndOfFrame();

			while (true)
			{
				if (notificationsLocked)
				{
					yield return wait;
					continue;
				}

				if (notificationQueue.Count > 0)
				{
					// Forced fade-in: it replaces a running fade and skips DoFade's 1-second
					// delay.
					FadeIn(0.5f, true);

					notificationsLocked = true;
					foreach (ObjectAmount newItem in notificationQueue)
					{
						// The key is the ItemBase guid, or the object name when there is none,
						// matching how InventoryNotification looks items up.
						string guid = newItem.item.name;

						ItemBase itemBase = newItem.item.GetComponent<ItemBase>();
						if (itemBase)
							guid = itemBase.guid;

						if (!notifications.ContainsKey(guid))
						{
							Texture2D icon = Globals.contentManager.GetThumbnail(newItem.item);

							// Index equals the current count, so a new notification goes on top of
							// the stack: with two already shown it gets index 2.
							NotificationObject notificationObj = new NotificationObject(notifications.Count, guid);

							GameObject newUI = Instantiate(notificationPrefab);
							newUI.transform.SetParent(notificationAnchor, false);
							newUI.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, notificationObj.index * notificationHeight);
							newUI.name = "New_Notification_" + notifications.Count;

							UI_Notification ui = newUI.GetComponent<UI_Notification>();
							ui.icon.texture = icon;
							ui.ShowNewText(Loc.Translate(newItem.item));
							ui.AddToCounter(newItem.amount);

							notificationObj.notification = ui;

							if (!string.IsNullOrEmpty(ui.appearAudioEvent))
							{
								Globals.audioManager.PlaySound(ui.appearAudioEvent, avatar.transform.position, false);
							}
							notifications.Add(guid, notificationObj);
						}
						else
						{
							// A repeat of an item shown already adds to its counter and restarts
							// its lifespan instead of stacking a second row.
							notifications[guid].notification.AddToCounter(newItem.amount);
							notifications[guid].age = 0.0f;
						}
					}
					notificationQueue.Clear();
				}

				notificationsLocked = false;

				foreach (KeyValuePair<string, NotificationObject> notification in notifications)
				{
					notification.Value.age += Time.deltaTime;
				}

				yield return wait;
			}
		}

		/// <summary>
		/// Removes one notification at a time. Only the lowest-index one, the bottom of the stack,
		/// is checked, so newer expired ones wait their turn.
		/// </summary>
		private IEnumerator RemoveOldNotifications()
		{
			yield return new WaitForSeconds(0.5f);

			WaitForEndOfFrame wait = new WaitForEndOfFrame();

			while (true)
			{
				if (notificationsLocked)
				{
					yield return wait;
					continue;
				}

				// Snapshot ordered by index, so the dictionary can be reindexed and changed during
				// the animation below.
				List<NotificationObject> currentNotifications = (from n in new List<NotificationObject>(notifications.Values) orderby n.index ascending select n).ToList();

				NotificationObject toDestroy = null;
				foreach (NotificationObject nObj in currentNotifications)
				{
					if (nObj.age >= notificationLifespan)
					{
						notificationsLocked = true;
						toDestroy = nObj;
					}

					// Unconditional break: only the first entry of the sorted list is ever
					// examined.
					break;
				}

				float animDuration = 0.5f;

				if (toDestroy != null)
				{
					string destroyGUID = toDestroy.guid;
					currentNotifications.Remove(toDestroy);
					// The rest are renumbered 0..n-1 before the animation, so their target slots
					// are already the new ones.
					for (int e = 0; e < currentNotifications.Count; e++)
					{
						notifications[currentNotifications[e].guid].index = e;
					}

					Vector2 toRemovescreenPos = RectTransformUtility.WorldToScreenPoint(null, notifications[destroyGUID].notification.transform.position);
					RectTransform toRemoveRect = notifications[destroyGUID].notification.GetComponent<RectTransform>();

					// Reparented with world position kept, then re-anchored to the backpack's
					// anchors so it can lerp in the same space as the backpack icon.
					notifications[destroyGUID].notification.transform.SetParent(backpackGroup.transform, true);

					toRemoveRect.anchorMax = backpackIcon.GetComponent<RectTransform>().anchorMax;
					toRemoveRect.anchorMin = backpackIcon.GetComponent<RectTransform>().anchorMin;

					Vector2 backPackPos = backpackIcon.GetComponent<RectTransform>().anchoredPosition;

					toRemoveRect.anchoredPosition = new Vector2(backPackPos.x, notificationAnchor.GetComponent<RectTransform>().anchoredPosition.y);

					toRemovescreenPos = toRemoveRect.anchoredPosition;

					backpackIcon.SetActive(false);
					backpackIconOpenBehind.SetActive(true);
					backpackIconOpenOver.SetActive(true);

					backpackIconOpenOver.transform.SetAsLastSibling();

					float t = 0.0f;

					// One removal lasts 0.5 seconds. The departing notification reaches the
					// backpack at the halfway point and is hidden, and the backpack pulse starts
					// after 15% (0.075 s).
					while (t <= animDuration)
					{

						if (t >= animDuration * 0.15f && !pulsingBackpack)
						{
							StartCoroutine(PulseBackpack(animDuration));
						}

						foreach (KeyValuePair<string, NotificationObject> kvp in notifications)
						{
							if (kvp.Value.guid == destroyGUID)
							{
								float lerpAmt = Mathf.Clamp01(t / (animDuration * 0.5f));
								toRemoveRect.anchoredPosition = Vector3.Lerp(toRemovescreenPos, backPackPos, lerpAmt);

								if(lerpAmt >= 1.0f)
								{
									toRemoveRect.gameObject.SetActive(false);
								}
							}
							else
							{
								// This gives index*h + curve*h: a curve value of 1 keeps the old
								// slot (index+1)*h, and 0 gives the new slot index*h, so with h 60
								// a notification going to index 0 moves from 60 to 0.
								float newPos = (kvp.Value.index + 1) * notificationHeight;
								(kvp.Value.notification).GetComponent<RectTransform>().anchoredPosition = new Vector2(0, newPos - (notificationHeight - notificationFallAnim.Evaluate(t / animDuration) * notificationHeight));
							}
						}
						t += Time.deltaTime;
						yield return new WaitForEndOfFrame();
					}

					Destroy(notifications[destroyGUID].notification.gameObject);
					notifications.Remove(destroyGUID);

					notificationsLocked = false;

					backpackIcon.SetActive(true);
					backpackIconOpenBehind.SetActive(false);
					backpackIconOpenOver.SetActive(false);
				}
				else
				{
					notificationsLocked = false;
					yield return new WaitForEndOfFrame();
				}
			}
		}

		/// <summary>
		/// Scales both open-backpack images by the curve over 0.35 seconds, sampling it at t/0.25,
		/// so curve times run from 0 to 1.4. It then restores the saved size.
		/// </summary>
		private IEnumerator PulseBackpack(float animDuration)
		{
			pulsingBackpack = true;

			float t = 0.0f;

			RectTransform backPackOverRect = backpackIconOpenOver.GetComponent<RectTransform>();
			RectTransform backPackBehindRect = backpackIconOpenBehind.GetComponent<RectTransform>();
			while (t <= 0.35f)
			{
				backPackOverRect.sizeDelta = new Vector2(backpackSize.x * backpackPulseCurve.Evaluate(t / 0.25f), backpackSize.y * backpackPulseCurve.Evaluate(t / 0.25f));
				backPackBehindRect.sizeDelta = new Vector2(backpackSize.x * backpackPulseCurve.Evaluate(t / 0.25f), backpackSize.y * backpackPulseCurve.Evaluate(t / 0.25f));
				t += Time.deltaTime;
				yield return new WaitForEndOfFrame();
			}

			backPackOverRect.sizeDelta = backpackSize;
			backPackBehindRect.sizeDelta = backpackSize;

			// With animDuration 0.5 this waits 0.5 - 0.075 - 0.35 = 0.075 s, so the flag stays set
			// until about the end of the removal and no second pulse starts.
			yield return new WaitForSeconds(animDuration - (animDuration * 0.15f) - 0.35f);
			pulsingBackpack = false;
		}

		/// <summary>
		/// Only queues the item; UpdateNotifications shows it on a later frame. The queued object
		/// is the content entry found by guid, not the passed instance.
		/// </summary>
		public void InventoryNotification(GameObject newObject, int amount)
		{
			string guid = newObject.name;
			ItemBase itemBase = newObject.GetComponent<ItemBase>();
			if (itemBase)
				guid = itemBase.guid;

			GameObject item = Globals.contentManager.Search(guid);
			notificationQueue.Add(new ObjectAmount(item, amount));
		}

		/// <summary>
		/// Activation is refused while the dialog is open or the avatar is interacting with one of
		/// the listed UI objects, and hudActive then keeps its old value. Deactivation always goes
		/// through.
		/// </summary>
		public void SetActive(bool active, bool equipmentToo = true)
		{
			if (active)
			{
				if (avatar.hud.dialog.gameObject.activeInHierarchy)
				{
					return;
				}

				if (avatar.currentInteractObject && avatar.currentInteractObject.GetComponent<MakerChooser>())
				{
					return;
				}

				if (avatar.currentInteractObject && avatar.currentInteractObject.GetComponent<UI_BuildingProperties>())
				{
					return;
				}

				if (avatar.currentInteractObject && avatar.currentInteractObject.GetComponent<UI_BuildingSelection>())
				{
					return;
				}

				if (avatar.currentInteractObject && avatar.currentInteractObject.GetComponent<OnlineShopItemLocation>())
				{
					return;
				}
			}

			if (equipmentToo)
				equipmentHud.gameObject.SetActive(active);

			// The canvas itself stays active; visibility is controlled by the backpack and main
			// groups, so OnGUI keeps running.
			hudCanvas.gameObject.SetActive(true);

			backpackGroup.SetActive(active);
			everythingGroup.SetActive(active);

			// Turning the HUD back on cancels a pending backpack flash and restores the sorting
			// order at once.
			if (active && backPackFlashRoutine != null)
			{
				avatar.StopCoroutine(backPackFlashRoutine);
				hudCanvas.sortingOrder = startSortingLayer;
			}

			hudActive = active;
		}

		/// <summary>
		/// Shows the backpack above other canvases for 3 seconds; calling again restarts the timer.
		/// </summary>
		public void FlashBackpack()
		{
			backpackGroup.SetActive(true);
			hudCanvas.sortingOrder = 100;

			if (backPackFlashRoutine != null)
			{
				avatar.StopCoroutine(backPackFlashRoutine);
			}

			backPackFlashRoutine = avatar.StartCoroutine(StopBackpackFlash());

		}

		private IEnumerator StopBackpackFlash()
		{
			yield return new WaitForSeconds(3.0f);

			// The backpack group is hidden again only if the rest of the HUD is hidden; otherwise
			// it stays as part of the visible HUD.
			if(!everythingGroup.activeInHierarchy)
				backpackGroup.SetActive(false);

			hudCanvas.sortingOrder = startSortingLayer;
			backPackFlashRoutine = null;
		}

		public void ShowMessage(string text)
		{
			Instantiate(messageUI).GetComponent<Message>().Show(text);
		}

		public void ShowThought(UI_HUDMessages.ThoughtType type, GameObject sender, EquipmentType equipment = EquipmentType.Axe)
		{
			hudMessages.ShowThought(type, sender, equipment);
		}

		public void ShowThought(UI_HUDMessages.ThoughtType type, GameObject sender, string text)
		{
			hudMessages.ShowThought(type, sender, text);
		}

		public void ShowCashPopup(int amount)
		{
			standardCashNotification.Show(amount);
		}

		public void ShowUnlock(GameObject unlocked)
		{
			// The popup is created on first use and reused for later unlocks.
			if (!popupUI)
			{
				popupUI = Instantiate(unlockPopupUIPrefab).GetComponent<UI_UnlockPopup>();
			}

			popupUI.Add(unlocked);
		}

		/// <summary>
		/// Sets the alpha directly; a running DoFade keeps overwriting it until it finishes.
		/// </summary>
		public void SetAlpha(float alpha)
		{
			foreach (CanvasGroup group in fadeGroups)
			{
				group.alpha = alpha;
			}
		}

		///<summary>Fades all UI in with delay.</summary>
		public void FadeIn()
		{
			FadeIn(fadeDuration);
		}

		///<summary>Fades all UI out over the fade duration, unless notifications are still showing.</summary>
		public void FadeOut()
		{
			if (notifications.Count == 0)
			{
				FadeOut(fadeDuration);
			}
		}

		///<summary>Fade all UI in (with optional delay)</summary>
		public void FadeIn(float duration, bool force = false)
		{
			if (fadeGroups[0].alpha == 1.0f)
				return;

			if (fadeRoutine != null)
			{
				if (force)
				{
					StopCoroutine(fadeRoutine);
				}
				else
				{
					return;
				}
			}

			fadeRoutine = StartCoroutine(DoFade(1.0f, duration, force));
		}

		///<summary>Fades UI out instantly unless given a duration using the passed duration value.</summary>
		private void FadeOut(float duration = 0f)
		{
			if (fadeGroups[0].alpha == 0.0f)
				return;

			if(fadeRoutine != null)
			{
				return;
			}

			fadeRoutine = StartCoroutine(DoFade(0.0f, duration));
		}

		/// <summary>
		/// Fade-ins wait 1 second first unless noDelay is set. It lerps from the first group's
		/// current alpha, so from 0.4 toward 1 over 0.5 s the alpha is 0.7 at t = 0.25. It ends on
		/// the exact target.
		/// </summary>
		private IEnumerator DoFade(float targetAlpha, float duration, bool noDelay = false)
		{
			if (targetAlpha == 1.0f && !noDelay)
				yield return new WaitForSeconds(1.0f);

			WaitForEndOfFrame wait = new WaitForEndOfFrame();

			float t = 0.0f;
			float startAlpha = fadeGroups[0].alpha;

			while (t < duration)
			{
				float alpha = Mathf.Lerp(startAlpha, targetAlpha, t / duration);

				foreach (CanvasGroup group in fadeGroups)
				{
					group.alpha = alpha;
				}
				t += Time.deltaTime;
				yield return wait;
			}

			foreach (CanvasGroup group in fadeGroups)
			{
				group.alpha = targetAlpha;
			}

			fadeRoutine = null;
		}

		/// <summary>
		/// Clears the handle so the next FadeIn or FadeOut is not blocked.
		/// </summary>
		public void ResetFadeRoutine()
		{
			if (fadeRoutine != null)
				StopCoroutine(fadeRoutine);

			fadeRoutine = null;
		}

		public void PlayerToggleHUD()
		{
			// Goes through SetActive's guards, so turning the HUD on can be refused.
			SetActive(!hudActive);
		}

		public void HideInteractHighlight()
		{
			interactHighlight.SetActive(false);
		}

		public void SetLightPromptVisible(bool visible)
		{
			indoorLightPrompt.SetActive(visible);
		}

		#region Notificaiton Class
		/// <summary>
		/// One shown notification: guid is its dictionary key, index is its slot counted up from
		/// the anchor, and age is the seconds since it was created or last added to.
		/// </summary>
		private class NotificationObject
		{
			public string guid;
			public int index;
			public UI_Notification notification;
			public float age;

			public NotificationObject(int index, string guid)
			{
				this.age = 0.0f;
				this.index = index;
				this.guid = guid;
			}
		}
		#endregion

		/// <summary>
		/// Keyed by guid. Its count sets a new notification's index and lets FadeOut() run only
		/// when it is empty.
		/// </summary>
		private Dictionary<string, NotificationObject> notifications = new Dictionary<string, NotificationObject>();
		/// <summary>
		/// Filled by InventoryNotification and emptied by UpdateNotifications whenever the lock is
		/// free.
		/// </summary>
		private List<ObjectAmount> notificationQueue = new List<ObjectAmount>();
	}
}
