/*
 * Lets the player pull a weed. The avatar steps closer, plays the pull animation and adds to a
 * stat. After a delay an effect plays, a pickup drops near the avatar, and the weed is destroyed.
 */
using UnityEngine;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.Core;

namespace Dallalor.Script.Player
{
	public class Weed : MonoBehaviour
	{
		[SerializeField] private float weedResourceSpawnDelay;
		[SerializeField] private GameObject weedResource;
		[SerializeField] private StringValue weedPullStatName;
		[SerializeField] private GameObject weedPullFX;

		private Dallalor.Player.Avatar avatar;

		public void InteractWith()
		{
			avatar = GetComponent<InputReceiver>().avatar;
			avatar.PutAwayTool();
			float d = Vector3.Distance(avatar.transform.position, this.transform.position);
			// Moves the avatar along its facing to close within 1 unit: at distance 3 it moves 2
			// forward.
			if(d > 1)
			{
				avatar.transform.position += avatar.transform.forward * (d - 1);
			}
			avatar.animator.Play("PullWeed");
			GameStats.IncrementStat(weedPullStatName.value);
			// The avatar is kept in a field so that the delayed SpawnWeedResource can use its
			// position.
			Invoke("SpawnWeedResource", weedResourceSpawnDelay);
			avatar.StopInteraction(this.gameObject);
		}

		private void SpawnWeedResource()
		{
			GameObject fx = Instantiate(weedPullFX, transform.position, Quaternion.identity);
			GameObject go = Instantiate(weedResource);
			AutoPickup res = go.GetComponent<AutoPickup>();
			res.targetLocation = Globals.GetDropOnNavMeshPos(avatar.transform.position);
			res.startLocation = avatar.transform.position;
			res.GetComponent<AutoPickup>().StartAnimation();
			FindObjectOfType<GameLocation>().ItemPlaced(res.gameObject);
			Destroy(fx, 1f);
			Destroy(this.gameObject);
		}

	}
}
