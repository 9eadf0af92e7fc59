/*
 * Base face component whose virtual hooks (set emotion by enum, asset or name, play FX, reset) are
 * empty, so any hook a subclass leaves alone does nothing.
 */
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.Character
{
    public class FaceAnimationBase : MonoBehaviour
    {
        public virtual void SetEmotion(Dallalor.Core.Emotion emotion)
        {
        }

        public virtual void PlayEmotionFX(Emotion emotion, float duration)
        {
        }

        public virtual void SetEmotion(FaceEmotion emotion)
        {
        }

        public virtual void SetEmotion(string emotion)
        {
        }

        public virtual void Reset()
        {
        }
    }
}
