// Stand-in for UnityEngine (not Unity): GameObject.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Keeps a GameObject's components, active flag and tag, searches its components down through
	/// children or up through parents, and finds live objects in the runtime's registry by name,
	/// path or tag.
	/// </summary>
	public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal Transform transformComponent;
		internal SceneManagement.SceneData sceneData;
		internal bool isAsset;
		bool activeSelfValue = true;
		string tagValue = "Untagged";

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, new Type[0]) { }
		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			Runtime.AddComponent(this, typeof(Transform));
			Runtime.Register(this);
			foreach (Type t in components) AddComponent(t);
		}

		public Transform transform => transformComponent;
		public GameObject gameObject => this;
		public int layer { get; set; }
		public string tag
		{
			get { return tagValue; }
			set { tagValue = string.IsNullOrEmpty(value) ? "Untagged" : value; }
		}
		public bool CompareTag(string tag) => tagValue == tag;
		public SceneManagement.Scene scene => new SceneManagement.Scene(transform.root.gameObject.sceneData);

		public bool activeSelf => activeSelfValue;
		public bool activeInHierarchy
		{
			get
			{
				for (Transform t = transformComponent; t != null; t = t.parent)
					if (!t.gameObject.activeSelfValue || t.gameObject.isAsset) return false;
				return !destroyed;
			}
		}
		public void SetActive(bool value)
		{
			if (activeSelfValue == value) return;
			bool was = activeInHierarchy;
			activeSelfValue = value;
			if (was != activeInHierarchy) Runtime.HierarchyActiveChanged(this, !was);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type componentType) => Runtime.AddComponent(this, componentType);

		public T GetComponent<T>() { foreach (Component c in components) if (c is T t && !c.destroyed) return t; return default(T); }
		public Component GetComponent(Type type) { foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
		public Component GetComponent(string type) { foreach (Component c in components) if (c.GetType().Name == type && !c.destroyed) return c; return null; }
		public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
		public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
		public T[] GetComponents<T>() { var list = new List<T>(); GetComponents(list); return list.ToArray(); }
		public void GetComponents<T>(List<T> results) { results.Clear(); foreach (Component c in components) if (c is T t && !c.destroyed) results.Add(t); }
		public Component[] GetComponents(Type type) { var list = new List<Component>(); foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) list.Add(c); return list.ToArray(); }

		IEnumerable<Component> InChildren(bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) yield break;
			foreach (Component c in components.ToArray()) if (!c.destroyed) yield return c;
			foreach (Transform child in transformComponent.children.ToArray())
				foreach (Component c in child.gameObject.InChildren(includeInactive)) yield return c;
		}
		IEnumerable<Component> InParents(bool includeInactive)
		{
			for (Transform t = transformComponent; t != null; t = t.parent)
			{
				if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
				foreach (Component c in t.gameObject.components.ToArray()) if (!c.destroyed) yield return c;
			}
		}
		public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive) { foreach (Component c in InChildren(includeInactive)) if (c is T t) return t; return default(T); }
		public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
		public Component GetComponentInChildren(Type type, bool includeInactive) { foreach (Component c in InChildren(includeInactive)) if (type.IsInstanceOfType(c)) return c; return null; }
		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive) { var list = new List<T>(); GetComponentsInChildren(includeInactive, list); return list.ToArray(); }
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); foreach (Component c in InChildren(includeInactive)) if (c is T t) results.Add(t); }
		public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
		public Component[] GetComponentsInChildren(Type type, bool includeInactive) { var list = new List<Component>(); foreach (Component c in InChildren(includeInactive)) if (type.IsInstanceOfType(c)) list.Add(c); return list.ToArray(); }
		public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
		public T GetComponentInParent<T>(bool includeInactive) { foreach (Component c in InParents(includeInactive)) if (c is T t) return t; return default(T); }
		public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
		public Component GetComponentInParent(Type type, bool includeInactive) { foreach (Component c in InParents(includeInactive)) if (type.IsInstanceOfType(c)) return c; return null; }
		public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
		public T[] GetComponentsInParent<T>(bool includeInactive) { var list = new List<T>(); foreach (Component c in InParents(includeInactive)) if (c is T t) list.Add(t); return list.ToArray(); }

		public void SendMessage(string methodName)
		{
			if (!Runtime.SendMessage(this, methodName)) Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		public static GameObject Find(string name)
		{
			if (name.Contains("/"))
			{
				string path = name.TrimStart('/');
				int slash = path.IndexOf('/');
				string rootName = slash < 0 ? path : path.Substring(0, slash);
				foreach (GameObject go in Runtime.gameObjects)
				{
					if (name[0] == '/' && go.transform.parent != null || go.name != rootName || !go.activeInHierarchy) continue;
					if (slash < 0) return go;
					Transform found = go.transform.Find(path.Substring(slash + 1));
					if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
				}
				return null;
			}
			foreach (GameObject go in Runtime.gameObjects) if (go.name == name && go.activeInHierarchy) return go;
			return null;
		}
		public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
		/// <summary>
		/// A tag that is not defined gives null here, while Unity throws a UnityException for it;
		/// FindGameObjectsWithTag likewise gives an empty array instead of throwing.
		/// </summary>
		public static GameObject FindGameObjectWithTag(string tag)
		{
			foreach (GameObject go in Runtime.gameObjects) if (go.tagValue == tag && go.activeInHierarchy) return go;
			return null;
		}
		public static GameObject[] FindGameObjectsWithTag(string tag)
		{
			var list = new List<GameObject>();
			foreach (GameObject go in Runtime.gameObjects) if (go.tagValue == tag && go.activeInHierarchy) list.Add(go);
			return list.ToArray();
		}
		/// <summary>
		/// Unity also gives the primitive its built-in mesh and default material; this stub assigns
		/// neither, and adds each component only when a type of that name exists in this assembly.
		/// </summary>
		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			var go = new GameObject(type.ToString());
			string collider = type == PrimitiveType.Sphere ? "SphereCollider" : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? "CapsuleCollider" : type == PrimitiveType.Cube ? "BoxCollider" : "MeshCollider";
			foreach (string typeName in new[] { "MeshFilter", "MeshRenderer", collider })
			{
				Type t = typeof(GameObject).Assembly.GetType("UnityEngine." + typeName);
				if (t != null) go.AddComponent(t);
			}
			return go;
		}
	}
}
