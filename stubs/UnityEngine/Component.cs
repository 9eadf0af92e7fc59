// Stand-in for UnityEngine (not Unity): Component, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Component, Behaviour and MonoBehaviour pass lookups, tags, enabling, coroutines and invokes
	/// on to the owning GameObject and the static Runtime. A component takes its owner from
	/// Runtime.constructingOwner when constructed and then clears that field, so each value set
	/// there is used by the next component built.
	/// </summary>
	public class Component : Object
	{
		internal GameObject owner;

		public Component() { owner = Runtime.constructingOwner; Runtime.constructingOwner = null; }

		public GameObject gameObject => owner;
		public Transform transform => owner?.transform;
		public string tag { get { return owner.tag; } set { owner.tag = value; } }

		public bool CompareTag(string tag) => owner.CompareTag(tag);
		public T GetComponent<T>() => owner.GetComponent<T>();
		public Component GetComponent(Type type) => owner.GetComponent(type);
		public Component GetComponent(string type) => owner.GetComponent(type);
		public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
		public bool TryGetComponent(Type type, out Component component) => owner.TryGetComponent(type, out component);
		public T[] GetComponents<T>() => owner.GetComponents<T>();
		public void GetComponents<T>(List<T> results) => owner.GetComponents(results);
		public Component[] GetComponents(Type type) => owner.GetComponents(type);
		public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
		public Component GetComponentInChildren(Type type) => owner.GetComponentInChildren(type, false);
		public Component GetComponentInChildren(Type type, bool includeInactive) => owner.GetComponentInChildren(type, includeInactive);
		public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
		public void GetComponentsInChildren<T>(List<T> results) => owner.GetComponentsInChildren(false, results);
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
		public Component[] GetComponentsInChildren(Type type) => owner.GetComponentsInChildren(type, false);
		public Component[] GetComponentsInChildren(Type type, bool includeInactive) => owner.GetComponentsInChildren(type, includeInactive);
		public T GetComponentInParent<T>() => owner.GetComponentInParent<T>(false);
		public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
		public Component GetComponentInParent(Type type) => owner.GetComponentInParent(type, false);
		public T[] GetComponentsInParent<T>() => owner.GetComponentsInParent<T>(false);
		public T[] GetComponentsInParent<T>(bool includeInactive) => owner.GetComponentsInParent<T>(includeInactive);
	}

	public class Behaviour : Component
	{
		bool enabledValue = true;
		internal bool awoken, started, enableCalled;

		public bool enabled
		{
			get { return enabledValue; }
			set
			{
				if (enabledValue == value) return;
				enabledValue = value;
				if (destroyed || owner == null || !owner.activeInHierarchy) return;
				if (value) Runtime.Activate(this);
				else Runtime.Deactivate(this);
			}
		}
		public bool isActiveAndEnabled => enabledValue && owner != null && owner.activeInHierarchy && enableCalled;
	}

	public class MonoBehaviour : Behaviour
	{

		public static void print(object message) => Debug.Log(message);

		public Coroutine StartCoroutine(IEnumerator routine) => Runtime.StartCoroutine(this, routine, null);
		public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
		public Coroutine StartCoroutine(string methodName, object value)
		{
			var method = Runtime.FindMethod(GetType(), methodName, value == null ? 0 : 1);
			if (method == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
			// Unity logs an error and starts nothing when the game object is inactive. This stub
			// instead skips calling the method and hands Runtime a null routine under the method
			// name.
			if (!IsAlive(this) || !gameObject.activeInHierarchy) return Runtime.StartCoroutine(this, null, methodName);
			var routine = (IEnumerator)method.Invoke(this, value == null ? null : new[] { value });
			return Runtime.StartCoroutine(this, routine, methodName);
		}
		public void StopCoroutine(Coroutine routine) => Runtime.StopCoroutines(this, c => c == routine);
		public void StopCoroutine(IEnumerator routine) => Runtime.StopCoroutines(this, c => c.routine == routine);
		public void StopCoroutine(string methodName) => Runtime.StopCoroutines(this, c => c.methodName == methodName);
		public void StopAllCoroutines() => Runtime.StopCoroutines(this, c => true);

		public void Invoke(string methodName, float time) => Runtime.AddInvoke(this, methodName, time, -1f);
		public void InvokeRepeating(string methodName, float time, float repeatRate) => Runtime.AddInvoke(this, methodName, time, repeatRate);
		public void CancelInvoke() => Runtime.CancelInvoke(this, null);
		public void CancelInvoke(string methodName) => Runtime.CancelInvoke(this, methodName);
		public bool IsInvoking() => Runtime.IsInvoking(this, null);
		public bool IsInvoking(string methodName) => Runtime.IsInvoking(this, methodName);
	}
}
