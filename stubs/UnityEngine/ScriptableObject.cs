// Stand-in for UnityEngine (not Unity): ScriptableObject.
using System;

namespace UnityEngine
{
	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
		public static ScriptableObject CreateInstance(string className)
		{
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
				foreach (Type t in assembly.GetTypes())
					if (t.Name == className && typeof(ScriptableObject).IsAssignableFrom(t)) return CreateInstance(t);
			return null;
		}
		public static ScriptableObject CreateInstance(Type type)
		{
			if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type)) return null;
			var so = (ScriptableObject)Activator.CreateInstance(type, true);
			Cloner.Defaults(so);
			Created(so);
			return so;
		}
		internal static void Created(ScriptableObject so)
		{
			Runtime.scriptableObjects.Add(so);
			Runtime.Call(so, "Awake");
			Runtime.Call(so, "OnEnable");
		}
	}
}
