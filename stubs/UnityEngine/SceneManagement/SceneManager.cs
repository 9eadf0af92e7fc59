// Stand-in for UnityEngine (not Unity): scenes, loaded by running the builder the host registered.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Single, Additive }

	internal sealed class SceneData
	{
		static int nextHandle;
		internal readonly int handle = ++nextHandle;
		internal readonly string name;
		internal readonly int buildIndex;
		internal readonly List<GameObject> roots = new List<GameObject>();
		internal bool isLoaded = true;
		internal SceneData(string name, int buildIndex) { this.name = name; this.buildIndex = buildIndex; }
	}

	public struct Scene : IEquatable<Scene>
	{
		readonly SceneData data;
		internal Scene(SceneData data) { this.data = data; }
		internal SceneData Data => data;

		public string name => data?.name;
		public int buildIndex => data?.buildIndex ?? -1;
		public bool isLoaded => data != null && data.isLoaded;
		public int handle => data?.handle ?? 0;
		/// <summary>
		/// Built from the name under a fixed folder, unlike Unity, which gives the scene's real
		/// asset path.
		/// </summary>
		public string path => data == null ? null : "Assets/Scenes/" + data.name + ".unity";
		public bool IsValid() => data != null;
		public GameObject[] GetRootGameObjects() => data?.roots.ToArray() ?? new GameObject[0];
		public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); if (data != null) rootGameObjects.AddRange(data.roots); }

		public static bool operator ==(Scene a, Scene b) => a.data == b.data;
		public static bool operator !=(Scene a, Scene b) => a.data != b.data;
		public bool Equals(Scene other) => data == other.data;
		public override bool Equals(object other) => other is Scene s && s.data == data;
		public override int GetHashCode() => handle;
	}

	public static class SceneManager
	{
		sealed class Request
		{
			public string name;
			public LoadSceneMode mode;
			public SceneData unload;
			public AsyncOperation operation;
		}

		static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
		static readonly List<string> buildOrder = new List<string>();
		static readonly List<SceneData> loaded = new List<SceneData>();
		static readonly List<Request> requests = new List<Request>();
		static SceneData active, dontDestroy, building;

		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
		public static event UnityAction<Scene> sceneUnloaded;
		public static event UnityAction<Scene, Scene> activeSceneChanged;

		static SceneManager() { Reset(); }


		internal static void Register(string name, Action build)
		{
			if (!buildOrder.Contains(name)) buildOrder.Add(name);
			builders[name] = build;
		}
		internal static void Reset()
		{
			builders.Clear();
			buildOrder.Clear();
			loaded.Clear();
			requests.Clear();
			dontDestroy = null;
			building = null;
			active = new SceneData("", -1);
			loaded.Add(active);
			sceneLoaded = null;
			sceneUnloaded = null;
			activeSceneChanged = null;
		}
		internal static void AddRoot(GameObject go)
		{
			go.sceneData = building ?? active;
			go.sceneData.roots.Add(go);
		}
		internal static void MoveToDontDestroyOnLoad(GameObject go)
		{
			if (dontDestroy == null) dontDestroy = new SceneData("DontDestroyOnLoad", -1);
			go.sceneData?.roots.Remove(go);
			go.sceneData = dontDestroy;
			dontDestroy.roots.Add(go);
		}

		public static Scene GetActiveScene() => new Scene(active);
		public static bool SetActiveScene(Scene scene)
		{
			if (!scene.isLoaded || scene.Data == dontDestroy) return false;
			Scene old = GetActiveScene();
			active = scene.Data;
			if (old != scene) activeSceneChanged?.Invoke(old, scene);
			return true;
		}
		/// <summary>
		/// Only an exact name match is found here, unlike Unity, which also accepts the scene's
		/// path or the last part of its name.
		/// </summary>
		public static Scene GetSceneByName(string name) => new Scene(loaded.Find(s => s.name == name));
		public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(loaded.Find(s => s.buildIndex == buildIndex));

		static string NameOf(int index)
		{
			if (index >= 0 && index < buildOrder.Count) return buildOrder[index];
			Debug.LogError("Scene with build index " + index + " couldn't be loaded because it has not been registered.");
			return null;
		}
		static AsyncOperation Queue(string name, LoadSceneMode mode, SceneData unload, bool async)
		{
			if (name == null && unload == null) return null;
			var op = async ? new AsyncOperation { requestFrame = Time.frameCount } : null;
			requests.Add(new Request { name = name, mode = mode, unload = unload, operation = op });
			return op;
		}

		public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
		public static void LoadScene(string sceneName, LoadSceneMode mode) => Queue(sceneName, mode, null, false);
		public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
		public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Queue(NameOf(sceneBuildIndex), mode, null, false);
		public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
		/// <summary>
		/// An unregistered name is still queued here and later loads an empty scene with a warning,
		/// unlike Unity, which logs an error, loads nothing and returns null.
		/// </summary>
		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Queue(sceneName, mode, null, true);
		public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
		public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => Queue(NameOf(sceneBuildIndex), mode, null, true);
		public static AsyncOperation UnloadSceneAsync(string sceneName) => Unload(GetSceneByName(sceneName));
		public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => Unload(GetSceneByBuildIndex(sceneBuildIndex));
		public static AsyncOperation UnloadSceneAsync(Scene scene) => Unload(scene);
		static AsyncOperation Unload(Scene scene)
		{
			if (!scene.isLoaded || loaded.Count <= 1) return null;
			return Queue(null, LoadSceneMode.Additive, scene.Data, true);
		}

		internal static void ProcessRequests()
		{
			foreach (Request r in requests.ToArray())
			{
				if (r.operation != null)
				{
					if (Time.frameCount <= r.operation.requestFrame) continue;
					if (!r.operation.allowSceneActivation) { r.operation.progress = 0.9f; continue; }
				}
				requests.Remove(r);
				if (r.unload != null) UnloadNow(r.unload);
				else LoadNow(r.name, r.mode);
				r.operation?.Complete();
			}
		}

		static void UnloadNow(SceneData scene)
		{
			if (!scene.isLoaded) return;
			foreach (GameObject go in scene.roots.ToArray()) Runtime.DestroyNow(go);
			scene.isLoaded = false;
			loaded.Remove(scene);
			if (active == scene && loaded.Count > 0) SetActiveScene(new Scene(loaded[0]));
			sceneUnloaded?.Invoke(new Scene(scene));
		}

		static void LoadNow(string name, LoadSceneMode mode)
		{
			Scene old = GetActiveScene();
			if (mode == LoadSceneMode.Single)
				foreach (SceneData s in loaded.ToArray())
				{
					foreach (GameObject go in s.roots.ToArray()) Runtime.DestroyNow(go);
					s.isLoaded = false;
					loaded.Remove(s);
					sceneUnloaded?.Invoke(new Scene(s));
				}
			var scene = new SceneData(name, buildOrder.IndexOf(name));
			loaded.Add(scene);
			if (mode == LoadSceneMode.Single)
			{
				active = scene;
				Time.levelLoadTime = Time.timeValue;
			}
			if (builders.TryGetValue(name, out Action build))
			{
				building = scene;
				try { Runtime.Deferred(() => { build(); return 0; }); }
				catch (Exception e) { Debug.LogException(e); }
				finally { building = null; }
			}
			else Debug.LogWarning("Scene '" + name + "' has no registered builder; loaded an empty scene.");
			sceneLoaded?.Invoke(new Scene(scene), mode);
			if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(old, new Scene(scene));
		}
	}
}
