/*
 * Collects unlock notices into one popup. Each Add queues an icon to appear 0.1 s later. The first
 * Add starts a two-second countdown that is never reset, so the popup is destroyed about two
 * seconds after the first unlock. Close stops that countdown and destroys the popup at once.
 */
using System.Collections;
using Dallalor.Core;
using Dallalor.Maker;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.UI
{

	public class UI_UnlockPopup : MonoBehaviour
	{
		[SerializeField] private Transform iconHolder;
		[SerializeField] private GameObject iconPrefab;
		[SerializeField] private Texture2D piecePackIcon;
		[SerializeField] private Texture2D brushPackIcon;

		/// <summary>
		/// Seconds left before DestroyAfterTime removes the popup.
		/// </summary>
		private float destroyCountdown = 2;
		/// <summary>
		/// Set by the first Add; later adds see it non-null and start no second countdown.
		/// </summary>
		private Coroutine destroyRoutine = null;

		public void Add(GameObject unlock)
		{
			StartCoroutine(AddUI(unlock));

			if (destroyRoutine == null)
			{
				destroyRoutine = StartCoroutine(DestroyAfterTime());
			}
		}

		private IEnumerator AddUI(GameObject forUnlock)
		{
			//Delay UI creation so more unlocks in same file have similar UI creation delay and the UIs order will reflect the order they are created
            yield return new WaitForSeconds(0.1f);
			DoAddUI(forUnlock);
		}

		private void DoAddUI(GameObject forUnlock)
        {
			// Labels are chosen in order: the object's own translation, replaced by "bp_" plus the
			// blueprint id when there is a blueprint, replaced by a fixed pack label and icon when
			// there is an ItemUnlockPack.
			string popupLabel = Loc.Translate(forUnlock);
			MakerBlueprint blueprint = forUnlock.GetComponent<MakerBlueprint>();
			if(blueprint)
            {
				popupLabel = Loc.Translate($"bp_{blueprint.id}");
            }
			Texture2D icon = Globals.contentManager.GetThumbnail(forUnlock);
			ItemUnlockPack pack = forUnlock.GetComponent<ItemUnlockPack>();
			if (pack)
            {
				// Brushes gets the brush label and icon; every other pack type gets the piece
				// label and icon.
				if(pack.packType == ItemUnlockPack.PackType.Brushes)
                {
					popupLabel = Loc.Translate("brush_pack");
					icon = brushPackIcon;
                } else
                {
					popupLabel = Loc.Translate("piece_pack");
					icon = piecePackIcon;
				}
            }

			GameObject UIObject = Instantiate(iconPrefab, iconHolder);
			UIObject.GetComponentInChildren<TextMeshProUGUI>().text = popupLabel;
			UIObject.GetComponentInChildren<RawImage>().texture = icon;
		}

		private IEnumerator DestroyAfterTime()
		{
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			while (destroyCountdown > 0)
			{
				// Counting with Time.deltaTime means the two seconds follow scaled game time.
				destroyCountdown -= Time.deltaTime;
				yield return wait;
			}
			Destroy(gameObject);
		}

		public void Close()
        {
			StopCoroutine(destroyRoutine);
			Destroy(gameObject);
		}
	}
}
