/*
 * A notification icon with a counter. AddToCounter adds to the amount, shows the counter badge
 * once it is above 1, and restarts a 0.2-second pulse that scales the rect by the curve before
 * restoring the size captured in Awake. ShowNewText can set a label and always destroys it after
 * two seconds.
 */
using System.Collections;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.Player
{
public class UI_Notification : MonoBehaviour
{
	public RawImage icon;

	[SerializeField]
	private GameObject counterIcon;

	[SerializeField]
	private TextMeshProUGUI counter;

	private int amount;

	[SerializeField]
	private AnimationCurve pulseCurve;

	private Vector2 size;

	private RectTransform rect;

	private Coroutine pulseRoutine;

	public GameObject newItemText;

	[EventRef]
	public string appearAudioEvent;

	private void Awake()
	{
		rect = GetComponent<RectTransform>();
		size = rect.sizeDelta;
	}

	public void AddToCounter(int addAmount = 1)
	{
		amount += addAmount;
		// The first single add leaves the badge hidden; the second, reaching 2, shows it.
		if (amount > 1)
		{
			counterIcon.SetActive(value: true);
		}
		else
		{
			counterIcon.SetActive(value: false);
		}
		counter.text = amount.ToString();
		// Stopping any running pulse first keeps two pulses from overwriting the size together.
		if (pulseRoutine != null)
		{
			StopCoroutine(pulseRoutine);
		}
		if (base.gameObject.activeInHierarchy)
		{
			pulseRoutine = StartCoroutine(Pulse());
		}
	}

	private IEnumerator Pulse()
	{
		float t = 0f;
		float duration = 0.2f;
		while (t <= duration)
		{
			rect.sizeDelta = new Vector2(size.x * pulseCurve.Evaluate(t / duration), size.y * pulseCurve.Evaluate(t / duration));
			t += Time.deltaTime;
			yield return new WaitForEndOfFrame();
		}
		rect.sizeDelta = size;
	}

	public void ShowNewText(string text = "")
	{
		if (text != "")
		{
			newItemText.GetComponent<TextMeshProUGUI>().text = text;
		}
		Object.Destroy(newItemText, 2f);
	}
}
}
