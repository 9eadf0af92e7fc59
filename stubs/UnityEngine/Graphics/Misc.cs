// Stand-in for UnityEngine (not Unity): ReflectionProbe, AudioSource and immediate-mode GUI, holding values; nothing drawn or played.
namespace UnityEngine
{
    public class ReflectionProbe : Behaviour
    {
        private int renders;
        public int RenderProbe() => ++renders;
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
    }

    public static class GUI
    {
        public static bool Button(Rect position, string text) => false;
    }
}
