/*
 * A one-second trigger object: each villager that enters it with a player relationship level above
 * zero reacts to it.
 */
using Dallalor.Character;
using Dallalor.Core;
using UnityEngine;

namespace Dallalor.Player
{
public class WaveBubble : MonoBehaviour
{
	public Emotion emotion;

	public GameObject sender;

	public Emotion mood;

	public bool showGreeting;

	public bool checkFacing;

	public bool force;

	private void Start()
	{
		Object.Destroy(base.gameObject, 1f);
	}

	private void OnTriggerEnter(Collider other)
	{
		Villager component = other.gameObject.GetComponent<Villager>();
		if (component && component.villagerData.GetRelationshipLevel("player") > 0f)
		{
			component.ReactTo(this);
		}
	}
}
}
