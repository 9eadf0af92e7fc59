using Dallalor.Player;
using Dallalor.UICore;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Core
{
    /// <summary>
    /// Each frame, moves this object toward the avatar's nearest point on the spline.
    /// </summary>
    public class AudioSplineTracker : MonoBehaviour
    {
        [SerializeField]
        private AudioSpline spline;
        
        [SerializeField]
        private float moveSpeed = 1.5f;

        private Transform avatarTransform;

        private void Start()
        {
            avatarTransform = Avatar.player0.transform;
        }

        private void Update()
        {
            //wait for loading screen to finish because in WorldInfo the scene part is seperate from the position part so I cannot do this smartly
            if (FindObjectOfType<UI_LoadingScreen>())
            {
                return;
            }
            if (!avatarTransform)
            {
                avatarTransform = Avatar.player0.transform;
            }
            // With the default speed at 60 fps, each frame covers 1.5 × 0.0167 ≈ 2.5% of the
            // remaining gap, which smooths out jumps in the target.
            transform.position = Vector3.Lerp(transform.position, spline.GetPositionOnSpline(avatarTransform), moveSpeed * Time.deltaTime);
        }
    }
}
