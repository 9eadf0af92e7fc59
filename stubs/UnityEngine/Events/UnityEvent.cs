// Stand-in for UnityEngine (not Unity): UnityEvent and UnityAction, with persistent calls (target, method, fixed bool, int or string argument) and runtime listeners; UnityEditor's UnityEventTools writes the persistent calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
	/// <summary>
	/// An event keeps persistent calls, which reflection finds by name and argument types on each
	/// Invoke, and runtime delegates. Invoke runs every persistent call first, then a copy of the
	/// listener list taken after those calls. UnityEventTools stores a delegate's target and method
	/// name as a persistent call.
	/// </summary>
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	public enum PersistentListenerMode { EventDefined = 0, Void = 1, Int = 3, String = 5, Bool = 6 }

	/// <summary>A call the event holds as data: a public method of the target, called with the event's arguments or a fixed one.</summary>
	[Serializable]
	public class PersistentCall
	{
		public Object target;
		public string methodName;
		public PersistentListenerMode mode;
		public bool boolArgument;
		public int intArgument;
		public string stringArgument;

		internal void Invoke(object[] eventArgs)
		{
			if (target == null) return;
			// Any mode outside the listed values falls to the bool branch. Unity also defines
			// Object (2) and Float (4) modes, and this stub has no argument fields for them.
			object[] args = mode switch
			{
				PersistentListenerMode.EventDefined => eventArgs,
				PersistentListenerMode.Void => new object[0],
				PersistentListenerMode.Int => new object[] { intArgument },
				PersistentListenerMode.String => new object[] { stringArgument },
				_ => new object[] { boolArgument }
			};
			foreach (MethodInfo m in target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
			{
				ParameterInfo[] p = m.GetParameters();
				if (m.Name != methodName || p.Length != args.Length) continue;
				bool fits = true;
				for (int i = 0; i < p.Length; i++)
					fits &= args[i] == null ? !p[i].ParameterType.IsValueType : p[i].ParameterType.IsInstanceOfType(args[i]);
				if (!fits) continue;
				m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
				return;
			}
			throw new MissingMethodException(target.GetType().Name, methodName);
		}
	}

	[Serializable]
	public abstract class UnityEventBase
	{
		[SerializeField] internal List<PersistentCall> persistentCalls = new List<PersistentCall>();
		[NonSerialized] internal readonly List<Delegate> listeners = new List<Delegate>();

		internal void Add(Delegate call) { if (call != null) listeners.Add(call); }
		internal Delegate[] Snapshot(params object[] args)
		{
			foreach (PersistentCall call in persistentCalls.ToArray()) call.Invoke(args);
			return listeners.ToArray();
		}
	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) => Add(call);
		public void Invoke() { foreach (Delegate d in Snapshot()) ((UnityAction)d)(); }
	}

	[Serializable]
	public class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) => Add(call);
		public void Invoke(T0 arg0) { foreach (Delegate d in Snapshot(arg0)) ((UnityAction<T0>)d)(arg0); }
	}
}

namespace UnityEditor.Events
{
	using UnityEngine;
	using UnityEngine.Events;

	/// <summary>Writes persistent calls into an event, as the inspector stores them in a scene or prefab file.</summary>
	public static class UnityEventTools
	{
		static void Add(UnityEventBase unityEvent, Delegate call, PersistentListenerMode mode, PersistentCall arguments = null)
		{
			PersistentCall p = arguments ?? new PersistentCall();
			p.target = (Object)call.Target;
			p.methodName = call.Method.Name;
			p.mode = mode;
			unityEvent.persistentCalls.Add(p);
		}

		public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call) => Add(unityEvent, call, PersistentListenerMode.EventDefined);
		public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call) => Add(unityEvent, call, PersistentListenerMode.EventDefined);
		public static void AddVoidPersistentListener(UnityEventBase unityEvent, UnityAction call) => Add(unityEvent, call, PersistentListenerMode.Void);
		public static void AddBoolPersistentListener(UnityEventBase unityEvent, UnityAction<bool> call, bool argument) => Add(unityEvent, call, PersistentListenerMode.Bool, new PersistentCall { boolArgument = argument });
		public static void AddIntPersistentListener(UnityEventBase unityEvent, UnityAction<int> call, int argument) => Add(unityEvent, call, PersistentListenerMode.Int, new PersistentCall { intArgument = argument });
		public static void AddStringPersistentListener(UnityEventBase unityEvent, UnityAction<string> call, string argument) => Add(unityEvent, call, PersistentListenerMode.String, new PersistentCall { stringArgument = argument });
	}
}
