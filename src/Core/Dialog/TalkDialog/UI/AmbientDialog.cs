/*
 * Shows a greeting from a villager that scales in on Start, stays for five seconds after Init,
 * then scales out and destroys itself. Init chooses the recipient name and substitutes it into the
 * greeting's first line. Both phases run through one coroutine, so the appear and disappear
 * animations share one curve and duration.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Dallalor.Core;
using Dallalor.Character;
using Dallalor.Player;

namespace Dallalor.Dialog
{
	public class UI_AmbientDialog : MonoBehaviour
	{
		[SerializeField]
		AnimationCurve appearCurve;
		[SerializeField]
		TextMeshProUGUI contents;
		[SerializeField]
		RectTransform scaleObject;

		void Start()
		{
			StartCoroutine(Animate(true));
		}

		public void Init(Villager from, GameObject to, DialogPoint greeting)
		{
			string objectName;

			if(to.GetComponent<Player.Avatar>() || to.GetComponent<AvatarEmotes>())
			{
				objectName = Globals.username;
			}
			else
			{
				objectName = Loc.Translate(to);
			}

			// Only lines[0] is shown, and every "<dialog_recipient>" in it is replaced by the
			// chosen name.
			contents.text = greeting.lines[0].Replace("<dialog_recipient>", objectName);
			StartCoroutine(Animate(false));
		}

		IEnumerator Animate(bool appear)
		{
			if(!appear)
			{
				// The hold comes before the shrink, so the 0.3 second appear animation from Start
				// normally finishes before the shrink begins.
				yield return new WaitForSeconds(5f);
			}

			float t = 0;
			float duration = 0.3f;
			WaitForEndOfFrame wait = new WaitForEndOfFrame();
			scaleObject.localScale = new Vector3(appear ? 0 : 1, appear ? 0 : 1, appear ? 0 : 1);
			while(t < duration)
			{
				// Disappearing runs the curve backwards. At t = 0.075 it samples 1 - 0.25 = 0.75,
				// while appearing samples 0.25.
				float value = appearCurve.Evaluate(appear ? (t / duration) : (1 - (t / duration)));
				scaleObject.localScale = new Vector3(value, value, value);
				t += Time.deltaTime;
				yield return wait;
			}
			// The loop stops on the last frame with t still below duration, so the end scale is
			// set explicitly here.
			scaleObject.localScale = new Vector3(appear ? 1 : 0, appear ? 1 : 0, appear ? 1 : 0);
			if(!appear)
			{
				Destroy(gameObject);
			}
		}
	}
}
