// Stand-in for UnityEngine (not Unity): Resources and TextAsset; text files come from <app>/Resources, other assets from the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly byte[] data;

		public TextAsset() : this("") { }
		public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
		internal TextAsset(byte[] bytes) { data = bytes; }

		public string text => Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
		public byte[] bytes => (byte[])data.Clone();
		public override string ToString() => text;
	}

	public static class Resources
	{
		static readonly Dictionary<string, Object> registry = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, TextAsset> texts = new Dictionary<string, TextAsset>(StringComparer.OrdinalIgnoreCase);

		static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");
		static string Key(string path) => path.Replace('\\', '/').Trim('/');

		internal static void Add(string path, Object asset)
		{
			if (string.IsNullOrEmpty(asset.name)) asset.name = Path.GetFileName(Key(path));
			registry[Key(path)] = asset;
		}
		internal static void Reset()
		{
			registry.Clear();
			texts.Clear();
		}

		static TextAsset Text(string file)
		{
			string key = Path.GetFullPath(file);
			if (!texts.TryGetValue(key, out TextAsset asset))
			{
				asset = new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
				texts[key] = asset;
			}
			return asset;
		}
		static string FindDirectory(string path)
		{
			string dir = Root;
			foreach (string part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
			{
				if (!Directory.Exists(dir)) return null;
				dir = Array.Find(Directory.GetDirectories(dir), d => Path.GetFileName(d).Equals(part, StringComparison.OrdinalIgnoreCase));
				if (dir == null) return null;
			}
			return Directory.Exists(dir) ? dir : null;
		}
		static IEnumerable<Object> Candidates(string path)
		{
			path = Key(path);
			if (registry.TryGetValue(path, out Object asset) && Object.IsAlive(asset)) yield return asset;
			string dir = FindDirectory(Path.GetDirectoryName(path) ?? "");
			if (dir == null) yield break;
			foreach (string file in Directory.GetFiles(dir))
				if (!file.EndsWith(".meta") && Path.GetFileNameWithoutExtension(file).Equals(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)) yield return Text(file);
		}

		public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);

		public static Object Load(string path) => Load(path, typeof(Object));
		public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
		public static Object Load(string path, Type systemTypeInstance)
		{
			foreach (Object o in Candidates(path)) if (systemTypeInstance.IsInstanceOfType(o)) return o;
			return null;
		}

		public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
		public static T[] LoadAll<T>(string path) where T : Object => Array.ConvertAll(LoadAll(path, typeof(T)), o => (T)o);
		public static Object[] LoadAll(string path, Type systemTypeInstance)
		{
			path = Key(path);
			var result = new List<Object>();
			foreach (var pair in registry)
				if ((path.Length == 0 || pair.Key.Equals(path, StringComparison.OrdinalIgnoreCase) || pair.Key.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)) && Object.IsAlive(pair.Value) && systemTypeInstance.IsInstanceOfType(pair.Value))
					result.Add(pair.Value);
			string dir = FindDirectory(path);
			if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)) && dir != null)
			{
				var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
				Array.Sort(files, StringComparer.Ordinal);
				foreach (string file in files) if (!file.EndsWith(".meta")) result.Add(Text(file));
			}
			return result.ToArray();
		}

		public static AsyncOperation UnloadUnusedAssets()
		{
			// This stub unloads nothing and returns an operation that is already complete. Unity
			// frees unused assets while the operation runs.
			var op = new AsyncOperation();
			op.Complete();
			return op;
		}
	}
}
