// Stand-in for UnityEngine (not Unity): Time, advanced by Host.Frame.
namespace UnityEngine
{
	public static class Time
	{
		internal static float scaledDelta, unscaledDelta, timeValue, unscaledValue, fixedTimeValue, levelLoadTime;
		internal static bool inFixedStep;

		public static float time => inFixedStep ? fixedTimeValue : timeValue;
		public static float deltaTime => inFixedStep ? fixedDeltaTime : scaledDelta;
		public static float unscaledDeltaTime => unscaledDelta;
		public static float unscaledTime => unscaledValue;
		/// <summary>
		/// Sum of the deltas passed to Advance rather than wall-clock time, unlike Unity, which
		/// reports real elapsed time.
		/// </summary>
		public static float realtimeSinceStartup => unscaledValue;
		public static float timeSinceLevelLoad => timeValue - levelLoadTime;
		public static float timeScale { get; set; } = 1f;
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static int frameCount { get; internal set; }

		internal static void Reset()
		{
			scaledDelta = unscaledDelta = timeValue = unscaledValue = fixedTimeValue = levelLoadTime = 0f;
			inFixedStep = false;
			timeScale = 1f;
			fixedDeltaTime = 0.02f;
			frameCount = 0;
		}

		internal static void Advance(float dt)
		{
			unscaledDelta = dt;
			unscaledValue += dt;
			scaledDelta = dt * timeScale;
			timeValue += scaledDelta;
		}
	}
}
