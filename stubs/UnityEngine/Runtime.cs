// Stand-in for UnityEngine (not Unity): the object registry, lifecycle calls, coroutines and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public static class Host
	{
		internal static readonly List<Action> frameHooks = new List<Action>();
		internal static readonly List<Action> fixedHooks = new List<Action>();
		internal static readonly List<Action> resetHooks = new List<Action>();

		/// <summary>
		/// Time moves only by the deltaTime passed in, unlike Unity, where it follows the real
		/// clock.
		/// </summary>
		public static void Frame(float deltaTime = 1f / 60f) => Runtime.Frame(deltaTime);
		public static bool RunUntil(Func<bool> done, int maxFrames = 1000, float deltaTime = 1f / 60f)
		{
			for (int i = 0; i < maxFrames; i++)
			{
				if (done()) return true;
				Frame(deltaTime);
			}
			return done();
		}
		public static GameObject CreatePrefab(string name)
		{
			Runtime.creatingAsset = true;
			try { return new GameObject(name); }
			finally { Runtime.creatingAsset = false; }
		}
		public static void SetFocus(bool hasFocus)
		{
			Application.isFocused = hasFocus;
			foreach (Behaviour b in Runtime.behaviours.ToArray())
				if (b.enableCalled && !b.destroyed) Runtime.Call(b, "OnApplicationFocus", hasFocus);
		}
		public static void RegisterScene(string name, Action build) => SceneManager.Register(name, build);
		public static void AddResource(string path, Object asset) => Resources.Add(path, asset);
		public static void SetExecutionOrder(Type script, int order) => Runtime.executionOrders[script] = order;
		public static void Reset() => Runtime.Reset();
	}

	internal static class Runtime
	{
		const int KindNextFrame = 0, KindSeconds = 1, KindEndOfFrame = 2, KindFixed = 3, KindCondition = 4;
		const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		sealed class InvokeEntry
		{
			public MonoBehaviour owner;
			public string method;
			public float time, rate;
			public int frame;
		}

		[ThreadStatic] internal static GameObject constructingOwner;
		internal static readonly List<GameObject> gameObjects = new List<GameObject>();
		internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
		internal static readonly Dictionary<Type, int> executionOrders = new Dictionary<Type, int>();
		internal static readonly List<ScriptableObject> scriptableObjects = new List<ScriptableObject>();
		static readonly List<Behaviour> pendingActivation = new List<Behaviour>();
		static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
		static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
		static int suspend, fixedSteps;
		internal static bool creatingAsset;

		internal static void Register(GameObject go)
		{
			gameObjects.Add(go);
			if (creatingAsset) go.isAsset = true;
			else SceneManager.AddRoot(go);
		}

		internal static Component AddComponent(GameObject go, Type type) => AddComponent(go, type, true);
		internal static Component AddComponent(GameObject go, Type type, bool addRequired)
		{
			if (!Object.IsAlive(go)) return null;
			if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
			{
				Debug.LogError("AddComponent asking for invalid type " + type);
				return null;
			}
			Transform old = go.transformComponent;
			if (old != null && typeof(Transform).IsAssignableFrom(type) && (type == old.GetType() || !old.GetType().IsAssignableFrom(type)))
				return type.IsInstanceOfType(old) ? old : null;
			if (addRequired)
				foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
					foreach (Type t in req.types)
						if (t != null && go.GetComponent(t) == null) AddComponent(go, t, true);
			constructingOwner = go;
			Component c;
			try { c = (Component)Activator.CreateInstance(type, true); }
			finally { constructingOwner = null; }
			c.owner = go;
			Cloner.Defaults(c);
			if (c is Transform tr)
			{
				go.transformComponent = tr;
				if (old != null)
				{
					tr.localPositionValue = old.localPositionValue;
					tr.localRotationValue = old.localRotationValue;
					tr.localScaleValue = old.localScaleValue;
					tr.parentValue = old.parentValue;
					tr.children.AddRange(old.children);
					foreach (Transform child in tr.children) child.parentValue = tr;
					if (old.parentValue != null) old.parentValue.children[old.parentValue.children.IndexOf(old)] = tr;
					go.components[go.components.IndexOf(old)] = tr;
					old.destroyed = true;
					return tr;
				}
				go.components.Insert(0, tr);
				return tr;
			}
			go.components.Add(c);
			if (c is Behaviour b)
			{
				int at = behaviours.Count;
				while (at > 0 && Order(behaviours[at - 1]) > Order(b)) at--;
				behaviours.Insert(at, b);
				if (go.activeInHierarchy) Activate(b);
			}
			return c;
		}

		static int Order(Behaviour b) => executionOrders.TryGetValue(b.GetType(), out int order) ? order : 0;

		internal static void Activate(Behaviour b)
		{
			if (suspend > 0) pendingActivation.Add(b);
			else ActivateNow(b);
		}
		static void ActivateNow(Behaviour b)
		{
			if (!Object.IsAlive(b) || !b.owner.activeInHierarchy) return;
			if (!b.awoken)
			{
				b.awoken = true;
				Call(b, "Awake");
				if (!Object.IsAlive(b) || !b.owner.activeInHierarchy) return;
			}
			if (b.enabled && !b.enableCalled)
			{
				b.enableCalled = true;
				Call(b, "OnEnable");
			}
		}
		internal static void Deactivate(Behaviour b)
		{
			if (!b.enableCalled) return;
			b.enableCalled = false;
			Call(b, "OnDisable");
		}
		internal static T Deferred<T>(Func<T> work)
		{
			T result;
			suspend++;
			try { result = work(); }
			finally { suspend--; }
			if (suspend == 0)
				while (pendingActivation.Count > 0)
				{
					var list = pendingActivation.ToArray();
					pendingActivation.Clear();
					foreach (Behaviour b in list) ActivateNow(b);
				}
			return result;
		}

		static void Subtree(GameObject go, List<GameObject> result, bool activeOnly)
		{
			result.Add(go);
			foreach (Transform child in go.transform.children)
				if (!activeOnly || child.gameObject.activeSelf) Subtree(child.gameObject, result, activeOnly);
		}
		internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
		{
			var list = new List<GameObject>();
			Subtree(go, list, true);
			foreach (GameObject g in list)
				foreach (Component c in g.components.ToArray())
				{
					if (!(c is Behaviour b)) continue;
					if (nowActive) Activate(b);
					else
					{
						Deactivate(b);
						if (b is MonoBehaviour mb) StopCoroutines(mb, co => true);
					}
				}
		}

		internal static MethodInfo FindMethod(Type type, string name, int parameters)
		{
			var key = (type, name, parameters);
			if (methods.TryGetValue(key, out MethodInfo found)) return found;
			for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(AllInstance))
					if (m.Name == name && m.GetParameters().Length == parameters && !m.IsGenericMethodDefinition) { found = m; break; }
				if (found != null) break;
			}
			methods[key] = found;
			return found;
		}
		internal static object Call(Object target, string name, params object[] args)
		{
			MethodInfo m = FindMethod(target.GetType(), name, args.Length);
			if (m == null) return null;
			try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args.Length == 0 ? null : args, null); }
			catch (Exception e) { Debug.LogException(e, target); return null; }
		}
		internal static bool SendMessage(GameObject go, string name, params object[] args)
		{
			bool received = false;
			foreach (Component c in go.components.ToArray())
				if (c is MonoBehaviour && !c.destroyed && FindMethod(c.GetType(), name, args.Length) != null)
				{
					Call(c, name, args);
					received = true;
				}
			return received;
		}

		internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
		{
			foreach (GameObject go in gameObjects.ToArray())
			{
				if (go.destroyed || !includeInactive && !go.activeInHierarchy || go.transform.root.gameObject.isAsset) continue;
				if (type.IsInstanceOfType(go)) yield return go;
				foreach (Component c in go.components.ToArray())
					if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
			}
			foreach (ScriptableObject so in scriptableObjects.ToArray())
				if (!so.destroyed && type.IsInstanceOfType(so)) yield return so;
		}

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			pendingDestroys.Add(new KeyValuePair<Object, float>(obj, delay > 0f ? Time.timeValue + delay : float.NegativeInfinity));
		}
		static void ProcessDestroys()
		{
			for (int pass = 0; pass < 16; pass++)
			{
				var due = pendingDestroys.FindAll(p => p.Value <= Time.timeValue);
				if (due.Count == 0) break;
				pendingDestroys.RemoveAll(p => p.Value <= Time.timeValue);
				foreach (var p in due) DestroyNow(p.Key);
			}
			gameObjects.RemoveAll(g => g.destroyed);
			behaviours.RemoveAll(b => b.destroyed);
		}
		internal static void DestroyNow(Object obj)
		{
			if (!Object.IsAlive(obj)) return;
			if (obj is GameObject go) DestroyGameObject(go);
			else if (obj is Component c)
			{
				if (c is Behaviour b) EndBehaviour(b);
				c.owner?.components.Remove(c);
				c.destroyed = true;
			}
			else
			{
				if (obj is ScriptableObject)
				{
					Call(obj, "OnDisable");
					Call(obj, "OnDestroy");
					scriptableObjects.Remove((ScriptableObject)obj);
				}
				obj.destroyed = true;
			}
		}
		static void EndBehaviour(Behaviour b)
		{
			if (b.owner != null && b.owner.activeInHierarchy) Deactivate(b);
			if (b is MonoBehaviour mb)
			{
				StopCoroutines(mb, co => true);
				invokes.RemoveAll(i => i.owner == mb);
			}
			if (b.awoken)
			{
				b.awoken = false;
				Call(b, "OnDestroy");
			}
		}
		static void DestroyGameObject(GameObject go)
		{
			var all = new List<GameObject>();
			Subtree(go, all, false);
			foreach (GameObject g in all)
				foreach (Component c in g.components.ToArray())
					if (c is Behaviour b && !c.destroyed) EndBehaviour(b);
			Transform parent = go.transform.parentValue;
			if (parent != null) parent.children.Remove(go.transform);
			else go.sceneData?.roots.Remove(go);
			foreach (GameObject g in all)
			{
				foreach (Component c in g.components) c.destroyed = true;
				g.destroyed = true;
			}
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
		{
			if (!Object.IsAlive(owner) || !owner.gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + owner?.name + "' is inactive!");
				return null;
			}
			if (routine == null) { Debug.LogError("Coroutine routine is null"); return null; }
			var co = new Coroutine { owner = owner, routine = routine, methodName = methodName };
			co.stack.Push(routine);
			coroutines.Add(co);
			Step(co);
			return co;
		}
		internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
		{
			foreach (Coroutine co in coroutines.ToArray())
				if (co.owner == (object)owner && !co.done && match(co))
				{
					co.done = true;
					coroutines.Remove(co);
				}
		}
		static void Step(Coroutine co)
		{
			while (!co.done)
			{
				IEnumerator top = co.stack.Peek();
				bool moved;
				try { moved = top.MoveNext(); }
				catch (Exception e)
				{
					Debug.LogException(e, co.owner);
					moved = false;
					co.stack.Clear();
				}
				if (!moved)
				{
					if (co.stack.Count > 0) co.stack.Pop();
					if (co.stack.Count == 0)
					{
						co.done = true;
						coroutines.Remove(co);
						foreach (Coroutine waiter in coroutines.ToArray())
							if (!waiter.done && waiter.waitingOn == (object)co) Step(waiter);
					}
					continue;
				}
				object y = top.Current;
				co.waitingOn = y;
				co.waitFrame = Time.frameCount;
				co.waitFixedStep = fixedSteps;
				if (y is CustomYieldInstruction custom) co.waitKind = custom.keepWaiting ? KindCondition : KindNextFrame;
				else if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
				else if (y is WaitForSeconds w) { co.waitKind = KindSeconds; co.resumeTime = Time.timeValue + w.seconds; }
				else if (y is WaitForEndOfFrame) co.waitKind = KindEndOfFrame;
				else if (y is WaitForFixedUpdate) co.waitKind = KindFixed;
				else if (y is Coroutine finished && finished.done) continue;
				else if (y is Coroutine || y is AsyncOperation) co.waitKind = KindCondition;
				else co.waitKind = KindNextFrame;
				return;
			}
		}
		static bool Ready(Coroutine co, int phase)
		{
			switch (co.waitKind)
			{
				case KindEndOfFrame: return phase == KindEndOfFrame;
				case KindFixed: return phase == KindFixed && fixedSteps > co.waitFixedStep;
			}
			if (phase != KindNextFrame || Time.frameCount <= co.waitFrame) return false;
			switch (co.waitKind)
			{
				case KindSeconds: return Time.timeValue >= co.resumeTime;
				case KindCondition:
					if (co.waitingOn is Coroutine other) return other.done;
					if (co.waitingOn is AsyncOperation op) return op.isDone;
					return !((CustomYieldInstruction)co.waitingOn).keepWaiting;
				default: return true;
			}
		}
		static void ResumeCoroutines(int phase)
		{
			foreach (Coroutine co in coroutines.ToArray())
			{
				if (co.done) continue;
				if (!Object.IsAlive(co.owner) || !co.owner.gameObject.activeInHierarchy)
				{
					co.done = true;
					coroutines.Remove(co);
					continue;
				}
				if (Ready(co, phase)) Step(co);
			}
		}

		internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate)
		{
			if (FindMethod(owner.GetType(), method, 0) == null)
			{
				Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + method + " couldn't be called.");
				return;
			}
			invokes.Add(new InvokeEntry { owner = owner, method = method, time = Time.timeValue + time, rate = rate, frame = Time.frameCount });
		}
		internal static void CancelInvoke(MonoBehaviour owner, string method) => invokes.RemoveAll(i => i.owner == (object)owner && (method == null || i.method == method));
		internal static bool IsInvoking(MonoBehaviour owner, string method) => invokes.Exists(i => i.owner == (object)owner && (method == null || i.method == method));
		static void RunInvokes()
		{
			foreach (InvokeEntry entry in invokes.ToArray())
			{
				if (!invokes.Contains(entry) || Time.frameCount <= entry.frame || entry.time > Time.timeValue) continue;
				if (!Object.IsAlive(entry.owner)) { invokes.Remove(entry); continue; }
				if (entry.rate > 0f) entry.time += entry.rate;
				else invokes.Remove(entry);
				Call(entry.owner, entry.method);
			}
		}

		static void CallAll(string message)
		{
			foreach (Behaviour b in behaviours.ToArray())
				if (b.started && b.enableCalled && !b.destroyed && FindMethod(b.GetType(), message, 0) != null) Call(b, message);
		}

		internal static void Frame(float deltaTime)
		{
			ProcessDestroys();
			Time.frameCount++;
			Time.Advance(deltaTime);
			foreach (Behaviour b in behaviours.ToArray())
			{
				if (b.started || !b.enableCalled || b.destroyed) continue;
				b.started = true;
				if (Call(b, "Start") is IEnumerator routine && b is MonoBehaviour mb) StartCoroutine(mb, routine, "Start");
			}
			// Unlike Unity, no maximum delta time caps this loop, so one large deltaTime runs
			// every fixed step it covers. For example, a deltaTime of 1 with a fixed step of 0.02
			// runs 50 steps.
			while (Time.fixedTimeValue + Time.fixedDeltaTime <= Time.timeValue && Time.fixedDeltaTime > 0f)
			{
				Time.fixedTimeValue += Time.fixedDeltaTime;
				fixedSteps++;
				Time.inFixedStep = true;
				try
				{
					CallAll("FixedUpdate");
					foreach (Action hook in Host.fixedHooks.ToArray()) hook();
					ResumeCoroutines(KindFixed);
				}
				finally { Time.inFixedStep = false; }
			}
			CallAll("Update");
			foreach (Action hook in Host.frameHooks.ToArray()) hook();
			ResumeCoroutines(KindNextFrame);
			RunInvokes();
			CallAll("LateUpdate");
			ProcessDestroys();
			// OnGUI runs once per frame here, whereas Unity may call it several times per frame,
			// once for each layout, repaint or input event.
			CallAll("OnGUI");
			ResumeCoroutines(KindEndOfFrame);
			ProcessDestroys();
			SceneManager.ProcessRequests();
		}

		internal static void Reset()
		{
			foreach (GameObject go in gameObjects.ToArray())
				if (go.transform.parent == null) DestroyNow(go);
			foreach (ScriptableObject so in scriptableObjects.ToArray()) DestroyNow(so);
			gameObjects.Clear();
			behaviours.Clear();
			executionOrders.Clear();
			scriptableObjects.Clear();
			pendingActivation.Clear();
			pendingDestroys.Clear();
			coroutines.Clear();
			invokes.Clear();
			suspend = 0;
			fixedSteps = 0;
			SceneManager.Reset();
			Resources.Reset();
			PlayerPrefs.Reset();
			Time.Reset();
			Application.isFocused = true;
			foreach (Action hook in Host.resetHooks) hook();
		}
	}
}
