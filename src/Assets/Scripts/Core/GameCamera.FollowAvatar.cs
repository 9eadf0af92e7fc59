/*
 * Moves the camera toward a point ahead of and above a followed transform, clamped on X and Z.
 * LateUpdate eases it there each frame, AvatarPlaced snaps it there at once, and SetMoveActive
 * pauses the easing. FocusOn zeroes the forward offset and ReturnCamera restores the value saved
 * in Awake.
 */
using UnityEngine;
using Dallalor.Player;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Core
{
	public class GameCameraFollow : GameCameraBase
	{
		[SerializeField] private float moveSpeed=1;
		[SerializeField] private float forwardOffset=1;

		public Transform followTransform;
		public Vector2 minMaxX=new Vector2(-999,999),minMaxZ=new Vector2(-999,999);
		float startingForwardOffset;
		
		[SerializeField]bool lockCameraY;
		[SerializeField]float cameraVerticalLock;
		bool moveActive;
		
		
		protected override void Awake()
		{
			base.Awake();
			// Kept so ReturnCamera can undo FocusOn zeroing forwardOffset.
			startingForwardOffset=forwardOffset;
			moveActive=true;
		}

		public void MoveCam(float speed)
		{
			if (!active)
				return;
			// Falls back to the first player's avatar; the next check returns if there is still no
			// target.
			if (!followTransform)
				followTransform = Avatar.player0.gameObject.transform;
			if (!followTransform)
				return;
			var temp = transform.position;
			
			var position = (followTransform.position + (followTransform.forward).normalized * forwardOffset+ new Vector3(0,camVerticalOffset,0));
			// The x component of each range is the lower bound and y the upper.
			position.x = Mathf.Max(minMaxX.x, position.x);
			position.z = Mathf.Max(minMaxZ.x, position.z);
			position.x = Mathf.Min(minMaxX.y, position.x);
			position.z = Mathf.Min(minMaxZ.y, position.z);
			// With moveSpeed 1 and a 0.02 second frame, the camera covers 2% of the remaining gap.
			temp = Vector3.Lerp(transform.position, position, speed);
			if (lockCameraY)
				temp.y = cameraVerticalLock;	
			
			transform.position = temp;
		}

		void LateUpdate()
		{
			if(!cam.enabled)
				return;
			float speed = moveSpeed * Time.deltaTime;
			if(moveActive)
				MoveCam(speed);
		}

		public void AvatarPlaced(GameObject avatar)
		{
			if (!followTransform)
				followTransform = Avatar.player0.gameObject.transform;
			// Skips the bounds clamp and the Y lock.
			transform.position = followTransform.position + (followTransform.forward).normalized * forwardOffset+ new Vector3(0,camVerticalOffset,0);
		}

		public override void FocusOn(Vector3 location, float distance, float transitionLength = 2)
		{
			forwardOffset = 0;
			base.FocusOn(location, distance, transitionLength);
		}
		public override void ReturnCamera(float transitionLength = 2)
		{
			forwardOffset = startingForwardOffset;
			base.ReturnCamera(transitionLength);
		}

		public void SetMoveActive(bool active)
		{
			moveActive = active;
		}
	}
}
