/*
 * Shows short thought-bubble messages above the player. Each public ShowThought starts a coroutine
 * on the avatar that waits 0.4 seconds, drops the message if its type and sender match the last
 * one shown, and otherwise shows the bubble with the text. TextFillComplete then schedules Hide
 * two seconds later.
 */
using System.Collections;
using System.Collections.Generic;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Equipment;
using Dallalor.UICore;
using TMPro;
using UnityEngine;

namespace Dallalor.Player
{
public class UI_HUDMessages : MonoBehaviour
{
	public enum ThoughtType
	{
		Equipment,
		Darkness,
		CustomNavObject,
		Generic
	}

	[SerializeField]
	private Avatar _avatar;

	[Header("Thought Bubble")]
	[SerializeField]
	private RectTransform thoughtBubble;

	[SerializeField]
	private TextMeshProUGUI messageText;

	private GameObject lastThoughtObject;

	private ThoughtType lastThoughtType;

	[SerializeField]
	private AppearAnimation _animation;

	[SerializeField]
	private List<string> darknessCommentStrings;

	private void Awake()
	{
		thoughtBubble.gameObject.SetActive(value: false);
	}

	public void ShowThought(ThoughtType type, GameObject sender, EquipmentType equipment = EquipmentType.Axe)
	{
		_avatar.StartCoroutine(DelayShow(type, sender, equipment));
	}

	public void ShowThought(ThoughtType type, GameObject sender, string text)
	{
		_avatar.StartCoroutine(DelayShow(type, sender, text));
	}

	private IEnumerator DelayShow(ThoughtType type, GameObject sender, string text)
	{
		yield return new WaitForSeconds(0.4f);
		// The last type and sender are never cleared, even by Hide, so the same sender and type
		// stay suppressed until a different thought is shown.
		if (lastThoughtType == type && sender == lastThoughtObject)
		{
			yield break;
		}
		ShowThought(sender, text, type);
	}

	private IEnumerator DelayShow(ThoughtType type, GameObject sender, EquipmentType equipment = EquipmentType.Axe)
	{
		yield return new WaitForSeconds(0.4f);
		if (lastThoughtType == type && sender == lastThoughtObject)
		{
			yield break;
		}
		string text = "";
		switch (type)
		{
		case ThoughtType.Equipment:
			// The key is built from the enum name; for example, EquipmentType.Axe gives
			// "needs_stronger_Axe".
			text = Loc.Translate("needs_stronger_" + equipment);
			break;
		case ThoughtType.Darkness:
			// Picks one darkness key at random; the list must not be empty.
			text = Loc.Translate(darknessCommentStrings[Random.Range(0, darknessCommentStrings.Count)]);
			break;
		case ThoughtType.CustomNavObject:
			text = Loc.Translate("invalid_location");
			break;
		}
		// The Generic type reaches here with empty text.
		ShowThought(sender, text, type);
	}

	private void ShowThought(GameObject sender, string text, ThoughtType type)
	{
		lastThoughtObject = sender;
		lastThoughtType = type;
		// The carpenter placeholder in any message is replaced with the translated name.
		messageText.text = text.Replace("<villager_carpenter>", Loc.Translate("carpenter"));
		thoughtBubble.gameObject.SetActive(value: true);
		_animation.Show();
	}

	public void TextFillComplete()
	{
		Invoke("Hide", 2f);
	}

	public void Hide()
	{
		thoughtBubble.gameObject.SetActive(value: false);
	}
}
}
