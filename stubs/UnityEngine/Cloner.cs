// Stand-in for UnityEngine (not Unity): Instantiate's copy of objects and their serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	internal static class Cloner
	{
		const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
		{
			if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			if (original is GameObject go) return CloneGameObject(go, parent, worldSpace, position, rotation, null);
			if (original is Component c)
			{
				Component result = null;
				CloneGameObject(c.gameObject, parent, worldSpace, position, rotation, map => result = (Component)map[c]);
				return result;
			}
			if (original is ScriptableObject so)
			{
				var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
				copy.name = so.name + "(Clone)";
				var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [so] = copy };
				CopyFields(so, copy, so.GetType(), typeof(ScriptableObject), false, map, 0);
				ScriptableObject.Created(copy);
				return copy;
			}
			Object shallow = original.ShallowClone();
			shallow.name = original.name + "(Clone)";
			for (Type t = shallow.GetType(); t != typeof(Object); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(Fields))
					if (f.GetValue(shallow) is ICollection collection) f.SetValue(shallow, CopyValue(collection, new Dictionary<object, object>(), 0, true));
			return shallow;
		}

		static GameObject CloneGameObject(GameObject original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation, Action<Dictionary<object, object>> inspect)
		{
			return Runtime.Deferred(() =>
			{
				var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
				GameObject root = CreateCopy(original, map, null);
				root.name = original.name + "(Clone)";
				foreach (var pair in map)
					if (pair.Key is Component src && !(pair.Key is Transform && pair.Key.GetType() == typeof(Transform)))
						CopyComponent(src, (Component)pair.Value, map);
				Transform t = root.transform;
				if (position.HasValue)
				{
					if (parent != null) t.SetParent(parent, false);
					t.position = position.Value;
					t.rotation = rotation.Value;
				}
				else if (parent == null || worldSpace)
				{
					t.position = original.transform.position;
					t.rotation = original.transform.rotation;
					t.localScale = original.transform.lossyScale;
					if (parent != null) t.SetParent(parent, true);
				}
				else t.SetParent(parent, false);
				inspect?.Invoke(map);
				return root;
			});
		}

		static GameObject CreateCopy(GameObject src, Dictionary<object, object> map, Transform parent)
		{
			var dst = new GameObject(src.name);
			if (parent != null) dst.transform.SetParent(parent, false);
			dst.tag = src.tag;
			dst.layer = src.layer;
			dst.SetActive(src.activeSelf);
			map[src] = dst;
			foreach (Component c in src.components)
			{
				if (c.destroyed) continue;
				Component copy = Runtime.AddComponent(dst, c.GetType(), false);
				if (copy == null) continue;
				map[c] = copy;
				if (c is Transform st)
				{
					Transform dt = (Transform)copy;
					dt.localPositionValue = st.localPositionValue;
					dt.localRotationValue = st.localRotationValue;
					dt.localScaleValue = st.localScaleValue;
				}
			}
			foreach (Transform child in src.transform.children) CreateCopy(child.gameObject, map, dst.transform);
			return dst;
		}

		static void CopyComponent(Component src, Component dst, Dictionary<object, object> map)
		{
			if (src is Behaviour sb) ((Behaviour)dst).enabled = sb.enabled;
			CopyFields(src, dst, src.GetType(), null, false, map, 0);
		}

		internal static void Defaults(Object o)
		{
			for (Type t = o.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(Fields))
					if (IsSerialized(f) && f.GetValue(o) == null && (f.FieldType.IsArray || f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>)))
						f.SetValue(o, f.FieldType.IsArray ? Array.CreateInstance(f.FieldType.GetElementType(), 0) : Activator.CreateInstance(f.FieldType));
		}

		static bool IsEngineBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject);

		static void CopyFields(object src, object dst, Type type, Type stop, bool all, Dictionary<object, object> map, int depth)
		{
			for (Type t = type; t != null && t != stop && t != typeof(object) && !IsEngineBase(t); t = t.BaseType)
			{
				bool engine = all || t.Assembly == typeof(Object).Assembly;
				foreach (FieldInfo f in t.GetFields(Fields))
				{
					if (f.IsLiteral || !(engine ? !f.IsInitOnly : IsSerialized(f))) continue;
					f.SetValue(dst, CopyValue(f.GetValue(src), map, depth, engine));
				}
			}
		}

		internal static bool IsSerialized(FieldInfo f)
		{
			if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
			if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
			return IsSerializableType(f.FieldType);
		}

		static bool IsSerializableType(Type t)
		{
			if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
			if (typeof(Object).IsAssignableFrom(t)) return true;
			if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializableType(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
			if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
			if (t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
			return t.Assembly == typeof(Object).Assembly && t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false);
		}

		static object CopyValue(object value, Dictionary<object, object> map, int depth, bool engine)
		{
			// A null value stays null in the copy, whereas Unity's serialized copy replaces a null
			// field of a serializable class with a new instance.
			if (value == null) return null;
			if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
			Type t = value.GetType();
			if (t.IsPrimitive || t.IsEnum || value is string || t.IsValueType && t.Assembly == typeof(Object).Assembly) return value;
			if (value is Events.UnityEventBase e)
			{
				var events = (Events.UnityEventBase)Activator.CreateInstance(t, true);
				events.persistentCalls = (List<Events.PersistentCall>)CopyValue(e.persistentCalls, map, depth + 1, true);
				// Runtime listeners whose target is an Object are carried over to the copy, with
				// the target remapped to its clone. Unity does not copy these non-persistent
				// listeners when it instantiates; it copies only persistent calls.
				foreach (Delegate d in e.listeners)
					if (d.Target is Object target) events.listeners.Add(Delegate.CreateDelegate(d.GetType(), map.TryGetValue(target, out object m) ? m : target, d.Method));
				return events;
			}
			if (value is Array array)
			{
				Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
				for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1, engine), i);
				return copy;
			}
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)Activator.CreateInstance(t);
				foreach (object item in (IList)value) list.Add(CopyValue(item, map, depth + 1, engine));
				return list;
			}
			if (engine && value is IDictionary dictionary)
			{
				var copy = (IDictionary)Activator.CreateInstance(t);
				foreach (DictionaryEntry entry in dictionary) copy[entry.Key] = CopyValue(entry.Value, map, depth + 1, engine);
				return copy;
			}
			if (t.Namespace != null && t.Namespace.StartsWith("System")) return value;
			if (!t.IsValueType && !t.IsDefined(typeof(SerializableAttribute), false)) return value;
			if (depth > 10) return null;
			// The copy takes the value's runtime type, so a subclass instance in a field declared
			// as its base class stays a subclass here. Unity copies such a field as its declared
			// type and drops the subclass's fields.
			object result = t.IsValueType ? RuntimeHelpers.GetObjectValue(value) : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
			CopyFields(value, result, t, null, engine && t.Assembly == typeof(Object).Assembly, map, depth + 1);
			return result;
		}
	}
}
