// Stand-in for UnityEngine (not Unity): Debug, writing to the console.
using System;

namespace UnityEngine
{
	/// <summary>
	/// Prints each message to standard output after a level prefix and ignores any context object.
	/// The DrawLine and DrawRay overloads have empty bodies, whereas Unity draws those lines in the
	/// Scene view.
	/// </summary>
	public static class Debug
	{
		static void Write(string type, object message) => Console.WriteLine(type + (message == null ? "Null" : message.ToString()));

		public static void Log(object message) => Write("", message);
		public static void Log(object message, Object context) => Write("", message);
		public static void LogFormat(string format, params object[] args) => Write("", string.Format(format, args));
		public static void LogFormat(Object context, string format, params object[] args) => Write("", string.Format(format, args));
		public static void LogWarning(object message) => Write("Warning: ", message);
		public static void LogWarning(object message, Object context) => Write("Warning: ", message);
		public static void LogError(object message) => Write("Error: ", message);
		public static void LogError(object message, Object context) => Write("Error: ", message);
		public static void LogException(Exception exception) => Write("Exception: ", exception);
		public static void LogException(Exception exception, Object context) => Write("Exception: ", exception);
		public static void Assert(bool condition) { if (!condition) Write("Assert: ", "Assertion failed"); }
		public static void Assert(bool condition, object message) { if (!condition) Write("Assert: ", message); }
		public static void DrawLine(Vector3 start, Vector3 end) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
		public static void DrawRay(Vector3 start, Vector3 dir) { }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
	}
}
