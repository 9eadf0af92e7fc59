/*
 * Holds a runtime thumbnail cache asset and three serializable float structs that mirror Unity
 * vectors and colours. DictionaryTex2D answers Fetch from memory first. On a miss it reads a
 * thumbnail image from the player content folder, decodes it and stores it under its file name.
 * Its dictionary is a plain private field that Unity doesn't serialize, so it starts empty each
 * session and is filled lazily. The float structs convert to and from Vector2, Vector3 and Color
 * for saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using UnityEngine.Events;
using System.Xml.Serialization;
using System.Linq;
using Random = UnityEngine.Random;

namespace Dallalor.Core.DataObjects
{
    [CreateAssetMenu(fileName = "DictionaryTex2D", menuName = "Wonderville/Data Objects/Dictionary Texture 2D")]
    public class DictionaryTex2D : ScriptableObject
    {
        Dictionary<string, Texture2D> dictionary = new Dictionary<string, Texture2D>();

        public void Add(string key, Texture2D tex, bool overwrite)
        {
            if (dictionary == null) dictionary = new Dictionary<string, Texture2D>();

            // An existing key is replaced only when overwrite is set. Otherwise the first texture
            // stays and the call only logs.
            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, tex);
            }
            else if (overwrite)
            {
                dictionary[key] = tex;
            }
            else
            {
                WSDebug.Log("Thumbnail already exists for " + key);
            }
        }

        public Texture2D Fetch(string search)
        {
            if (dictionary == null) dictionary = new Dictionary<string, Texture2D>();
            if (dictionary.ContainsKey(search))
            {
                return dictionary[search];
            }

            // On a miss the file is found by name, but it is stored under its file name without
            // extension. The lookup below therefore finds it only when that name equals search.
            var path = ContentManager.manager.playerContentPath + search + ContentManager.manager.customObjectThumbExtension;

            if (AddThumbfromPath(path))
            {
                return dictionary[search];
            }
            else return null;
        }

        public void Clear()
        {
            if (dictionary != null)
            dictionary.Clear();
        }

        bool AddThumbfromPath(string filePath, bool overwrite = false)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }
            var data = File.ReadAllBytes(filePath);

            // LoadImage resizes the texture to the decoded image, so 128 by 128 is only a starting
            // size.
            Texture2D tex = new Texture2D(128, 128, TextureFormat.ARGB32, false);
            tex.LoadImage(data);            
            tex.Apply();

            Add(Path.GetFileNameWithoutExtension(filePath), tex, overwrite);

            return true;
        }
    }

    [Serializable]
    public struct float4
    {
        public float4(Color col)
        {
            x = col.r;
            y = col.g;
            z = col.b;
            w = col.a;
        }

        public float x;
        public float y;
        public float z;
        public float w;

        public Color ToColor()
        {
            return new Color(x, y, z, w);
        }
    }

    [Serializable]
    public struct float3
    {
        public float x;
        public float y;
        public float z;

        public float3(float X, float Y, float Z)
        {
            x = X;
            y = Y;
            z = Z;
        }

        public float3(Vector3 vec3)
        {
            x = vec3.x;
            y = vec3.y;
            z = vec3.z;
        }

        public float3(Color col3)
        {
            x = col3.r;
            y = col3.g;
            z = col3.b;
        }

        public Vector3 ToV3()
        {
            return new Vector3(x, y, z);
        }

        public Color ToColor()
        {
            // Alpha is always 1, since only three channels are kept.
            return new Color(x, y, z, 1);
        }

        public override string ToString()
        {
            var xs = x.ToString(CultureInfo.InvariantCulture);
            // Each component is cut, not rounded, to its first four characters. Example: 0.123456
            // becomes 0.12 and -0.5 stays -0.5, giving output such as 0.12,1,-0.5.
            xs = xs.Substring(0, Mathf.Min(4, xs.Length));

            var ys = y.ToString(CultureInfo.InvariantCulture);
            ys = ys.Substring(0, Mathf.Min(4, ys.Length));

            var zs = z.ToString(CultureInfo.InvariantCulture);
            zs = zs.Substring(0, Mathf.Min(4, zs.Length));

            return xs + "," + ys + "," + zs;
        }
    }

    [Serializable]
    public struct float2
    {
        public float x;
        public float y;

        public float2(float X, float Y)
        {
            x = X;
            y = Y;
        }

        public float2(Vector2 vec2)
        {
            x = vec2.x;
            y = vec2.y;
        }

        public Vector2 ToV2()
        {
            return new Vector2(x, y);
        }
    }
}
