/*
 * Moves a child transform up or down every frame by blending two vertical offsets according to how
 * far the main camera is pitched.
 */
using UnityEngine;

namespace Dallalor.Player
{
    public class AvatarHeadOffsetter : MonoBehaviour
    {
        [SerializeField]
        private Transform offsetTransform;
        [SerializeField]
        private float cameraNearOffset;
        [SerializeField]
        private float cameraFarOffset = 0.07f;
        [SerializeField]
        private float cameraNearAngle = 10;
        [SerializeField]
        private float cameraFarAngle = 32;

        private void Update()
        {
            //set transforms based on camera position
            if (!Camera.main)
            {
                return;
            }

            float angleRange = cameraFarAngle - cameraNearAngle;
            // Pitch 21 with the defaults gives (21 - 10) / 22 = 0.5, halfway between the offsets;
            // eulerAngles.x runs 0 to 360, so an upward pitch reads near 360 and clamps to 1.
            float angleFactor = Mathf.Clamp01((Mathf.Abs(Camera.main.transform.eulerAngles.x) - cameraNearAngle) / angleRange);
            offsetTransform.localPosition = new Vector3(0, Mathf.Lerp(cameraNearOffset, cameraFarOffset, angleFactor), 0);
        }
    }
}
