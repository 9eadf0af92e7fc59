using System.Collections;
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Cutscenes;
using Dallalor.World;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.UI
{
	public class CollectionBookSticker : MonoBehaviour
	{
		public GameObject item;
		public SettingCheck setting;

		[SerializeField] private TextMeshProUGUI recordText, nameText;

		//visual states of sticker
		[SerializeField] private List<GameObject> unlockedVisible;
		public RawImage stickerImage;
		[SerializeField] private RawImage stickerEmptyImage;
		[SerializeField] private RawImage stickerShadow;

		[Header("Collection")]
		//prefabs/assets used when animating
		[SerializeField] private RawImage collectShine;
		[SerializeField] private float shineDuration = 1;
		[SerializeField] private Image collectReveal;
		[SerializeField] private float shweenDuration = 0.5f; //the delay after showing for the sticker to shween' over
		[SerializeField] private RectTransform shweenObject; //the object which displays the texture. Not to be confused with the whole bloody sticker

		//positions animation things
		[SerializeField] private Vector2 shweenObjectTargetPos;
		[SerializeField] private AnimationCurve shineAlphaCurve;

		[Header("Audio")]
		//sound used when showing, should maybe use a UI sound instead
		[SerializeField, FMODUnity.EventRef] private string stickerFillAudio;
		private CollectedType type;

		void Awake()
		{
			foreach (var go in unlockedVisible)
				go.SetActive(false);
			collectShine.gameObject.SetActive(false);
			nameText.text = "";
		}

		//sets sticker to be collected
		public void Init(GameObject item)
		{
			this.item = item;
			stickerImage.texture = FindObjectOfType<ContentManager>().GetThumbnail(item);
			stickerEmptyImage.texture = stickerImage.texture;
			collectShine.texture = stickerImage.texture;
			stickerShadow.texture = stickerImage.texture;
			// The type picks the unit suffix: insects get millimetres and everything else gets
			// centimetres.
			type = item.GetComponent<Insect>() ? CollectedType.Insect : CollectedType.Fish;
			stickerShadow.gameObject.SetActive(false);
		}

		//shows the record
		public string record
		{
			/// <summary>
			/// Reads the type set by Init, so Init must run before a record is assigned.
			/// </summary>
			set
			{
				recordText.text = value + (type == CollectedType.Fish ? Loc.Translate("centimeter_suffix") : Loc.Translate("millimeter_suffix"));
			}
		}

		//show or redact till you collect it
		public bool visible
		{
			set
			{
				foreach (var go in unlockedVisible)
				{
					go.SetActive(value);
				}
				// Uses the item set by Init, so Init must run before visibility is set.
				nameText.text = value ? Loc.Translate(item) : Loc.Translate("hidden_collection_item");

				stickerShadow.gameObject.SetActive(value);
			}
		}

		//Animates the collecting
		public IEnumerator AnimateCollect()
		{
			nameText.gameObject.SetActive(false);
			recordText.gameObject.SetActive(false);
			stickerShadow.gameObject.SetActive(false);

			//set the fill audio for the animation
			if (!string.IsNullOrEmpty(stickerFillAudio))
				Globals.audioManager.PlaySound(stickerFillAudio, transform.position, false);

			//reset object
			Color col = collectReveal.color;
			// The reveal overlay starts fully opaque, then fades out along the curve.
			col.a = 1;
			collectReveal.color = col;

			//fade in object, then show it
			collectShine.gameObject.SetActive(true);
			yield return new WaitForSeconds(0.5f);

			var wait = new WaitForEndOfFrame();
			float t = 0;
			// Time here is scaled, so with Time.timeScale at 0 this loop and the wait above never
			// advance.
			while (t < shineDuration)
			{
				// The curve is sampled on 0 to 1. With shineDuration 1 and t at 0.25, it reads the
				// curve at 0.25.
				col.a = shineAlphaCurve.Evaluate(t / shineDuration);
				collectReveal.color = col;

				t += Time.deltaTime;
				yield return wait;
			}

			//probably a redundancy
			col.a = 0;
			collectReveal.color = col;

			//Show the name and number
			nameText.gameObject.SetActive(true);
			recordText.gameObject.SetActive(true);
			stickerShadow.gameObject.SetActive(true);

			//slide it down to where it usually sits in the menu menu
			t = 0;
			Vector2 shweenObjectStartPosition = shweenObject.anchoredPosition;
			while (t < shweenDuration)
			{
				shweenObject.anchoredPosition = Vector2.Lerp(shweenObjectStartPosition, shweenObjectTargetPos, t / shweenDuration);
				t += Time.deltaTime;
				yield return wait;
			}
			// The last lerp step stops short of t = shweenDuration, so the position is snapped to
			// the exact target.
			shweenObject.anchoredPosition = shweenObjectTargetPos;
		}
	}
}
